using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CG.Client.UserData;
using CG.Ship.Modules;
using CG.Ship.Object;
using Client.Player.Interactions;
using Gameplay.CompositeWeapons;
using HarmonyLib;
using ResourceAssets;
using UI.Core;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>
    /// Registers the drone controller modules.
    ///
    /// Each drone type gets a core module cloned from one of its turret weapons,
    /// and each turret weapon of that type becomes one buildable controller
    /// recipe whose cost follows the weapon. Upgrade chains, loot mirrors and
    /// fabricator offers are registered alongside.
    /// </summary>
    internal static class DroneBayAssets
    {
        public const string DisplayName = "Void Drone Controller";

        /// <summary>Player-facing module description.</summary>
        private const string Description = "A drone controller torn from a Void Reclaimer. Former Ectypes found it and rewired it to Metem standards. Pilot a remote drone from the gunner seat; it fires with this module's ammunition.";

        /// <summary>Recipe cost in Alloys if the weapon has no recipe to copy.</summary>
        private const int FallbackAlloyCost = 40;

        private static bool registered;

        /// <summary>Variant Guid -> variant data.</summary>
        private static readonly Dictionary<GUIDUnion, ControllerVariant> Variants = new Dictionary<GUIDUnion, ControllerVariant>();

        /// <summary>Core templates per drone type.</summary>
        private static readonly Dictionary<DroneType, GameObject> CoreTemplates = new Dictionary<DroneType, GameObject>();

        /// <summary>Turret recipes excluded by display name.</summary>
        private static readonly string[] ExcludedNames = { "Placeholder", "Missing Description" };

        /// <summary>The kinetic drone type's core template.</summary>
        public static GameObject CoreTemplate => CoreTemplates.TryGetValue(DroneType.Kinetic, out GameObject template) ? template : null;

        /// <summary>The variant a recipe builds, if it is one of ours.</summary>
        public static bool TryGetVariant(GUIDUnion recipeGuid, out ControllerVariant variant)
        {
            return Variants.TryGetValue(recipeGuid, out variant);
        }

        /// <summary>Every variant of a type and tier.</summary>
        public static IEnumerable<ControllerVariant> VariantsOf(DroneType type, int tier)
        {
            return Variants.Values.Where(v => v.Type.Type == type && v.Tier == tier);
        }

        public static void Register()
        {
            // Runs once; a repeat call would clone cores again and append the upgrade chains to
            // the game table a second time.
            if (registered)
            {
                return;
            }

            List<(string Purchaser, int Tier, CraftableDataList List)> fabricatorLists = GetFabricatorLists();
            List<GUIDUnion[]> chains = GetUpgradeChains();
            List<(CompositeWeaponDataDef Def, string Title)> recipes = PlayerTurretRecipes();
            // Each type appends its chains to the game's table, but chains was read beforehand, so
            // no type sees another type's variant chains.
            foreach (DroneTypeDef type in DroneTypeDef.All)
            {
                RegisterType(type, recipes, chains, fabricatorLists);
            }
            // Set only after every type ran, so an exception during registration leaves Register
            // callable again.
            registered = true;
        }

        private static void RegisterType(
            DroneTypeDef type,
            List<(CompositeWeaponDataDef Def, string Title)> recipes,
            List<GUIDUnion[]> chains,
            List<(string Purchaser, int Tier, CraftableDataList List)> fabricatorLists)
        {
            // Recipes are assigned to a type by asset name prefix, so a recipe matching two
            // prefixes becomes a variant of both types; a type with OnlyWeapon keeps just that one.
            var own = recipes.FindAll(r => r.Def.Asset.name.StartsWith(type.RecipePrefix)
                && (type.OnlyWeapon == null || Contains(r.Title, type.OnlyWeapon) || Contains(r.Def.Asset.name, type.OnlyWeapon)));
            if (own.Count == 0)
            {
                Plugin.Log.LogError("No " + type.Label + " turret recipes found; " + type.ControllerName + " not registered");
                return;
            }

            (CompositeWeaponDataDef Def, string Title) FindWeapon(string weapon)
            {
                // Among weapons matching by title or asset name, the lowest tier wins; a weapon
                // outside every chain also counts as tier 0 and ties keep the order of own.
                var pick = own
                    .Where(r => Contains(r.Title, weapon) || Contains(r.Def.Asset.name, weapon))
                    .OrderBy(r => TierOf(r.Def.AssetGuid, chains))
                    .FirstOrDefault();
                // A default tuple has a null Def, which is how an empty match is detected; the
                // fallback is the first recipe of this type.
                if (pick.Def == null)
                {
                    Plugin.Log.LogWarning(type.Label + ": weapon \"" + weapon + "\" not found; using " + own[0].Title);
                    pick = own[0];
                }
                return pick;
            }

            var defaultWeapon = FindWeapon(type.DefaultWeapon);
            var coreSource = FindWeapon(type.CoreWeapon);

            // The core is cloned from the source weapon's turret core.
            CompositeWeaponModule sourceCore = coreSource.Def.Asset.Data.CoreElement.Asset;
            // The template is cloned from the core-source weapon while the default weapon only
            // decides what is offered; the two may be different recipes.
            GameObject template = PrefabCloner.Clone(
                sourceCore.gameObject,
                "Module_VoidDrones_" + type.Label + "Controller",
                type.CoreGuid);
            template.AddComponent<DroneBayModule>();
            CoreTemplates[type.Type] = template;

            VirtualResources.Add(type.CoreGuid, template);
            // AffectsSecureLobby marks the clone as a session modification for lobby checks.
            RuntimeAssetsRegister.Instance.RegisterAsset(type.CoreGuid, template, SessionModificationEffect.AffectsSecureLobby,
                new RuntimeAssetInfo { Name = template.name, DisplayName = type.ControllerName });
            Sprite icon = IconFactory.ControllerIcon(1);
            // The core copies its category and unlock rarity from the source weapon's original
            // core.
            RegisterCore(type, coreSource.Def.Asset.Data.CoreElement.AssetGuid, icon);

            foreach ((CompositeWeaponDataDef def, string title) in own)
            {
                GUIDUnion baseRecipeGuid = def.AssetGuid;
                var variant = new ControllerVariant
                {
                    Type = type,
                    Guid = VariantGuid(type, baseRecipeGuid),
                    BaseRecipeGuid = baseRecipeGuid,
                    WeaponName = string.IsNullOrEmpty(title) ? def.Asset.name : title,
                    Tier = TierOf(baseRecipeGuid, chains),
                };
                RegisterRecipe(type, variant, def);
                // Stored after registration so that a recipe registration that throws leaves no
                // half-registered variant in the lookup.
                Variants[variant.Guid] = variant;
            }

            int upgradeChains = 0;
            foreach (GUIDUnion[] chain in chains)
            {
                // A chain is mirrored only when every member has a variant of this type; a partly
                // matched chain is skipped so a family never points at a Guid missing from
                // Variants.
                if (!chain.All(g => Variants.ContainsKey(VariantGuid(type, g))))
                {
                    continue;
                }
                // Family keeps the authored chain order, so index 0 is the lowest tier and matches
                // the Tier that TierOf assigned.
                GUIDUnion[] family = chain.Select(g => VariantGuid(type, g)).ToArray();
                foreach (GUIDUnion member in family)
                {
                    Variants[member].Family = family;
                }
                AddUpgradeChain(family);
                upgradeChains++;
            }

            // Every tier of the default weapon's chain is offered, mirrored in loot
            // and at the fabricator.
            ControllerVariant defaultVariant = Variants[VariantGuid(type, defaultWeapon.Def.AssetGuid)];
            // A default weapon outside any chain has no Family, so only its own variant is
            // offered, at tier 0.
            foreach (GUIDUnion tierGuid in defaultVariant.Family ?? new[] { defaultVariant.Guid })
            {
                ControllerVariant tierVariant = Variants[tierGuid];
                tierVariant.Offered = true;
                // Tier is zero-based, so tier 0 is shown as Mk1 and tier 2 as Mk3.
                string mirrorName = string.Format("{0} Mk{1}", type.ControllerName, tierVariant.Tier + 1);
                DroneLoot.AddMirror(tierVariant.BaseRecipeGuid, tierVariant.Guid, mirrorName);
                // Loot feeding this mirror is every turret of the same type and tier, not just the
                // default weapon's chain; for example all Mk2 turrets of this type feed the Mk2
                // controller.
                var fed = new HashSet<GUIDUnion>(
                    Variants.Values.Where(v => v.Type.Type == type.Type && v.Tier == tierVariant.Tier)
                        .Select(v => v.BaseRecipeGuid));
                DroneLoot.AddRule(tierVariant.Guid, string.Format("any {0} Mk{1} turret", type.Label, tierVariant.Tier + 1), fed.Contains);
                DroneUnlocks.Offer(fabricatorLists, tierVariant.Guid, mirrorName, tierVariant.Tier);
            }

            Plugin.Log.LogInfo("Registered " + type.ControllerName + ": " + own.Count + " weapon variants (" + string.Join(", ", own.Select(r => r.Title)) + "), "
                + upgradeChains + " upgrade chains, default " + defaultWeapon.Title + ", core from " + sourceCore.name);
        }

        /// <summary>Every authored recipe for a player-controlled turret, whatever its tier.</summary>
        private static List<(CompositeWeaponDataDef Def, string Title)> PlayerTurretRecipes()
        {
            var recipes = new List<(CompositeWeaponDataDef, string)>();
            foreach (CompositeWeaponDataDef def in ResourceAssetContainer<CompositeWeaponDataContainer, CompositeWeaponData, CompositeWeaponDataDef>.Instance.AssetDescriptions)
            {
                CompositeWeaponData asset = def.Asset;
                CompositeWeaponModule core = asset != null ? asset.Data?.CoreElement?.Asset : null;
                // Only player-controlled turrets with a chair and a "Turret_" asset name count;
                // any null link in asset, data or core skips the entry.
                if (core == null || !core.IsPlayerControlled || core.Chair == null || !asset.name.StartsWith("Turret_"))
                {
                    continue;
                }
                string name = HeaderText(def);
                // A recipe with an empty title is kept, since Contains is false for empty text.
                if (ExcludedNames.Any(excluded => Contains(name, excluded)))
                {
                    continue;
                }
                recipes.Add((def, name));
            }
            return recipes;
        }

        /// <summary>Every authored weapon upgrade chain, each lowest tier first.</summary>
        private static List<GUIDUnion[]> GetUpgradeChains()
        {
            var chains = new List<GUIDUnion[]>();
            // Only entries with at least two assets are chains; single-entry or null lists give no
            // tiers.
            foreach (UpgradableAsset entry in DataTable<UpgradableAssetDataTable>.Instance.UpgradableAssets ?? new UpgradableAsset[0])
            {
                if (entry.Assets != null && entry.Assets.Length > 1)
                {
                    chains.Add(entry.Assets.Select(r => r.AssetGuid).ToArray());
                }
            }
            return chains;
        }

        /// <summary>A weapon's tier within a chain: its index; 0 when the weapon is not in one.</summary>
        private static int TierOf(GUIDUnion recipeGuid, List<GUIDUnion[]> chains)
        {
            foreach (GUIDUnion[] chain in chains)
            {
                // The first chain containing the Guid decides the tier; a Guid in two chains takes
                // the earlier chain's index.
                int index = Array.IndexOf(chain, recipeGuid);
                if (index >= 0)
                {
                    return index;
                }
            }
            return 0;
        }

        /// <summary>
        /// Registers a chain of our variants in the game's own upgrade table.
        /// </summary>
        private static void AddUpgradeChain(GUIDUnion[] family)
        {
            UpgradableAssetDataTable table = DataTable<UpgradableAssetDataTable>.Instance;
            var chain = new UpgradableAsset
            {
                Assets = family.Select(guid => new ResourceAssetRef(guid, false)).ToArray(),
            };
            // The array is rebuilt rather than resized so a null table list still becomes a
            // one-element array.
            table.UpgradableAssets = (table.UpgradableAssets ?? new UpgradableAsset[0]).Append(chain).ToArray();
        }

        /// <summary>Deterministic Guid for a type and weapon combination.</summary>
        public static GUIDUnion VariantGuid(DroneTypeDef type, GUIDUnion baseRecipe)
        {
            // The Guid is an MD5 of "VoidDrones:", the type label and the base recipe Guid,
            // rendered as 32 lowercase hex characters, so the same type and weapon yield the same
            // variant Guid on every run and every client.
            using (var hash = System.Security.Cryptography.MD5.Create())
            {
                byte[] bytes = hash.ComputeHash(Encoding.UTF8.GetBytes("VoidDrones:" + type.Label + ":" + baseRecipe));
                return new GUIDUnion(string.Concat(bytes.Select(b => b.ToString("x2"))));
            }
        }

        /// <summary>The combat card title shown in the build box for a weapon recipe.</summary>
        private static string HeaderText(CompositeWeaponDataDef def)
        {
            try
            {
                return def.ContextInfo?.HeaderText ?? string.Empty;
            }
            catch
            {
                // A failing title lookup must not abort discovery of the other weapons.
                return string.Empty;
            }
        }

        /// <summary>Case-insensitive substring test for weapon names; null- and empty-safe.</summary>
        private static bool Contains(string text, string part)
        {
            // Only text is checked for null or empty; a null part throws from IndexOf.
            return !string.IsNullOrEmpty(text) && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Registers the core module, context info, weapon core and unlock entries.</summary>
        private static void RegisterCore(DroneTypeDef type, GUIDUnion baseCoreGuid, Sprite icon)
        {
            var guid = type.CoreGuid;

            var moduleContainer = ResourceAssetContainer<ModuleContainer, CellModule, ModuleDef>.Instance;
            ModuleDef baseCoreDef = moduleContainer.GetAssetDefById(baseCoreGuid);
            var contextContainer = ResourceAssetContainer<CloneStarObjectContainer, CG.AbstractCloneStarObject, CloneStarObjectDef>.Instance;
            contextContainer.RegisterRuntimeAsset(guid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = guid },
                ContextInfo = Client.Player.Interactions.ContextInfo.Create(icon, type.ControllerName, Description),
            });
            moduleContainer.RegisterRuntimeAsset(guid, new ModuleDef
            {
                Ref = new ModuleRef { AssetGuid = guid },
                Category = baseCoreDef != null ? baseCoreDef.Category : ECategory.CloneProduct,
            });
            var weaponContainer = ResourceAssetContainer<WeaponCoreContainer, CompositeWeaponModule, WeaponCoreDef>.Instance;
            weaponContainer.RegisterRuntimeAsset(guid, new WeaponCoreDef { Ref = new WeaponCoreRef { AssetGuid = guid } });
            RegisterAlwaysUnlocked(guid, baseCoreGuid);
            RegisterForSaves(guid);
        }

        /// <summary>
        /// Registers a game object entry for a Guid unless the container already holds one.
        /// </summary>
        internal static void RegisterForSaves(GUIDUnion guid)
        {
            var goContainer = ResourceAssetContainer<GameObjectContainer, UnityEngine.GameObject, GameObjectDef>.Instance;
            // Skips the registration when the Guid is already known, so repeated calls never add a
            // second entry.
            if (goContainer.TryGetByGuid(guid, out _))
            {
                return;
            }
            goContainer.RegisterRuntimeAsset(guid, new GameObjectDef { Ref = new GameObjectRef { AssetGuid = guid } });
        }

        /// <summary>
        /// Registers the composite weapon, build-menu entry, crafting, and unlock
        /// for one controller variant. The weapon data is a clone of its turret
        /// recipe with its core swapped to the drone type's core.
        /// </summary>
        private static void RegisterRecipe(DroneTypeDef type, ControllerVariant variant, CompositeWeaponDataDef baseDef)
        {
            // Instantiate copies the turret asset, so edits below change only the variant, not the
            // authored turret.
            var variantAsset = UnityEngine.Object.Instantiate(baseDef.Asset);
            variantAsset.name = "CompositeWeapon_VoidDrones_" + type.Label + "_" + baseDef.Asset.name;
            // Keeps the runtime clone from being freed by Unity's unused-asset cleanup while
            // nothing references it.
            variantAsset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            variantAsset.ContainerGuid = variant.Guid;
            // Only the core element is swapped; the other parts of the weapon come from the turret
            // as authored.
            variantAsset.Data.CoreElement = new WeaponCoreRef { AssetGuid = type.CoreGuid };

            VirtualResources.Add(variant.Guid, variantAsset);

            // The recipe title uses Roman-style repetition of 'I': tier 0 gives "MkI", tier 2
            // gives "MkIII"; past tier 2 it keeps adding I's rather than switching to V.
            string title = type.ControllerName + " Mk" + new string('I', variant.Tier + 1);
            var def = new CompositeWeaponDataDef { Ref = new CompositeWeaponDataRef { AssetGuid = variant.Guid } };
            // contextInfo and buildBoxIcon are set through reflection because the definition
            // exposes no setters for them.
            var traverse = Traverse.Create(def);
            traverse.Field("contextInfo").SetValue(Client.Player.Interactions.ContextInfo.Create(IconFactory.ControllerIcon(variant.Tier + 1), title, Description));
            traverse.Field("buildBoxIcon").SetValue(IconFactory.ControllerIcon(variant.Tier + 1));
            def.SetPurchaseCategory(baseDef.Category);
            ResourceAssetContainer<CompositeWeaponDataContainer, CompositeWeaponData, CompositeWeaponDataDef>.Instance.RegisterRuntimeAsset(variant.Guid, def);

            var craftingContainer = ResourceAssetContainer<CraftingDataContainer, UnityEngine.Object, CraftableItemDef>.Instance;
            var craftable = new CraftableItemDef { Ref = new CraftableItemRef { AssetGuid = variant.Guid } };
            // The controller costs exactly what its turret costs when the turret has crafting
            // rules.
            if (craftingContainer.TryGetByGuid(baseDef.AssetGuid, out CraftableItemDef baseCraftable))
            {
                craftable.SetCraftingRules(baseCraftable.CraftingRules);
            }
            else
            {
                craftable.SetCraftingRules(new CraftingRules
                {
                    CanBeRecycled = true,
                    CraftingMethod = CraftMethod.Purchasable,
                    Creation = new ResourceCurrency(ResourceType.Alloy, FallbackAlloyCost),
                    Recycle = new ResourceCurrency(ResourceType.Alloy, FallbackAlloyCost / 2),
                });
            }
            craftingContainer.RegisterRuntimeAsset(variant.Guid, craftable);
            RegisterAlwaysUnlocked(variant.Guid, baseDef.AssetGuid);
        }

        /// <summary>
        /// Unlock entry with the default unlock criteria. The rarity is copied from
        /// another item, unless a rarity other than Common is given.
        /// </summary>
        internal static void RegisterAlwaysUnlocked(GUIDUnion guid, GUIDUnion copyRarityFrom, RarityType rarity = RarityType.Common)
        {
            var container = ResourceAssetContainer<UnlockContainer, UnityEngine.Object, UnlockItemDef>.Instance;
            var def = new UnlockItemDef
            {
                Ref = new UnlockItemRef { AssetGuid = guid },
                UnlockOptions = new UnlockOptions { UnlockCriteria = UnlockCriteriaType.Default },
            };
            // When the source has no unlock entry, rarity stays at the new definition's default.
            if (container.TryGetByGuid(copyRarityFrom, out UnlockItemDef baseUnlock))
            {
                def.rarity = baseUnlock.rarity;
            }
            // An explicit Common cannot override a copied rarity, since Common is also the "not
            // given" value.
            if (rarity != RarityType.Common)
            {
                def.rarity = rarity;
            }
            container.RegisterRuntimeAsset(guid, def);
        }

        /// <summary>
        /// Every non-empty fabricator tier list: survivor and endless, one per tier.
        /// </summary>
        internal static List<(string Purchaser, int Tier, CraftableDataList List)> GetFabricatorLists()
        {
            var runtimeAssets = DataTable<RuntimeAssetTable>.Instance;
            var lists = new List<(string, int, CraftableDataList)>();
            foreach (var source in new[]
            {
                ("Survivor", runtimeAssets.SurvivorFabricatorData),
                ("Endless", runtimeAssets.EndlessFabricatorData),
            })
            {
                FabricatorUpgradeData upgrades = source.Item2;
                if (upgrades == null)
                {
                    continue;
                }
                // Tier is the list index, so a tier whose list is null is skipped without shifting
                // the others' numbers.
                for (int tier = 0; tier < upgrades.FabricatorTiers.Count; tier++)
                {
                    if (upgrades.FabricatorTiers[tier].CraftableDataList != null)
                    {
                        lists.Add((source.Item1, tier, upgrades.FabricatorTiers[tier].CraftableDataList));
                    }
                }
            }
            return lists;
        }

        /// <summary>Whether a fabricator list offers a craftable by Guid.</summary>
        public static bool Offers(CraftableDataList list, GUIDUnion guid)
        {
            foreach (CraftableItem craftable in list.Craftables)
            {
                if (craftable != null && craftable.AssetGuid == guid)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resets a craftable list's runtime data when it exists but is still empty.
        /// </summary>
        internal static void EnsureRuntimeListInitialized(CraftableDataList list)
        {
            var runtime = Traverse.Create(list).Field("runtimeCraftables").GetValue<List<CraftableItem>>();
            // Reset only when the runtime list exists but is empty; a populated list keeps its
            // runtime entries.
            if (runtime != null && runtime.Count == 0)
            {
                list.ResetRuntimeData();
            }
        }
    }
}
