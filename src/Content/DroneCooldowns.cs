using CG.Space;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidDrones.Content
{
    // per-bay cooldown timers, host authoritative. storing a PhotonNetwork.Time ready time instead of the seconds
    // remaining means it keeps counting down while nothing looks at it
    internal static class DroneCooldowns
    {
        private static float nextRepairTick;

        public static float Remaining(int bayViewId) => Remaining(CooldownKind.Respawn, bayViewId);

        /// <summary>
        /// Zero when no ready time is stored for the pair or it has already passed, so a bay never
        /// seen before reads as ready.
        /// </summary>
        public static float Remaining(CooldownKind kind, int bayViewId)
        {
            return ReadyAt.TryGetValue((kind, bayViewId), out double readyAt)
                ? (float)Math.Max(0d, readyAt - PhotonNetwork.Time) : 0f;
        }

        // the removed drone's own health and distance decide the wait before the bay can launch again: damage counts
        // below the health threshold, range only counts outside the free zone, so a healthy mid-range drone costs
        // nothing extra. both fold into one 0-1 fraction of the setting's maximum wait, so the two can never add up to
        // more than that maximum.
        public static void OnDroneRemoved(DroneController drone)
        {
            if (!PhotonNetwork.IsMasterClient || drone == null || drone.Craft == null || DroneRelics.RespawnDelay <= 0f) return;
            float maxHp = drone.Craft.MaxHitPoints.Value;
            float hpFraction = maxHp > 0f ? Mathf.Clamp01(drone.Craft.HitPoints / maxHp) : 1f;
            float distance = drone.DistanceToShip;
            // The lower bound keeps the division on the next lines away from zero. With a
            // threshold of 0.5, a drone at 25% HP gives a damage fraction of (0.5 - 0.25) / 0.5 =
            // 0.5, and one at or above 50% gives 0.
            float threshold = Mathf.Clamp(Plugin.RespawnHealthThreshold.Value, 0.01f, 1f);
            float damageFraction = Mathf.Clamp01((threshold - hpFraction) / threshold);
            float freeDistance = Plugin.RespawnFreeDistance.Value;
            // Forcing the range at least 1 m past the free zone keeps the divisor positive when
            // MaxRange is at or inside it. With free 100 and range 600, a drone 350 m out gives
            // (350 - 100) / 500 = 0.5.
            float range = Mathf.Max(freeDistance + 1f, DroneRelics.MaxRange);
            float distanceFraction = Mathf.Clamp01((distance - freeDistance) / (range - freeDistance));
            // a fully wrecked drone under the range cap still cannot charge more than everything at once
            float charge = Mathf.Clamp01(damageFraction + distanceFraction);
            float seconds = DroneRelics.RespawnDelay * charge;
            string note = $"damage {damageFraction:P0} + distance {distanceFraction:P0} = {charge:P0} of {DroneRelics.RespawnDelay:0} s";
            // Waits of half a second or less are skipped, so no ready time is stored and no
            // message goes out for them.
            if (seconds <= 0.5f)
            {
                Plugin.Log.LogInfo($"Bay {drone.BayViewId}: drone removed at {hpFraction:P0} HP, {distance:0} m out; {note}, no delay");
                return;
            }
            Start(CooldownKind.Respawn, drone.BayViewId, seconds);
            Plugin.Log.LogInfo($"Bay {drone.BayViewId}: drone removed at {hpFraction:P0} HP, {distance:0} m out; {note}, next launch in {seconds:0} s");
        }

        // host only. other clients learn the ready time through DroneCooldownMessage
        public static void Start(CooldownKind kind, int bayViewId, float seconds)
        {
            // Zero or negative seconds set nothing, so an existing ready time is never shortened
            // through this call.
            if (PhotonNetwork.IsMasterClient && seconds > 0f) Set(kind, bayViewId, PhotonNetwork.Time + seconds);
        }

        /// <summary>
        /// Copies only cooldowns still running. The source bay keeps its own entry, so both bays
        /// wait until the same time.
        /// </summary>
        public static void Move(int fromBayViewId, int toBayViewId)
        {
            // the message has to come from the host, so only ever move them there
            if (!PhotonNetwork.IsMasterClient) return;
            foreach (CooldownKind kind in new[] { CooldownKind.Respawn, CooldownKind.Mine })
            {
                if (!ReadyAt.TryGetValue((kind, fromBayViewId), out double at) || at <= PhotonNetwork.Time) continue;
                Set(kind, toBayViewId, at);
            }
        }

        /// <summary>
        /// The local table and the message carry the same absolute time, so host and clients agree
        /// however late the message arrives. Kind is sent as an int, third in the array.
        /// </summary>
        private static void Set(CooldownKind kind, int bayViewId, double readyAt)
        {
            ReadyAt[(kind, bayViewId)] = readyAt;
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneCooldownMessage)),
                ReceiverGroup.Others, new object[] { bayViewId, readyAt, (int)kind }, true);
        }

        internal static void Receive(CooldownKind kind, int bayViewId, double readyAt) => ReadyAt[(kind, bayViewId)] = readyAt;

        // host only. once a second, pulls the respawn ready time of every powered bay that has no drone out forward
        // by the repair boost
        public static void HostRepairTick(IEnumerable<DroneBayModule> bays)
        {
            // Unscaled time keeps the once-a-second pace even when the game's time scale is
            // changed or paused.
            if (!PhotonNetwork.IsMasterClient || Plugin.RepairBoost.Value <= 0f || Time.unscaledTime < nextRepairTick) return;
            nextRepairTick = Time.unscaledTime + 1f;
            foreach (DroneBayModule bay in bays)
            {
                if (bay == null || bay.Weapon == null || !bay.Weapon.IsPowered) continue;
                PhotonView view = bay.Weapon.photonView;
                if (view == null) continue;
                int viewId = view.ViewID;
                // A bay with a drone out is not repaired; only an empty bay counts down faster.
                if (DroneController.ByBay.ContainsKey(viewId)) continue;
                if (!ReadyAt.TryGetValue((CooldownKind.Respawn, viewId), out double readyAt) || readyAt <= PhotonNetwork.Time) continue;
                // Clamped at the current time so the ready time never moves into the past. With 10
                // s left and a boost of 3, 7 s remain after this tick.
                Set(CooldownKind.Respawn, viewId, Math.Max(PhotonNetwork.Time, readyAt - Plugin.RepairBoost.Value));
            }
        }

        public static bool Repairing(DroneBayModule bay)
        {
            return Plugin.RepairBoost.Value > 0f && bay != null && bay.Weapon != null && bay.Weapon.IsPowered
                && Remaining(bay.Weapon.photonView.ViewID) > 0f;
        }

        private static readonly Dictionary<(CooldownKind kind, int viewId), double> ReadyAt = new();
    }

    // ready times sent by the host; a missing kind means the respawn cooldown
    public class DroneCooldownMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            if (sender == null || !sender.IsMasterClient || arguments == null || arguments.Length < 2) return;
            // Anything of the wrong type is ignored, so a malformed message changes no timer.
            if (arguments[0] is not int viewId || arguments[1] is not double readyAt) return;
            DroneCooldowns.Receive(arguments.Length >= 3 && arguments[2] is int kind ? (CooldownKind)kind : CooldownKind.Respawn, viewId, readyAt);
        }
    }
}
