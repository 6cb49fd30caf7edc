// Stand-in for the game's content (not available here): the vanilla weapon mods and relics, and the endless chapters' reward buckets.
using System.Collections.Generic;
using System.Linq;
using CG.Objects;
using CG.Ship.Object;
using Gameplay.Loot;
using ResourceAssets;
using UnityEngine;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        static partial void Mods()
        {
            const string keyword = "<color=#FFC21A>";
            var mods = new[]
            {
                ContentKit.Mod("Mod_Weapon_Damage_Tier_1", "b0a7c2e1d4f6480a9e3c5b7d1f2a4c81", PurchasableItemSubCategory.Mods, "Heavy Rounds",
                    "Place in a " + keyword + "Weapon</color>'s mod socket.\n\nDamage: <color=#3DDC5A>+15%</color>", StatType.Damage, 0.15f),
                ContentKit.Mod("Mod_Weapon_FireRate_Tier_2", "b0a7c2e1d4f6480a9e3c5b7d1f2a4c82", PurchasableItemSubCategory.Mods, "Rapid Loader",
                    "Place in a " + keyword + "Weapon</color>'s mod socket.\n\nFire Rate: <color=#3DDC5A>+20%</color>", StatType.FireRate, 0.2f),
                ContentKit.Mod("Mod_Weapon_Range_Tier_3", "b0a7c2e1d4f6480a9e3c5b7d1f2a4c83", PurchasableItemSubCategory.Mods, "Long Barrel",
                    "Place in a " + keyword + "Weapon</color>'s mod socket.\n\nRange: <color=#3DDC5A>+25%</color>", StatType.Range, 0.25f),
            };
            var relics = new[]
            {
                ContentKit.Mod("Relic_Ancient_Compass", "b0a7c2e1d4f6480a9e3c5b7d1f2a4c84", PurchasableItemSubCategory.Relic, "Ancient Compass",
                    "While on the ship: " + keyword + "Scan range</color> <color=#3DDC5A>+10%</color>", StatType.ScanRadius, 0.1f),
                ContentKit.Mod("Relic_Void_Lens", "b0a7c2e1d4f6480a9e3c5b7d1f2a4c85", PurchasableItemSubCategory.Relic, "Void Lens",
                    "While on the ship: " + keyword + "Shield</color> <color=#3DDC5A>+10%</color>", StatType.Shield, 0.1f),
            };

            // Two endless chapters: a reward bucket per difficulty and one for the boss, drawing on the mods, relics, module boxes and
            // the weapon recipes in the game data.
            var pool = mods.Concat(relics).Select(m => m.ContainerGuid)
                .Concat(CarryableContainer.Instance.AssetDescriptions.Where(d => d.Asset is BuildBox).Select(d => d.AssetGuid))
                .Concat(CompositeWeaponDataContainer.Instance.AssetDescriptions.Select(d => d.AssetGuid)).ToList();
            var drops = DataTable<RuntimeAssetTable>.Instance.EndlessChapterDropData;
            drops.ChapterConfigs.Clear();
            for (var chapter = 1; chapter <= 2; chapter++)
            {
                var config = new ChapterConfig { BossDrops = ContentKit.Bucket($"Endless_Chapter{chapter}_Boss", pool.Where((_, i) => i % 2 == 1)) };
                for (var difficulty = 0; difficulty < 3; difficulty++)
                    config.DifficultyDrops[difficulty] = ContentKit.Bucket($"Endless_Chapter{chapter}_Difficulty{difficulty}", pool.Where((_, i) => i % 3 != difficulty));
                drops.ChapterConfigs.Add(config);
            }

            // The survivor quest's sector loot: every item of the pool once, at its unlock rarity.
            var quest = ScriptableObject.CreateInstance<Gameplay.Quests.QuestAsset>();
            quest.name = "Quest_Survivor";
            quest.LootTable = ScriptableObject.CreateInstance<LootTable>();
            quest.LootTable.name = "LootTable_Survivor_Sector";
            quest.LootTable.Loot.AddRange(pool.Select(guid => new LootTableEntry
            {
                ItemRef = new CraftableItemRef { AssetGuid = guid }, Amount = 1,
                LootRarity = UnlockContainer.Instance.GetRarity(guid) == RarityType.Epic ? LootRarities.Epic : LootRarities.Common,
            }));
            DataTable<RuntimeAssetTable>.Instance.SurvivorQuest = quest;
        }

        internal static partial class ContentKit
        {
            /// <summary>A carryable mod with one stat modifier on the stat it names, registered as a carryable, craftable and unlockable item.</summary>
            internal static CarryableMod Mod(string name, string guid, PurchasableItemSubCategory category, string header, string body, StatType stat, float bonus)
            {
                var mod = Prefab<CarryableMod>(name, guid, header, body);
                mod.assetGuid = mod.ContainerGuid;
                mod.Modifiers.Add(new StatMod { Type = stat, Mod = new StatModifier { Value = bonus, Type = ModifierType.Multiplicative, InformationSource = header } });
                Piece(mod.transform, "GFX_" + name, new Vector3(0.4f, 0.4f, 0.6f), Vector3.zero, Hull(name + "_Props"));
                var carryable = new CarryableDef { Asset = mod };
                carryable.SetPurchaseCategory(category);
                CarryableContainer.Instance.RegisterRuntimeAsset(mod.ContainerGuid, carryable);
                var crafting = new CraftableItemDef { Asset = mod };
                crafting.SetCraftingRules(new CraftingRules
                {
                    CraftingMethod = category == PurchasableItemSubCategory.Relic ? CraftMethod.None : CraftMethod.CraftableAtFabricator,
                    CanBeRecycled = true, Creation = new ResourceCurrency(ResourceType.Metal, 150), Recycle = new ResourceCurrency(ResourceType.Metal, 75),
                });
                CraftingDataContainer.Instance.RegisterRuntimeAsset(mod.ContainerGuid, crafting);
                UnlockContainer.Instance.RegisterRuntimeAsset(mod.ContainerGuid, new UnlockItemDef
                {
                    Asset = mod, rarity = category == PurchasableItemSubCategory.Relic ? RarityType.Epic : RarityType.Common, UnlockOptions = new UnlockOptions(),
                });
                return mod;
            }

            internal static DropBucket Bucket(string name, IEnumerable<GUIDUnion> items)
            {
                var bucket = ScriptableObject.CreateInstance<DropBucket>();
                bucket.name = name;
                bucket.Entries.AddRange(items.Select(guid => new DropBucketEntry(guid)));
                return bucket;
            }
        }
    }
}
