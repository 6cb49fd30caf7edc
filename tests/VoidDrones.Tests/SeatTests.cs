using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidDrones.Content;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>The controller seat, through the host's frames: the local player sits in a registered controller.</summary>
    public class SeatTests
    {
        [Fact]
        public void LaunchPilotFlyAndRecall()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var drone = Host.Launch(bay);
            Assert.NotNull(drone);
            Assert.True(drone.LocallyPiloted);
            Assert.NotNull(GameObject.Find("VoidDrones_PilotHud"));
            HostLoop.Run(3f);
            Vector3 before = drone.transform.position;
            Keyboard.current[Plugin.KeyForward.Value].Press();
            HostLoop.Run(1f);
            Keyboard.current[Plugin.KeyForward.Value].Release();
            Assert.True(Vector3.Dot(drone.transform.position - before, drone.transform.forward) > 20f);
            // In flight the cockpit HUD stays shown and the range static is on.
            Assert.True(DroneCockpitHud.Active);
            Assert.NotNull(GameObject.Find("VoidDrones_StaticVolume"));

            // A damaged drone charges the respawn cooldown when it is recalled.
            drone.Craft.ApplyRawDamage(drone.Craft.HitPoints * 0.8f, null);
            Host.Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.RecallDelay.Value + 0.5f);
            Assert.True(drone == null);
            Assert.Null(GameObject.Find("VoidDrones_PilotHud"));
            Host.Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.LaunchDelay.Value + 0.5f);
            Assert.False(DroneController.ByBay.ContainsKey(bay.Weapon.photonView.ViewID));
            Assert.Contains("next drone not ready", host.Output);
        }

        [Fact]
        public void CameraToggleSwitchesToFirstPerson()
        {
            using var host = new Host(load: true);
            var drone = Host.Launch(host.ShipWithController(DroneType.Energy));
            bool firstPerson = DroneChaseCamera.FirstPerson;
            Host.Tap(Plugin.CameraToggleKey.Value);
            Assert.NotEqual(firstPerson, DroneChaseCamera.FirstPerson);
            Assert.Contains("Chase camera created", host.Output);
        }

        [Fact]
        public void MineDropKeyDropsAMine()
        {
            using var host = new Host(load: true);
            var drone = Host.Launch(host.ShipWithController(DroneType.Kinetic));
            Host.Tap(Plugin.MineDropKey.Value);
            HostLoop.Run(0.5f);
            Assert.Contains(Object.FindObjectsOfType<CG.Space.ProximityMine>(), mine => mine.ContainerGuid == DroneMineAssets.GuidFor(DroneType.Kinetic));
        }

        [Fact]
        public void LeavingTheSeatHandsTheDroneBack()
        {
            using var host = new Host(load: true);
            var bay = host.ShipWithController(DroneType.Kinetic);
            var drone = Host.Launch(bay);
            bay.Weapon.TakeoverChair.IsAvailable = true;
            HostLoop.RunFrame();
            Assert.False(drone.LocallyPiloted);
            Assert.True(drone != null);
        }
    }
}
