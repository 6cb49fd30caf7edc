using HarmonyLib;
using UnityEngine;
using Gameplay.CompositeWeapons;
using VoidDrones.Content;


namespace VoidDrones.Patches
{
    // On a drone bay's weapon module, the primary hold release is dropped and a primary fire press only goes
    // through while the bay has a drone out that is not being recalled.
    [HarmonyPatch(typeof(CompositeWeaponModule), "SendInput")]
    internal static class DroneBayFirePatch
    {
        private static bool Prefix(CompositeWeaponModule __instance, WeaponActionType inputType, object data)
        {
            bool released = inputType == WeaponActionType.PrimaryHoldRelease;
            // Only a press carrying true counts. Other fire actions pass through unchanged.
            bool started = inputType == WeaponActionType.PrimaryFire && data is bool value && value;
            if (!released && !started)
                return true;
            if (__instance.GetComponent<DroneBayModule>() == null)
                return true;

            // On a bay, the hold release is always dropped, drone or not.
            if (released)
                return false;
            DroneController drone;
            // Bays are looked up by the weapon module's photon view ID.
            return DroneController.ByBay.TryGetValue(__instance.photonView.ViewID, out drone) && drone != null && !drone.Recalling;
        }
    }
}
