using System.Linq;
using CG.Game.SpaceObjects.Controllers;
using CG.Network;
using CG.Objects;
using CG.Ship.Modules;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidDrones.Content;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>The mends of issue 13, through a launched drone and the seat.</summary>
    public class MendTests
    {
        private static DroneController Launch(DroneBayModule bay)
        {
            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.RunFrame();
            Host.Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.LaunchDelay.Value + 0.5f);
            DroneController.ByBay.TryGetValue(bay.Weapon.photonView.ViewID, out var drone);
            return drone;
        }

        [Fact]
        public void BalanceMultipliesTheBayWeaponWhileItServesADrone()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Energy);
            Assert.Contains("Confessor", bay.Variant.WeaponName);
            float damage = bay.Weapon.Damage.Value, fireRate = bay.Weapon.FireRate.Value;
            Assert.NotNull(Launch(bay));
            Assert.Equal(damage * Plugin.ConfessorDamage.Value, bay.Weapon.Damage.Value, 3);
            Assert.Equal(fireRate * Plugin.ConfessorFireRate.Value, bay.Weapon.FireRate.Value, 3);
            Host.Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.RecallDelay.Value + 0.5f);
            Assert.Equal(damage, bay.Weapon.Damage.Value, 3);
        }

        [Fact]
        public void SwarmResonanceOnTheShipRaisesTheDroneDamage()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var ship = CG.Game.ClientGame.Current.PlayerShip;
            float damage = bay.Weapon.Damage.Value;
            var relic = (CarryableObject)ObjectFactory.InstantiateSpaceObjectByGUID(DroneRelics.SwarmResonanceGuid, Vector3.zero, Quaternion.identity, null);
            // The ship's relic socket, or one of its own on a ship without it.
            (ship.GetComponentsInChildren<ModSocket>().FirstOrDefault(socket => socket.name == "RelicSocket") ?? ship.gameObject.AddComponent<ModSocket>()).Payload = relic;
            Assert.NotNull(Launch(bay));
            Assert.Equal(damage * (1f + Plugin.SwarmDamageBonus.Value), bay.Weapon.Damage.Value, 3);
        }

        [Fact]
        public void ARefusedSwapKeepsThePickForTheNextSeatLeave()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var ship = CG.Game.ClientGame.Current.PlayerShip;
            T Part<T>(string name) where T : Component
            {
                var part = new GameObject(name, typeof(PhotonView)).AddComponent<T>();
                part.transform.SetParent(ship.transform);
                return part;
            }
            // The controller sits in a build socket and the other weapon is unlocked this session, as in a run; a ship
            // without its own sockets or fabricator gets them here.
            if (ship.GetComponent<BuildSocketController>() == null)
            {
                ship.gameObject.AddComponent<BuildSocketController>();
                Part<BuildSocket>("Socket").Module = bay.Weapon;
            }
            string installed = bay.Variant.WeaponName;
            var options = DroneWeaponSwap.Options(bay.Variant);
            int pick = options.FindIndex(option => option.Variant != bay.Variant);
            (ship.GetModule<FabricatorModule>() ?? Part<FabricatorModule>("Fabricator")).SessionBasedUnlockPool.Add(options[pick].Variant.BaseRecipeGuid);

            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.RunFrame();
            Host.Tap(Key.Digit1 + pick);
            Assert.Same(options[pick].Variant, bay.PendingWeapon);
            Assert.NotNull(Launch(bay));
            bay.Weapon.TakeoverChair.IsAvailable = true;
            HostLoop.RunFrame();
            Assert.Contains("refused: drone is out", host.Output);
            Assert.Same(options[pick].Variant, bay.PendingWeapon);

            // Back in the seat: recall the drone, then leave.
            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.RunFrame();
            Host.Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.RecallDelay.Value + 0.5f);
            bay.Weapon.TakeoverChair.IsAvailable = true;
            HostLoop.RunFrame();
            Assert.Contains($"{installed} -> {options[pick].Variant.WeaponName}", host.Output);
        }
    }
}
