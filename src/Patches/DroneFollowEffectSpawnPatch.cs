using HarmonyLib;
using UnityEngine;
using VoidDrones.Content;


namespace VoidDrones.Patches
{
    // Follow effects spawned for a drone are recoloured, and each of their trail renderers gets a
    // DroneTrailBoost pointing at the drone.
    [HarmonyPatch(typeof(AbstractOrbitObjectEffect), "SpawnFollowEffect")]
    internal static class DroneFollowEffectSpawnPatch
    {
        private static void Postfix(AbstractOrbitObjectEffect __instance, AbstractFollowTarget __result)
        {
            // The drone is found from the effect's own parents, since the spawned follow effect
            // may not sit under the drone.
            DroneController drone = __result != null ? __instance.GetComponentInParent<DroneController>() : null;
            if (drone != null)
            {
                DroneVfxRecolor.Whiten(__result.gameObject);
                // Inactive children are included, so trails switched off at spawn get the boost
                // too.
                foreach (TrailRenderer trail in __result.GetComponentsInChildren<TrailRenderer>(true))
                    trail.gameObject.AddComponent<DroneTrailBoost>().Drone = drone;
            }
        }
    }

    // Effects spawned in orbit space for a drone are recoloured as well.
    [HarmonyPatch(typeof(AbstractOrbitObjectEffect), "SpawnVfxInOrbitSpace", new System.Type[] { typeof(GameObject), typeof(Transform) })]
    internal static class DroneOrbitVfxSpawnPatch
    {
        private static void Postfix(AbstractOrbitObjectEffect __instance, GameObject __result)
        {
            if (__result != null && __instance.GetComponentInParent<DroneController>() != null)
                DroneVfxRecolor.Whiten(__result);
        }
    }
}
