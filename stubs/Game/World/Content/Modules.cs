// Stand-in for the game's content (not available here): the Auto-Mechanic module and its build box, which the Void Hive Mind is cloned from.
using System.Reflection;
using CG.Ship.Modules;
using CG.Ship.Modules.AutoMechanic;
using CG.Ship.Object;
using Client.Player.Interactions;
using ResourceAssets;
using UnityEngine;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        static partial void Modules()
        {
            var module = ContentKit.Prefab<AutoMechanicModule>("Module_AutoMechanic", "b0a7c2e1d4f6480a9e3c5b7d1f2a4c71",
                "Auto-Mechanic", "Repairs, trims or boosts the ship's systems, as its three-way switch is set.");
            var box = ContentKit.Prefab<BuildBox>("BuildBox_AutoMechanic", "b0a7c2e1d4f6480a9e3c5b7d1f2a4c72",
                "Auto-Mechanic", "A build box: install it in an empty module socket.");
            module.BuildBoxRef = new CloneStarObjectRef { AssetGuid = box.ContainerGuid };
            box.assetGuid = box.ContainerGuid;
            box.moduleRef = new CloneStarObjectRef { AssetGuid = module.ContainerGuid };
            box.gameObject.AddComponent<Client.Ship.Actor.BuildBoxActor>();
            ContentKit.Piece(box.transform, "GFX_BuildBox", new Vector3(1.2f, 1.2f, 1.2f), Vector3.zero, ContentKit.Hull("BuildBox_Props"));

            // The cabinet: base plate, machine casing, the three-way tile decal on its front with a display quad above, the lever, the standing panel.
            var root = module.transform;
            ContentKit.Piece(root, "Module_Base1x1", new Vector3(2f, 0.2f, 2f), new Vector3(0f, 0.1f, 0f), ContentKit.Hull("Module_Base_Paneling"));
            var machine = ContentKit.Node(root, "GFX_Module_AutoMechanic").transform;
            ContentKit.Piece(machine, "GFX_Module_Automechanic_Machine_Main_LOD0", new Vector3(1.2f, 2f, 1f), new Vector3(0f, 1.2f, 0f),
                ContentKit.Material("Automechanic_Reactor_Panels", "HDRP/Lit", ("_BaseColor", new Color(0.5f, 0.15f, 0.1f))),
                ContentKit.Material("Automechanic_Emissive", "HDRP/Lit", ("_BaseColor", Color.white), ("_EmissiveColor", new Color(1f, 0.6f, 0.1f))));
            var panel = ContentKit.Piece(machine, "Automechanic_LoadingBar_Panel", new Vector3(0.9f, 0.5f, 0.05f), new Vector3(0f, 1.4f, 0.52f),
                ContentKit.Material("Automechanic_Metal_Black", "HDRP/Lit", ("_BaseColor", new Color(0.1f, 0.1f, 0.1f)))).transform;
            ContentKit.Piece(panel, "Panel3way_AutoMechanic", new Vector3(0.6f, 0.2f, 0.01f), new Vector3(0f, -0.1f, 0.03f),
                ContentKit.Material("Automechanic_Panel3way_Decal", "HDRP/Unlit", ("_UnlitColor", Color.white)));
            var display = ContentKit.Material("Automechanic_Interface_Display", "HDRP/Unlit", ("_UnlitColor", Color.white));
            display.SetTexture("_UnlitColorMap", new Texture2D(64, 16) { name = "Automechanic_Interface_Available" });
            ContentKit.Piece(panel, "InterfaceQuad_Available", new Vector3(0.5f, 0.12f, 0.002f), new Vector3(0f, 0.12f, 0.03f), display);

            var lever = ContentKit.Piece(machine, "Interactable_MultiSwitch_AutoMechanic", new Vector3(0.1f, 0.4f, 0.1f), new Vector3(0.45f, 1f, 0.6f),
                ContentKit.Material("Lever_Metal_Black", "HDRP/Lit", ("_BaseColor", new Color(0.1f, 0.1f, 0.1f))));
            var clicker = lever.AddComponent<MultiOptionClicker>();
            var infos = new InteractionInfo[3];
            for (var i = 0; i < 3; i++)
            {
                infos[i] = ScriptableObject.CreateInstance<InteractionInfo>();
                infos[i].name = "Interaction_AutoMechanic_" + new[] { "Repair", "Trim", "Thrust" }[i];
                infos[i].Interactions.Add(new InteractionDescription { Description = new DefaultableLocalizedString { FallBackString = "Mode: " + infos[i].name } });
            }
            typeof(MultiOptionClicker).GetField("interactionInfos", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(clicker, infos);
            clicker.InteractionInfo = infos[0];
            lever.AddComponent<AutoMechanicAction>();
            lever.AddComponent<CG.Client.Audio.TriggeredSound>().PrimarySound = new FMODUnity.EventReference { Path = "event:/Interactables/Lever_MultiSwitch" };

            ContentKit.Piece(root, "Enhancement_StandingPanel", new Vector3(0.6f, 1.2f, 0.1f), new Vector3(-0.8f, 0.8f, 0.6f), ContentKit.Hull("Enhancement_Panel_Props"));
            ContentKit.Node(machine, "Light_Automechanic").AddComponent<Light>().color = new Color(1f, 0.6f, 0.1f);
            // The module's own occlusion node, over its renderers.
            module.gameObject.AddComponent<CG.Graphics.OcclusionNode>();

            ModuleContainer.Instance.RegisterRuntimeAsset(module.ContainerGuid, new ModuleDef { Asset = module, Category = ECategory.CloneProduct });
            var carryable = new CarryableDef { Asset = box };
            carryable.SetPurchaseCategory(PurchasableItemSubCategory.ShipModule);
            CarryableContainer.Instance.RegisterRuntimeAsset(box.ContainerGuid, carryable);
            var crafting = new CraftableItemDef { Asset = box };
            crafting.SetCraftingRules(new CraftingRules
            {
                CraftingMethod = CraftMethod.Multiple, CanBeRecycled = true,
                Creation = new ResourceCurrency(ResourceType.Alloy, 350), Recycle = new ResourceCurrency(ResourceType.Alloy, 175),
            });
            CraftingDataContainer.Instance.RegisterRuntimeAsset(box.ContainerGuid, crafting);
            UnlockContainer.Instance.RegisterRuntimeAsset(box.ContainerGuid, new UnlockItemDef { Asset = box, rarity = RarityType.Epic, UnlockOptions = new UnlockOptions() });
            UnlockContainer.Instance.RegisterRuntimeAsset(module.ContainerGuid, new UnlockItemDef { Asset = module, UnlockOptions = new UnlockOptions() });
        }
    }
}
