using System.Linq;
using CG.Game.Scenarios;
using CG.Game.Scenarios.Actions;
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
        private static readonly GUIDUnion Interceptor = new GUIDUnion("b0a7c2e1d4f6480a9e3c5b7d1f2a4c61");
        private static readonly GUIDUnion Reclaimer = new GUIDUnion("b0a7c2e1d4f6480a9e3c5b7d1f2a4c63");

        /// <summary>Sits in the bay's seat (picking the equipment on the menu's key, if given), launches its drone and lets it come to rest.</summary>
        private static DroneController Launch(DroneBayModule bay, Key equipment = Key.None)
        {
            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.RunFrame();
            if (equipment != Key.None) Host.Tap(equipment);
            Host.Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.LaunchDelay.Value + 4f);
            return DroneController.ByBay[bay.Weapon.photonView.ViewID];
        }

        /// <summary>
        /// An enemy from the game content, spawned into the active sector as the game's scenarios do. Its guns are held: its
        /// return fire is not what these tests look at.
        /// </summary>
        private static SpaceCraft Spawn(GUIDUnion guid, Vector3 position)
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
            // A Kinetic drone, handed back when its pilot leaves the seat, and a Support drone launched the other way...
            var kineticBay = host.ShipWithController(DroneType.Kinetic);
            kineticBay.Weapon.transform.position = new Vector3(60f, 5f, 0f);
            var damaged = Launch(kineticBay);
            kineticBay.Weapon.TakeoverChair.IsAvailable = true;
            var supportBay = host.ShipWithController(DroneType.Support);
            var support = Launch(supportBay);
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

            // The smallest hull the weld needs: a plate of the ship in the beam's path, with a minor breach on it.
            var ship = supportBay.GetComponentInParent<PlayerControlledShip>();
            var plate = new GameObject("Hull_Plate") { layer = 13 };
            plate.transform.SetParent(ship.transform, false);
            plate.transform.position = support.Muzzle.position + support.Muzzle.forward * 20f;
            plate.AddComponent<BoxCollider>().size = new Vector3(20f, 20f, 20f);
            var breach = new GameObject("Breach").AddComponent<HullBreach>();
            breach.transform.SetParent(plate.transform, false);
            breach.State.condition = BreachCondition.Minor;
            (ship.GetComponentInChildren<HullDamageController>(true) ?? ship.gameObject.AddComponent<HullDamageController>()).Breaches.Add(breach);
            HostLoop.Run(Plugin.WeldTime.Value + 0.5f);
            Mouse.current.leftButton.Release();
            HostLoop.RunFrame();
            Assert.Equal(BreachCondition.Mended, breach.State.condition);
        }

        [Fact]
        public void SpottingLocksTheEnemyAimedAt()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var ship = bay.GetComponentInParent<PlayerControlledShip>();
            var locks = ship.GetComponent<TargetLockComponent>() ?? ship.gameObject.AddComponent<TargetLockComponent>();
            var drone = Launch(bay);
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
            var drone = Launch(bay);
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
            Launch(host.ShipWithController(DroneType.Kinetic));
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
        public void DroneMissileHitsItsTarget()
        {
            using var host = new Host(load: true);
            host.Chat("/drones unlock on");
            try
            {
                // The menu's second equipment tile: the Homing Missile.
                var drone = Launch(host.ShipWithController(DroneType.Kinetic), Key.Digit5);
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
            var drone = Launch(host.ShipWithController(DroneType.Kinetic));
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
            var drone = Launch(host.ShipWithController(DroneType.Kinetic));
            var enemy = Spawn(Reclaimer, CG.Game.ClientGame.Current.PlayerShip.WorldPosition + Vector3.up * 150f);
            drone.transform.rotation = Quaternion.LookRotation(enemy.WorldPosition - drone.Muzzle.position);
            Mouse.current.leftButton.Press();
            HostLoop.Run(1f);
            Mouse.current.leftButton.Release();
            HostLoop.RunFrame();
            Assert.True(enemy.HitPoints < enemy.MaxHitPoints.Value);
            Assert.Equal(drone.Craft, enemy.GetComponent<Gameplay.NPC.AI.NpcAI>().HighestAggroEnemy);
        }
    }
}
