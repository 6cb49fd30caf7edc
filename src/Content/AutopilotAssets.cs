/*
 * Registers the Void Hive Mind module at runtime. Register clones the Auto-Mechanic with the
 * shortest asset name under AutopilotGuid, then reworks the clone: it relabels the lever options,
 * recolours it, adds crystals, hides the enhancement panel and attaches the four Hive Mind
 * behaviours. It then records the clone with the virtual resources, the runtime asset register,
 * the CloneStar and module containers and the save list. RegisterBuildBox then clones that
 * Auto-Mechanic's crate under BoxGuid and links box and module to each other by guid. It also adds
 * the crate's carryable, crafting, unlock, fabricator and loot records. A static flag turns later
 * Register calls into no-ops.
 */
using System.Collections.Generic;
using System.Linq;
using CG.Ship.Modules;
using CG.Ship.Object;
using Client.Player.Interactions;
using HarmonyLib;
using ResourceAssets;
using UI.Core;
using UnityEngine;

namespace VoidDrones.Content
{
    // Registers the "Void Hive Mind", a module cloned from an Auto-Mechanic
    // under its own guid, carrying the lever, status screen, glow and the
    // drone autopilot, together with a build box the Fabricator can make.
    internal static class AutopilotAssets
    {
        // A virtual guid, unused by the game's own assets.
        public static readonly GUIDUnion AutopilotGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b341");
        // A separate build-box guid for the crate.
        public static readonly GUIDUnion BoxGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b342");

        /// <summary>
        /// Shown for both the module and its crate, and used in every log line here.
        /// </summary>
        public const string DisplayName = "Void Hive Mind";
        private const string Description = "WORK IN PROGRESS. A drone-linked brain module wired into the helm. While cruise mode is engaged it flies the ship: it follows your drones, flies to mission objectives, dodges incoming fire, target-locks enemies and collects loot. It can still misjudge tight spaces, so keep someone near the helm. Any helm input takes back control.";

        /// <summary>
        /// Set only after a run that found an Auto-Mechanic, so an early return for a missing base
        /// leaves it false and a later call tries again.
        /// </summary>
        private static bool registered;

        // The lever's focus options.
        public static readonly string[] FocusNames = { "Objectives", "Drones", "Evasive" };
        /// <summary>
        /// Indexed by lever option position in RelabelLever and kept in the same order as
        /// FocusNames; options from index 3 on get the generic "Hive Mind focus" label.
        /// </summary>
        private static readonly string[] FocusDescriptions =
        {
            "Focus: OBJECTIVES - circle the mission objective, then follow drones",
            "Focus: DRONES - stay with the drones, then the objective",
            "Focus: EVASIVE - retreat from enemies and hold for repairs",
        };

        public static void Register(List<(string label, int tier, CraftableDataList list)> fabricatorLists)
        {
            if (registered)
            {
                return;
            }
            var modules = ModuleContainer.Instance;
            // The Auto-Mechanic modules are the base the module is cloned from.
            var autoMechanics = modules.AssetDescriptions
                .Where(def => def?.Asset is AutoMechanicModule)
                .ToList();
            // With no base to clone there is nothing to register, so this returns before the flag
            // is set.
            if (autoMechanics.Count == 0)
            {
                Plugin.Log.LogError("No Auto-Mechanic module found in the game data; the Void Hive Mind is not registered");
                return;
            }
            // The one with the shortest asset name.
            var baseDef = autoMechanics.OrderBy(def => def.Asset.name.Length).First();
            var baseModule = (AutoMechanicModule)baseDef.Asset;
            // The clone is the prefab every spawned Hive Mind is built from, so all the changes
            // below apply to every instance.
            var template = PrefabCloner.Clone(baseModule.gameObject, "Module_VoidDrones_Autopilot", AutopilotGuid);

            // Each helper returns a short note, collected only for the summary log line.
            var leverNote = RelabelLever(template);
            var iconNote = "colours " + HiveMindVisuals.ApplyColours(template) + "; "
                + HiveMindVisuals.AddCrystals(template) + "; "
                + RemoveEnhancementPanel(template);
            // The four behaviours go onto the template, so every spawned module carries them.
            template.AddComponent<HiveMindLever>();
            template.AddComponent<HiveMindStatusScreen>();
            template.AddComponent<HiveMindGlow>();
            template.AddComponent<DroneAutopilot>();
            VirtualResources.Add(AutopilotGuid, template);
            RuntimeAssetsRegister.Instance.RegisterAsset(AutopilotGuid, template, SessionModificationEffect.AddModule,
                new RuntimeAssetInfo { Name = template.name, DisplayName = DisplayName });

            var icon = IconFactory.HiveMindIcon();
            CloneStarObjectContainer.Instance.RegisterRuntimeAsset(AutopilotGuid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = AutopilotGuid },
                ContextInfo = Client.Player.Interactions.ContextInfo.Create(icon, DisplayName, Description),
            });
            modules.RegisterRuntimeAsset(AutopilotGuid, new ModuleDef
            {
                Ref = new ModuleRef { AssetGuid = AutopilotGuid },
                // Same category as the Auto-Mechanic it is cloned from.
                Category = baseDef.Category,
            });
            DroneBayAssets.RegisterForSaves(AutopilotGuid);

