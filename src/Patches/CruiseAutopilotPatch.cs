using HarmonyLib;
using UnityEngine;
using CG.Ship.Modules;
using VoidDrones.Content;


namespace VoidDrones.Patches
{
    // While the autopilot is engaged, the cruise control's thrust and torque inputs are zeroed after each
    // update so the autopilot alone steers the ship.
    [HarmonyPatch(typeof(CruiseControlModule), "FixedUpdate")]
    internal static class CruiseAutopilotPatch
    {
        private static void Postfix(CruiseControlModule __instance)
        {
            // Nothing is overridden while no autopilot is engaged or the module has no engine.
            if (DroneAutopilot.Engaged == null || __instance.Engine == null)
                return;
            // Runs after the original FixedUpdate has written its inputs, so the zero values are
            // the ones used this step.
            if (__instance.Engine.ThrustInputs.ContainsKey("Cruise"))
            {
                __instance.Engine.ThrustInputs["Cruise"] = Vector3.zero;
                __instance.Engine.TorqueInputs["Cruise"] = Vector3.zero;
            }
        }
    }

    // CruiseControlModule.OnShipCollision drops a locked cruise on any collision the repulsion system reports.
    // With CruiseOnlyOnContact set, a collision further from the hull than CruiseContactDistance keeps the cruise
    // on; every drop is logged with what was touched.
    [HarmonyPatch(typeof(CruiseControlModule), "OnShipCollision")]
    internal static class CruiseBumperLogPatch
    {
        private static float nextIgnoredLog;

        private static bool Prefix(CruiseControlModule __instance)
        {
            // With cruise not locked, the original runs with no logging.
            if (!__instance.VelocityLocked.Value)
                return true;
            RepulsionSystem system = __instance.ShipRepulsion;
            // The last collision listed is taken as what was touched. An empty or missing list
            // gives null, which is logged as "something".
            Collider touched = system != null && system.Collisions != null && system.Collisions.Count > 0 ? system.Collisions[system.Collisions.Count - 1] : null;
            CG.Space.OrbitObject debris = touched != null ? touched.GetComponentInParent<CG.Space.OrbitObject>() : null;
            // Prefers the orbit object's name over the root object's name, and strips "(Clone)".
            string who = touched == null ? "something" : (debris != null ? debris.name : touched.transform.root.name).Replace("(Clone)", "").Trim();
            Gameplay.SpacePlatforms.MovingSpacePlatform platform = __instance.Engine != null ? __instance.Engine.ShipMovementController : null;
            float speed = platform != null ? platform.Velocity.magnitude : 0f;
            string mind = DroneAutopilot.AnyPoweredOn(__instance.Ship) ? " (Void Hive Mind flying)" : "";

            float gap = touched != null ? GapToHull(__instance, system, touched) : 0f;
            // Only a known contact farther than the set distance keeps cruise on. With a 10 m
            // setting, a gap of 25 m keeps it and 5 m drops it. An unknown contact always drops
            // it, since its gap is 0.
            if (Plugin.CruiseOnlyOnContact.Value && touched != null && gap > Plugin.CruiseContactDistance.Value)
            {
                // Logged at most every 5 seconds.
                if (Time.time >= nextIgnoredLog)
                {
                    nextIgnoredLog = Time.time + 5f;
                    Plugin.Log.LogInfo($"Cruise mode kept on: the bumper brushed {who} ({touched.name}) {gap:0} m from the hull at {speed:0.0} m/s{mind}");
                }
                // Skipping the original leaves the cruise lock as it is.
                return false;
            }

            Plugin.Log.LogInfo($"Cruise mode dropped: {who} ({(touched != null ? touched.name : "?")}) touched the hull ({gap:0} m) at {speed:0.0} m/s{mind}");
            return true;
        }

        // How far what the bumper touched is from the nearest solid collider of the ship, leaving out triggers,
        // disabled colliders, the bumper's own colliders and very large volumes.
        private static float GapToHull(CruiseControlModule cruise, Component bumper, Collider touched)
        {
            // The contact is the point on the touched collider nearest the ship root's position.
            Transform ship = cruise.transform.root;
            Vector3 at = ship.position;
            Vector3 contact = Nearest(touched, at);
            float gap = float.MaxValue;
            foreach (Collider collider in ship.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger || !collider.enabled)
                    continue;
                if (bumper != null && collider.transform.IsChildOf(bumper.transform))
                    continue;
                // Colliders whose bounds diagonal passes 2000 m are skipped, so huge volumes
                // around the ship do not count as hull.
                if (collider.bounds.size.magnitude > 2000f)
                    continue;
                gap = Mathf.Min(gap, Vector3.Distance(contact, Nearest(collider, contact)));
            }
            // If no collider qualifies, the gap is 0, which counts as touching and drops cruise.
            return gap == float.MaxValue ? 0f : gap;
        }

        private static Vector3 Nearest(Collider collider, Vector3 point)
        {
            // Collider.ClosestPoint needs a convex volume, so a non-convex mesh is measured by its bounds.
            MeshCollider mesh = collider as MeshCollider;
            if (mesh == null || mesh.convex)
                return collider.ClosestPoint(point);
            // Bounds enclose the mesh, so this gap can come out smaller than the real one.
            return collider.bounds.ClosestPoint(point);
        }
    }

    [HarmonyPatch(typeof(CruiseControlModule), "NetworkNotifyDisableCruiseMode")]
    internal static class CruiseDisengageLogPatch
    {
        /// <summary>
        /// The parameter name must match the original method's for Harmony to pass the argument in.
        /// </summary>
        private static void Postfix(byte cruisingModeStatus)
        {
            Plugin.Log.LogInfo($"Cruise mode off: {(CG.Ship.Status.CruisingModeStatus)cruisingModeStatus}");
        }
    }

    // Cruise control is not disabled for players being far from the ship while any drone on the player ship
    // is powered on.
    [HarmonyPatch(typeof(CruiseControlModule), "CheckDisableDueToPlayersFar")]
    internal static class CruisePlayersFarPatch
    {
        /// <summary>
        /// Setting __result to false and skipping the original reports "no reason to disable".
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (DroneAutopilot.AnyPoweredOn(CG.Game.ClientGame.Current?.PlayerShip))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }
}
