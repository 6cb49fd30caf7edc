using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using VoidManager.Chat.Router;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VoidDrones.Tests
{
    /// <summary>Starts the plug-in the way the example host does, in a fresh folder, and captures what it prints.</summary>
    internal sealed class Host : IDisposable
    {
        private static bool loaded;
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private HashSet<GameObject> before;

        public string Folder { get; }
        public string ConfigFile => Path.Combine(Paths.ConfigPath, "VoidDrones.cfg");
        public string Output => output.ToString();

        /// <summary>Starts the plug-in in a fresh folder; with load, the game's loading step has run too (once a test run).</summary>
        public Host(string config = null, bool load = false)
        {
            Folder = Path.Combine(Path.GetTempPath(), "voiddrones-" + Guid.NewGuid().ToString("N"));
            Paths.SetRoot(Folder);
            if (config != null) File.WriteAllText(ConfigFile, config);
            Console.SetOut(output);
            new Harmony("VoidDrones").UnpatchAll("VoidDrones");
            Chainloader.Load(typeof(VoidManager.VoidManagerBepinPlugin).Assembly, typeof(Plugin).Assembly);
            if (load && !loaded)
            {
                loaded = true;
                HostLoop.RunToEnd(new RuntimeAssets.RuntimeAssetLoadingService().Initialize());
            }
            // What the test makes from here on is removed at its end; the loaded game and plug-in content stays.
            before = new HashSet<GameObject>(HostLoop.LiveObjects);
        }

        public string Chat(string line)
        {
            int from = output.GetStringBuilder().Length;
            CommandHandler.Execute(line);
            return output.ToString().Substring(from);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            foreach (var o in HostLoop.LiveObjects.Where(o => !before.Contains(o)).ToList()) UnityEngine.Object.DestroyImmediate(o);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
