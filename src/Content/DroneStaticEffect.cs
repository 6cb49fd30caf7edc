using CG.Client.Player.HUD;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace VoidDrones.Content;

/// <summary>
/// Turret cam feed static over the drone view: a copy of the game's feed volume (film
/// grain and chromatic aberration) at a higher priority, its strength following the
/// drone's signal loss.
/// </summary>
internal static class DroneStaticEffect
{
    private static GameObject volumeObject;
    private static FilmGrain filmGrain;
    private static ChromaticAberration aberration;

    /// <summary>Called with the signal loss (0 = none, 1 = total): the static goes from
    /// the near-ship level up to full.</summary>
    public static void SetSignalLoss(float loss)
    {
        // The floor is the configured near-ship static scaled by the relic factor. With a floor of
        // 0.2, a loss of 0.5 gives 0.2 + 0.5 × 0.8 = 0.6. Loss outside 0..1 is clamped.
        float intensity = Mathf.Lerp(Plugin.StaticNearShip.Value * DroneRelics.StaticFactor, 1f, Mathf.Clamp01(loss));
        filmGrain?.intensity.Override(intensity);
        // Aberration runs at 40% of the grain here, but Create starts it at 30%, so the first
        // SetSignalLoss call changes it.
        aberration?.intensity.Override(Mathf.Clamp01(intensity * 0.4f));
    }

    /// <summary>Whether it's engaged at all.</summary>
    public static void SetActive(bool active)
    {
        // The volume is built lazily on first activation. If the build fails, later activations
        // try again.
        if (active && volumeObject == null && !Create())
        {
            return;
        }
        if (volumeObject != null)
        {
            volumeObject.SetActive(active);
        }
    }

    private static bool Create()
    {
        CameraWeaponFeedEffects source = UnityEngine.Object.FindObjectOfType<CameraWeaponFeedEffects>(true);
        // The game keeps its feed volume in a private field, so it is read by reflection. A
        // renamed field just leaves the effect off.
        Volume original = source != null ? Traverse.Create(source).Field("volume").GetValue<Volume>() : null;
        if (original == null)
        {
            Plugin.Log.LogWarning("Turret feed volume not found; no static effect");
            return false;
        }

        // Clone the volume inside an INACTIVE holder so the clone doesn't wake up before
        // the game's own behaviours are removed from it.
        GameObject holder = new GameObject("VoidDrones_Holder");
        holder.SetActive(false);
        GameObject clone = UnityEngine.Object.Instantiate(original.gameObject, holder.transform);
        // Everything but the Transform and Volume is removed, so the clone can't run the game's
        // own feed logic or renderers.
        foreach (Component component in clone.GetComponentsInChildren<Component>(true))
        {
            if (component is Transform || component is Volume)
            {
                continue;
            }
            UnityEngine.Object.DestroyImmediate(component);
        }
        clone.name = "VoidDrones_StaticVolume";
        clone.SetActive(false);
        // The clone is unparented before the holder is destroyed, otherwise it would be destroyed
        // along with it.
        clone.transform.SetParent(null, true);
        UnityEngine.Object.DontDestroyOnLoad(clone);
        UnityEngine.Object.Destroy(holder);

        Volume volume = clone.GetComponent<Volume>();
        // The +10 priority lets this volume win over the game's feed volume wherever both apply.
        volume.priority = original.priority + 10f;
        volume.weight = 1f;
        // The profile is copied so these overrides never change the game's shared turret-feed
        // profile.
        volume.profile = UnityEngine.Object.Instantiate(original.sharedProfile != null ? original.sharedProfile : original.profile);
        float intensity = Plugin.StaticNearShip.Value;
        // Either override can be absent from the profile. The null fields then make SetSignalLoss
        // skip that effect.
        if (volume.profile.TryGet(out filmGrain))
        {
            filmGrain.active = true;
            filmGrain.intensity.Override(intensity);
        }
        if (volume.profile.TryGet(out aberration))
        {
            aberration.active = true;
            aberration.intensity.Override(Mathf.Clamp01(intensity * 0.3f));
        }
        volumeObject = clone;
        Plugin.Log.LogInfo($"Static effect created from {original.name} (priority {volume.priority}, grain {intensity}, " +
            $"filmGrain={filmGrain != null}, aberration={aberration != null})");
        return true;
    }
}
