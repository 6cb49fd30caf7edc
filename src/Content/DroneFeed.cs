namespace VoidDrones.Content
{
    using System.Collections.Generic;
    using CG.Space;
    using Gameplay.CompositeWeapons;
    using HarmonyLib;
    using Photon.Pun;
    using Photon.Realtime;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using VoidManager.ModMessages;

    /// <summary>
    /// Who destroyed what, so the crew can see their pilots earning their keep.
    ///
    /// The host sees every hit. It credits a destroyed ship to the pilot of
    /// the drone bay that fired - the one in the takeover chair, or else the
    /// owner of the bay's drone - and tells the other clients over a mod
    /// message, so every screen keeps the same count.
    /// </summary>
    internal static class DroneFeed
    {
        /// <summary>Ship kills this run, against the sector's KillCount.</summary>
        public static int SectorKills;

        /// <summary>Ship kills scored from this seat, against the sector's KillCountLocalPlayer.</summary>
        public static int SectorKillsByMe;

        private static GameObject root;

        /// <summary>
        /// An actor with no recorded kills reads 0. Kills with no known pilot are kept under actor
        /// 0.
        /// </summary>
        public static int KillsOf(int actor) { return RunKills.TryGetValue(actor, out var k) ? k : 0; }

        private static readonly Dictionary<int, int> RunKills = new Dictionary<int, int>();
        /// <summary>
        /// Instance IDs of craft already credited, so later damage on the same wreck adds nothing.
        /// </summary>
        private static readonly HashSet<int> Credited = new HashSet<int>();

        // The last human known at each drone bay, keyed by the bay's weapon view,
        // so a pilot who has left the chair is still known.
        private static readonly Dictionary<int, Player> LastPilots = new Dictionary<int, Player>();

        /// <summary>
        /// Remembers the pilot of each flown bay, preferring the takeover chair's owner over the
        /// drone's owner. A bay whose drone or craft is gone keeps the pilot last stored.
        /// </summary>
        public static void TrackPilots()
        {
            foreach (var kv in DroneController.ByBay)
            {
                if (kv.Value == null || kv.Value.Craft == null) continue;
                var weapon = PhotonView.Find(kv.Key)?.GetComponent<CompositeWeaponModule>();
                var pilot = weapon?.TakeoverChair?.photonView?.Owner ?? kv.Value.View?.Owner;
                if (pilot != null) LastPilots[kv.Key] = pilot;
            }
        }

        /// <summary>
        /// Who is flying a bay: this seat when seated here, otherwise the last
        /// pilot known at the bay, otherwise the owner of the bay's weapon.
        /// </summary>
        public static Player OccupantOf(DroneBayModule bay)
        {
            // Being seated here wins over any stored pilot.
            if (bay.SeatedLocally) return PhotonNetwork.LocalPlayer;
            return LastPilots.TryGetValue(bay.Weapon.photonView.ViewID, out var p) && p != null
                ? p
                : bay.Weapon.photonView.Owner;
        }

        /// <summary>
        /// Called after any raw damage. Only the host acts: it credits a
        /// destroyed, non-drone craft hit by a drone bay's weapon.
        /// </summary>
        internal static void OnDamage(OrbitObject target, OrbitObject attacker)
        {
            // Clients never credit on their own. They learn of kills only through
            // DroneKillMessage.
            if (!PhotonNetwork.IsMasterClient || attacker == null) return;
            if (!(target is SpaceCraft craft) || DroneController.IsDrone(target)) return;
            // A craft counts as down at zero hit points or once its destruction has begun,
            // whichever comes first.
            if (craft.HitPoints > 0f && !craft.IsBeingDestroyed) return;
            if (craft.faction == DroneAssets.PlayerFaction) return;
            // Supply drops and crates are not ship kills.
            if (target.name.IndexOf("SupplyDrop", System.StringComparison.OrdinalIgnoreCase) >= 0
                || target.name.IndexOf("Crate", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return;
            // Only damage whose attacker carries a drone bay is credited. The ship is marked
            // credited only after these checks, so a hit rejected here leaves the credit free for
            // a later drone hit.
            var bay = attacker.GetComponent<DroneBayModule>();
            if (bay == null || bay.Weapon == null || bay.Weapon.photonView == null) return;
            // Damage keeps arriving once the craft is down: one ship, one kill.
            if (!Credited.Add(target.GetInstanceID())) return;

            int bayId = bay.Weapon.photonView.ViewID;
            // The one in the bay's takeover chair, otherwise whoever owns the bay's drone.
            var pilot = bay.Weapon.TakeoverChair?.photonView?.Owner
                        ?? (DroneController.ByBay.TryGetValue(bayId, out var d) && d != null && d.View != null ? d.View.Owner : null);
            // 0 when no pilot is found. The kill still counts in SectorKills and is tallied under
            // actor 0.
            int actor = pilot?.ActorNumber ?? 0;
            string name = Pretty(target.name);
            Record(actor, name);                                      // the host's own screens
            // Sent to the others only, because the host recorded it on the line above and would
            // otherwise count it twice.
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneKillMessage)),
                ReceiverGroup.Others, new object[] { actor, name }, true);   // everyone else's
        }

        /// <summary>
        /// Runs once per kill on every seat, the host included. Only the scoring pilot's own seat
        /// raises SectorKillsByMe and shows the feed line.
        /// </summary>
        internal static void Record(int actor, string name)
        {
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
        /// Drops the clone suffix and at most one leading type prefix, then turns underscores into
        /// spaces. "Drone_Swarm_A(Clone)" becomes "Swarm A": the loop stops at the first match, so
        /// the Swarm_ prefix is left in place.
        /// </summary>
        internal static string Pretty(string name)
        {
            name = name.Replace("(Clone)", "").Trim();
            foreach (var p in new[] { "Drone_", "Specialist_", "Swarm_", "Interceptor_", "Turret_", "Mine_" })
            {
                if (name.StartsWith(p))
                {
                    name = name.Substring(p.Length);
                    break;
                }
            }
            return name.Replace('_', ' ');
        }

        // The feed: one line per recent kill, the newest at the bottom of the
        // stack, and an own-seat status line above it.
        private static TMP_Text statusLine;
        private static float statusUntil;
        private const float LineSeconds = 4f;
        private const int MaxLines = 4;
        /// <summary>
        /// Oldest first. A line's born time is what expires it.
        /// </summary>
        private static readonly List<(TMP_Text line, float born)> Lines = new List<(TMP_Text, float)>();

        /// <summary>
        /// Own-seat status line above the feed. It stays up for 0.3 s, so a
        /// caller repeats it every frame while it applies.
        /// </summary>
        public static void Status(string text)
        {
            if (root == null) Create();
            if (statusLine == null)
            {
                statusLine = new GameObject("Status", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                statusLine.rectTransform.SetParent(root.GetComponent<Driver>().Holder, false);
                statusLine.rectTransform.sizeDelta = new Vector2(450, 24);
                statusLine.rectTransform.pivot = statusLine.rectTransform.anchorMin = statusLine.rectTransform.anchorMax = new Vector2(1f, 0.5f);
                statusLine.rectTransform.anchoredPosition = new Vector2(0, 32);   // above the kill stack
                statusLine.alignment = TextAlignmentOptions.Right;
                statusLine.fontSize = 17.5f;
                statusLine.richText = true;
                statusLine.raycastTarget = false;
            }
            // The menu font may not exist yet. It is applied on the first call after it appears.
            if (DroneWeaponMenu.Font != null && statusLine.font != DroneWeaponMenu.Font) statusLine.font = DroneWeaponMenu.Font;
            statusLine.text = text;
            // The line stays on only for 0.3 s of unscaled time after the last call. That clock
            // keeps running when the time scale is zero.
            statusUntil = UnityEngine.Time.unscaledTime + 0.3f;
        }

        /// <summary>Append a line to the feed; the oldest is reused when it
        /// overflows, and each line lives 4 s (LineSeconds).</summary>
        public static void Show(string text)
        {
            if (root == null) Create();
            TMP_Text line;
            // At four lines the oldest object is reused rather than a new one being made. Its text
            // and born time are replaced below.
            if (Lines.Count >= MaxLines)
            {
                line = Lines[0].line;
                Lines.RemoveAt(0);
            }
            else
            {
                line = new GameObject("Line", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                line.rectTransform.SetParent(root.transform, false);
                line.rectTransform.sizeDelta = new Vector2(450, 24);
                line.alignment = TextAlignmentOptions.Right;
                line.fontSize = 17.5f;
                line.richText = true;
                line.raycastTarget = false;
                if (DroneWeaponMenu.Font != null) line.font = DroneWeaponMenu.Font;
            }
            line.text = text;
            // Appended last with a fresh time, so a reused line gets a full 4 s again.
            Lines.Add((line, UnityEngine.Time.unscaledTime));
            Layout();
        }

        private static void Layout()
        {
            for (var i = 0; i < Lines.Count; i++)
            {
                var r = Lines[i].line.rectTransform;
                r.pivot = r.anchorMin = r.anchorMax = new Vector2(1f, 0.5f);
                // The newest line sits at y 0 and each older one 25 units lower, so three lines
                // sit at -50, -25 and 0. The step is one unit more than the 24-unit line height.
                r.anchoredPosition = new Vector2(0, -(Lines.Count - 1 - i) * 25f);
            }
        }

        private static void Create()
        {
            root = new GameObject("VoidDrones_DroneFeed");
            // Kept across scene loads. The null checks in Status and Show recreate it only if it
            // is gone.
            UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 55;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match of 1 scales by height alone, so the feed keeps its size relative to a
            // 1080-line screen whatever the aspect ratio.
            scaler.matchWidthOrHeight = 1;
            var holder = (RectTransform)new GameObject("Lines", typeof(RectTransform)).transform;
            holder.SetParent(root.transform, false);
            holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 0.62f);    // above the screen centre
            holder.pivot = new Vector2(1f, 0.5f);                               // right-aligned
            holder.anchoredPosition = new Vector2(385, 0);
            holder.sizeDelta = new Vector2(450, 160);
            root.AddComponent<Driver>().Holder = holder;
        }

        /// <summary>Expire old lines, fade them in their last second, and hide
        /// the feed while input is blocked or the HUD is hidden.</summary>
        private class Driver : MonoBehaviour
        {
            public RectTransform Holder;

            private void Update()
            {
                if (statusLine != null) { statusLine.enabled = UnityEngine.Time.unscaledTime < statusUntil && !Plugin.InputBlocked && !DroneRangeOverlay.HudHidden; statusLine.alpha = 0.85f; }
                // Lines made before the holder existed move under it.
                foreach (var (line, _) in Lines)
                {
                    if (line == null || line.transform.parent == Holder) continue;
                    line.rectTransform.SetParent(Holder, false);
                }
                // Walks backwards, so RemoveAt does not skip the next entry.
                for (var i = Lines.Count - 1; i >= 0; i--)
                {
                    var age = UnityEngine.Time.unscaledTime - Lines[i].born;
                    var line = Lines[i].line;
                    if (line == null || age > LineSeconds)
                    {
                        if (line != null) UnityEngine.Object.Destroy(line.gameObject);
                        Lines.RemoveAt(i);
                        // Closes the gap left by the removed line.
                        Layout();
                    }
                    else
                    {
                        // Full 0.75 alpha for the first 3 s, then a linear fade: at 3.5 s the
                        // alpha is 0.375, and at 4 s it is zero.
                        line.alpha = 0.75f * (age > LineSeconds - 1f ? LineSeconds - age : 1f);
                        line.enabled = !Plugin.InputBlocked && !DroneRangeOverlay.HudHidden;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(OrbitObject), "ApplyRawDamage")]
    internal static class DroneKillPatch
    {
        /// <summary>
        /// A postfix, so the hit points read in OnDamage already include this hit.
        /// </summary>
        private static void Postfix(OrbitObject __instance, OrbitObject attacker)
        {
            DroneFeed.OnDamage(__instance, attacker);
        }
    }

    /// <summary>A kill credited by the host: actor number and the craft's name.</summary>
    public class DroneKillMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            // Only the master client's word counts. The host never receives its own message,
            // because it is sent to Others.
            if (sender == null || !sender.IsMasterClient || arguments == null || arguments.Length < 2) return;
            if (arguments[0] is int actor && arguments[1] is string name)
                DroneFeed.Record(actor, name);
        }
    }
}
