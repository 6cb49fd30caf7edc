// Stand-in for the game's assembly (not available here): its global-namespace types that this plug-in uses.
using System;
using System.Globalization;
using UnityEngine;

/// <summary>A 128-bit asset id: 32 hex digits, compared by value; JSON holds it as its hex string.</summary>
[Serializable]
[Newtonsoft.Json.JsonConverter(typeof(GUIDUnion.Json))]
public struct GUIDUnion : IEquatable<GUIDUnion>
{
    private readonly int a, b, c, d;

    public GUIDUnion(string hex)
    {
        hex = (hex ?? "").Replace("-", "").Trim();
        if (hex.Length != 32) throw new FormatException($"A GUID has 32 hex digits: '{hex}'");
        a = Part(hex, 0); b = Part(hex, 8); c = Part(hex, 16); d = Part(hex, 24);
    }

    public GUIDUnion(int[] ints)
    {
        a = ints[0]; b = ints[1]; c = ints[2]; d = ints[3];
    }

    private static int Part(string hex, int at) => unchecked((int)uint.Parse(hex.Substring(at, 8), NumberStyles.HexNumber));

    public int[] AsIntArray() => new[] { a, b, c, d };

    public bool IsEmpty() => a == 0 && b == 0 && c == 0 && d == 0;

    public override string ToString() => $"{a:x8}{b:x8}{c:x8}{d:x8}";
    public bool Equals(GUIDUnion o) => a == o.a && b == o.b && c == o.c && d == o.d;
    public override bool Equals(object obj) => obj is GUIDUnion g && Equals(g);
    public override int GetHashCode() => unchecked(((a * 31 + b) * 31 + c) * 31 + d);
    public static bool operator ==(GUIDUnion x, GUIDUnion y) => x.Equals(y);
    public static bool operator !=(GUIDUnion x, GUIDUnion y) => !x.Equals(y);

    private sealed class Json : Newtonsoft.Json.JsonConverter<GUIDUnion>
    {
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, GUIDUnion value, Newtonsoft.Json.JsonSerializer serializer) => writer.WriteValue(value.ToString());
        public override GUIDUnion ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, GUIDUnion existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer) => new GUIDUnion((string)reader.Value);
    }
}

/// <summary>Text with a fallback used when no localized string is cached.</summary>
[Serializable]
public class DefaultableLocalizedString
{
    public string FallBackString;
    private string _string;

    public override string ToString() => _string ?? FallBackString;
}

/// <summary>The crafted items a fabricator holds, by GUID.</summary>
public class CraftData
{
    public System.Collections.Generic.List<GUIDUnion> Items = new System.Collections.Generic.List<GUIDUnion>();

    public bool TryAddItem(GUIDUnion carryableGuid)
    {
        if (Items.Contains(carryableGuid)) return false;
        Items.Add(carryableGuid);
        return true;
    }
}

/// <summary>An effect on an orbit object that spawns follow effects and VFX.</summary>
public class AbstractOrbitObjectEffect : MonoBehaviour
{
    public AbstractFollowTarget FollowEffectPrefab;

    protected AbstractFollowTarget SpawnFollowEffect()
    {
        if (FollowEffectPrefab == null) return null;
        return Instantiate(FollowEffectPrefab, transform);
    }

    protected GameObject SpawnVfxInOrbitSpace(GameObject prefab, Transform parent)
    {
        return prefab != null ? Instantiate(prefab, parent) : null;
    }
}

public class AbstractFollowTarget : MonoBehaviour { }

/// <summary>The session the host runs: its active sector and orbit objects.</summary>
public class GameSession
{
    public Gameplay.Quests.Quest ActiveQuest;
}

/// <summary>The running session; the host sets ActiveSession.</summary>
public static class GameSessionManager
{
    private static CG.Space.GameSessionSector activeSector;

    public static GameSession ActiveSession { get; set; }

    /// <summary>The sector the session is in; moving on from one finishes it, and an Endless run then takes the sector's reward.</summary>
    public static CG.Space.GameSessionSector ActiveSector
    {
        get => activeSector;
        set
        {
            bool finished = activeSector != null && value != activeSector;
            activeSector = value;
            if (finished && ActiveSession?.ActiveQuest is Gameplay.Quests.EndlessQuest endless) endless.TakeSectorReward();
        }
    }

    /// <summary>The session's sector change: the ship leaves the active sector for the run's next one, which becomes the active sector.</summary>
    public static void EnterNextSector(CG.Space.OrbitObject ship)
    {
        int id = (ActiveSector?.Id ?? 0) + 1;
        ActiveSector?.OrbitObjects.Remove(ship);
        ActiveSector = new CG.Space.GameSessionSector { Id = id, Name = "Sector " + id };
        ActiveSector.AddOrbitObject(ship, true);
    }

    public static System.Collections.Generic.List<CG.Space.OrbitObject> ActiveOrbitObjects =>
        ActiveSector != null ? ActiveSector.OrbitObjects : new System.Collections.Generic.List<CG.Space.OrbitObject>();
}

/// <summary>Updates the camera brain; GetCamera is the camera it drives.</summary>
public class CinemachineBrainUpdater : MonoBehaviour
{
    public static CinemachineBrainUpdater Instance { get; set; }
    public Camera Camera;

    public Camera GetCamera() => Camera;

    /// <summary>The brain's rule: its camera takes the pose and lens of the live, enabled virtual camera of highest priority.</summary>
    private void LateUpdate()
    {
        Cinemachine.CinemachineVirtualCamera live = null;
        foreach (var vcam in FindObjectsOfType<Cinemachine.CinemachineVirtualCamera>())
            if (vcam.isActiveAndEnabled && (live == null || vcam.Priority > live.Priority)) live = vcam;
        if (live == null || Camera == null) return;
        var state = live.UpdateState(Time.deltaTime);
        Camera.transform.SetPositionAndRotation(state.RawPosition, state.RawOrientation);
        Camera.fieldOfView = state.Lens.FieldOfView;
    }
}
