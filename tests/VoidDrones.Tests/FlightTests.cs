using System.Linq;
using CG.Game;
using CG.Game.Scenarios;
using CG.Objects;
using CG.Game.SpaceObjects.Controllers;
using CG.Ship.Modules;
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
