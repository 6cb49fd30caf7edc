/*
 * Drives the mission side of the plug-in through the host's frames. It covers the carrier command,
 * whether entering a mission sector schedules a Recon Sweep, the sweep starting as a mission, and
 * the sweep's calamity bonus and payout once a drone scans its anomaly. It also checks whether the
 * Hive Mind status screen builds its command map. Plugin config entries are always set before the
 * frames that read them. EnterMissionSector gives each call a new sector, so every entry is a
 * fresh sector change.
 */
using System.Collections.Generic;
using System.Linq;
using CG.Game.Missions;
using CG.Network;
using CG.Space;
using ResourceAssets;
using UnityEngine;
using VoidDrones.Content;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>The /drones carrier command, the Recon Sweep's schedule, mission and calamity bonus, and the Hive Mind's status screen and command map.</summary>
    public class JoinTests
    {
        [Fact]
        public void CarrierCommandSpawnsTheCarrier()
        {
            using var host = new Host(load: true);
            host.ShipWithController(DroneType.Kinetic);
            Assert.Contains("/drones carrier: HOLLOW Carrier jumping in", host.Chat("/drones carrier"));
            // The carrier arrives during later frames, so a second of host time runs before it is
            // looked for.
            HostLoop.Run(1f);
            Assert.Contains(Object.FindObjectsOfType<OrbitObject>(), o => o.ContainerGuid == HollowCarrierAssets.CarrierGuid);
        }

        /// <summary>
        /// Static and only ever increased, so sector ids stay distinct across tests in the same
        /// run; the first call uses 1001.
        /// </summary>
        private static int sectorId = 1000;

        /// <summary>Moves the ship into a new mission sector and runs a frame of the host's updates.</summary>
        private static void EnterMissionSector(PlayerControlledShip ship)
        {
            // Each call builds a new sector carrying a SectorObjective; the first call gives Id
            // 1001 and Name "Mission 1001".
            ship.Sector = new GameSessionSector { Id = ++sectorId, Name = "Mission " + sectorId, SectorObjective = new SectorObjective { Objective = new ResourceAssetRef<ScriptableObject>() } };
            HostLoop.RunFrame();
        }

        [Fact]
        public void ReconEnabledDecidesWhetherASweepIsScheduled()
        {
            using var host = new Host(load: true);
            var ship = CG.Game.ClientGame.Current.PlayerShip = host.ShipWithController(DroneType.Kinetic).GetComponentInParent<PlayerControlledShip>();
            // A chance of 1 takes the roll out of play, so only ReconEnabled decides between the
            // two entries below.
            Plugin.ReconChance.Value = 1f;
            Plugin.ReconEnabled.Value = false;
            EnterMissionSector(ship);
            Assert.DoesNotContain("Recon Sweep scheduled", host.Output);
            Plugin.ReconEnabled.Value = true;
            // A second, new sector gives the plug-in another chance to schedule, this time with
            // the flag on.
            EnterMissionSector(ship);
            Assert.Contains("Recon Sweep scheduled", host.Output);
        }

        [Fact]
        public void ScheduledSweepStartsItsMission()
        {
            using var host = new Host(load: true);
            var ship = host.ShipWithController(DroneType.Kinetic).GetComponentInParent<PlayerControlledShip>();
            Plugin.ReconChance.Value = 1f;
            EnterMissionSector(ship);
            // Waits the configured delay, but at least 5 s, plus 1 s of slack; a ReconDelay of 3
            // runs Max(5, 3) + 1 = 6 s.
            HostLoop.Run(Mathf.Max(5f, Plugin.ReconDelay.Value) + 1f);
            Assert.Contains(MissionManager.Instance.ActiveMissions, m => m.ToString() == ReconSweep.MissionName);
        }

        [Fact]
        public void SweepAddsTheReconCalamityBonusAndPaysWhenScanned()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            // One anomaly, no guards, and a control range that reaches it (up to 2500 m out).
            Plugin.ReconSites.Value = 1;
            Plugin.ReconWaveSize.Value = 0;
            Plugin.MaxRange.Value = 3000f;
            Assert.Contains("Recon Sweep", host.Chat("/drones recon"));
            // The 3 compares to three decimal places, so float rounding in the bonus does not fail
            // the check.
            Assert.Equal(Plugin.ReconCalamityTime.Value, CalamityTime.BonusHere, 3);

            // A drone, come to rest after its launch and moved to the anomaly, scans it; the finished sweep ends and pays.
            var drone = Host.Launch(bay);
            HostLoop.Run(3f);
            var sites = new List<Transform>();
            // The first behaviour's marker transforms give the anomaly positions; with ReconSites
            // at 1, sites[0] is the only one.
            MissionManager.Instance.ActiveMissions.Single(m => m.ToString() == ReconSweep.MissionName).BehaviourStates[0].Behaviour.TryGetTransformsForMarkers(ref sites);
            drone.transform.position = sites[0].position;
            // Half a second beyond the scan time lets the scan finish inside the loop.
            HostLoop.Run(Plugin.ReconScanTime.Value + 0.5f);
            Assert.Contains($"complete: +{Plugin.ReconReward.Value} alloys", host.Output);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StatusScreenBuildsTheMapWhenOn(bool on)
        {
            using var host = new Host(load: true);
            var ship = host.ShipWithController(DroneType.Kinetic).GetComponentInParent<PlayerControlledShip>();
            // Set before the module is spawned, because the screen is built during the second of
            // frames that follows.
            Plugin.HiveMindMap.Value = on;
            var module = ObjectFactory.InstantiateSpaceObjectByGUID(AutopilotAssets.AutopilotGuid, Vector3.zero, Quaternion.identity, null);
            module.transform.SetParent(ship.transform);
            HostLoop.Run(1f);
            Assert.Contains("Hive Mind status screen:", host.Output);
            // The map line must be present when on is true and absent when it is false.
            Assert.Equal(on, host.Output.Contains("Hive Mind command map:"));
        }
    }
}
