using System.Linq;
using CG.Game;
using CG.Game.Missions;
using CG.Game.Scenarios;
using CG.Game.SpaceObjects.Controllers;
using CG.Network;
using CG.Objects;
using CG.Ship.Modules;
using CG.Ship.Scanning;
using CG.Space;
using Gameplay.Ship.VoidJump;
using Gameplay.SpacePlatforms;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidDrones.Content;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>The ship, its modules and the drones they change, through the host's frames.</summary>
    public class FlightTests
    {
        /// <summary>Installs the module in a new build socket of the player ship, as the game installs a built module.</summary>
        private static BuildSocket Install(CellModule module)
        {
            var ship = ClientGame.Current.PlayerShip;
            if (ship.GetComponent<BuildSocketController>() == null) ship.gameObject.AddComponent<BuildSocketController>();
            var socket = new GameObject("BuildSocket", typeof(PhotonView)).AddComponent<BuildSocket>();
            socket.transform.SetParent(ship.transform, false);
            socket.transform.position = module.transform.position;
            module.SetSpatialParent(socket);
            return socket;
        }

        private static DroneController Launch(DroneBayModule bay)
        {
            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.RunFrame();
            Host.Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.LaunchDelay.Value + 0.5f);
            DroneController.ByBay.TryGetValue(bay.Weapon.photonView.ViewID, out var drone);
            return drone;
        }

        /// <summary>Spawns the carryable by its GUID, as the game does, and fits it in the socket.</summary>
        private static void Fit(GUIDUnion guid, ModSocket socket)
        {
            socket.Payload = SpawnUtils.SpawnCarryable(guid, socket.transform.position, Quaternion.identity);
        }

        /// <summary>
        /// The player ship flown by a powered Void Hive Mind: a moving platform, an engine, cruise control and a scanner, and
        /// the Hive Mind built from its registered module and installed in a socket.
        /// </summary>
        private static (PlayerControlledShip ship, CruiseControlModule cruise, DroneBayModule bay) ShipWithHiveMind(Host host)
        {
            var bay = host.ShipWithController(DroneType.Kinetic);
            var ship = ClientGame.Current.PlayerShip;
            ship.gameObject.AddComponent<ScanComponent>();
            var engine = new GameObject("Engine", typeof(PhotonView)).AddComponent<ShipEngine>();
            engine.transform.SetParent(ship.transform, false);
            ship.Platform = engine.ShipMovementController = ship.gameObject.AddComponent<MovingSpacePlatform>();
            var cruise = new GameObject("CruiseControl", typeof(PhotonView)).AddComponent<CruiseControlModule>();
            cruise.transform.SetParent(ship.transform, false);
            cruise.Engine = engine;
            // The ship as it stands is taken in (by the voice reports) before the Hive Mind comes aboard.
            HostLoop.Run(0.2f);
            var hiveMind = (CellModule)ObjectFactory.InstantiateSpaceObjectByGUID(AutopilotAssets.AutopilotGuid, ship.transform.position, Quaternion.identity, null);
            Install(hiveMind);
            hiveMind.IsPowered = true;
            HostLoop.RunFrame();
            return (ship, cruise, bay);
        }

        /// <summary>The ship's jump system and a powered void drive with two engines.</summary>
        private static (VoidJumpSystem jump, VoidDriveModule drive) JumpDrive(PlayerControlledShip ship)
        {
            var jump = ship.gameObject.AddComponent<VoidJumpSystem>();
            var drive = new GameObject("VoidDrive", typeof(PhotonView)).AddComponent<VoidDriveModule>();
            drive.transform.SetParent(ship.transform, false);
            drive.EngineChargingStates = new bool[2];
            drive.IsPowered = true;
            return (jump, drive);
        }

        [Fact]
        public void UpgradeAndRelicChangeALaunchedDrone()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var plating = CarryableContainer.Instance.AssetDescriptions.First(d => d.Asset != null && d.Asset.name == "Mod_VoidDrones_Plating").AssetGuid;
            Fit(plating, bay.GetComponentInChildren<ModSocket>(true));
            var relicSocket = new GameObject("RelicSocket").AddComponent<ModSocket>();
            relicSocket.transform.SetParent(ClientGame.Current.PlayerShip.transform, false);
            Fit(DroneRelics.SwarmResonanceGuid, relicSocket);

            var drone = Launch(bay);
            Assert.Contains(DroneUpgrade.Plating, drone.Upgrades);
            Assert.Contains($"x{Plugin.DroneHealthMultiplier.Value * (1f + Plugin.UpgradePlatingHealth.Value):0.00} health", host.Output);
            Assert.Contains($"cooldown {Plugin.BoostCooldown.Value / Plugin.SwarmBoostRecharge.Value:0.#} s", host.Output);
        }

        [Fact]
        public void JumpLeverRecallsALaunchedDrone()
        {
            using var host = new Host(load: true);
            var (ship, _, bay) = ShipWithHiveMind(host);
            var (jump, drive) = JumpDrive(ship);
            // The crew pulls both engine levers, and the pilot sets the exit vector once the drive is full.
            for (int i = 0; i < 2; i++) drive.SetEngineCharging(i, true, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, drive.photonView));
            HostLoop.Run(21f);
            jump.ExitVectorSet(true);
            var drone = Launch(bay);

            Host.Tap(Plugin.RemoteJumpKey.Value);
            Host.Tap(Plugin.RemoteJumpKey.Value);
            Assert.IsType<VoidJumpAligning>(jump.ActiveState);
            Assert.Contains("Recalled 1 drone(s): void jump started", host.Output);
            HostLoop.Run(Plugin.RecallDelay.Value + 0.5f);
            Assert.True(drone == null);
        }

        [Fact]
        public void HiveMindJumpPreparationChargesTheDrive()
        {
            using var host = new Host(load: true);
            var (ship, _, bay) = ShipWithHiveMind(host);
            var (jump, drive) = JumpDrive(ship);
            var mission = new Mission(null, new MissionBehaviour[] { new ChargeVoidDrive() });
            mission.BehaviourStates[0].SetPhase(MissionPhase.InProgress, true);
            MissionManager.Instance.ActiveMissions.Add(mission);
            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.Run(1f);

            // The operator in the controller asks for the preparation; the Hive Mind charges the drive and sets the exit vector.
            Host.Tap(Plugin.RemoteJumpKey.Value);
            HostLoop.Run(25f);
            Assert.True(drive.IsFullyCharged);
            Assert.True(jump.IsExitVectorSet());
        }

        [Fact]
        public void HiveMindInCruiseModeFliesTheShipToItsTarget()
        {
            using var host = new Host(load: true);
            var (ship, cruise, _) = ShipWithHiveMind(host);
            var target = new GameObject("Derelict").AddComponent<OrbitObject>();
            target.transform.position = ship.transform.position + new Vector3(400f, 0f, 1500f);
            ship.Sector.AddOrbitObject(target, true);
            float before = Vector3.Distance(ship.transform.position, target.WorldPosition);

            cruise.VelocityLocked.Value = true;
            HostLoop.Run(20f);
            Assert.True(before - Vector3.Distance(ship.transform.position, target.WorldPosition) > 300f);
        }

        [Fact]
        public void VoiceQueuePlaysItsSecondLine()
        {
            using var host = new Host(load: true);
            var (_, cruise, _) = ShipWithHiveMind(host);
            cruise.VelocityLocked.Value = true;
            HostLoop.Run(10f);
            Assert.Contains("Voice line: hivemindon", host.Output);
            Assert.Contains("Voice line: autopiloton", host.Output);
            // The first line ends after its length, so the second is played rather than dropped, and ends too.
            Assert.DoesNotContain("dropped", host.Output);
            Assert.False(AutopilotVoice.OursPlaying);
        }

        [Fact]
        public void SwappedControllerCarriesItsNewWeapon()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var socket = Install(bay.Weapon);
            // A tier 1 fabricator lists the other Mk1 turrets, so their controllers can be picked.
            var fabricator = new GameObject("Fabricator", typeof(PhotonView)).AddComponent<FabricatorModule>();
            fabricator.transform.SetParent(ClientGame.Current.PlayerShip.transform);
            fabricator.CurrentCraftableDataList = DataTable<RuntimeAssetTable>.Instance.SurvivorFabricatorData.FabricatorTiers[0].CraftableDataList;
            var options = DroneWeaponSwap.Options(bay.Variant);
            int pick = options.FindIndex(o => o.Variant != bay.Variant && o.Available);
            var target = options[pick].Variant;

            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.RunFrame();
            Host.Tap(Key.Digit1 + pick);
            bay.Weapon.TakeoverChair.IsAvailable = true;
            HostLoop.Run(1f);

            Assert.True(bay == null);
            Assert.Equal(target, socket.Module.GetComponent<DroneBayModule>().Variant);
        }
    }
}
