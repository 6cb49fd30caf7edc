/*
 * Stops controller variants that are not marked Offered from being added to CraftData, while every
 * other item passes through to the original method.
 */
using HarmonyLib;
using VoidDrones.Content;

namespace VoidDrones.Patches;

[HarmonyPatch(typeof(CraftData), nameof(CraftData.TryAddItem))]
internal static class FabricatorVariantPatch
{
    // Only what is offered ever enters CraftData.
    private static bool Prefix(GUIDUnion carryableGuid)
        => !DroneBayAssets.TryGetVariant(carryableGuid, out ControllerVariant variant) || variant.Offered;
}
