using HarmonyLib;
using CG.Client.Player.HUD;
using Gameplay.CompositeWeapons;
using VoidDrones.Content;


namespace VoidDrones.Patches
{
    // CameraWeaponFeedEffects.NormalFireFeedback reads ActiveOutsideElementCollection.Feeder of the current weapon
    // module. A weapon with no active collection, or a collection without a Feeder, would make that call throw,
    // so the feedback is skipped in those cases.
    [HarmonyPatch(typeof(CameraWeaponFeedEffects), "NormalFireFeedback")]
    internal static class CameraFeedFirePatch
    {
        /// <summary>
        /// Reads a private field by name, resolved when this class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<CameraWeaponFeedEffects, CompositeWeaponModule> CurrentWeapon =
            AccessTools.FieldRefAccess<CameraWeaponFeedEffects, CompositeWeaponModule>("_currentWeaponModule");

        /// <summary>
        /// Returning false skips the whole original, so no fire feedback plays for that call. Each
        /// check guards the read after it.
        /// </summary>
        private static bool Prefix(CameraWeaponFeedEffects __instance)
        {
            CompositeWeaponModule module = CurrentWeapon(__instance);
            return module != null && module.ActiveOutsideElementCollection != null && module.ActiveOutsideElementCollection.Feeder != null;
        }
    }
}
