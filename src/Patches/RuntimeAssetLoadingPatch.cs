/*
 * Hooks the game's runtime asset loading so the mod's content is registered right after it
 * finishes. The postfix swaps the returned enumerator for one that first drains the original
 * coroutine, passing on each value it yields. It then registers controllers, drones, the mine and
 * the carrier, prewarms equipment, and registers the items that take fabricator lists. Each
 * RegisterSafely step, and the prewarm block, logs and swallows its own exception so the next step
 * still runs.
 */
using System.Collections;
using HarmonyLib;
using RuntimeAssets;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    [HarmonyPatch(typeof(RuntimeAssetLoadingService), nameof(RuntimeAssetLoadingService.Initialize))]
    internal static class RuntimeAssetLoadingPatch
    {
        // Initialize is a coroutine, so it is wrapped: the mod's assets are registered once the
        // game's own loading has run to the end.
        private static void Postfix(ref IEnumerator __result) => __result = RunThenRegister(__result);

        private static IEnumerator RunThenRegister(IEnumerator original)
        {
            // Yielding each Current passes the original's waits through to whoever runs the
            // coroutine.
            while (original.MoveNext())
                yield return original.Current;

            RegisterSafely("Void Drone Controller", DroneBayAssets.Register);
            RegisterSafely("Drone", DroneAssets.Register);
            RegisterSafely("the drone mine", DroneMineAssets.Register);
            RegisterSafely("the HOLLOW Carrier", HollowCarrierAssets.Register);

            try
            {
                DroneSupport.Prewarm();
                DroneEquipment.Prewarm();
            }
            catch (System.Exception e) { Plugin.Log.LogError($"Failed to prepare the drone equipment: {e}"); }

            // These run after DroneBayAssets.Register and the prewarm, and each is handed the
            // fabricator lists that DroneBayAssets returns.
            RegisterSafely("the Void Hive Mind", () => AutopilotAssets.Register(DroneBayAssets.GetFabricatorLists()));
            RegisterSafely("the drone upgrades", () => DroneUpgrades.Register(DroneBayAssets.GetFabricatorLists()));
            RegisterSafely("the drone relics", () => RelicAssets.Register(DroneBayAssets.GetFabricatorLists()));

            ReconDriver.Ensure();
            DroneLoot.MirrorEndlessRewards();
        }

        private static void RegisterSafely(string name, System.Action register)
        {
            try { register(); }
            catch (System.Exception e) { Plugin.Log.LogError($"Failed to register {name}: {e}"); }
        }
    }
}
