/*
 * Checks, on a host that ran the game's loading step, that every drone type's controller module,
 * bay variants and drone object are registered. It also checks which weapon each controller tier
 * offers, and that the /drones loot, find, model, ship and weapons commands report that content.
 * Each test builds its own Host in a using block, so each test gets a freshly loaded host and
 * leaves nothing behind when it is disposed. ShipWithController has to run before the commands
 * that read the player's ship or its controller.
 */
using System.Linq;
using CG.Game;
using CG.Network;
using CG.Space;
using ResourceAssets;
using UnityEngine;
using VoidDrones.Content;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>The game's loading step and the /drones commands that read the registered content.</summary>
    public class ContentTests
    {
        /// <summary>
        /// Looks a GUID up in the clone-object container only to learn whether it is there; the
        /// object it finds is thrown away.
        /// </summary>
        private static bool Registered(string guid) => CloneStarObjectContainer.Instance.TryGetByGuid(new GUIDUnion(guid), out _);

        [Fact]
        public void LoadingStepRegistersTheContent()
        {
            using var host = new Host(load: true);
            foreach (DroneTypeDef type in DroneTypeDef.All)
            {
                Assert.NotNull(VirtualResources.Get<DroneBayModule>(type.CoreGuid));
                Assert.NotEmpty(DroneBayAssets.VariantsOf(type.Type, 0));
                // The label is the failure message, so a failed check names the drone type whose
                // object is missing.
                Assert.True(CloneStarObjectContainer.Instance.TryGetByGuid(type.DroneGuid, out _), type.Label);
            }
            // Both mines, the Void Hive Mind, the two relics, the three upgrades and the HOLLOW Carrier.
            foreach (string guid in new[] { "331", "332", "341", "351", "352", "361", "362", "363", "371" })
                Assert.True(Registered("b7e3d1a04c5f4e2a9d16f0c8a2e5b" + guid), guid);
        }

        [Fact]
        public void SupportControllerOffersOnlyTheAbsolver()
        {
            using var host = new Host(load: true);
            // Gathers the Support variants of tiers 0, 1 and 2 into one list. The NotEmpty check
            // matters because Assert.All would pass on an empty list.
            var variants = Enumerable.Range(0, 3).SelectMany(tier => DroneBayAssets.VariantsOf(DroneType.Support, tier)).ToList();
            Assert.NotEmpty(variants);
            Assert.All(variants, v => Assert.Contains("Absolver", v.WeaponName));
            // The Confessor must show up among the Energy variants, so the Absolver check above
            // does not hold merely because every controller has the same weapon.
            Assert.Contains(Enumerable.Range(0, 3).SelectMany(tier => DroneBayAssets.VariantsOf(DroneType.Energy, tier)), v => v.WeaponName.Contains("Confessor"));
        }

        [Fact]
        public void LootFindAndModelReadTheContent()
        {
            using var host = new Host(load: true);
            // In a run, a HOLLOW Reclaimer killed rolls its loot from the run's loot table.
            host.ShipWithController(DroneType.Kinetic);
            var reclaimer = (OrbitObject)ObjectFactory.InstantiateSpaceObjectByGUID(new GUIDUnion("b0a7c2e1d4f6480a9e3c5b7d1f2a4c63"), new Vector3(0f, 0f, 500f), Quaternion.identity, null);
            // Carryables are counted before the kill, so the check only needs the count to grow
            // and does not depend on how many items drop.
            int carryables = Object.FindObjectsOfType<CG.Objects.CarryableObject>().Length;
            // Damage equal to its full hit points destroys it in one call.
            reclaimer.ApplyRawDamage(reclaimer.HitPoints, null);
            Assert.True(Object.FindObjectsOfType<CG.Objects.CarryableObject>().Length > carryables);
            host.Chat("/drones loot");
            // The pattern leaves the text between the loot table name and "reward bucket" free, as
            // long as it contains no semicolon.
            Assert.Matches("Kinetic Void Drone Controller Mk1: LootTable_Survivor_Sector, [^;]*reward bucket", host.Output);
            host.Chat("/drones find benediction");
            Assert.Contains("turret \"Benediction Autocannon\" path=Assets/Data/CompositeWeapons/Turret_Kinetic_Benediction_MK1.asset", host.Output);
            // Chat returns the command's reply, which here points to the log; the model name
            // itself is then looked for in host.Output.
            Assert.Contains("model tree in the BepInEx log", host.Chat("/drones model drone"));
            Assert.Contains("Model Drone_VoidDrones_Kinetic", host.Output);
        }

        [Fact]
        public void ShipAndWeaponsDescribeTheController()
        {
            using var host = new Host(load: true);
            host.ShipWithController(DroneType.Kinetic);
            host.Chat("/drones ship");
            Assert.Contains("Player ship PlayerShip_Frigate(Clone) faction=1", host.Output);
            Assert.Contains("Module_VoidDrones_KineticController", host.Output);
            host.Chat("/drones weapons");
            Assert.Contains("[Drone Bay]", host.Output);
            Assert.Contains("Benediction Autocannon Mk1", host.Output);
        }
    }
}
