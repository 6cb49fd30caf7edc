using CG.Network;
using CG.Space;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VoidManager.ModMessages;

namespace VoidDrones.Content;
// The drone kill feed: every kill a drone lands appears as a short line on screen, credited to the player
// flying that drone. The damage hook runs on the host, which counts the kill and broadcasts the credit to the
// other clients.
internal static class DroneFeed
{
    // Kills in the current sector, crew-wide.
    public static int SectorKills;

    // Kills in the current sector made by this client's own drone.
    public static int SectorKillsByMe;

    // Drone kills credited per player.
    private static readonly Dictionary<int, int> RunKills = new Dictionary<int, int>();

    // Instance ids of ships already credited, so cratering skittering wreckage counts as one kill.
    private static readonly HashSet<int> Credited = new HashSet<int>();

    // Most recent pilot of each bay, snapshotted while its drone is alive so the bay can still name whoever
    // flew it.
    private static readonly Dictionary<int, Player> LastPilots = new Dictionary<int, Player>();

    /// <summary>
    /// Canvas root for the feed, built on first Show and kept across scene loads.
    /// </summary>
    private static GameObject root;
    /// <summary>
    /// Oldest first; each entry pairs a line's text with the unscaled time it was shown.
    /// </summary>
    private static readonly List<(TMP_Text Text, float Time)> Lines = new List<(TMP_Text, float)>();
    private const float LineSeconds = 4f;
    private const int MaxLines = 4;

    /// <summary>The drone kills credited to this player. Zero for anyone unheard of.</summary>
    public static int KillsOf(int actor) => RunKills.TryGetValue(actor, out int n) ? n : 0;

    /// <summary>Refreshes the kill feed's view of who flies each bay.</summary>
    public static void TrackPilots()
    {
        foreach (KeyValuePair<int, DroneController> entry in DroneController.ByBay)
        {
            if (entry.Value != null && entry.Value.Craft != null && entry.Value.View != null && entry.Value.View.Owner != null)
                LastPilots[entry.Key] = entry.Value.View.Owner;
        }
    }

    /// <summary>The player credited for the drone at this bay - the local player when seated there, else its
    /// last known pilot, else the bay's owner.</summary>
    public static Player OccupantOf(DroneBayModule bay) =>
        bay.SeatedLocally
            ? PhotonNetwork.LocalPlayer
            : LastPilots.TryGetValue(bay.Weapon.photonView.ViewID, out Player last) && last != null
                ? last
                : bay.Weapon.photonView.Owner;

