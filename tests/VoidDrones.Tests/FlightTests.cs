using System.Linq;
using CG.Game;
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
