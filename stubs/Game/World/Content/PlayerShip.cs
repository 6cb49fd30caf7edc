// Stand-in for the game's content (not available here): the player ship a run starts with, its modules, sockets and hull breaches.
using System.Reflection;
using CG.Game.SpaceObjects.Controllers;
using CG.Graphics;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Ship.Repair;
using CG.Ship.Scanning;
using CG.Ship.Shield;
using CG.Ship.TargetLocking;
using CG.Space;
using Gameplay.Carryables;
using Gameplay.Ship.VoidJump;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;

namespace RuntimeAssets
{
    internal static partial class GameContent
    {
        /// <summary>The player ship: its platform, void jump system, scanner and target locks on the root; its hull's collider; build
        /// sockets holding the engine, cruise control (with its repulsion bumper, 20 m round the hull), helm (with its takeover chair),
        /// void drive (with its lever and charged event), gravity scoop and fabricator, and four empty weapon sockets, in one room with
        /// its occlusion node; the relic socket; the shield; the hull with four breaches, each with its major plate socket.</summary>
        static partial void PlayerShip()
        {
            var ship = ContentKit.Prefab<PlayerControlledShip>("PlayerShip_Frigate", Kit1.Guid(0x200), "Frigate", "The crew's ship.");
            ship.faction = 1;
            ship.HitPoints = 5000f;
            ship.MaxHitPoints.SetBaseValue(5000f);
            ship.Size = 3f;
            DataTable<RuntimeAssetTable>.Instance.PlayerShipRef = new CloneStarObjectRef { AssetGuid = ship.ContainerGuid };
            var root = ship.transform;
            ship.Platform = ship.gameObject.AddComponent<MovingSpacePlatform>();
            ship.gameObject.AddComponent<VoidJumpSystem>();
            ship.gameObject.AddComponent<ScanComponent>();
            ship.gameObject.AddComponent<TargetLockComponent>();
            ship.gameObject.AddComponent<ThrusterBoosterController>();
            ship.gameObject.AddComponent<BuildSocketController>();
            ContentKit.Node(root, "Audio").AddComponent<PlayerShipMovementAudio>();
            var metal = ContentKit.Hull("PlayerShip_Hull");
            var hull = ContentKit.Piece(root, "GFX_PlayerShip_Hull_LOD0", new Vector3(20f, 8f, 50f), Vector3.zero, metal);
            // The hull is on the ships' layer (as the Reclaimer is), which the game's weapons hit.
            hull.layer = 12;
            hull.AddComponent<BoxCollider>().size = new Vector3(20f, 8f, 50f);

            var sockets = ContentKit.Node(root, "BuildSockets").transform;
            var engine = Module<ShipEngine>(ship, sockets, "Module_Engine", new Vector3(0f, 0f, -20f));
            engine.ShipMovementController = ship.Platform;
            var cruise = Module<CruiseControlModule>(ship, sockets, "Module_CruiseControl", new Vector3(0f, 0f, 18f));
            cruise.Engine = engine;
            cruise.ShipRepulsion = ContentKit.Node(cruise.transform, "ShipRepulsion").AddComponent<RepulsionSystem>();
            var bumper = cruise.ShipRepulsion.gameObject.AddComponent<BoxCollider>();
            bumper.center = cruise.ShipRepulsion.transform.InverseTransformPoint(root.position);
            bumper.size = new Vector3(60f, 48f, 90f);
            var helm = Module<Helm>(ship, sockets, "Module_Helm", new Vector3(0f, 0f, 20f));
            helm.Chair = ContentKit.Node(helm.transform, "Interactive_Chair_Helm").AddComponent<TakeoverChair>();
            var drive = Module<VoidDriveModule>(ship, sockets, "Module_VoidDrive", new Vector3(0f, 0f, -15f));
            drive.EngineChargingStates = new bool[2];
            drive.ChargedEvent = ScriptableObject.CreateInstance<CG.Ship.Status.EngineChargedEvent>();
            drive.ChargedEvent.name = "ShipStatus_EngineCharged";
            ContentKit.Node(drive.transform, "Interactable_JumpLever").AddComponent<Client.Player.Interactions.MultiOptionClicker>();
            var scoop = Module<GravityScoopModule>(ship, sockets, "Module_GravityScoop", new Vector3(0f, -3f, 10f));
            for (var i = 0; i < 2; i++)
            {
                var socket = ContentKit.Node(scoop.transform, "CarryablesSocket_" + i).AddComponent<CarryablesSocket>();
                socket.CarryableStoreTransform = socket.transform;
                scoop.CarryablesSockets.Add(socket);
            }
            ContentKit.Node(scoop.transform, "Attractor").AddComponent<CarryableAttractor>();
            var fabricator = Module<FabricatorModule>(ship, sockets, "Module_Fabricator", new Vector3(5f, 0f, 0f));
            fabricator.UpgradeData = DataTable<RuntimeAssetTable>.Instance.SurvivorFabricatorData;
            ContentKit.Node(fabricator.transform, "FabricatorTerminal").AddComponent<UI.Fabricator.FabricatorTerminal>();
            for (var i = 0; i < 4; i++)
                Socket(sockets, "BuildSocket_Weapon_" + i, new Vector3(i % 2 == 0 ? -8f : 8f, 4f, i < 2 ? 10f : -10f));

            ContentKit.Node(root, "RelicSocket").AddComponent<ModSocket>();
            ContentKit.Node(root, "Shield").AddComponent<Shield>();
            sockets.gameObject.AddComponent<OcclusionNode>();

            var damage = ContentKit.Node(root, "Hull").AddComponent<HullDamageController>();
            for (var i = 0; i < 4; i++)
            {
                var breach = ContentKit.Node(damage.transform, "HullBreach_" + i);
                breach.transform.localPosition = new Vector3(i % 2 == 0 ? -9f : 9f, 0f, i < 2 ? 12f : -12f);
                var hullBreach = breach.AddComponent<HullBreach>();
                breach.AddComponent<HullBreachPun>();
                var plate = ContentKit.Node(breach.transform, "MajorPlateSocket");
                plate.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.2f, 1.6f);
                var actor = plate.AddComponent<CarryablesSocketActor>();
                actor.Socket = plate.AddComponent<CarryablesSocket>();
                actor.Socket.CarryableStoreTransform = plate.transform;
                PlateSocketField.SetValue(hullBreach, actor);
                damage.Breaches.Add(hullBreach);
            }
        }

        private static readonly FieldInfo PlateSocketField = typeof(HullBreach).GetField("majorPlateSocket", BindingFlags.Instance | BindingFlags.NonPublic);

        private static BuildSocket Socket(Transform parent, string name, Vector3 position)
        {
            var node = ContentKit.Node(parent, name);
            node.transform.localPosition = position;
            node.AddComponent<PhotonView>();
            return node.AddComponent<BuildSocket>();
        }

        /// <summary>A powered module of the ship in its own build socket, registered under the next GUID after the ship's.</summary>
        private static T Module<T>(PlayerControlledShip ship, Transform sockets, string name, Vector3 position) where T : CellModule
        {
            var socket = Socket(sockets, "BuildSocket_" + name, position);
            var node = ContentKit.Node(socket.transform, name);
            node.AddComponent<PhotonView>();
            var module = node.AddComponent<T>();
            module.ContainerGuid = new GUIDUnion(Kit1.Guid(0x201 + ship.GetComponentsInChildren<CellModule>(true).Length - 1));
            ModuleContainer.Instance.RegisterRuntimeAsset(module.ContainerGuid, new ModuleDef { Asset = module });
            module.Ship = ship;
            module.IsPowered = true;
            socket.Module = module;
            return module;
        }
    }
}
