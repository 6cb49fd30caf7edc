using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using CG.Game;
using CG.Network;
using CG.Space;
using Gameplay.CompositeWeapons;
using Photon.Pun;
using ResourceAssets;
using UnityEngine.InputSystem;
using VoidDrones.Content;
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

        /// <summary>
        /// A run's start: the game's player ship (and, without a session, the survivor quest) in a new sector, with a powered
        /// controller of the type installed in its first free weapon socket (its recipe is the type's first Mk1 weapon), as the
        /// game builds one from the fabricator.
        /// </summary>
        public DroneBayModule ShipWithController(DroneType type)
        {
            var tables = DataTable<RuntimeAssetTable>.Instance;
            if (ClientGame.Current == null) ClientGame.Current = new GameObject("ClientGame").AddComponent<ClientGame>();
            if (CG.Game.Missions.MissionManager.Instance == null)
                CG.Game.Missions.MissionManager.Instance = new GameObject("MissionManager").AddComponent<CG.Game.Missions.MissionManager>();
            GameSessionManager.ActiveSession ??= new GameSession { ActiveQuest = new Gameplay.Quests.Quest { Asset = tables.SurvivorQuest } };
            var ship = (PlayerControlledShip)ObjectFactory.InstantiateSpaceObjectByGUID(tables.PlayerShipRef.AssetGuid, Vector3.zero, Quaternion.identity, null);
            ClientGame.Current.PlayerShip = ship;
            GameSessionManager.EnterNextSector(ship);
            var socket = ship.GetComponentsInChildren<CG.Game.SpaceObjects.Controllers.BuildSocket>().First(s => s.Module == null);
            var weapon = (CompositeWeaponModule)ObjectFactory.InstantiateSpaceObjectByGUID(
                DroneTypeDef.Get(type).CoreGuid, socket.WorldPosition, socket.WorldRotation, null);
            weapon.CompositeDataRef = new ResourceAssetRef(DroneBayAssets.VariantsOf(type, 0).First().Guid, true);
            socket.Module = weapon;
            weapon.SetSpatialParent(socket);
            weapon.IsPowered = true;
            HostLoop.RunFrame();
            return weapon.GetComponent<DroneBayModule>();
        }

        /// <summary>Sits in the bay's seat and launches its drone; null when none came out.</summary>
        public static DroneController Launch(DroneBayModule bay)
        {
            bay.Weapon.TakeoverChair.IsAvailable = false;
            HostLoop.RunFrame();
            Tap(Plugin.LaunchKey.Value);
            HostLoop.Run(Plugin.LaunchDelay.Value + 0.5f);
            DroneController.ByBay.TryGetValue(bay.Weapon.photonView.ViewID, out var drone);
            return drone;
        }

        /// <summary>One frame with the key held down, then released.</summary>
        public static void Tap(Key key)
        {
            Keyboard.current[key].Press();
            HostLoop.RunFrame();
            Keyboard.current[key].Release();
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
