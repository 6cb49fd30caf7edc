/*
 * Runs after a PurchasableItem is built from a craftable asset. If DroneBayAssets knows that asset
 * as a Support-type controller variant, the Category setter, found through reflection, moves the
 * item to the Support subcategory. All other items keep the category the constructor gave them.
 */
using HarmonyLib;
using ResourceAssets;
using VoidDrones.Content;
using UI.LoadoutTerminal;

namespace VoidDrones.Patches
{
    // Support drone controllers are put in their own fabricator category.
    [HarmonyPatch(typeof(PurchasableItem), MethodType.Constructor, new System.Type[] { typeof(ICraftableResourceAsset) })]
    internal static class FabricatorTabPatch
    {
        // Looked up once. If it is null, the postfix leaves every category as it is.
        private static readonly System.Reflection.MethodInfo? CategorySetter =
            AccessTools.PropertySetter(typeof(PurchasableItem), nameof(PurchasableItem.Category));

        private static void Postfix(PurchasableItem __instance, ICraftableResourceAsset craftableItem)
        {
            if (craftableItem == null) return;
            if (!DroneBayAssets.TryGetVariant(craftableItem.AssetGuid, out ControllerVariant? variant)) return;
            if (variant.Type.Type != DroneType.Support || CategorySetter == null) return;
            CategorySetter.Invoke(__instance, new object[] { PurchasableItemSubCategory.Support });
        }
    }
}
