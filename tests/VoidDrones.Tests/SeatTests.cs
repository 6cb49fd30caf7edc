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
            // Between physics steps the shown pose blends on: the drone moves in every frame.
            for (int i = 0; i < 6; i++)
            {
                Vector3 shown = drone.transform.position;
                HostLoop.RunFrame();
                Assert.NotEqual(shown, drone.transform.position);
            }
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
            // Past the launch boost the view doesn't shake.
            HostLoop.Run(3f);
            var camera = Camera.main.transform;
            float before = Vector3.Distance(camera.position, drone.transform.position);
            Host.Tap(Plugin.CameraToggleKey.Value);
            float after = Vector3.Distance(camera.position, drone.transform.position);
            // One view chases from behind and above the drone, the other sits on its nose.
            Assert.Equal(new Vector2(Plugin.CameraHeight.Value, Plugin.CameraDistance.Value).magnitude, Mathf.Max(before, after), 1);
            Assert.Equal(Mathf.Abs(drone.Muzzle.localPosition.z - Plugin.FirstPersonBack.Value), Mathf.Min(before, after), 1);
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
            // The view goes back to the player's own eyes.
            Assert.Equal(CG.Game.Player.LocalPlayer.Instance.GetComponentInChildren<Cinemachine.CinemachineVirtualCamera>().transform.position, Camera.main.transform.position);
        }
    }
}