            // =================================================================
            // Build box: a clone of the Auto-Mechanic's crate that builds this
            // module.
            // =================================================================
            var boxResult = RegisterBuildBox(baseModule, template, fabricatorLists, icon);
            // Set even when the build box failed, so a module without a crate is not retried.
            registered = true;
            Plugin.Log.LogInfo($"Registered {DisplayName} {AutopilotGuid} from {baseModule.name} "
                + $"({baseDef.AssetGuid}, category {baseDef.Category}; lever: {leverNote}; {boxResult}). "
                + $"Icons: {iconNote}. "
                + $"Auto-Mechanics: {string.Join(", ", autoMechanics.Select(def => def.Asset.name))}");
        }

        // The module's crate: the box names its module by guid and the
        // module its box. Carryable, crafting, unlock and loot records are
        // all registered here.
        private static string RegisterBuildBox(CellModule baseModule, GameObject moduleTemplate,
            List<(string label, int tier, CraftableDataList list)> fabricatorLists, Sprite icon)
        {
            // A module with no BuildBoxRef gives the default GUIDUnion, which the carryable lookup
            // below then resolves or rejects.
            var baseBoxGuid = baseModule.BuildBoxRef?.AssetGuid
                ?? default(GUIDUnion);
            var carryables = CarryableContainer.Instance;
            // Both checks must pass: the guid must be a known carryable and its asset a BuildBox.
            // Otherwise the module stays registered but the method returns "no build box".
            if (!carryables.TryGetByGuid(baseBoxGuid, out var baseDef) || !(baseDef.Asset is BuildBox baseBox))
            {
                Plugin.Log.LogError($"The Auto-Mechanic's build box ({baseBoxGuid}) wasn't found; {DisplayName} can't be built");
                return "no build box";
            }
            var template = PrefabCloner.Clone(baseBox.gameObject, "BuildBox_VoidDrones_HiveMind", BoxGuid);
            var box = template.GetComponent<BuildBox>();
            // The two-way link: the crate spawns this module, and the module points back at this
            // crate.
            box.moduleRef = new CloneStarObjectRef { AssetGuid = AutopilotGuid };
            var module = moduleTemplate.GetComponent<CellModule>();
            module.BuildBoxRef = new CloneStarObjectRef { AssetGuid = BoxGuid };

            VirtualResources.Add(BoxGuid, template);
            RuntimeAssetsRegister.Instance.RegisterAsset(BoxGuid, template, SessionModificationEffect.AddModule,
                new RuntimeAssetInfo { Name = template.name, DisplayName = DisplayName });
            CloneStarObjectContainer.Instance.RegisterRuntimeAsset(BoxGuid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = BoxGuid },
                ContextInfo = Client.Player.Interactions.ContextInfo.Create(icon, DisplayName, Description),
            });
            // The box's carryable record, in the same purchase category as
            // the Auto-Mechanic's box.
            var carryable = new CarryableDef
            {
                Ref = new CarryableRef { AssetGuid = BoxGuid },
            };
            // Buyable in the same purchase category as the Auto-Mechanic's crate.
            carryable.SetPurchaseCategory(baseDef.Category);
            carryables.RegisterRuntimeAsset(BoxGuid, carryable);
            DroneBayAssets.RegisterForSaves(BoxGuid);
            var crafting = CraftingDataContainer.Instance;
            var crafted = new CraftableItemDef
            {
                Ref = new CraftableItemRef { AssetGuid = BoxGuid }
            };
            // The Auto-Mechanic crate's crafting rules, or a recyclable
            // fallback.
            crafted.SetCraftingRules(crafting.TryGetByGuid(baseBoxGuid, out var baseCrafting)
                ? baseCrafting.CraftingRules
                : new CraftingRules { CraftingMethod = CraftMethod.Multiple, CanBeRecycled = true,
                    Creation = new ResourceCurrency(ResourceType.Alloys, 300),
                    Recycle = new ResourceCurrency(ResourceType.Alloys, 150) });
            crafting.RegisterRuntimeAsset(BoxGuid, crafted);
            // The crate unlocks as Epic alongside the base crate, while the module below unlocks
            // as Common alongside the base module.
            DroneBayAssets.RegisterAlwaysUnlocked(BoxGuid, baseBoxGuid, RarityType.Epic);
            DroneBayAssets.RegisterAlwaysUnlocked(AutopilotGuid, baseModule.ContainerGuid, RarityType.Common);
            DroneUnlocks.Offer(fabricatorLists, BoxGuid, DisplayName, 2);
            // Loot: drops alongside the Auto-Mechanic's box, weighted by the config.
            DroneLoot.AddMirror(baseBoxGuid, BoxGuid, DisplayName);
            // The lambda reads the config entry each time it is called, so a changed drop chance
            // applies without registering again.
            DroneLoot.SetWeight(BoxGuid, () => Plugin.HiveMindDropChance.Value);
            // And alongside any build box of the base module's category.
            if (ModuleContainer.Instance.TryGetByGuid(baseModule.ContainerGuid, out var modDef))
            {
                var category = modDef.Category;
                DroneLoot.AddRule(BoxGuid, $"any {category} module build box",
                    g => DroneLoot.IsModuleBox(g, category));
            }
            // The second TryGetByGuid repeats the earlier lookup just to report whether the
            // crafting rules were copied or the fallback was used.
            return $"build box {BoxGuid} from {baseBox.name} ({baseBoxGuid}, purchase category {baseDef.Category}, "
                + $"crafting rules {(crafting.TryGetByGuid(baseBoxGuid, out _) ? "copied" : "fallback")})";
        }

        // Switches off the clone's standing enhancement panel.
        private static string RemoveEnhancementPanel(GameObject template)
        {
            // Passing true also searches inactive children. The method returns at the first match,
            // so only the first object with that name is switched off.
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

        // Gives every lever option its own copy of the interaction info,
        // labelled with the matching focus description.
        private static string RelabelLever(GameObject template)
        {
            int relabeled = 0;
            var levers = new List<string>();
            // Every lever-type clicker on the clone is handled, inactive ones included.
            foreach (var script in template.GetComponentsInChildren<MultiOptionClicker>(true))
            {
                levers.Add($"{script.GetType().Name} {script.name}");
                // interactionInfos is read and written through Harmony's Traverse, since it is
                // reached by field name.
                var traverse = Traverse.Create(script).Field("interactionInfos");
                var infos = traverse.GetValue<Client.Player.Interactions.InteractionInfo[]>();
                if (infos == null || infos.Length == 0)
                {
                    var single = Traverse.Create(script).Field("interactionInfo")
                        .GetValue<Client.Player.Interactions.InteractionInfo>();
                    // A lone interactionInfo is spread over three slots, one per focus. Each slot
                    // gets its own copy below, so the three labels can differ.
                    infos = single != null
                        ? new[] { single, single, single }
                        : null;
                }
                if (infos == null)
                {
                    continue;
                }
                // Null slots stay null in the new array, and they are not counted as relabelled.
                var fixedInfos = new Client.Player.Interactions.InteractionInfo[infos.Length];
                for (int i = 0; i < infos.Length; i++)
                {
                    if (infos[i] == null)
                    {
                        continue;
                    }
                    // A copy per option, so the shared info object stays
                    // untouched.
                    var clone = Object.Instantiate(infos[i]);
                    clone.name = infos[i].name + "_HiveMind";
                    // Keeps Unity's unused-asset unloading from freeing these runtime copies,
                    // which no scene asset references.
                    clone.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    var description = i < FocusDescriptions.Length ? FocusDescriptions[i] : "Hive Mind focus";
                    // When Interactions is null, an empty list stands in, and the copy keeps its
                    // old text.
                    foreach (var interaction in clone.Interactions ?? new List<Client.Player.Interactions.InteractionDescription>())
                    {
                        interaction.Description = Fixed(description);
                    }
                    fixedInfos[i] = clone;
                    relabeled++;
                }
                // Always writes back to interactionInfos, even when the infos came from the single
                // interactionInfo field.
                traverse.SetValue(fixedInfos);
            }
            return $"{relabeled} lever labels on [{string.Join(", ", levers)}]";
        }

        /// <summary>
        /// Wraps text as a localized string whose fallback carries the English focus description.
        /// </summary>
        private static DefaultableLocalizedString Fixed(string text)
        {
            // Clearing the cached string leaves the fallback text in use.
            var result = new DefaultableLocalizedString { FallBackString = text };
            Traverse.Create(result).Field("_string").SetValue(null);
            return result;
        }
    }
}
