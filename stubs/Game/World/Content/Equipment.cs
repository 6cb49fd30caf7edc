// Stand-in for the game's content (not available here): the hull repair plate, the shield bubble and the player's synced projectiles.
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules.Weapons;
using CG.Ship.Object;
using CG.Ship.Outfitting;
using CG.Space;
using CG.Space.Projectiles;
using ResourceAssets;
using UnityEngine;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        static partial void Equipment()
        {
            // The hull repair plate: a carryable with its plate animator, pivots and a plate mesh (and its LOD).
            var plate = ContentKit.Prefab<CarryableObject>("Item_HullRepairPlate", Kit1.Guid(0x120), "Hull Repair Plate", "Seals a major hull breach.");
            plate.assetGuid = plate.ContainerGuid;
            var steel = ContentKit.Hull("RepairPlate_Metal");
            ContentKit.Piece(plate.transform, "GFX_RepairPlate_LOD0", new Vector3(1.2f, 0.1f, 1.6f), new Vector3(0f, 0.05f, 0f), steel).AddComponent<HullBreachRepairPlateAnimator>();
            ContentKit.Piece(plate.transform, "GFX_RepairPlate_LOD1", new Vector3(1.2f, 0.1f, 1.6f), new Vector3(0f, 0.05f, 0f), steel);
            plate.BasePivot = ContentKit.Node(plate.transform, "BasePivot").transform;
            plate.CenterPivot = ContentKit.Node(plate.transform, "CenterPivot").transform;
            plate.CenterPivot.localPosition = new Vector3(0f, 0.05f, 0f);
            var carryable = new CarryableDef { Asset = plate };
            carryable.SetPurchaseCategory(PurchasableItemSubCategory.Support);
            CarryableContainer.Instance.RegisterRuntimeAsset(plate.ContainerGuid, carryable);
            Kit1.Craftable(plate.ContainerGuid, plate, CraftMethod.CraftableAtFabricator, 20, RarityType.Common);
            Kit1.Offer(plate.ContainerGuid, 0);

            // The shield projector, whose bubble renderer the drone shield copies.
            var projector = ContentKit.Prefab<SpaceCraft>("Specialist_HOLLOW_Proximity_Shield", Kit1.Guid(0x121), "Shield Projector",
                "Shields the craft around it.");
            projector.faction = 3;
            ContentKit.Piece(projector.transform, "GFX_Projector", new Vector3(2f, 2f, 3f), Vector3.zero, ContentKit.Hull("Projector_Hull"));
            var shield = ContentKit.Material("Shield_Bubble_FX", "HDRP/Unlit", ("_ColorTint", new Color(0.4f, 0.2f, 1f, 0.4f)));
            shield.SetFloat("_AlphaClipping", 1f);
            shield.SetFloat("_CullMode", 2f);
            var bubble = ContentKit.Piece(projector.transform, "ShieldBubble", new Vector3(2f, 2f, 2f), Vector3.zero, shield);
            bubble.transform.localScale = Vector3.one * 20f;
            bubble.AddComponent<EnemyShieldFX>().ShieldRenderer = bubble.GetComponent<MeshRenderer>();

            // The player's synced projectiles, by index: a flare, the smart missile (and its area variant), the swarm burst, the
            // energy missile and the heavy torpedo.
            var shots = DataTable<PlayerSyncedProjectilesTable>.Instance.PlayerSyncedProjectiles;
            shots.Clear();
            shots.Add(Shot<SyncedProjectile>("Projectile_Player_Flare", 0x130, 0f, 120f));
            shots.Add(Shot<AOEMissile>("Projectile_Player_SmartMissile_AOE", 0x131, 300f, 140f));
            shots.Add(Shot<Missile>("Projectile_Player_SmartMissile", 0x132, 400f, 150f));
            shots.Add(Shot<Missile>("Projectile_Player_SwarmMissile", 0x133, 90f, 220f));
            shots.Add(Shot<Missile>("Projectile_Player_EnergyMissile", 0x134, 350f, 180f));
            shots.Add(Shot<Missile>("Projectile_Player_HeavyTorpedo", 0x135, 1500f, 60f));
        }

        private static GameObjectDef Shot<T>(string name, int id, float damage, float speed) where T : SyncedProjectile
        {
            var shot = Kit1.Prefab<T>(name);
            shot.Damage = new ModifiableFloat(damage);
            shot.Speed = new ModifiableFloat(speed);
            shot.Range = new ModifiableFloat(speed * 20f);
            ContentKit.Piece(shot.transform, "GFX_" + name, new Vector3(0.3f, 0.3f, 1.2f), Vector3.zero, ContentKit.Hull(name + "_Body"));
            return new GameObjectDef { AssetGuid = new GUIDUnion(Kit1.Guid(id)), Asset = shot.gameObject };
        }
    }
}
