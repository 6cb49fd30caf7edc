using System.Collections.Generic;
using HarmonyLib;
using CG.Space;
using VoidDrones.Content;


namespace VoidDrones.Patches
{
    // Damage to a part of a drone is passed on to the drone's craft instead of the part itself. Damage from an
    // attacker of the craft's own faction is dropped.
    [HarmonyPatch(typeof(DestroyableComponent), "ApplyRawDamage")]
    internal static class DronePartDamagePatch
    {
        private static readonly Dictionary<DestroyableComponent, DroneController> Owners =
            new Dictionary<DestroyableComponent, DroneController>();

        // Removes the cached parts of the given drone, along with parts that have been destroyed.
        public static void Forget(DroneController drone)
        {
            // Removals are gathered first because a Dictionary cannot change while it is
            // enumerated. Destroyed Unity objects compare equal to null.
            var gone = new System.Collections.Generic.List<DestroyableComponent>();
            foreach (KeyValuePair<DestroyableComponent, DroneController> pair in Owners)
            {
                if (pair.Key == null || pair.Value == drone)
                    gone.Add(pair.Key);
            }
            foreach (DestroyableComponent part in gone)
                Owners.Remove(part);
        }

        private static bool Prefix(DestroyableComponent __instance, float damageGiven, OrbitObject attacker)
        {
            DroneController drone;
            // A null owner is cached too, so parts of non-drone objects are searched only once.
            if (!Owners.TryGetValue(__instance, out drone))
            {
                drone = __instance.GetComponentInParent<DroneController>();
                Owners[__instance] = drone;
            }
            if (drone == null)
                return true;
            // Same-faction hits are dropped before any craft state is checked.
            if (attacker != null && drone.Craft != null && attacker.Faction == drone.Craft.Faction)
                return false;
            if (drone.Craft != null && !drone.Craft.IsBeingDestroyed)
                drone.Craft.ApplyRawDamage(damageGiven, attacker);
            // Returning false means the part itself never takes damage, even when the craft is
            // already being destroyed.
            return false;
        }
    }
}
