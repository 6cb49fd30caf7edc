using System.Linq;
using CG.Game.Scenarios;
using CG.Game.Scenarios.Actions;
using CG.Network;
using CG.Ship.Hull;
using CG.Ship.Repair;
using CG.Ship.TargetLocking;
using CG.Space;
using ResourceAssets;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidDrones.Content;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>Drone combat through the host's frames: shots, kills, death, mines, missiles and the Support beam.</summary>
    public class CombatTests
    {
        /// <summary>The game content's REMNANT interceptor (300 HP) and HOLLOW Reclaimer (6000 HP).</summary>
        internal static readonly GUIDUnion Interceptor = new GUIDUnion("b0a7c2e1d4f6480a9e3c5b7d1f2a4c61");
        private static readonly GUIDUnion Reclaimer = new GUIDUnion("b0a7c2e1d4f6480a9e3c5b7d1f2a4c63");

        /// <summary>
        /// An enemy from the game content, spawned into the active sector as the game's scenarios do. Its guns are held: its
        /// return fire is not what these tests look at.
        /// </summary>
        internal static SpaceCraft Spawn(GUIDUnion guid, Vector3 position)
        {
            var enemy = (SpaceCraft)SpawnUtils.Spawn(new SpawnSetup(new ResourceAssetRef(guid, false)),
                new SpawnHandle(GameSessionManager.ActiveSector, position, Quaternion.identity)).Single();
            foreach (var gun in enemy.GetComponentsInChildren<Gameplay.NPC.NpcWeapon>()) gun.enabled = false;
            return enemy;
        }

        [Fact]
        public void SupportBeamHealsADroneAndWeldsABreach()
        {
            using var host = new Host(load: true);
            // A Kinetic drone (from a ship clear of the other's hull), handed back when its pilot leaves the seat, and a Support
            // drone launched the other way...
            var kineticBay = host.ShipWithController(DroneType.Kinetic);
            kineticBay.GetComponentInParent<PlayerControlledShip>().transform.position = new Vector3(200f, 0f, 0f);
            var damaged = Host.Launch(kineticBay);
            kineticBay.Weapon.TakeoverChair.IsAvailable = true;
            var supportBay = host.ShipWithController(DroneType.Support);
            // An interceptor's volley on the ship's left side, which opens breaches there; it is gone before the drone comes out.
            var breaches = supportBay.GetComponentInParent<PlayerControlledShip>().GetComponentInChildren<HullDamageController>().Breaches;
            var enemy = Spawn(Interceptor, breaches[0].transform.position + Vector3.left * 200f);
            foreach (var gun in enemy.GetComponentsInChildren<Gameplay.NPC.NpcWeapon>()) gun.enabled = true;
            HostLoop.Run(1f);
            Object.Destroy(enemy.gameObject);
            var support = Host.Launch(supportBay);
            // ...which its pilot turns off its controller's line, and the damaged drone comes into its sights.
            for (int i = 0; i < 60; i++)
            {
                Mouse.current.delta.Set(new Vector2(10f, 0f));
                HostLoop.RunFrame();
            }
            HostLoop.Run(1f);
            damaged.transform.position = support.Muzzle.position + support.Muzzle.forward * 40f;
            damaged.Craft.ApplyRawDamage(damaged.Craft.MaxHitPoints.Value / 2f, null);
            float half = damaged.Craft.HitPoints;
            Mouse.current.leftButton.Press();
            HostLoop.Run(1f);
            Assert.True(damaged.Craft.HitPoints > half);

            // The weld: the beam on a breach the volley opened, a minor one.
            var breach = breaches.First(b => b.State.condition == BreachCondition.Minor);
            support.transform.SetPositionAndRotation(breach.transform.position + Vector3.left * 40f, Quaternion.LookRotation(Vector3.right));
            HostLoop.Run(Plugin.WeldTime.Value + 0.5f);
            Mouse.current.leftButton.Release();
            HostLoop.RunFrame();
            Assert.Equal(BreachCondition.Mended, breach.State.condition);

            // A repair plate, sent to the breach gone major, comes off the stocked slot of the controller's shelf.
            var plate = ObjectFactory.InstantiateSpaceObjectByGUID(DroneSupport.PlatePrefab.GetComponent<CG.Objects.CarryableObject>().ContainerGuid, Vector3.zero, Quaternion.identity, null);
            DroneSupport.ShelfActors(supportBay)[0].Socket.TryInsertCarryable((CG.Objects.CarryableObject)plate);
            breach.SetCondition(BreachCondition.Major);
            DroneEquipment.Select(supportBay, Equipment.RepairPlate);
            Host.Tap(Plugin.MineDropKey.Value);
            Assert.Equal(0, DroneSupport.PlatesOnShelf(supportBay));
            HostLoop.Run(5f);
            Assert.True(DroneSupport.HasPlate(breach));
        }

        [Fact]
        public void SpottingLocksTheEnemyAimedAt()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var ship = bay.GetComponentInParent<PlayerControlledShip>();
            var locks = ship.GetComponent<TargetLockComponent>();
            var drone = Host.Launch(bay);
            var aimed = Spawn(Interceptor, drone.Muzzle.position + drone.Muzzle.forward * 400f);
            var aside = Spawn(Interceptor, drone.Muzzle.position + drone.Muzzle.forward * 400f + drone.transform.right * 200f);
            Host.Tap(Plugin.SpotKey.Value);
            Assert.True(locks.IsTargetLocked(aimed));
            Assert.False(locks.IsTargetLocked(aside));
        }

        [Fact]
        public void DroneShotToZeroIsGoneAndChargesTheRespawnCooldown()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var drone = Host.Launch(bay);
            var enemy = Spawn(Interceptor, drone.Muzzle.position + drone.Muzzle.forward * 300f);
            drone.Craft.ApplyHitDamage(drone.Craft.HitPoints, enemy, default, drone.transform.position, drone.transform.rotation, false);
            HostLoop.RunFrame();
            Assert.True(drone == null);
            Assert.True(DroneCooldowns.Remaining(bay.Weapon.photonView.ViewID) > 0f);
        }

        [Fact]
        public void MineSetOffByAnEnemyInItsRangeDamagesIt()
        {
            using var host = new Host(load: true);
            Host.Launch(host.ShipWithController(DroneType.Kinetic));
            Host.Tap(Plugin.MineDropKey.Value);
            var mine = Object.FindObjectsOfType<ProximityMine>().Single(m => m.GetComponent<DroneMine>() != null);
            var enemy = Spawn(Reclaimer, mine.WorldPosition + Vector3.right * 400f);
            float blast = mine.GetComponent<CG.Game.SpaceObjects.Controllers.ProximityMineController>().Damage.Value;
            float before = enemy.HitPoints;
            HostLoop.Run(8f);
            Assert.True(mine == null);
            Assert.True(before - enemy.HitPoints >= blast);
        }

        [Fact]
        public void MineRemovedMidBurstStopsItsFiringLoop()
        {
            // The mine's lifetime runs out while its first burst, half a second after its lock, is under way.
            using var host = new Host("[Mine]\nLifetime = 0.7\n[Internal]\nConfigVersion = 30\n", load: true);
            Host.Launch(host.ShipWithController(DroneType.Kinetic));
            Host.Tap(Plugin.MineDropKey.Value);
            var mine = Object.FindObjectsOfType<ProximityMine>().Single(m => m.GetComponent<DroneMine>() != null);
            Spawn(Reclaimer, mine.WorldPosition + Vector3.right * 400f);
            HostLoop.Run(0.6f);
            var loop = HarmonyLib.Traverse.Create(mine.GetComponent<DroneMineBeam>()).Field<FMOD.Studio.EventInstance>("burstLoop").Value;
            Assert.True(loop.isValid());
            HostLoop.Run(0.5f);
            Assert.True(mine == null);
            loop.getPlaybackState(out var state);
            Assert.Equal(FMOD.Studio.PLAYBACK_STATE.STOPPED, state);
        }

        [Fact]
        public void DroneMissileHitsItsTarget()
        {
            using var host = new Host(load: true);
            host.Chat("/drones unlock on");
            try
            {
                // The menu's second equipment tile, picked in the seat: the Homing Missile.
                var bay = host.ShipWithController(DroneType.Kinetic);
                bay.Weapon.TakeoverChair.IsAvailable = false;
                HostLoop.RunFrame();
                Host.Tap(Key.Digit5);
                var drone = Host.Launch(bay);
                // The drone comes to rest.
                HostLoop.Run(4f);
                var enemy = Spawn(Reclaimer, drone.Muzzle.position + drone.Muzzle.forward * 500f);
                float before = enemy.HitPoints;
                Host.Tap(Plugin.MineDropKey.Value);
                HostLoop.Run(5f);
                Assert.True(before - enemy.HitPoints >= 400f * Plugin.MissileDamage.Value);
            }
            finally
            {
                host.Chat("/drones unlock off");
            }
        }

        [Fact]
        public void DroneKillsAnEnemyAndTheFeedHasItsLine()
        {
            using var host = new Host(load: true);
            var drone = Host.Launch(host.ShipWithController(DroneType.Kinetic));
            // The drone comes to rest.
            HostLoop.Run(4f);
            var enemy = Spawn(Interceptor, drone.Muzzle.position + drone.Muzzle.forward * 300f);
            Mouse.current.leftButton.Press();
            HostLoop.Run(6f);
            Mouse.current.leftButton.Release();
            HostLoop.RunFrame();
            Assert.True(enemy == null);
            // The feed's record of a kill scored from this seat, which shows its KILL line.
            Assert.Contains($"Drone kill for player {Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber}: REMNANT Fighter Small", host.Output);
        }

        [Fact]
        public void EnemyShotByADroneTurnsItsAggroOnTheDrone()
        {
            // Drones drawn only by the hits they land: the enemy sits nearer the ship than the drone.
            using var host = new Host("[Enemies]\nDroneTargetRange = 0\n[Internal]\nConfigVersion = 30\n", load: true);
            var drone = Host.Launch(host.ShipWithController(DroneType.Kinetic));
            var enemy = Spawn(Reclaimer, CG.Game.ClientGame.Current.PlayerShip.WorldPosition + Vector3.up * 150f);
            drone.transform.rotation = Quaternion.LookRotation(enemy.WorldPosition - drone.Muzzle.position);
            Mouse.current.leftButton.Press();
            HostLoop.Run(1f);
            Mouse.current.leftButton.Release();
            HostLoop.RunFrame();
            Assert.True(enemy.HitPoints < enemy.MaxHitPoints.Value);
            Assert.Equal(drone.Craft, enemy.GetComponent<Gameplay.NPC.AI.NpcAI>().HighestAggroEnemy);
        }

        [Fact]
        public void ShotOnACarrierClawLowersTheCarriersHealth()
        {
            using var host = new Host(load: true);
            var drone = Host.Launch(host.ShipWithController(DroneType.Kinetic));
            HostLoop.Run(4f);
            var carrier = Spawn(HollowCarrierAssets.CarrierGuid, drone.Muzzle.position + drone.Muzzle.forward * 300f);
            // The carrier moved so that its left claw, a destroyable part, sits on the drone's aim.
            Transform claw = carrier.transform.Find("GFX_Reclaimer_Claw_L");
            carrier.transform.position += drone.Muzzle.position + drone.Muzzle.forward * 300f - claw.position;
            HostLoop.RunFrame();
            float before = carrier.HitPoints;
            Mouse.current.leftButton.Press();
            HostLoop.Run(1f);
            Mouse.current.leftButton.Release();
            HostLoop.RunFrame();
            Assert.True(carrier.HitPoints < before);
        }
    }
}
