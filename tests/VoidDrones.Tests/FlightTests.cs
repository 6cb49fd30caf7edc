using System.Linq;
using CG.Game;
using CG.Game.Missions;
using CG.Game.Scenarios;
using CG.Game.SpaceObjects.Controllers;
using CG.Network;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.Ship.VoidJump;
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
        /// <summary>Installs the module in the player ship's first free build socket, as the game installs a built module.</summary>
        private static void Install(CellModule module)
        {
            module.SetSpatialParent(ClientGame.Current.PlayerShip.GetComponentsInChildren<BuildSocket>().First(s => s.Module == null));
        }

        /// <summary>The player ship flown by a powered Void Hive Mind, built from its registered module and installed in a free socket.</summary>
        internal static (PlayerControlledShip ship, CruiseControlModule cruise, DroneBayModule bay) ShipWithHiveMind(Host host)
        {
            var bay = host.ShipWithController(DroneType.Kinetic);
            var ship = ClientGame.Current.PlayerShip;
            // The ship as it stands is taken in (by the voice reports) before the Hive Mind comes aboard.
            HostLoop.Run(0.2f);
            var hiveMind = (CellModule)ObjectFactory.InstantiateSpaceObjectByGUID(AutopilotAssets.AutopilotGuid, ship.transform.position, Quaternion.identity, null);
            Install(hiveMind);
            hiveMind.IsPowered = true;
            HostLoop.RunFrame();
            return (ship, ship.GetModule<CruiseControlModule>(), bay);
        }

        [Fact]
        public void JumpLeverRecallsALaunchedDrone()
        {
            using var host = new Host(load: true);
            var (ship, _, bay) = ShipWithHiveMind(host);
            var jump = ship.GetComponent<VoidJumpSystem>();
            var drive = ship.GetModule<VoidDriveModule>();
            // The crew pulls both engine levers, and the pilot sets the exit vector once the drive is full; the ship's own line for
            // the charged drive is left out, as the Hive Mind says its own.
            for (int i = 0; i < 2; i++) drive.SetEngineCharging(i, true, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, drive.photonView));
            HostLoop.Run(21f);
            Assert.Contains("(EngineChargedEvent) left out", host.Output);
            jump.ExitVectorSet(true);
            var drone = Host.Launch(bay);

            Host.Tap(Plugin.RemoteJumpKey.Value);
            Host.Tap(Plugin.RemoteJumpKey.Value);
            Assert.IsType<VoidJumpAligning>(jump.ActiveState);
            Assert.Contains("Recalled 1 drone(s): void jump started", host.Output);
            HostLoop.Run(Plugin.RecallDelay.Value + 0.5f);
            Assert.True(drone == null);

            // The jump ends in the run's next sector, where the bay launches again.
            var left = ship.Sector;
            HostLoop.Run(8f);
            Assert.NotSame(left, ship.Sector);
            Assert.Same(ship.Sector, Host.Launch(bay).Craft.Sector);
        }

        [Fact]
        public void HiveMindJumpPreparationChargesTheDrive()
        {
            using var host = new Host(load: true);
            var (ship, _, bay) = ShipWithHiveMind(host);
            var jump = ship.GetComponent<VoidJumpSystem>();
            var drive = ship.GetModule<VoidDriveModule>();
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
            // A second Hive Mind is built aboard and left unpowered: it keeps its hands off the engine.
            Install((CellModule)ObjectFactory.InstantiateSpaceObjectByGUID(AutopilotAssets.AutopilotGuid, ship.transform.position, Quaternion.identity, null));

            cruise.VelocityLocked.Value = true;
            HostLoop.Run(20f);
            Assert.True(before - Vector3.Distance(ship.transform.position, target.WorldPosition) > 300f);
            Assert.Contains("renderer(s) taken out of the ship's zone occlusion", host.Output);
            // The crew goes out and is left 1 km behind: the powered Hive Mind keeps the cruise on.
            var player = CG.Game.Player.LocalPlayer.Instance;
            player.IsInSpace = true;
            player.transform.SetParent(null, false);
            player.transform.position = ship.transform.position - ship.transform.forward * 1000f;
            HostLoop.Run(1f);
            Assert.True(cruise.VelocityLocked.Value);
            // While it flies, the pilot's perks raise the ship's top speed; a player taking the helm's chair takes them off.
            Assert.True(ShipPilotHelper.MaxVelocity(ship.Platform, ship.GetModule<ShipEngine>()).z > 100f);
            ((TakeoverChair)ship.GetModule<Helm>().Chair).IsAvailable = false;
            HostLoop.Run(0.1f);
            Assert.Equal(100f, ShipPilotHelper.MaxVelocity(ship.Platform, ship.GetModule<ShipEngine>()).z, 3);
        }

        [Fact]
        public void HiveMindBreaksAwayFromASnipersLock()
        {
            using var host = new Host(load: true);
            var (ship, cruise, _) = ShipWithHiveMind(host);
            cruise.VelocityLocked.Value = true;
            // While the Hive Mind flies the ship, an interceptor ahead takes the ship as its target and aims its sniper attack at it.
            CombatTests.Spawn(CombatTests.Interceptor, ship.transform.position + Vector3.forward * 500f);
            HostLoop.Run(2f);
            Assert.Contains("dodging a big attack (Interceptor_REMNANT_Fighter_Small sniper lock)", host.Output);
        }

        [Fact]
        public void ParkCommandParksTheShipAtItsTarget()
        {
            using var host = new Host(load: true);
            var (_, cruise, _) = ShipWithHiveMind(host);
            cruise.VelocityLocked.Value = true;
            // A fixed step (the autopilot engages there) falls in this time whatever the frames before left over.
            HostLoop.Run(Time.fixedDeltaTime);
            Assert.Contains("1 parkings in open space", host.Chat("/drones park 1"));
            // A trial ends parked and held, or at its time limit.
            for (int i = 0; i < 150 && ParkTest.Active; i++) HostLoop.Run(1f);
            Assert.Contains("Park test done: 1/1 parked, held", host.Output);
        }

        [Fact]
        public void VoiceQueuePlaysItsSecondLine()
        {
            using var host = new Host(load: true);
            var (_, cruise, _) = ShipWithHiveMind(host);
            cruise.VelocityLocked.Value = true;
            // Our voice channel, each frame for 10 s: each line queued plays in its turn, after the one before has ended.
            var heard = new System.Text.StringBuilder();
            for (int i = 0; i < 600; i++, HostLoop.RunFrame()) heard.Append(AutopilotVoice.OursPlaying ? '1' : '0');
            Assert.Contains("Voice line: hivemindon", host.Output);
            Assert.Contains("Voice line: autopiloton", host.Output);
            Assert.Equal(host.Output.Split("Voice line: ").Length - 1, heard.ToString().Split('0', System.StringSplitOptions.RemoveEmptyEntries).Length);
        }

        [Fact]
        public void SwappedControllerCarriesItsNewWeapon()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var socket = ClientGame.Current.PlayerShip.GetComponent<BuildSocketController>().GetSocketForModule(bay.Weapon);
            // The ship's fabricator, at its first tier, lists the other Mk1 turrets, so their controllers can be picked.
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

        [Fact]
        public void CruiseDropsOnTheShipsCollisionButNotOnItsOwnDrone()
        {
            using var host = new Host("[Flight]\nShipClearance = 10\n[Internal]\nConfigVersion = 30\n", load: true);
            var drone = Host.Launch(host.ShipWithController(DroneType.Kinetic));
            var ship = ClientGame.Current.PlayerShip;
            var cruise = ship.GetModule<CruiseControlModule>();
            var rock = new GameObject("Rock");
            rock.AddComponent<BoxCollider>().size = Vector3.one * 30f;
            rock.transform.position = ship.transform.position + ship.transform.forward * 150f;
            // The drone inside the ship's bumper, 12 m clear of the hull; the ship cruises towards the rock.
            drone.transform.position = ship.transform.position + ship.transform.up * 16f;
            ship.Platform.Velocity = ship.transform.forward * 40f;
            cruise.VelocityLocked.Value = true;

            HostLoop.Run(1f);
            Assert.True(cruise.VelocityLocked.Value);
            Assert.DoesNotContain("Cruise mode", host.Output);
            HostLoop.Run(3f);
            Assert.False(cruise.VelocityLocked.Value);
            Assert.Contains("Cruise mode kept on: the bumper brushed Rock", host.Output);
            Assert.Contains("Cruise mode dropped: Rock (Rock) touched the hull (0 m)", host.Output);
        }
    }
}
