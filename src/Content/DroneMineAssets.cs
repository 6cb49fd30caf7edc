/*
 * Creates the two friendly mines that drones drop and spawns them on request. Register runs once:
 * it picks a proximity mine from the game's clone-object container and clones its prefab twice
 * under fixed GUIDs. Each clone is then registered with the virtual-resource, runtime-asset,
 * clone-object and level-scaling registries. RequestDrop runs on the requesting client, checks the
 * bay's mine cooldown locally, and either calls Drop directly on the master client or sends the
 * bay's view ID to the master in a mod message. Drop re-checks ownership and cooldown on the
 * master, spawns the mine behind the drone and only then starts the cooldown.
 */
using System;
using System.Linq;
using CG;
using CG.Network;
using CG.Space;
using Client.Player.Interactions;
using Gameplay.Loot;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using UnityEngine;
using VoidManager.ModMessages;
using Object = UnityEngine.Object;

namespace VoidDrones.Content
{
    // The drones' mines. Cloning the live ProximityMine instead of inventing one keeps every part
    // of a space object the game depends on. The clones are registered under fresh GUIDs so that
    // each type stays its own choice, and are registered as session runtime assets.
    internal static class DroneMineAssets
    {
        /// <summary>
        /// Fixed rather than generated GUIDs, so every client registers each mine under the same
        /// ID.
        /// </summary>
        public static readonly GUIDUnion BeamMineGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b331");
        public static readonly GUIDUnion BurstMineGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b332");
        /// <summary>
        /// Set only after both mines are registered, so a call that found no proximity mine can be
        /// tried again later.
        /// </summary>
        private static bool registered;

        /// <summary>
        /// Any type other than Energy maps to the Burst mine.
        /// </summary>
        public static GUIDUnion GuidFor(DroneType type) => type == DroneType.Energy ? BeamMineGuid : BurstMineGuid;
        public static string NameFor(DroneType type) => type == DroneType.Energy ? "Beam Mine" : "Burst Mine";
        private static string DescriptionFor(DroneType type) => type == DroneType.Energy
            ? "A friendly mine dropped by an Energy drone. It hunts the nearest enemy and fires Beamcaster rays at it until it explodes."
            : "A friendly mine dropped by a Kinetic drone. It hunts the nearest enemy and fires Litany Minigun bursts at it until it explodes.";

        public static void Register()
        {
            if (registered)
                return;
            var mines = ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance;
            // Null entries are dropped before their assets are inspected.
            var defs = mines.AssetDescriptions.Where(def => def?.Asset is ProximityMine).ToList();
            if (defs.Count == 0)
            {
                Plugin.Log.LogError("No proximity mine found in the game data; drone mine not registered");
                return;
            }
            Plugin.Log.LogInfo("Proximity mines: " + string.Join(", ", defs.Select(def => $"{def.Asset.name} ({def.AssetGuid})")));
            // Preference order: the first of two specifically named mines, then the non-tutorial
            // mine with the shortest asset name, then the first proximity mine of any kind.
            var sourceDef = defs.FirstOrDefault(def => def.Asset.name == "Mine_HOLLOW_Proximity")
                ?? defs.FirstOrDefault(def => def.Asset.name == "Mine_METEM_Proximity")
                ?? defs.Where(def => def.Asset.name.IndexOf("Tutorial", StringComparison.OrdinalIgnoreCase) < 0).OrderBy(def => def.Asset.name.Length).FirstOrDefault()
                ?? defs[0];
            var proximity = (ProximityMine)sourceDef.Asset;
            var levels = ResourceAssetContainer<LevelScalingObjectContainer, OrbitObject, LevelScalingObjectDef>.Instance;
            // Level scaling is optional. When the source has no entry, levelDef stays null and the
            // clones get no level data.
            levels.TryGetByGuid(sourceDef.AssetGuid, out var levelDef);

            foreach (var type in new[] { DroneType.Energy, DroneType.Kinetic })
            {
                var guid = GuidFor(type);
                var display = NameFor(type);
                var clone = PrefabCloner.Clone(proximity.gameObject, type == DroneType.Kinetic ? "Mine_VoidDrones_Burst" : "Mine_VoidDrones", guid);
                clone.GetComponent<ProximityMine>().Faction = 1; // friendly
                clone.AddComponent<DroneMine>();
                // The clone would otherwise keep its source's loot drop.
                foreach (var loot in clone.GetComponentsInChildren<LootOnDeathDropper>(true))
                    Object.DestroyImmediate(loot);
                // Each clone is registered in these places under the same GUID. The clone-object
                // def reuses the source's icon with the type's own name and description.
                VirtualResources.Add(guid, clone);
                RuntimeAssetsRegister.Instance.RegisterAsset(guid, clone,
                    SessionModificationEffect.AffectsShipOnly,
                    new RuntimeAssetInfo { Name = clone.name, DisplayName = display });
                mines.RegisterRuntimeAsset(guid, new CloneStarObjectDef
                {
                    Ref = new CloneStarObjectRef { AssetGuid = guid },
                    ContextInfo = ContextInfo.Create(sourceDef.ContextInfo?.Icon, display, DescriptionFor(type)),
                });
                if (levelDef != null)
                    levels.RegisterRuntimeAsset(guid, new LevelScalingObjectDef { AssetGuid = guid, LevelData = levelDef.LevelData });
                Plugin.Log.LogInfo($"Registered {display} {guid} (from {proximity.name}, faction 1)");
            }
            registered = true;
        }