    /// <summary>
    /// Runs after every raw damage hit, so the same dead ship can arrive here several times; the
    /// Credited set turns those repeats into one kill.
    /// </summary>
    internal static void OnDamage(OrbitObject target, OrbitObject attacker)
    {
        // Only the host credits kills; clients learn of them through DroneKillMessage.
        if (!PhotonNetwork.IsMasterClient || attacker == null) return;
        // Kills of drones themselves are not credited.
        if (target is not SpaceCraft craft || DroneController.IsDrone(target)) return;
        // A hit counts only once the ship is at zero health or already being destroyed.
        if (craft.HitPoints > 0f && !craft.IsBeingDestroyed) return;

        DroneBayModule bay = attacker.GetComponent<DroneBayModule>();
        // Credited.Add runs last, so a hit that fails the bay checks never marks the ship as
        // counted.
        if (bay == null || bay.Weapon == null || bay.Weapon.photonView == null || !Credited.Add(target.GetInstanceID())) return;

        // Credit the drone's current pilot, falling back to the bay's owner.
        int viewId = bay.Weapon.photonView.ViewID;
        // Cleaned on the host so every client shows the same name.
        string enemy = Pretty(target.name);
        Player pilot = DroneController.ByBay.TryGetValue(viewId, out DroneController drone) && drone != null && drone.View != null
            ? drone.View.Owner
            : bay.Weapon.photonView.Owner;
        // With no owner known the kill goes to actor 0, which matches no real Photon player, so it
        // is counted but shown on no one's feed.
        int actor = pilot?.ActorNumber ?? 0;

        // The host records its own copy here because the broadcast goes to Others only.
        Record(actor, enemy);
        ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneKillMessage)), ReceiverGroup.Others,
            new object[] { actor, enemy }, true);
    }

    // Credits one kill to the run and sector counters; only your own drone's kills reach your feed.
    internal static void Record(int actor, string name)
    {
        // A player with no entry yet starts from zero, so the first kill stores 1.
        RunKills[actor] = KillsOf(actor) + 1;
        SectorKills++;
        if (PhotonNetwork.LocalPlayer != null && actor == PhotonNetwork.LocalPlayer.ActorNumber)
        {
            SectorKillsByMe++;
            Show($"<color=#FF6A4D><b>KILL</b></color>  {name.ToUpperInvariant()}");
        }

        Plugin.Log.LogInfo($"Drone kill for player {actor}: {name} ({KillsOf(actor)} this run)");
    }

    /// <summary>
    /// Example: "Swarm_Heavy_Gunner(Clone)" becomes "Heavy Gunner". Only the first matching prefix
    /// is removed.
    /// </summary>
    internal static string Pretty(string name)
    {
        name = name.Replace("(Clone)", "").Trim();
        foreach (string prefix in new[] { "Drone_", "Specialist_", "Swarm_", "Interceptor_", "Turret_", "Mine_" })
        {
            if (name.StartsWith(prefix))
            {
                name = name.Substring(prefix.Length);
                break;
            }
        }

        return name.Replace('_', ' ');
    }

    public static void Show(string text)
    {
        if (root == null) Create();
        TMP_Text line;
        // When full, recycle the oldest line's TMP rather than making a new one.
        if (Lines.Count >= MaxLines)
        {
            // Recycling takes the oldest line, so at most MaxLines text objects ever exist.
            line = Lines[0].Text;
            Lines.RemoveAt(0);
        }
        else
        {
            line = new GameObject("Line", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            line.rectTransform.SetParent(root.transform, false);
            line.rectTransform.sizeDelta = new Vector2(450f, 24f);
            line.alignment = TextAlignmentOptions.Right;
            line.fontSize = 17.5f;
            line.richText = true;
            line.raycastTarget = false;
            if (DroneWeaponMenu.Font != null) line.font = DroneWeaponMenu.Font;
        }

        line.text = text;
        // Unscaled time keeps the fade running while the game is paused or slowed.
        Lines.Add((line, Time.unscaledTime));
        Layout();
    }

    // Lines hang from the holder's right edge, newest on top and the older ones stacked below;
    // re-run after every change to the count.
    private static void Layout()
    {
        Vector2 pivot = new Vector2(1f, 0.5f);
        for (int i = 0; i < Lines.Count; i++)
        {
            RectTransform rt = Lines[i].Text.rectTransform;
            rt.pivot = pivot;
            rt.anchorMin = rt.anchorMax = pivot;
            // With three lines, index 2 (newest) sits at y 0 and index 0 (oldest) at y -50, giving
            // 25 px per row against 24 px line height.
            rt.anchoredPosition = new Vector2(0f, -(Lines.Count - 1 - i) * 25f);
        }
    }

    private static void Create()
    {
        root = new GameObject("VoidDrones_DroneFeed");
        // Kept across scene loads so lines and counters outlive sector changes.
        UnityEngine.Object.DontDestroyOnLoad(root);
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 55;
        CanvasScaler scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Scales by height only, so the feed keeps its vertical place on wide screens.
        scaler.matchWidthOrHeight = 1f;

        RectTransform holderRt = (RectTransform)new GameObject("Lines", typeof(RectTransform)).transform;
        holderRt.SetParent(root.transform, false);
        // Anchored above the screen centre; with the right-edge pivot, the holder's right edge
        // sits 385 reference pixels right of centre.
        holderRt.anchorMin = holderRt.anchorMax = new Vector2(0.5f, 0.62f);
        holderRt.pivot = new Vector2(1f, 0.5f);
        holderRt.anchoredPosition = new Vector2(385f, 0f);
        holderRt.sizeDelta = new Vector2(450f, 160f);
        root.AddComponent<Driver>().Holder = holderRt;
    }

    private class Driver : MonoBehaviour
    {
        public RectTransform Holder;

        // Fades lines out over their last second and hides them while input is blocked or the HUD is hidden.
        private void Update()
        {
            // Lines are created under the root; keep them under the holder.
            foreach ((TMP_Text text, _) in Lines)
                if (text != null && text.transform.parent != Holder)
                    text.rectTransform.SetParent(Holder, false);

            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Lines.Count - 1; i >= 0; i--)
            {
                float age = Time.unscaledTime - Lines[i].Time;
                TMP_Text line = Lines[i].Text;
                if (line == null || age > LineSeconds)
                {
                    if (line != null) UnityEngine.Object.Destroy(line.gameObject);
                    Lines.RemoveAt(i);
                    Layout();
                }
                else
                {
                    // Full 0.75 alpha until the final second, then linear to 0; at age 3.5 of 4
                    // the alpha is 0.375.
                    line.alpha = 0.75f * (age > LineSeconds - 1f ? LineSeconds - age : 1f);
                    line.enabled = !Plugin.InputBlocked && !DroneRangeOverlay.HudHidden;
                }
            }
        }
    }
}

