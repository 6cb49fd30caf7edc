using System;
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
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public string Folder { get; }
        public string ConfigFile => Path.Combine(Paths.ConfigPath, "VoidDrones.cfg");
        public string Output => output.ToString();

        public Host(string config = null, bool start = true)
        {
            Folder = Path.Combine(Path.GetTempPath(), "voiddrones-" + Guid.NewGuid().ToString("N"));
            Paths.SetRoot(Folder);
            if (config != null) File.WriteAllText(ConfigFile, config);
            Console.SetOut(output);
            if (start) Start();
        }

        public void Start()
        {
            new Harmony("VoidDrones").UnpatchAll("VoidDrones");
            Chainloader.Load(typeof(VoidManager.VoidManagerBepinPlugin).Assembly, typeof(Plugin).Assembly);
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
            foreach (var o in HostLoop.LiveObjects.ToList()) UnityEngine.Object.DestroyImmediate(o);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