        // The cooldown belongs to the bay and the drop is performed on the master client: a
        // rejected request or a drop that fails every check never reaches the timer.
        public static void RequestDrop(DroneBayModule bay)
        {
            int viewId = bay.Weapon.photonView.ViewID;
            // The local check gives immediate feedback, and the master repeats it in Drop. The
            // remaining time is rounded for display, so 3.6 seconds shows as "4 s".
            float remaining = DroneCooldowns.Remaining(CooldownKind.Mine, viewId);
            if (remaining > 0f)
            {
                // A bay with no variant is named as the Energy mine.
                VoidManager.Utilities.Messaging.Notification(string.Format("{0} ready in {1:0} s", NameFor(bay.Variant?.Type.Type ?? DroneType.Energy), remaining), false);
                return;
            }
            // The master spawns the mine itself and passes itself as the requester. Any other
            // client sends the bay's view ID to the master.
            if (PhotonNetwork.IsMasterClient)
                Drop(viewId, PhotonNetwork.LocalPlayer);
            else
                ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneMineMessage)), PhotonNetwork.MasterClient, new object[] { viewId }, true);
        }

        /// <summary>
        /// Runs on the master. Every failed check returns silently, before the cooldown is touched.
        /// </summary>
        internal static void Drop(int bayViewId, Player requester)
        {
            if (!registered)
                return;
            if (!DroneController.ByBay.TryGetValue(bayViewId, out var drone) || drone == null || drone.Craft == null || drone.Craft.IsBeingDestroyed)
                return;
            // Only the pilot's own bay may drop, and only one he is holding right now.
            var bayView = PhotonView.Find(bayViewId);
            var bay = bayView?.GetComponent<DroneBayModule>();
            var owner = bay?.Weapon.TakeoverChair?.photonView.Owner;
            // Ownership is decided by comparing actor numbers. A bay with no takeover chair or no
            // chair owner refuses every requester.
            if (owner == null || requester == null || owner.ActorNumber != requester.ActorNumber)
                return;
            // Checked again here, because the client-side check in RequestDrop can be stale or
            // skipped.
            if (DroneCooldowns.Remaining(CooldownKind.Mine, bayViewId) > 0f)
                return;
            var sector = GameSessionManager.ActiveSector;
            if (sector == null)
                return;
            // The mine is placed behind the drone along its simulated backward axis. A drone at
            // the origin facing +z with a drop distance of 5 puts it at (0, 0, -5).
            var position = drone.SimulatedPosition - drone.SimulatedRotation * Vector3.forward * Plugin.MineDropDistance.Value;
            var mine = (ProximityMine)ObjectFactory.InstantiateSpaceObjectByGUID(GuidFor(drone.Type), position, drone.transform.rotation, null);
            sector.AddOrbitObject(mine, true);
            mine.Velocity = drone.Craft.Velocity * 0.5f; // keep it a little with its parent
            // Records on the mine's DroneMine component which bay dropped it.
            mine.GetComponent<DroneMine>().BayViewId = bayViewId;
            // Keyed by the bay's view ID, the same key that RequestDrop and the check above read.
            DroneCooldowns.Start(CooldownKind.Mine, bayViewId, Plugin.MineCooldown.Value);
            Plugin.Log.LogInfo($"Drone {drone.View.ViewID} ({requester?.NickName}) dropped {NameFor(drone.Type)} {mine.photonView.ViewID} at {position}");
        }
    }
}