// --- networking ---

/// <summary>Host-side hook: when a ship dies to a drone, credit its bay's pilot and broadcast the kill.</summary>
[HarmonyPatch(typeof(OrbitObject), "ApplyRawDamage")]
internal static class DroneKillPatch
{
    /// <summary>
    /// A postfix, so the hit points it reads already include this hit's damage.
    /// </summary>
    private static void Postfix(OrbitObject __instance, OrbitObject attacker)
        => DroneFeed.OnDamage(__instance, attacker);
}

public class DroneKillMessage : ModMessage
{
    public override void Handle(object[] arguments, Player sender)
    {
        // Only the host's broadcasts are trusted; a short or malformed payload is dropped.
        if (sender == null || !sender.IsMasterClient || arguments == null || arguments.Length < 2) return;
        if (arguments[0] is not int actor || arguments[1] is not string name) return;
        DroneFeed.Record(actor, name);
    }
}

// --- drone health sync ---
// The host reports each drone's health to the other clients: quickly while it changes, with a heartbeat
// otherwise. A client-flown drone at zero health is removed by the host.

internal static class DroneHealthSync
{
    // Heartbeat while idle, quick reports while health is moving.
    private const float SendInterval = 0.1f;
    /// <summary>
    /// Even unchanged health goes out every 2 s, so a client that missed an update catches up.
    /// </summary>
    private const float HeartbeatInterval = 2f;

    public static void HostUpdate(DroneController drone, ref float lastSent, ref float nextSendTime, ref float nextHeartbeatTime)
    {
        if (!PhotonNetwork.IsMasterClient || drone.Craft == null || drone.Craft.IsBeingDestroyed || drone.Craft.DestroyRequested) return;

        float hp = drone.Craft.HitPoints;
        // A drone owned by a client is at zero here; the host removes the clone and announces its
        // loss.
        if (hp <= 0f && !drone.View.IsMine)
        {
            Plugin.Log.LogInfo($"Drone {drone.View.ViewID} destroyed (client-flown, host removes it)");
            DroneLink.Announce(drone.BayViewId, LinkEvent.Destroyed);
            ObjectFactory.DestroyCloneStarObject(drone.Craft);
            return;
        }

        // Changes of 0.01 or less are ignored as noise.
        bool changed = Mathf.Abs(hp - lastSent) > 0.01f;
        // && binds before ||: send when changed and the 0.1 s throttle has passed, or whenever the
        // heartbeat is due. Changed reports go reliable, heartbeats unreliable.
        if (changed && Time.time >= nextSendTime || Time.time >= nextHeartbeatTime)
        {
            lastSent = hp;
            nextSendTime = Time.time + SendInterval;
            nextHeartbeatTime = Time.time + HeartbeatInterval;
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneHealthMessage)), ReceiverGroup.Others,
                new object[] { drone.View.ViewID, hp }, changed);
        }
    }

    internal static void Receive(int droneViewId, float hitPoints)
    {
        DroneController drone = PhotonView.Find(droneViewId)?.GetComponent<DroneController>();
        if (drone == null || drone.Craft == null || drone.Craft.IsBeingDestroyed) return;
        // Floored at 0.01 so a client never runs its own zero-health death; destruction is left to
        // the host.
        drone.Craft.HitPoints = Mathf.Max(hitPoints, 0.01f);
    }
}

public class DroneHealthMessage : ModMessage
{
    public override void Handle(object[] arguments, Player sender)
    {
        // Only accept reports from the host, and only when this client isn't the host.
        if (sender == null || !sender.IsMasterClient || PhotonNetwork.IsMasterClient || arguments == null || arguments.Length < 2) return;
        if (arguments[0] is not int droneViewId || arguments[1] is not float hitPoints) return;
        DroneHealthSync.Receive(droneViewId, hitPoints);
    }
}
