/*
 * Each test runs the plug-in inside a fresh Host, which is disposed when the test ends. The test
 * checks the start output, or the text that /drones chat commands answer with, plus the setting or
 * file a subcommand leaves behind.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace VoidDrones.Tests
{
    /// <summary>The start and the /drones chat command, through VoidManager's chat router.</summary>
    public class CommandTests
    {
        [Fact]
        public void StartAppliesEveryPatchClass()
        {
            using var host = new Host();
            Assert.DoesNotContain("failed", host.Output);
            // Only types with [HarmonyPatch] declared on the class itself count as patch classes,
            // since inherited attributes are excluded.
            var patchClasses = AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly)
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToHashSet();
            // Harmony's patched-method list covers every owner in the process, so patches are kept
            // only when their owner id is VoidDrones, then reduced to the class declaring each
            // patch method.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == "VoidDrones").Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            // Without this check, an assembly with no patch classes would pass the next assertion
            // vacuously.
            Assert.NotEmpty(patchClasses);
            // Comparing names makes a failure list the classes that were never applied.
            Assert.Empty(patchClasses.Except(applied).Select(t => t.Name));
        }

        [Fact]
        public void UnknownWordGivesUsage()
        {
            using var host = new Host();
            Assert.Contains("Usage: /drones ship | nearby", host.Chat("/drones bogus"));
        }

        [Fact]
        public void UnlockTurnsOnAndOff()
        {
            using var host = new Host();
            Assert.Contains("unlock all ON", host.Chat("/drones unlock on"));
            Assert.True(Plugin.UnlockAll.Value);
            // The config file must hold the new value too, so the toggle is saved and not only
            // changed in memory.
            Assert.Contains("UnlockAll = true", File.ReadAllText(host.ConfigFile));
            Assert.Contains("unlock all OFF", host.Chat("/drones unlock off"));
            Assert.False(Plugin.UnlockAll.Value);
        }

        [Fact]
        public void LayoutWritesTheDefaultFile()
        {
            using var host = new Host();
            Assert.Contains("layout reloaded", host.Chat("/drones layout"));
            Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "VoidDrones.Layout.json")));
        }

        [Fact]
        public void ReconWithoutShip()
        {
            using var host = new Host();
            Assert.Contains("/drones recon: no ship", host.Chat("/drones recon"));
        }

        [Fact]
        public void ParkAnswersAndStops()
        {
            using var host = new Host();
            Assert.Contains("/drones park: engage cruise mode", host.Chat("/drones park 3"));
            Assert.Contains("/drones park: stopped", host.Chat("/drones park stop"));
        }
    }
}
