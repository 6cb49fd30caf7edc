using HarmonyLib;
using UnityEngine;
using Gameplay.CompositeWeapons;
using VoidDrones.Content;


namespace VoidDrones.Patches
{
    // A bay's barrels fire for its drone: while the bay has a drone out, each shot the weapon places at one of its
    // barrels leaves from the drone's muzzle along the drone's aim instead. Shots placed by the plug-in itself (the
    // mines') are not under the weapon and keep their place.
    [HarmonyPatch(typeof(WeaponProjectile), nameof(WeaponProjectile.SetPositioning))]
    internal static class DroneMuzzlePatch
    {
        private static void Prefix(WeaponProjectile __instance, ref Vector3 position, ref Quaternion rotation)
        {
            CompositeWeaponModule weapon = __instance.SourceWeapon;
            if (weapon == null || weapon.photonView == null || !__instance.transform.IsChildOf(weapon.transform))
                return;
            if (!DroneController.ByBay.TryGetValue(weapon.photonView.ViewID, out DroneController drone) || drone == null)
                return;
            position = drone.Muzzle.position;
            rotation = drone.Muzzle.rotation;
        }
    }
}
