using HarmonyLib;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    // A controller variant is only added to the fabricator when it is offered.
    [HarmonyPatch(typeof(CraftData), "TryAddItem")]
    internal static class FabricatorVariantPatch
    {
        /// <summary>
        /// Items that are not controller variants are added as usual; a variant that is not offered
        /// is never added.
        /// </summary>
        private static bool Prefix(GUIDUnion carryableGuid) =>
            !DroneBayAssets.TryGetVariant(carryableGuid, out ControllerVariant variant) || variant.Offered;
    }
}
