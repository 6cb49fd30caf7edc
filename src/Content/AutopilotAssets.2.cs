/*
 * Builds a new helm-linked ship module and its build box at load time by cloning the game's
 * Auto-Mechanic module and build box, giving each its own GUID, and registering both with the
 * game's asset containers, runtime asset register, save tracking, unlocks, fabricator tabs and
 * loot tables. Register drives the flow: it picks the base Auto-Mechanic, clones and alters its
 * prefab, registers the module, then calls RegisterBuildBox, which links module and box by
 * pointing each at the other's GUID. A static flag turns later calls into no-ops once registration
 * has run; when no Auto-Mechanic is found the flag stays unset, so a later call tries again.
 * RelabelLever and Fixed replace the lever's option texts with fixed focus descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Client.Player.Interactions;
using CG.Objects;
using CG.Ship.Modules;
using CG.Ship.Object;
using HarmonyLib;
using ResourceAssets;
using UI.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VoidDrones.Content
{
    internal static class AutopilotAssets
    {
        /// <summary>
        /// Constant GUIDs for the cloned module and its build box; every registration below, and
        /// the cross-references between module and box, use them.
        /// </summary>
        public static readonly GUIDUnion AutopilotGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b341");
        public static readonly GUIDUnion BoxGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b342");

        public const string DisplayName = "Void Hive Mind";
        private const string Description =
            "WORK IN PROGRESS. A drone-linked brain module wired into the helm. While cruise mode is engaged it flies the ship: " +
            "it follows your drones, flies to mission objectives, dodges incoming fire, target-locks enemies and collects loot. " +
            "It can still misjudge tight spaces, so keep someone near the helm. Any helm input takes back control.";

        /// <summary>
        /// Set only at the end of Register, after the module and build box registrations have run.
        /// </summary>
        private static bool registered;

        // Created from the Auto-Mechanic module found in the game data and listed in the given fabricator tabs,
        // so it is built through the normal crafting flow.
        public static void Register(List<(string, int, CraftableDataList)> fabricatorLists)
        {
            // Running again would clone the prefabs a second time and add the same GUIDs to each
            // container again.
            if (registered)
            {
                return;
            }

            var moduleContainer = ResourceAssetContainer<ModuleContainer, CellModule, ModuleDef>.Instance;
            // Null definitions and definitions whose asset is not an AutoMechanicModule are
            // skipped.
            var autoMechanics = moduleContainer.AssetDescriptions.Where(def => def?.Asset is AutoMechanicModule).ToList();
            if (autoMechanics.Count == 0)
            {
                Plugin.Log.LogError("No Auto-Mechanic module found in the game data; the Void Hive Mind is not registered");
                return;
            }

            // The shortest name is the base Auto-Mechanic module and not one of its variants.
            var sample = autoMechanics.OrderBy(def => def.Asset.name.Length).First();
            // The cast cannot fail because the filter above kept only AutoMechanicModule assets;
            // sample is kept as well because its Category and GUID are reused below.
            var baseModule = (AutoMechanicModule)sample.Asset;

            // The module copies the Auto-Mechanic's prefab and adds its own colours, crystals and behaviour.
            var moduleAsset = PrefabCloner.Clone(baseModule.gameObject, "Module_VoidDrones_Autopilot", AutopilotGuid);
            // The lever gets the three focus labels and the Auto-Mechanic's enhancement panel is switched off.
            var leverResult = RelabelLever(moduleAsset);
            // These helpers return text that is used only in the summary log at the end of
            // Register.
            var colours = HiveMindVisuals.ApplyColours(moduleAsset);
            var crystals = HiveMindVisuals.AddCrystals(moduleAsset);
            var panelResult = RemoveEnhancementPanel(moduleAsset);
            // The behaviour components go onto the cloned template, so every module spawned from
            // it carries them.
            moduleAsset.AddComponent<HiveMindLever>();
            moduleAsset.AddComponent<HiveMindStatusScreen>();
            moduleAsset.AddComponent<HiveMindGlow>();
            moduleAsset.AddComponent<DroneAutopilot>();

            VirtualResources.Add(AutopilotGuid, moduleAsset);

            RuntimeAssetsRegister.Instance.RegisterAsset(AutopilotGuid, moduleAsset, SessionModificationEffect.ReTravel, new RuntimeAssetInfo
            {
                Name = moduleAsset.name,
                DisplayName = DisplayName,
            });

            // This definition carries the icon, display name and description; the same icon is
            // passed on for the build box.
            var starObjects = ResourceAssetContainer<CloneStarObjectContainer, CG.AbstractCloneStarObject, CloneStarObjectDef>.Instance;
            var icon = IconFactory.HiveMindIcon();
            starObjects.RegisterRuntimeAsset(AutopilotGuid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = AutopilotGuid },
                ContextInfo = ContextInfo.Create(icon, DisplayName, Description),
            });

            // The module takes the Auto-Mechanic's category instead of defining its own.
            moduleContainer.RegisterRuntimeAsset(AutopilotGuid, new ModuleDef
            {
                Ref = new ModuleRef { AssetGuid = AutopilotGuid },
                Category = sample.Category,
            });
            DroneBayAssets.RegisterForSaves(AutopilotGuid);

            // Runs after the module is registered and also changes the module template's
            // BuildBoxRef; if the box can't be built it only returns a message and registration
            // still completes.
            var buildBoxResult = RegisterBuildBox(baseModule, moduleAsset, fabricatorLists, icon);

            // Set even when the build box step failed, so that step is not retried.
            registered = true;
            Plugin.Log.LogInfo($"Registered {DisplayName} {AutopilotGuid} from {baseModule.name} ({sample.AssetGuid}, category {sample.Category}; " +
                $"lever: {leverResult}; {buildBoxResult}). Icons: colours {colours}; {crystals}; {panelResult}. " +
                $"Auto-Mechanics: {string.Join(", ", autoMechanics.Select(def => def.Asset.name))}");
        }

        // Copies the Auto-Mechanic's build box as a build box for the Hive Mind, with the Auto-Mechanic's
        // purchase category and crafting rules, and offers it in the fabricator tabs.
        private static string RegisterBuildBox(CellModule baseModule, GameObject moduleTemplate,
            List<(string label, int tier, CraftableDataList list)> fabricatorLists, Sprite icon)
        {
            // Without a build box reference the default GUID is used, the lookup below fails and
            // the error path is taken.
            var baseBoxRef = baseModule.BuildBoxRef != null ? baseModule.BuildBoxRef.AssetGuid : default;
            var carryables = ResourceAssetContainer<CarryableContainer, CarryableObject, CarryableDef>.Instance;
            // Fails both when no definition exists for the GUID and when its asset is not a
            // BuildBox.
            if (!carryables.TryGetByGuid(baseBoxRef, out var baseBoxDef) || !(baseBoxDef.Asset is BuildBox baseBox))
            {
                Plugin.Log.LogError($"The Auto-Mechanic's build box ({baseBoxRef}) wasn't found; {DisplayName} can't be built");
                return "no build box";
            }

            // Copy the build box with the module reference pointing at the Hive Mind.
            var boxPrefab = PrefabCloner.Clone(baseBox.gameObject, "BuildBox_VoidDrones_HiveMind", BoxGuid);
            var box = boxPrefab.GetComponent<BuildBox>();
            // The box and module now point at each other: the box to AutopilotGuid here, the
            // module template to BoxGuid just below.
            box.moduleRef = new CloneStarObjectRef { AssetGuid = AutopilotGuid };

            var moduleBase = moduleTemplate.GetComponent<CellModule>();
            moduleBase.BuildBoxRef = new CloneStarObjectRef { AssetGuid = BoxGuid };

            VirtualResources.Add(BoxGuid, boxPrefab);
            RuntimeAssetsRegister.Instance.RegisterAsset(BoxGuid, boxPrefab, SessionModificationEffect.ReTravel,
                new RuntimeAssetInfo { Name = boxPrefab.name, DisplayName = DisplayName });

            var starObjects = ResourceAssetContainer<CloneStarObjectContainer, CG.AbstractCloneStarObject, CloneStarObjectDef>.Instance;
            starObjects.RegisterRuntimeAsset(BoxGuid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = BoxGuid },
                ContextInfo = ContextInfo.Create(icon, DisplayName, Description),
            });

            var boxDef = new CarryableDef
            {
                Ref = new CarryableRef { AssetGuid = BoxGuid },
            };
            // The box keeps the Auto-Mechanic box's purchase category.
            boxDef.SetPurchaseCategory(baseBoxDef.Category);
            carryables.RegisterRuntimeAsset(BoxGuid, boxDef);

            DroneBayAssets.RegisterForSaves(BoxGuid);

            // Copy the Auto-Mechanic's crafting rules, or fall back to a plain plasma recipe.
            var craftingContainer = ResourceAssetContainer<CraftingDataContainer, UnityEngine.Object, CraftableItemDef>.Instance;
            var craftableDef = new CraftableItemDef { Ref = new CraftableItemRef { AssetGuid = BoxGuid } };
            // Crafting rules are looked up under the base box's GUID; without them the fallback
            // costs 300 plasma to craft and returns 150 on recycling.
            var hasBaseRules = craftingContainer.TryGetByGuid(baseBoxRef, out var baseRules);
            craftableDef.SetCraftingRules(hasBaseRules ? baseRules.CraftingRules : new CraftingRules
            {
                CanBeRecycled = true,
                CraftingMethod = CraftMethod.Materials,
                Creation = new ResourceCurrency(ResourceType.Plasma, 300),
                Recycle = new ResourceCurrency(ResourceType.Plasma, 150),
            });
            craftingContainer.RegisterRuntimeAsset(BoxGuid, craftableDef);

            // The box is registered with Uncommon rarity, the module with the default rarity
            // value.
            DroneBayAssets.RegisterAlwaysUnlocked(BoxGuid, baseBoxRef, RarityType.Uncommon);
            DroneBayAssets.RegisterAlwaysUnlocked(AutopilotGuid, baseModule.ContainerGuid, default(RarityType));

            // Puts the box into the fabricator lists that were passed into Register.
            DroneUnlocks.Offer(fabricatorLists, BoxGuid, DisplayName, 2);

            // Any drop rolling the Auto-Mechanic's build box can yield the Hive Mind too.
            DroneLoot.AddMirror(baseBoxRef, BoxGuid, DisplayName);
            // The lambda reads the setting each time the weight is evaluated, not once here, so a
            // changed value takes effect without registering again.
            DroneLoot.SetWeight(BoxGuid, () => Plugin.HiveMindDropChance.Value);

            // Build boxes of modules in the Auto-Mechanic's category roll the Hive Mind too.
            if (ResourceAssetContainer<ModuleContainer, CellModule, ModuleDef>.Instance.TryGetByGuid(baseModule.ContainerGuid, out var baseModuleDef))
            {
                var category = baseModuleDef.Category;
                DroneLoot.AddRule(BoxGuid, $"any {category} module build box", guid => DroneLoot.IsModuleBox(guid, category));
            }

            // Summary text that Register includes in its log line.
            return $"build box {BoxGuid} from {baseBox.name} ({baseBoxRef}, purchase category {baseBoxDef.Category}, " +
                $"crafting rules {(hasBaseRules ? "copied" : "fallback")})";
        }

        // The enhancement-description panel is switched off for the Hive Mind.
        private static string RemoveEnhancementPanel(GameObject template)
        {
            // The true argument includes inactive children; only the first transform with the
            // matching name is switched off.
            foreach (var transform in template.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == "Enhancement_StandingPanel")
                {
                    transform.gameObject.SetActive(false);
                    return "enhancement panel switched off";
                }
            }
            return "enhancement panel not found";
        }

        // The lever labels live in the MultiOptionClicker's interactionInfos field (or its singular interactionInfo
        // field, which is then used for all three options) and are replaced by the Hive Mind's focus descriptions.
        public static readonly string[] FocusNames = { "Objectives", "Drones", "Evasive" };
        private static readonly string[] FocusDescriptions =
        {
            "Focus: OBJECTIVES - circle the mission objective, then follow drones",
            "Focus: DRONES - stay with the drones, then the objective",
            "Focus: EVASIVE - retreat from enemies and hold for repairs",
        };
        private static string RelabelLever(GameObject template)
        {
            var relabeled = 0;
            var components = new List<string>();
            foreach (var clicker in template.GetComponentsInChildren<MultiOptionClicker>(true))
            {
                components.Add(clicker.GetType().Name + " " + clicker.name);
                // The same Traverse handle reads the private interactionInfos field now and writes
                // the copies back at the end of the loop.
                var traverse = Traverse.Create(clicker).Field("interactionInfos");
                var infos = traverse.GetValue<InteractionInfo[]>();
                if (infos == null || infos.Length == 0)   // fall back to the singular field
                {
                    var info = Traverse.Create(clicker).Field("interactionInfo").GetValue<InteractionInfo>();
                    // The one shared info is repeated three times so each option below gets its
                    // own clone with a different label.
                    infos = info != null ? new[] { info, info, info } : null;
                }
                if (infos == null)
                {
                    continue;
                }
                // Slots whose source info is null stay null in the copies array.
                var copies = new InteractionInfo[infos.Length];
                for (var i = 0; i < infos.Length; i++)
                {
                    if (infos[i] == null)
                    {
                        continue;
                    }
                    // The Auto-Mechanic's InteractionInfo assets are cloned, not edited, so the
                    // original module keeps its own texts.
                    var copy = UnityEngine.Object.Instantiate(infos[i]);
                    copy.name = infos[i].name + "_HiveMind";
                    // Keeps Unity from unloading the clone when it unloads unused assets.
                    copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // Options past the third get a generic label; for example index 3 reads "Hive
                    // Mind focus".
                    var label = i < FocusDescriptions.Length ? FocusDescriptions[i] : "Hive Mind focus";
                    // A null Interactions list is treated as empty; the copy is still stored and
                    // counted, with no labels changed.
                    foreach (var interaction in copy.Interactions ?? new List<InteractionDescription>())
                    {
                        interaction.Description = Fixed(label);
                    }
                    copies[i] = copy;
                    relabeled++;
                }
                // The copies always go into interactionInfos, even when they came from the
                // singular field, which is left unchanged.
                traverse.SetValue(copies);
            }
            // Counts relabelled infos, not clickers: one clicker with three options adds 3.
            return $"{relabeled} lever labels on [{string.Join(", ", components)}]";
        }

        // A localized string with the given text as its fallback and no string key.
        private static DefaultableLocalizedString Fixed(string text)
        {
            var value = new DefaultableLocalizedString { FallBackString = text };
            // Clearing the private _string field through reflection leaves FallBackString as the
            // only text set on the value.
            Traverse.Create(value).Field("_string").SetValue(null);
            return value;
        }
    }
}
