using CG.Cameras;
using CG.Ship;
using CG.Space;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidDrones.Content
{
    /// <summary>
    /// How a drone appears and leaves while the launch sequence (Plugin.LaunchSequence)
    /// is on; while it is off there are no delays and no effects.
    ///
    /// The master announces each bay's events (launching, recall, destruction...) to
    /// everyone; each client remembers the latest event per bay and plays the matching
    /// effects and overlay.
    /// </summary>
    internal static class DroneLink
    {
        public static bool Enabled => Plugin.LaunchSequence.Value;

        public static float LaunchDelay => Enabled ? Mathf.Max(0f, Plugin.LaunchDelay.Value) : 0f;

        /// <summary>How long a drone waits before it is removed - zero if the sequence is off.
        /// A recall waits the full configured delay; anything else at most 0.3 s.</summary>
        public static float RecallDelay(LinkEvent ev)
        {
            if (!Enabled) return 0f;
            // For example, with a configured delay of 2 s a recall waits 2 s and a void jump waits
            // 0.3 s; negative settings count as 0.
            return ev == LinkEvent.Recall ? Mathf.Max(0f, Plugin.RecallDelay.Value) : Mathf.Min(0.3f, Mathf.Max(0f, Plugin.RecallDelay.Value));
        }

        /// <summary>Whether the event takes the drone away by warping out rather than
        /// destroying it.</summary>
        public static bool IsRecall(LinkEvent ev) => ev == LinkEvent.Recall || ev == LinkEvent.VoidJump || ev == LinkEvent.OutOfRange;

        /// <summary>The latest event per bay, with the time it arrived.</summary>
        private static readonly Dictionary<int, (LinkEvent Event, float Time)> Last = new Dictionary<int, (LinkEvent, float)>();
        /// <summary>Drones removed with no word on why, remembered for a moment: message
        /// and removal arrive in either order, and the effect waits for the message
        /// that names the cause.</summary>
        private static readonly Dictionary<int, Removal> Unexplained = new Dictionary<int, Removal>();

        private struct Removal
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public DroneType Type;
            public float Time;
            /// <summary>The local player was piloting the drone.</summary>
            public bool LocalPilot;
        }

        public static bool TryGetLast(int bayViewId, out LinkEvent ev, out float age)
        {
            // Age is measured against Time.time, so it keeps growing until the bay's next event.
            if (Last.TryGetValue(bayViewId, out var state)) { ev = state.Event; age = Time.time - state.Time; return true; }
            // With no event for the bay, the infinite age makes every age check fail.
            ev = LinkEvent.Launching;
            age = float.PositiveInfinity;
            return false;
        }

        /// <summary>
        /// The launch state lapses 2 s after the launch delay, so a launch that never spawned does
        /// not block the bay for good; a drone already present ends it too.
        /// </summary>
        public static bool IsLaunching(int bayViewId) =>
            TryGetLast(bayViewId, out LinkEvent ev, out float age) && ev == LinkEvent.Launching && age < LaunchDelay + 2f && !DroneController.ByBay.ContainsKey(bayViewId);

        /// <summary>Master: tells everyone else about the event, then handles it here
        /// (a master's own broadcasts are not sent back to it).</summary>
        public static void Announce(int bayViewId, LinkEvent ev)
        {
            SendOthers(bayViewId, ev);
            Receive(bayViewId, ev);
        }

        public static void SendOthers(int bayViewId, LinkEvent ev)
        {
            if (PhotonNetwork.IsMasterClient) ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneLinkMessage)), ReceiverGroup.Others, new object[] { bayViewId, (int)ev }, true);
        }

        public static void Receive(int bayViewId, LinkEvent ev)
        {
            // Every event is stored, even for bays not found here, so lights and launch checks can
            // use it.
            Last[bayViewId] = (ev, Time.time);
            DroneBayModule bay = PhotonView.Find(bayViewId)?.GetComponent<DroneBayModule>();
            if (ev == LinkEvent.Launching)
            {
                if (Enabled && bay != null && bay.SeatedLocally) DroneLinkOverlay.Establishing();
                return;
            }
            if (DroneController.ByBay.TryGetValue(bayViewId, out DroneController drone) && drone != null)
            {
                drone.BeginEnd(ev);
                return;
            }
            // No such drone: its removal may have beaten the message here, so use the
            // remembered removal if it is recent enough.
            if (ev == LinkEvent.Destroyed && Unexplained.TryGetValue(bayViewId, out Removal removal) && Time.time - removal.Time < 2f)
            {
                Unexplained.Remove(bayViewId);
                if (Enabled)
                {
                    DroneLinkFx.Destroyed(removal.Type, removal.Position, removal.Rotation);
                    if (removal.LocalPilot) DroneLinkOverlay.UpgradeToLost();
                }
            }
        }

        /// <summary>Reported by the drone when it ends, whichever way it came.
        /// A drone that ended without a known reason may still be explained a moment later.</summary>
        public static void OnDroneGone(DroneController drone, LinkEvent? reason)
        {
            // An earlier unexplained removal for this bay is cleared, so it cannot be matched to a
            // later drone's message.
            Unexplained.Remove(drone.BayViewId);
            if (reason == null) Unexplained[drone.BayViewId] = new Removal
            {
                Position = drone.transform.position,
                Rotation = drone.transform.rotation,
                Type = drone.Type,
                Time = Time.time,
                LocalPilot = drone.LocallyPiloted
            };
            // Effects are skipped while the drone's scene is unloading, so leaving the scene plays
            // no explosions.
            if (!Enabled || !drone.gameObject.scene.isLoaded) return;
            if (reason == LinkEvent.Destroyed) DroneLinkFx.Destroyed(drone.Type, drone.transform.position, drone.transform.rotation);
            else if (reason != null) DroneLinkFx.WarpOut(drone.Type, drone.transform.position, drone.transform.rotation);
            // Only the player piloting the drone sees the ended overlay.
            if (drone.LocallyPiloted) DroneLinkOverlay.Ended(reason, drone.BayViewId);
        }

        /// <summary>The multiplier for a bay's lights, from its drone (if any) and the
        /// bay's latest event and cooldown.</summary>
        public static float LightFactor(int bayViewId, DroneController drone)
        {
            if (!Enabled) return 1f;
            TryGetLast(bayViewId, out LinkEvent ev, out float age);
            // A drone out: bright, dimmer while it is ending. Otherwise pulse while
            // launching, flicker just after a destruction, stay dark during the cooldown
            // and fade back in after a recall.
            if (drone != null) return drone.EndReason == null ? 1.25f : 0.6f;
            // For example, at age 0.11 s, sin(1.54) is about 1, so the factor is near its peak of
            // 2.0.
            if (IsLaunching(bayViewId)) return 1.2f + 0.8f * Mathf.Abs(Mathf.Sin(age * 14f));
            // Each frame picks full or nearly dark at random, which gives the flicker.
            if (ev == LinkEvent.Destroyed && age < 1.2f) return Random.value < 0.5f ? 1f : 0.08f;
            if (DroneCooldowns.Remaining(bayViewId) > 0f)
                return Random.value < 0.03f ? 0.5f : 0.12f;
            // Fades from 0.3 to 1 across 0.8 s; at age 0.4 s the factor is 0.65.
            if (IsRecall(ev) && age < 0.8f) return Mathf.Lerp(0.3f, 1f, age / 0.8f);
            return 1f;
        }
    }

    /// <summary>Carries a bay's event from the master client to everyone else.</summary>
    public class DroneLinkMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            // Only messages from the master are taken, and the master ignores them because it has
            // already handled its own announcement.
            if (sender == null || !sender.IsMasterClient || PhotonNetwork.IsMasterClient || arguments == null || arguments.Length < 2) return;
            if (arguments[0] is int bayViewId && arguments[1] is int ev) DroneLink.Receive(bayViewId, (LinkEvent)ev);
        }
    }
}
