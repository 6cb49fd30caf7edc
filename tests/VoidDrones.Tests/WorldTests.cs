using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>The game's world around the plug-in, through the host's frames: NPCs, scanning, missions, interactables, the settings menu.</summary>
    public class WorldTests
    {
        [Fact]
        public void SettingsPageRebindsAKeyResetsATabAndSaves()
        {
            using var host = new Host();
            Host.Tap(Key.F5);
            foreach (var label in new[] { "Void Drones", "Flight & camera" })
            {
                GUIHost.Click(label);
                HostLoop.RunFrame();
            }
            GUIHost.SetValue("Mouse sensitivity", 0.2f);
            HostLoop.RunFrame();
            Assert.Equal(0.2f, Plugin.MouseSensitivity.Value);
            GUIHost.Click("Reset this tab");
            HostLoop.RunFrame();
            Assert.Equal(0.0935f, Plugin.MouseSensitivity.Value);

            GUIHost.Click("Launch / recall the drone");
            HostLoop.RunFrame();
            Host.Tap(Key.K);
            Assert.Equal(Key.K, Plugin.LaunchKey.Value);
            File.Delete(host.ConfigFile);
            Host.Tap(Key.F5);
            Assert.Contains("LaunchDrone = K", File.ReadAllText(host.ConfigFile));
        }
    }
}
