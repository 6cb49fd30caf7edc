/*
 * Harmony prefixes on the game's ray-projectile tick and orbit-object damage, plus four mod
 * messages that carry Support drone actions and shield state over Photon. Clients send heal and
 * breach requests, and only the master client acts on them. Receivers accept device placements and
 * shield state only when the sender is the master client. Damage is reduced only on the master
 * client: DroneShield.Absorb takes its share before the game's own damage method runs.
 */
using CG;
using CG.Space;
using Gameplay.CompositeWeapons;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using VoidManager.MPModChecks;
using VoidManager.ModMessages;

namespace VoidDrones.Content
{
    /// Heal beams repair damage instead of hurling projectiles.
    [HarmonyPatch(typeof(RayProjectile), "ShootTick")]
    static class HealBeamPatch
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original ShootTick. When HealTick reports
        /// that it handled the tick, the ray fires nothing; otherwise the original runs as usual.
        /// </summary>
        static bool Prefix(RayProjectile __instance) => !DroneSupport.HealTick(__instance);
    }

    /// Drone shields soak damage on the host, before the craft is hurt.
    [HarmonyPatch(typeof(OrbitObject), nameof(OrbitObject.ApplyRawDamage))]
    static class DroneShieldDamagePatch
    {
        /// <summary>
        /// damageGiven is passed by ref, so lowering it here changes what the original
        /// ApplyRawDamage applies. For example, 100 damage against a 30 HP shield leaves 70 for the
        /// craft.
        /// </summary>
        static void Prefix(OrbitObject __instance, ref float damageGiven)
        {
            // Because the comparison is negated, a NaN amount also returns here, as do zero and
            // negative amounts.
            if (!PhotonNetwork.IsMasterClient || !(damageGiven > 0f)) return;
            if (!DroneController.IsDrone(__instance)) return;
            damageGiven = DroneShield.Absorb(__instance.GetComponent<DroneController>(), damageGiven);
        }
    }

    /// A heal pulse, client to host.
    public class SupportHealMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            if (!PhotonNetwork.IsMasterClient || arguments == null || arguments.Length < 2) return;
            // If either argument has the wrong runtime type, the message is dropped silently.
            if (!(arguments[0] is int viewId) || !(arguments[1] is float power)) return;
            DroneSupport.HostHeal(viewId, power, sender);
        }
    }

    /// A breach repair, client to host.
    public class SupportBreachMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            if (!PhotonNetwork.IsMasterClient || arguments == null || arguments.Length < 1) return;
            if (!(arguments[0] is int viewId)) return;
            DroneSupport.HostRepairBreach(viewId, sender);
        }
    }

    /// Flight deck and repair yard placements, host to clients.
    public class SupportDeviceMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            // Placements are acted on only when the master client sent them; anything else is
            // ignored.
            if (sender == null || !sender.IsMasterClient) return;
            if (arguments == null || arguments.Length < 4) return;
            if (!(arguments[0] is int kind)) return;
            if (!(arguments[1] is float[] start) || start.Length < 3) return;
            if (!(arguments[2] is int target)) return;
            if (!(arguments[3] is int fromDroneViewId)) return;
            // The start point arrives as a float array of at least three entries and is rebuilt
            // into a Vector3.
            DroneSupport.Launch((Equipment)kind, new Vector3(start[0], start[1], start[2]), target, fromDroneViewId, false);
        }
    }

    /// A drone's shield, host to clients, so every screen shows the bubble.
    public class DroneShieldMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            if (sender == null || !sender.IsMasterClient) return;
            // The host already holds the state that it set in DroneShield.Set, so it ignores this
            // message.
            if (PhotonNetwork.IsMasterClient) return;
            if (arguments == null || arguments.Length < 4) return;
            if (!(arguments[0] is int viewId)) return;
            if (!(arguments[1] is float hitPoints)) return;
            if (!(arguments[2] is float max)) return;
            if (!(arguments[3] is float duration)) return;
            DroneShield.Set(viewId, hitPoints, max, duration);
        }
    }
}
