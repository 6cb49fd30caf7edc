// Stand-in for the game's content (not available here): the weapon crate a weapon recipe is carried in.
using CG.Objects;
using CG.Ship.Object;
using Client.Ship.Actor;
using ResourceAssets;
using UnityEngine;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        /// <summary>The weapon crate: a carryable with the composite weapon build box and its actor, a metal shell and two lamps.</summary>
        static partial void Crates()
        {
            var crate = ContentKit.Prefab<CarryableObject>("Item_CompositeWeaponBuildBox", Kit1.Guid(0x210), "Weapon Crate", "Install it in an empty weapon socket.");
            crate.assetGuid = crate.ContainerGuid;
            crate.gameObject.AddComponent<CompositeWeaponBuildBox>();
            crate.gameObject.AddComponent<BuildBoxActor>();
            ContentKit.Piece(crate.transform, "GFX_WeaponCrate_LOD0", new Vector3(1.4f, 1f, 1.4f), Vector3.zero, ContentKit.Hull("WeaponCrate_Metal"),
                ContentKit.Material("WeaponCrate_Lamp_Emissive", "HDRP/Lit", ("_BaseColor", Color.white), ("_EmissiveColor", new Color(1f, 0.6f, 0.2f))));
            crate.BasePivot = ContentKit.Node(crate.transform, "BasePivot").transform;
            crate.CenterPivot = ContentKit.Node(crate.transform, "CenterPivot").transform;
            CarryableContainer.Instance.RegisterRuntimeAsset(crate.ContainerGuid, new CarryableDef { Asset = crate });
            DataTable<RuntimeAssetTable>.Instance.CompositeWeaponBuildBoxRef = new CloneStarObjectRef { AssetGuid = crate.ContainerGuid };
        }
    }
}
