// Stand-in for the game's content (not available here): the asset path each content definition carries.
using CG.Objects;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.CompositeWeapons;
using ResourceAssets;
using UnityEngine;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        internal static partial class ContentKit
        {
            /// <summary>Gives every content definition the path of its asset (prefabs under Assets/Prefabs, data under Assets/Data),
            /// as the game's definitions carry one.</summary>
            internal static void Paths()
            {
                Paths(CloneStarObjectContainer.Instance);
                Paths(ModuleContainer.Instance);
                Paths(CarryableContainer.Instance);
                Paths(CompositeWeaponDataContainer.Instance);
                Paths(WeaponCoreContainer.Instance);
                Paths(GameObjectContainer.Instance);
                Paths(CraftingDataContainer.Instance);
                Paths(UnlockContainer.Instance);
                Paths(LevelScalingObjectContainer.Instance);
                Paths(WeaponPivotContainer.Instance);
                Paths(WeaponCasingContainer.Instance);
                Paths(WeaponBarrelContainer.Instance);
                Paths(WeaponScopeContainer.Instance);
                Paths(WeaponProjectileContainer.Instance);
                Paths(PerkTreeContainer.Instance);
                Paths(PerkBuffContainer.Instance);
                Paths(LootOnDeathDropperContainer.Instance);
                foreach (var def in DataTable<CG.Ship.Outfitting.PlayerSyncedProjectilesTable>.Instance.PlayerSyncedProjectiles) def.Path ??= PathOf(def.Asset);
            }

            private static void Paths<TContainer, TAsset, TDef>(ResourceAssetContainer<TContainer, TAsset, TDef> container)
                where TContainer : ResourceAssetContainer<TContainer, TAsset, TDef>, new() where TAsset : class where TDef : ResourceAssetDef<TAsset>
            {
                foreach (var def in container.AssetDescriptions)
                    if (def != null && def.Path == null && def.Asset is Object asset) def.Path = PathOf(asset);
            }

            private static string PathOf(Object asset)
            {
                if (asset is ScriptableObject) return $"Assets/Data/{(asset is CompositeWeaponData ? "CompositeWeapons" : asset.GetType().Name)}/{asset.name}.asset";
                var root = asset is Component c ? c.gameObject : asset as GameObject;
                string folder = root == null ? "Misc"
                    : root.GetComponent<PlayerControlledShip>() != null ? "PlayerShip"
                    : root.GetComponent<CellModule>() != null ? "Modules"
                    : root.GetComponent<CarryableObject>() != null ? "Carryables"
                    : root.GetComponent<OrbitObject>() != null ? "SpaceObjects"
                    : root.GetComponent<CG.Space.Projectiles.SyncedProjectile>() != null ? "Projectiles"
                    : "CompositeWeapons";
                return $"Assets/Prefabs/{folder}/{(root != null ? root.name : asset.name)}.prefab";
            }
        }
    }
}
