using System.Linq;
using CG.Game.Scenarios;
using CG.Game.Scenarios.Actions;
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

        /// <summary>Sits in the bay's seat, launches its drone and lets it come to rest.</summary>
        private static DroneController Launch(DroneBayModule bay)
        {
            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.RunFrame();
            Host.Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.LaunchDelay.Value + 4f);
            return DroneController.ByBay[bay.Weapon.photonView.ViewID];
        }

        /// <summary>An enemy from the game content, spawned into the active sector as the game's scenarios do.</summary>
        private static SpaceCraft Spawn(GUIDUnion guid, Vector3 position) =>
            (SpaceCraft)SpawnUtils.Spawn(new SpawnSetup(new ResourceAssetRef(guid, false)),
                new SpawnHandle(GameSessionManager.ActiveSector, position, Quaternion.identity)).Single();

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
            Assert.Contains(Object.FindObjectsOfType<TMPro.TMP_Text>(), line => line.text.Contains("KILL") && line.text.Contains("REMNANT FIGHTER SMALL"));
        }
    }
}
