using System.Runtime.CompilerServices;
using CG.Ship.Modules;
using CG.Ship.Modules.AutoMechanic;
using HarmonyLib;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    // An auto-mechanic action inside a hive mind has no cooldown while its cell module is powered.
    [HarmonyPatch(typeof(AutoMechanicAction), "FixedUpdate")]
    internal static class HiveMindActionPatch
    {
        /// <summary>
        /// Both tables hold their keys weakly, so cached actions can still be collected.
        /// </summary>
        private static readonly ConditionalWeakTable<AutoMechanicAction, CellModule> HiveMinds = new();
        private static readonly ConditionalWeakTable<AutoMechanicAction, object> NotHiveMinds = new();

        private static bool Prefix(AutoMechanicAction __instance)
        {
            // The negative cache is checked first, so the parent search runs at most once per
            // action.
            if (NotHiveMinds.TryGetValue(__instance, out _))
                return true;

            if (!HiveMinds.TryGetValue(__instance, out CellModule? cell))
            {
                if (__instance.GetComponentInParent<DroneAutopilot>() == null)
                {
                    NotHiveMinds.Add(__instance, null);
                    return true;
                }
                // The cell may be null; such an action is cached as a hive mind and stays idle.
                cell = __instance.GetComponentInParent<CellModule>();
                HiveMinds.Add(__instance, cell);
            }

            // Unpowered, the action stays idle; the vanilla update never runs for a hive mind
            if (cell != null && cell.IsPowered)
            {
                __instance.RemainingTime = 0f;
                __instance.OnVisualUpdate?.Invoke();
            }
            // Always false for a hive mind, so the vanilla update never runs, powered or not.
            return false;
        }
    }
}
