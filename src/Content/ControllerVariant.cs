using System;
using Opsive.Shared.Inventory.Items;
using VERY.Blueprints.Variants;
using VERY.Recycling;
using VoidManager.Utilities;

namespace VoidDrones.Content;

/// <summary>
/// One variant of a replicable drone controller — meta, not a per-frame component. Captures what
/// differs between a Salvager, a Guardian and a tiered weaponised drone so the shared detection /
/// build / swap code (the <c>DroneController</c>) never branches on "is this a guardian?". Filter
/// compatibility and tier-upgrade chains are derived from the <see cref="Family"/> list — no
/// class hierarchy, so adding a new item is data, not a new subclass.
/// </summary>
internal sealed class ControllerVariant
{
    public DroneTypeDef Type;            // the DroneTypes.yaml entry this variant describes
    public GUIDUnion Guid;               // this variant's item GUID (as placed on a ship)
    public GUIDUnion BaseRecipeGuid;     // the VERY recipe that builds it
    /// <summary>
    /// A null name means the variant is built without a gun.
    /// </summary>
    public string WeaponName;            // GetItemAssetByName key for the gun asset; null = no weapon
    /// <summary>
    /// Tier stays 0 for Salvager and Guardian, so tier comparisons only rank weaponized variants.
    /// </summary>
    public int Tier;                     // upgrade tier — 0 for Salvager/Guardian, 1..N for weaponized
    /// <summary>
    /// Family lists every variant GUID this one accepts, including its own, so a membership test on
    /// this array alone covers both self and related variants.
    /// </summary>
    public GUIDUnion[] Family;           // variants this one filters in for, incl. itself
    /// <summary>
    /// Offered starts false and marks the recipe as already registered.
    /// </summary>
    public bool Offered;                 // has its recipe been registered with VERY yet?
}
