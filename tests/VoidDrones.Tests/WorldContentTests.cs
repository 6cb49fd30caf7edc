/*
 * Launches drones and spawns run content through the host to check what the plug-in does to the
 * game's objects. It covers the default wing layout on a launched drone, the Extended Wings
 * upgrade widening it, and the fabricator's first tier listing only offered Mk1 controllers with
 * Support under its own tab. It also checks the paint on a controller crate dropped by a destroyed
 * carrier. Wing finds drone parts by name and includes inactive ones, because the layout can hide
 * a wing.
 */
using System.Linq;
using CG.Game.Scenarios;
using CG.Network;
using CG.Objects;
using CG.Ship.Modules;
using CG.Ship.Object;
using CG.Space;
using Photon.Pun;
using UnityEngine;
using VoidDrones.Content;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>The jobs that run on what the game's content holds: paths, wings, sockets, the fabricator and the crates.</summary>
    public class WorldContentTests
    {
        private static readonly GUIDUnion ExtendedWings = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b362");

        /// <summary>
        /// Searches inactive children too, since the default layout switches wing 1 off; n is
        /// appended after "00", so 2 gives "..._002".
        /// </summary>
        private static Transform Wing(DroneController drone, int n) =>
            drone.GetComponentsInChildren<Transform>(true).First(t => t.name == "FrostMorph_TurretWing_DESTROYABLE_00" + n);

        [Fact]
        public void DefaultLayoutAppliesToALaunchedDrone()
        {
            using var host = new Host(load: true);
            var drone = Host.Launch(host.ShipWithController(DroneType.Kinetic));
            Assert.Contains("Layout on Drone_VoidDrones_Kinetic", host.Output);
            // No "NOT FOUND" line means every part the layout names exists on the drone.
            Assert.DoesNotContain("NOT FOUND", host.Output);
            Assert.False(Wing(drone, 1).gameObject.activeSelf);
            Assert.Equal(-6.66f, Wing(drone, 2).localPosition.x, 2);
        }

        [Fact]
        public void ExtendedWingsWidenALaunchedDrone()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            // An upgrade in the controller's socket changes the drone launched from it.
            bay.GetComponentInChildren<ModSocket>(true).Payload = SpawnUtils.SpawnCarryable(ExtendedWings, bay.transform.position, Quaternion.identity);
            var drone = Host.Launch(bay);
            Assert.Equal(Plugin.UpgradeWingsScale.Value, Wing(drone, 2).localScale.x, 3);
            // The wing keeps its default x offset scaled by 1.2: -6.66 × 1.2 = -7.992, checked to
            // two decimals.
            Assert.Equal(-6.66f * 1.2f, Wing(drone, 2).localPosition.x, 2);
        }

        [Fact]
        public void FabricatorFirstTierListsOnlyTheMk1ControllersAndSupportUnderItsTab()
        {
            using var host = new Host(load: true);
            host.ShipWithController(DroneType.Kinetic);
            var fabricator = DroneUnlocks.Fabricator();
            // A recycled Litany controller is learned, but only the offered controllers are built.
            var litany = DroneBayAssets.VariantsOf(DroneType.Kinetic, 0).First(v => v.WeaponName.Contains("Litany"));
            // Adds the Litany controller to the shared unlock pool as recycled. The counts below
            // show that this learning does not add it to the built items.
            fabricator.photonView.RPC("ItemAddedToSharedUnlockPool", RpcTarget.AllBuffered, litany.Guid.AsIntArray(), FabricatorModule.ItemUnlockType.Recycled);
            // Pairs each fabricator item with its controller variant, when it has one, and keeps
            // only the items that are controllers.
            var controllers = fabricator.Items
                .Select(item => (item, variant: DroneBayAssets.TryGetVariant(item.Item.AssetGuid, out var v) ? v : null))
                .Where(p => p.variant != null).ToList();
            Assert.Equal(3, controllers.Count);
            Assert.All(controllers, p => Assert.Equal(0, p.variant.Tier));
            Assert.All(controllers, p => Assert.True(p.variant.Offered));
            // An item sits under the Support subcategory exactly when its variant is a Support
            // controller.
            Assert.All(controllers, p => Assert.Equal(p.variant.Type.Type == DroneType.Support, p.item.Category == ResourceAssets.PurchasableItemSubCategory.Support));
        }

        [Fact]
        public void ControllerCrateDroppedInARunIsPainted()
        {
            using var host = new Host(load: true);
            host.ShipWithController(DroneType.Kinetic);
            var carrier = (SpaceCraft)ObjectFactory.InstantiateSpaceObjectByGUID(HollowCarrierAssets.CarrierGuid, new Vector3(0f, 0f, 500f), Quaternion.identity, null);
            // Registered with the active sector, with one frame run before the kill.
            GameSessionManager.ActiveSector.AddOrbitObject(carrier, true);
            HostLoop.RunFrame();
            carrier.ApplyRawDamage(carrier.HitPoints, null);
            HostLoop.Run(1f);
            // Unity's overloaded == reports a destroyed object as null.
            Assert.True(carrier == null);
            // Beside what the Reclaimer's loot rolls drop, a controller crate.
            var crate = Object.FindObjectsOfType<CompositeWeaponBuildBox>().First(c => DroneBayAssets.TryGetVariant(c.WeaponDataRef.AssetGuid, out _));
            // The first shared material of the crate's first mesh renderer is taken as the shell
            // whose _BaseColor is checked.
            var shell = crate.GetComponentInChildren<MeshRenderer>().sharedMaterials[0];
            Assert.Equal(ControllerStyle.Silver, shell.GetColor("_BaseColor"));
        }
    }
}
