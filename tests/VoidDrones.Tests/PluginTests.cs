/*
 * Starts a Host with no config text or with given config text, and checks the plug-in's start-up:
 * entries are bound and defaults written to the config file. Old defaults move to the current ones
 * when ConfigVersion is below 30, values stay when it is already 30, and InputBlocked follows the
 * chat window.
 */
using System.IO;
using Xunit;

namespace VoidDrones.Tests
{
    public class PluginTests
    {
        [Fact]
        public void AwakeBindsEntriesAndWritesDefaults()
        {
            using var host = new Host();
            Assert.Contains("Void Drones 0.48.6 loaded. Hello, Void!", host.Output);
            var text = File.ReadAllText(host.ConfigFile);
            Assert.Contains("[Flight]", text);
            Assert.Contains("MouseSensitivity = 0.0935", text);
            Assert.Contains("ConfigVersion = 30", text);
            Assert.Equal(0.0935f, Plugin.MouseSensitivity.Value);
        }

        [Fact]
        public void OldDefaultsMoveToCurrentDefaults()
        {
            // A version 29 file holding old defaults is migrated: sensitivity 0.1 becomes 0.0935,
            // reward 150 becomes 20, Interceptor becomes Interceptor Wing, MaxDrones 4 becomes 2,
            // and the file is rewritten at version 30.
            using var host = new Host("[Flight]\nMouseSensitivity = 0.1\n[Missions]\nReconReward = 150\nReconEnemies = Interceptor\n[Carrier]\nMaxDrones = 4\n[Internal]\nConfigVersion = 29\n");
            Assert.Equal(0.0935f, Plugin.MouseSensitivity.Value);
            Assert.Equal(20, Plugin.ReconReward.Value);
            Assert.Equal("Interceptor Wing", Plugin.ReconEnemies.Value);
            Assert.Equal(2, Plugin.CarrierMaxDrones.Value);
            var text = File.ReadAllText(host.ConfigFile);
            Assert.Contains("ConfigVersion = 30", text);
            Assert.Contains("ReconReward = 20", text);
        }

        [Fact]
        public void CurrentVersionKeepsOldValues()
        {
            using var host = new Host("[Flight]\nMouseSensitivity = 0.1\n[Internal]\nConfigVersion = 30\n");
            // At version 30 the same 0.1 counts as the user's own value and is kept.
            Assert.Equal(0.1f, Plugin.MouseSensitivity.Value);
        }

        [Fact]
        public void InputIsBlockedWhileChatIsOpen()
        {
            using var host = new Host();
            VoidManager.Events.Instance.OpenChatWindow();
            Assert.True(Plugin.InputBlocked);
            VoidManager.Events.Instance.CloseChatWindow();
            Assert.False(Plugin.InputBlocked);
        }
    }
}
