/*
 * Builds three runtime enemy templates at load by cloning game assets: a red carrier from the
 * Reclaimer, a red drone from the Morph, and a red interceptor wing. Each one is registered under
 * a fixed GUID in the virtual resources, the runtime asset register and the clone star object
 * container, and also in the level scaling container when its source has an entry there. Register
 * must build them in order, because the wing copies the drone's model and takes the carrier's
 * faction. HullLayer caches its layer in a static field that the carrier and wing builders share.
 * RollDrop runs later, for a dying carrier, and picks its controller from a copy of the active
 * quest's loot table, with fallbacks, and sometimes adds a hive mind box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CG;
using CG.Game.SpaceObjects.Controllers;
using CG.Game.SpaceObjects.Controllers.ImpulseJumping;
using CG.Ship.Shield;
using CG.Space;
using Gameplay.Loot;
using Gameplay.NPC.AI;
using ResourceAssets;
using UnityEngine;
using VC.Common.CoreData;

namespace VoidDrones.Content
{
    /// <summary>
    /// The HOLLOW Carrier: a lesser HOLLOW vessel cloned from the Reclaimer. It keeps the
    /// Reclaimer's flight and guns, but has no shield, can be destroyed, and dying it drops
    /// one of the run's controllers (else a random player drone).
    /// </summary>
    internal static class HollowCarrierAssets
    {
        public static readonly GUIDUnion CarrierGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b371");

        public const string CarrierName = "HOLLOW Carrier";

        /// <summary>
        /// Palette passed to DroneAssets.Recolor for both the carrier and the drone. Hue 0 with red
        /// tints, and ramp keys running from near-black red to near-white pink.
        /// </summary>
        internal static readonly DronePalette Red = new DronePalette
        {
            Hue = 0f,
            WhiteTint = new Color(1.0f, 0.45f, 0.40f, 1.0f),
            StrongTint = new Color(1.0f, 0.12f, 0.08f, 1.0f),
            RampKeys = new[]
            {
                new Color(0.15f, 0.01f, 0.01f),
                new Color(0.90f, 0.08f, 0.05f),
                new Color(1.0f, 0.40f, 0.30f),
                new Color(1.0f, 0.88f, 0.85f),
            },
        };

        /// <summary>
        /// Set only at the end of a Register run that found the Reclaimer. If the Reclaimer is
        /// missing, this stays false and a later call tries again.
        /// </summary>
        public static bool Registered { get; private set; }

        /// <summary>
        /// Builds and registers the carrier, then the hostile drone, then the wing. The drone must
        /// exist before RegisterWing, which looks its model up by HostileDroneGuid. The carrier
        /// must also be registered first, because the wing reads the carrier's faction through
        /// CarrierGuid.
        /// </summary>
        public static void Register()
        {
            // Repeat calls return at once, so the fixed GUIDs are never registered twice.
            if (Registered) return;

            var cloneStarObjects = ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance;
            var levels = ResourceAssetContainer<LevelScalingObjectContainer, OrbitObject, LevelScalingObjectDef>.Instance;

            // An exact name match is tried first. Only if none is found does it take the first
            // SpaceCraft whose name merely contains "Reclaimer".
            var reclaimer = cloneStarObjects.AssetDescriptions.FirstOrDefault(def =>
                def?.Asset is SpaceCraft && def.Asset.name == "Interceptor_HOLLOW_Reclaimer")
                ?? cloneStarObjects.AssetDescriptions.FirstOrDefault(def =>
                    def?.Asset is SpaceCraft && def.Asset.name.Contains("Reclaimer"));
            if (reclaimer == null)
            {
                Plugin.Log.LogError($"HOLLOW Reclaimer not found in the game data; {CarrierName} not registered");
                return;
            }

            // The carrier is a clone, so every edit below changes the clone and leaves the
            // Reclaimer asset as it was.
            var carrier = PrefabCloner.Clone(reclaimer.Asset.gameObject, "Carrier_VoidDrones_HOLLOW", CarrierGuid);
            // The scale setting is clamped to 0.1–2 and multiplies the Reclaimer's own scale. For
            // example, a setting of 3 acts as 2, and 0.05 acts as 0.1.
            carrier.transform.localScale = reclaimer.Asset.transform.localScale * Mathf.Clamp(Plugin.CarrierScale.Value, 0.1f, 2f);

            // This is only a log snapshot of the colliders before shields are stripped and hull
            // colliders are added.
            var colliders = Colliders(carrier, "before");
            // Shields must go before AddHullColliders. That method counts the existing solid
            // colliders, and shield colliders would otherwise be counted too.
            var shields = RemoveShields(carrier);
            // The returned text only feeds the log line below.
            var hull = AddHullColliders(carrier, cloneStarObjects);

            var recolor = DroneAssets.Recolor(carrier, Red);

            // The carrier's guns get the configured extra spread and fire rate.
            foreach (var shooter in carrier.GetComponentsInChildren<NpcShooter>(true))
            {
                // A shooter with a null Shots list is treated as having no shots.
                foreach (var shot in shooter.Shots ?? new List<ShotConfig>())
                {
                    // The spread setting is added to both axes' base values. For example, a base
                    // of 2 with a setting of 1.5 gives 3.5.
                    shot.SpreadVertical.SetBaseValue(shot.SpreadVertical.BaseValue + Plugin.CarrierSpread.Value);
                    shot.SpreadHorizontal.SetBaseValue(shot.SpreadHorizontal.BaseValue + Plugin.CarrierSpread.Value);
                    // The cooldown is divided by the fire-rate setting, floored at 0.1. A rate of
                    // 2 turns a 1.0 cooldown into 0.5. A rate of 0 or less divides by 0.1, making
                    // the cooldown ten times longer.
                    shot.Cooldown.SetBaseValue(shot.Cooldown.BaseValue / Mathf.Max(0.1f, Plugin.CarrierFireRate.Value));
                }
            }

            // The jump-in is sped up by the configured factor.
            foreach (var jumper in carrier.GetComponentsInChildren<NpcImpulseJumper>(true))
            {
                // The same 0.1 floor applies, so a speed of 2 halves both the charge and the jump
                // durations.
                var speed = Mathf.Max(0.1f, Plugin.CarrierJumpInSpeed.Value);
                jumper.chargeDuration /= speed;
                jumper.jumpDuration /= speed;
            }

            // This marks the carrier for its own runtime behaviour. That component is not shown
            // here.
            carrier.AddComponent<HollowCarrier>();

            // Each template is registered in four places. Register further down does the same four
            // steps for the wing assets.
            VirtualResources.Add(CarrierGuid, carrier);

            RuntimeAssetsRegister.Instance.RegisterAsset(CarrierGuid, carrier, SessionModificationEffect.MainMenuOnly,
                new RuntimeAssetInfo { Name = carrier.name, DisplayName = CarrierName });

            // The context info reuses the Reclaimer's icon, with the carrier's own name and
            // description.
            cloneStarObjects.RegisterRuntimeAsset(CarrierGuid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = CarrierGuid },
                ContextInfo = Client.Player.Interactions.ContextInfo.Create(reclaimer.ContextInfo?.Icon,
                    CarrierName,
                    "A lesser HOLLOW vessel that tends a brood of stolen drones. Unlike the Reclaimer it can be destroyed, and what it carries can be salvaged.")
            });

            // Without a level scaling entry on the Reclaimer, the carrier gets no level data
            // registered.
            if (levels.TryGetByGuid(reclaimer.AssetGuid, out var reclaimerLevel))
                levels.RegisterRuntimeAsset(CarrierGuid, new LevelScalingObjectDef { AssetGuid = CarrierGuid, LevelData = reclaimerLevel.LevelData });

            Plugin.Log.LogInfo($"Registered {CarrierName} {CarrierGuid} from {reclaimer.Asset.name} ({reclaimer.AssetGuid}), scale {Plugin.CarrierScale.Value}, {shields}, {recolor} materials red; colliders {colliders}; {hull}; " +
                $"parts: {Describe(carrier)}");

            // This is not inside the try below, so an exception here stops Register before
            // Registered is set.
            RegisterHostileDrone(cloneStarObjects, levels);

            // A failure while building the wing is logged and swallowed. The carrier and drone
            // stay registered and Registered is still set.
            try
            {
                RegisterWing(cloneStarObjects, levels);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"HOLLOW interceptor wing not registered (the carrier launches single HOLLOW Drones): {ex}");
            }

            Registered = true;
        }

        /// <summary>
        /// Groups colliders by layer and by trigger flag for the log. Example output: "before: 5
        /// (layer 12 x3, layer 0 trigger x2)".
        /// </summary>
        private static string Colliders(GameObject template, string when)
        {
            var all = template.GetComponentsInChildren<Collider>(true);
            return $"{when}: {all.Length} ({string.Join(", ", all.GroupBy(c => $"layer {c.gameObject.layer}{(c.isTrigger ? " trigger" : "")}")
                .Select(g => $"{g.Key} x{g.Count()}"))})";
        }

        /// <summary>
        /// -1 means the layer has not been worked out yet. HullLayer fills it on its first call and
        /// returns the cached value after that.
        /// </summary>
        private static int hullLayer = -1;

        /// <summary>
        /// Gives every readable hull mesh a mesh collider on the hull hit layer, plus a box
        /// around the whole ship at 70% of its bounds, unless the template already has
        /// solid colliders on layers 10, 12 or 13.
        /// </summary>
        private static string AddHullColliders(GameObject template, ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef> cloneStarObjects)
        {
            // Counts non-trigger colliders whose layer bit falls in the mask built from layers 10,
            // 12 and 13. Here `<<` binds tighter than `&`, so the layer's own bit is tested
            // against that mask.
            var existing = template.GetComponentsInChildren<Collider>(true)
                .Count(c => !c.isTrigger && (1 << c.gameObject.layer & (1 << 10 | 1 << 12 | 1 << 13)) != 0);
            if (existing > 0)
                return $"{existing} hull colliders already";

            // The carrier and wing hit colliders take the same layer as the Morph's hull
            // colliders.
            var layer = HullLayer(cloneStarObjects);
            var added = 0;
            var names = new List<string>();

            // One mesh collider per hull mesh that has none yet.
            foreach (var r in template.GetComponentsInChildren<Renderer>(true).ToList())
            {
                // A skinned renderer gives its mesh directly. A MeshRenderer gives it through its
                // MeshFilter. Any other renderer type ends up with a null mesh and is skipped.
                var smr = r as SkinnedMeshRenderer;
                var mesh = smr != null ? smr.sharedMesh : (r as MeshRenderer)?.GetComponent<MeshFilter>()?.sharedMesh;
                // Effects, renderers that already have a collider, meshes with fewer than 24
                // vertices, and meshes that are not CPU-readable are all skipped.
                if (mesh == null || IsEffect(r) || r.GetComponent<Collider>() != null || mesh.vertexCount < 24 || !mesh.isReadable)
                    continue;

                // The collider lives on a new child with a zero local offset, so it follows the
                // renderer's transform exactly.
                var child = new GameObject("VoidDrones_HullCollider") { layer = layer };
                child.transform.SetParent(r.transform, false);
                var mc = child.AddComponent<MeshCollider>();
                mc.sharedMesh = mesh;
                added++;
                names.Add(r.name);
            }

            // Plus one box around the whole ship, in the template root's frame.
            var bounds = default(Bounds);
            // The first corner seeds the bounds. Starting from the default Bounds would pull the
            // world origin into the box.
            var any = false;
            foreach (var r in template.GetComponentsInChildren<Renderer>(true))
            {
                var smr = r as SkinnedMeshRenderer;
                var mesh = smr != null ? smr.sharedMesh : (r as MeshRenderer)?.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || IsEffect(r))
                    continue;
                var b = mesh.bounds;
                // Each bit of i picks the sign for one axis. For example, i = 5 (binary 101) gives
                // the corner center + (+ex, −ey, +ez). All 8 combinations cover the mesh's local
                // box.
                for (var i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each corner goes from renderer space to world space to the template root's
                    // space, so rotated or scaled parts land correctly in the root-frame box.
                    var local = template.transform.InverseTransformPoint(r.transform.TransformPoint(corner));
                    if (!any)
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        any = true;
                    }
                    else
                        bounds.Encapsulate(local);
                }
            }

            // When no non-effect mesh was found, no box is added.
            if (any)
            {
                // 70% of the bounds, so the box stays inside the silhouette.
                var core = new GameObject("VoidDrones_HullBox") { layer = layer };
                core.transform.SetParent(template.transform, false);
                var box = core.AddComponent<BoxCollider>();
                box.center = bounds.center;
                // For example, bounds of 10 × 4 × 20 give a box of 7 × 2.8 × 14, centred on the
                // same point.
                box.size = bounds.size * 0.7f;
            }

            // At most 12 renderer names are logged.
            return $"{added} hull colliders added on layer {layer} ({string.Join(", ", names.Take(12))}){(any ? $", core box {bounds.size * 0.7f}" : "")}";
        }

        /// <summary>
        /// The layer the Morph's own solid, non-shield colliders mostly sit on (layers 10, 12
        /// and 13 are considered), else layer 10. Cached after the first call.
        /// </summary>
        private static int HullLayer(ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef> cloneStarObjects)
        {
            // The Morph is only scanned on the first call, and both builders share the cached
            // result.
            if (hullLayer >= 0) return hullLayer;

            // If the Morph is missing, the list below stays empty and the layer falls back to 10.
            var morph = cloneStarObjects.GetAssetDefById(DroneAssets.BaseShipGuid, false)?.Asset;
            var layers = morph != null
                ? morph.GetComponentsInChildren<Collider>(true)
                    .Where(c => !c.isTrigger && (1 << c.gameObject.layer & (1 << 10 | 1 << 12 | 1 << 13)) != 0
                        && c.gameObject.GetComponentInParent<Shield>() == null
                        && c.gameObject.GetComponentInParent<ShieldDamagable>() == null
                        && c.name.IndexOf("Shield", StringComparison.OrdinalIgnoreCase) < 0).ToList()
                : new List<Collider>();
            // Picks the layer that most of the filtered colliders use. OrderByDescending is
            // stable, so on a tie the layer met first wins. For example, six colliders on 12 and
            // two on 13 give 12.
            hullLayer = layers.Count > 0 ? layers
                .GroupBy(c => c.gameObject.layer).OrderByDescending(g => g.Count()).First().Key : 10;
            // Only the first 8 colliders are listed in the log.
            Plugin.Log.LogInfo($"Hull hit layer {hullLayer} (from the Morph's colliders: {string.Join(", ", layers.Select(c => $"{c.name}@{c.gameObject.layer}").Take(8))})");
            return hullLayer;
        }

        /// <summary>
        /// Removes the parent asset's own shield and its shield effects.
        /// </summary>
        private static string RemoveShields(GameObject template)
        {
            // DestroyImmediate removes the objects now rather than at the end of the frame.
            // Without it, later GetComponentsInChildren calls on the template would still find
            // them.
            var shields = template.GetComponentsInChildren<Shield>(true);
            foreach (var shield in shields)
                UnityEngine.Object.DestroyImmediate(shield.gameObject);
            // A whole GameObject is destroyed for each shield and each shield effect, including
            // any children under it.
            foreach (var fx in template.GetComponentsInChildren<EnemyShieldFX>(true))
                UnityEngine.Object.DestroyImmediate(fx.gameObject);
            // The count covers Shield components only, not the effect objects.
            return $"{shields.Length} shield(s) removed";
        }

        /// <summary>
        /// Lists the template's weapon, AI, spawn and movement components and its AI
        /// behaviours, for the log.
        /// </summary>
        private static string Describe(GameObject template)
        {
            // Only type names containing one of the listed substrings are kept. Each kept name is
            // listed once, with its count.
            var components = template.GetComponentsInChildren<MonoBehaviour>(true)
                .Where(c => c != null)
                .GroupBy(c => c.GetType().Name)
                .Where(g => g.Key.Contains("Turret") || g.Key.Contains("Shooter") || g.Key.Contains("NpcAI")
                    || g.Key.Contains("Spawn") || g.Key.Contains("Weapon") || g.Key.Contains("Swarm")
                    || g.Key.Contains("Beh") || g.Key.Contains("Movement"))
                .Select(g => $"{g.Key} x{g.Count()}");

            // Only the root's NpcAI is read. Null behaviours are dropped from the list.
            var ai = template.GetComponent<NpcAI>();
            var behaviours = ai != null && ai.Behaviours != null
                ? string.Join(", ", ai.Behaviours.Where(b => b != null).Select(b => b.GetType().Name))
                : "none";

            return $"{string.Join(", ", components)}; AI behaviours: {behaviours}";
        }

        // ----- The red HOLLOW drone and its wing -----

        public static readonly GUIDUnion HostileDroneGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b372");
        public static readonly GUIDUnion WingMemberGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b373");
        /// <summary>
        /// The wing member and the wing swarm each get their own GUID, separate from the standalone
        /// drone's GUID.
        /// </summary>
        public static readonly GUIDUnion WingGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b374");

        public const string DroneName = "HOLLOW Drone";

        /// <summary>
        /// True only after RegisterWing has finished, so a false value means the wing could not be
        /// built.
        /// </summary>
        public static bool WingRegistered { get; private set; }

        /// <summary>
        /// The HOLLOW Drone: a red clone of the Morph with its animated parts frozen.
        /// </summary>
        private static void RegisterHostileDrone(
            ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef> cloneStarObjects,
            ResourceAssetContainer<LevelScalingObjectContainer, OrbitObject, LevelScalingObjectDef> levels)
        {
            // Uses the same base ship GUID that HullLayer reads its hull layer from.
            var morphDef = cloneStarObjects.GetAssetDefById(DroneAssets.BaseShipGuid, false);
            var morph = morphDef?.Asset as SpaceCraft;
            if (morph == null)
            {
                Plugin.Log.LogError("Hollow Morph not found; HOLLOW Drone not registered");
                return;
            }

            // The clone keeps the Morph's components. Only the freeze, the recolor and the
            // HostileDrone component set it apart.
            var drone = PrefabCloner.Clone(morph.gameObject, "Drone_VoidDrones_HOLLOW", HostileDroneGuid);
            // The animated parts are frozen before the recolor. Both helpers are defined
            // elsewhere.
            DroneAssets.FreezeAnimatedParts(drone);
            DroneAssets.Recolor(drone, Red);
            drone.AddComponent<HostileDrone>();

            VirtualResources.Add(HostileDroneGuid, drone);
            RuntimeAssetsRegister.Instance.RegisterAsset(HostileDroneGuid, drone, SessionModificationEffect.MainMenuOnly,
                new RuntimeAssetInfo { Name = drone.name, DisplayName = DroneName });
            cloneStarObjects.RegisterRuntimeAsset(HostileDroneGuid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = HostileDroneGuid },
                ContextInfo = Client.Player.Interactions.ContextInfo.Create(morphDef.ContextInfo?.Icon, DroneName,
                    "A stolen Void Drone, flown by the HOLLOW.")
            });
            // As with the carrier, the drone gets level data only if the Morph has a level scaling
            // entry.
            if (levels.TryGetByGuid(DroneAssets.BaseShipGuid, out var morphLevel))
                levels.RegisterRuntimeAsset(HostileDroneGuid, new LevelScalingObjectDef { AssetGuid = HostileDroneGuid, LevelData = morphLevel.LevelData });

            Plugin.Log.LogInfo($"Registered {DroneName} {HostileDroneGuid} from {morph.name}");
        }

        /// <summary>
        /// The HOLLOW Drone Wing: a clone of the REMNANT interceptor swarm whose member is a
        /// clone of its fighter with the fighter's own visuals hidden, the HOLLOW Drone's model
        /// built under it, a hit box over every model piece, the carrier's faction, and its
        /// own colliders grown to cover the model.
        /// </summary>
        private static void RegisterWing(
            ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef> cloneStarObjects,
            ResourceAssetContainer<LevelScalingObjectContainer, OrbitObject, LevelScalingObjectDef> levels)
        {
            // Prefers the swarm with the exact name, else the first asset whose name contains
            // "Interceptor" and that has a SwarmController anywhere under it.
            var baseSwarm = cloneStarObjects.AssetDescriptions.FirstOrDefault(def =>
                    def?.Asset != null && def.Asset.name == "Swarm_REMNANT_Interceptor_Small")
                ?? cloneStarObjects.AssetDescriptions.FirstOrDefault(def =>
                    def?.Asset != null && def.Asset.name.Contains("Interceptor")
                    && def.Asset.GetComponentInChildren<SwarmController>(true) != null);
            var baseSwarmComponent = baseSwarm?.Asset.GetComponentInChildren<SwarmController>(true);
            // The fighter definition is reached through the swarm's droneRef. A missing swarm or
            // ref leaves baseDrone null and leads to the early return below.
            var baseDrone = baseSwarmComponent?.droneRef != null
                ? cloneStarObjects.GetAssetDefById(baseSwarmComponent.droneRef.AssetGuid, false) : null;
            // This needs RegisterHostileDrone to have run and succeeded. Otherwise the lookup is
            // null and no wing is built.
            var model = cloneStarObjects.GetAssetDefById(HostileDroneGuid, false)?.Asset?.gameObject;
            if (baseDrone?.Asset == null || model == null)
            {
                Plugin.Log.LogWarning(
                    $"Interceptor wing not found (swarm {baseSwarm?.Asset?.name ?? "none"}); the carrier launches single HOLLOW Drones");
                return;
            }

            // The member is a clone of the swarm's fighter, so it keeps that fighter's flight and
            // weapon components and only changes how it looks and gets hit.
            var member = PrefabCloner.Clone(baseDrone.Asset.gameObject, "Drone_VoidDrones_HOLLOW_Interceptor", WingMemberGuid);

            // The fighter's own mesh renderers are hidden; its effects stay.
            var hidden = 0;
            foreach (var renderer in member.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned renderers that are not effects get hidden, so the
                // fighter's trails, particles and glows still show.
                if (renderer is MeshRenderer or SkinnedMeshRenderer && !IsEffect(renderer))
                {
                    renderer.enabled = false;
                    hidden++;
                }
            }

            // The drone's model is built under a child named VoidDrones_DroneModel, which the Find
            // below relies on.
            var modelPieces = CopyModel(model, member.transform);

            // A hit box over every model piece, on the hull hit layer.
            var hitLayer = HullLayer(cloneStarObjects);
            // Find looks for a direct child with this exact name.
            var droneRoot = member.transform.Find("VoidDrones_DroneModel");
            var hitBoxes = 0;
            if (droneRoot != null)
            {
                foreach (var filter in droneRoot.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Pieces with no mesh or an unreadable mesh get no hit box.
                    if (filter.sharedMesh == null || !filter.sharedMesh.isReadable)
                        continue;
                    var pieceHit = new GameObject("VoidDrones_HitBox") { layer = hitLayer };
                    pieceHit.transform.SetParent(filter.transform, false);
                    var mc = pieceHit.AddComponent<MeshCollider>();
                    mc.sharedMesh = filter.sharedMesh;
                    hitBoxes++;
                }
            }

            // The carrier's faction, else faction 3.
            var shipOrbit = cloneStarObjects.GetAssetDefById(CarrierGuid, false)?.Asset as OrbitObject;
            // Faction 3 is used when the carrier cannot be found by CarrierGuid. Every OrbitObject
            // in the member is then set to this one faction.
            var faction = shipOrbit != null ? shipOrbit.faction : 3;
            foreach (var orbit in member.GetComponentsInChildren<OrbitObject>(true))
                orbit.faction = faction;

            // Runs after the VoidDrones_HitBox objects exist. GrowOwnHitBox skips those objects by
            // their name prefix.
            var ownHitBox = GrowOwnHitBox(member, droneRoot);

            // The member takes its icon and level data from the fighter it was cloned from.
            Register(cloneStarObjects, levels, member, WingMemberGuid, baseDrone, DroneName,
                "A stolen Void Drone, flown by the HOLLOW.");

            // The swarm itself, its drone definition swapped to the clone.
            var wing = PrefabCloner.Clone(baseSwarm.Asset.gameObject, "Swarm_VoidDrones_HOLLOW_Interceptor", WingGuid);
            // The clone has the same hierarchy as the swarm that was found with a SwarmController,
            // so this lookup matches that component's copy.
            var wingController = wing.GetComponentInChildren<SwarmController>(true);
            // Pointing droneRef at the member's GUID makes the cloned swarm spawn HOLLOW fighters
            // instead of the original ones.
            wingController.droneRef = new CloneStarObjectRef { AssetGuid = WingMemberGuid };
            foreach (var orbit in wing.GetComponentsInChildren<OrbitObject>(true))
                orbit.faction = faction;
            Register(cloneStarObjects, levels, wing, WingGuid, baseSwarm, "HOLLOW Drone Wing",
                "A wing of stolen Void Drones.");

            // Set only once both the member and the wing are registered.
            WingRegistered = true;
            Plugin.Log.LogInfo(
                $"Registered HOLLOW Drone Wing {WingGuid} from {baseSwarm.Asset.name} (fighter {baseDrone.Asset.name}: {hidden} renderers hidden, {modelPieces} drone parts added, {hitBoxes} hit boxes; own hit box {ownHitBox})");
        }

        /// <summary>
        /// Fits the fighter's own box, sphere and capsule colliders (not the ones this mod
        /// added) around the union of the drone model's pieces.
        /// </summary>
        private static string GrowOwnHitBox(GameObject member, Transform modelRoot)
        {
            // Without the model child, the fighter's own colliders stay as they were.
            if (modelRoot == null)
                return "unchanged (no model)";

            // the union of every model piece's box, in the fighter root's frame
            var modelBox = default(Bounds);
            // Same corner walk as in AddHullColliders, but in the member root's frame. Readability
            // is not needed here, because only the bounds are read.
            var any = false;
            foreach (var filter in modelRoot.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                    continue;
                var b = filter.sharedMesh.bounds;
                for (var i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var local = member.transform.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!any) { modelBox = new Bounds(local, Vector3.zero); any = true; }
                    else modelBox.Encapsulate(local);
                }
            }
            // This happens when the model has no piece with a mesh.
            if (!any)
                return "unchanged (empty model)";

            var grows = new List<string>();
            foreach (var col in member.GetComponentsInChildren<Collider>(true))
            {
                // Triggers are left alone, as are the VoidDrones_ hit boxes already fitted to each
                // piece.
                if (col.isTrigger || col.name.StartsWith("VoidDrones_"))
                    continue;

                var xf = col.transform;
                // The model box's center is taken from the member root's frame into this
                // collider's local frame, because collider centers and sizes are local values.
                var center = xf.InverseTransformPoint(member.transform.TransformPoint(modelBox.center));
                // the model box's size, taken into the collider's own frame
                var size = xf.InverseTransformVector(member.transform.TransformVector(modelBox.size));
                // A rotated collider frame can flip vector signs, so the absolute value of each
                // axis is used as the box size.
                size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                switch (col)
                {
                    case BoxCollider box:
                        box.center = center;
                        box.size = size;
                        grows.Add($"{col.name} box {size}");
                        break;
                    case SphereCollider sphere:
                        sphere.center = center;
                        // The sphere covers the longest edge. For a size of (2, 5, 3), the radius
                        // is 2.5.
                        sphere.radius = Mathf.Max(size.x, size.y, size.z) * 0.5f;
                        grows.Add($"{col.name} sphere r{sphere.radius:0.#}");
                        break;
                    case CapsuleCollider capsule:
                        // axis along the longest edge, radius half the middle edge
                        capsule.center = center;
                        // Direction values 0, 1 and 2 are the x, y and z axes. Worked for size (2,
                        // 5, 3): the direction is 1 (y), the height is 5, the sorted edges are (2,
                        // 3, 5), and the radius is 1.5.
                        capsule.direction = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                        capsule.height = Mathf.Max(size.x, size.y, size.z);
                        var edges = new[] { size.x, size.y, size.z };
                        System.Array.Sort(edges);
                        capsule.radius = edges[1] * 0.5f;
                        grows.Add($"{col.name} capsule {capsule.height:0.#}x{capsule.radius:0.#}");
                        break;
                }
            }

            // Colliders of other types, such as mesh colliders, are left as they are and do not
            // appear in this text.
            return grows.Count > 0 ? string.Join(", ", grows) : "no box, sphere or capsule to grow";
        }

        /// <summary>
        /// Registers a template: as a virtual resource, in the runtime asset register, as a
        /// clone star object definition, and with the level data of the asset it derives from.
        /// </summary>
        private static void Register(
            ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef> cloneStarObjects,
            ResourceAssetContainer<LevelScalingObjectContainer, OrbitObject, LevelScalingObjectDef> levels,
            GameObject template,
            GUIDUnion guid,
            CloneStarObjectDef baseDef,
            string name,
            string description)
        {
            // Same four registrations used inline for the carrier and the drone. The icon and
            // level data come from baseDef, and the name and description come from the arguments.
            VirtualResources.Add(guid, template);
            RuntimeAssetsRegister.Instance.RegisterAsset(guid, template, SessionModificationEffect.MainMenuOnly,
                new RuntimeAssetInfo { Name = template.name, DisplayName = name });
            cloneStarObjects.RegisterRuntimeAsset(guid, new CloneStarObjectDef
            {
                Ref = new CloneStarObjectRef { AssetGuid = guid },
                ContextInfo = Client.Player.Interactions.ContextInfo.Create(baseDef.ContextInfo?.Icon, name, description)
            });
            // The level data is copied from the base asset only when it has an entry, so a base
            // without scaling leaves the new GUID without one too.
            if (levels.TryGetByGuid(baseDef.AssetGuid, out var baseLevel))
                levels.RegisterRuntimeAsset(guid, new LevelScalingObjectDef { AssetGuid = guid, LevelData = baseLevel.LevelData });
        }

        /// <summary>
        /// Copies a drone's visible model pieces under the given parent as plain mesh renderers,
        /// placed relative to the drone's root. Returns how many pieces were copied.
        /// </summary>
        private static int CopyModel(GameObject source, Transform parent)
        {
            // The source is instantiated under an inactive holder, kitbashed there and read.
            var holder = new GameObject("VoidDrones_ModelSource");
            // Components under an inactive holder do not run Awake or OnEnable. The instance can
            // be kitbashed and read without starting its game logic.
            holder.SetActive(false);
            // The instance is placed at the holder's origin with no rotation, so the piece
            // transforms below are read relative to a neutral root.
            var instance = UnityEngine.Object.Instantiate(source, holder.transform);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            // The kitbash changes the instance, not the source template, so the copied pieces show
            // the kitbashed look.
            DroneKitbash.ApplyToDrone(instance);

            var model = new GameObject("VoidDrones_DroneModel").transform;
            model.SetParent(parent, false);
            var modelRoot = instance.transform;

            var pieces = 0;
            foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh;
                if (renderer is SkinnedMeshRenderer skinned)
                    mesh = skinned.sharedMesh;
                else if (renderer is MeshRenderer)
                    mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                else
                    continue;
                // ActiveUnder is used instead of activeInHierarchy, because the inactive holder
                // would make every renderer count as inactive.
                if (mesh == null || !renderer.enabled || IsEffect(renderer) || !ActiveUnder(renderer.transform, modelRoot))
                    continue;

                var piece = new GameObject(renderer.name).transform;
                piece.SetParent(model, false);
                // The piece's position, rotation and scale are each taken relative to the source
                // root. Under the model child, the copy then sits where it sat on the drone.
                piece.localPosition = modelRoot.InverseTransformPoint(renderer.transform.position);
                piece.localRotation = Quaternion.Inverse(modelRoot.rotation) * renderer.transform.rotation;
                // the piece's world scale relative to the source root's world scale
                var pieceScale = renderer.transform.lossyScale;
                var rootScale = modelRoot.lossyScale;
                // For example, a piece with lossy scale (2, 2, 2) under a root of (0.5, 0.5, 0.5)
                // gets a local scale of (4, 4, 4).
                piece.localScale = new Vector3(pieceScale.x / rootScale.x, pieceScale.y / rootScale.y, pieceScale.z / rootScale.z);

                piece.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var pieceRenderer = piece.gameObject.AddComponent<MeshRenderer>();
                // The materials are shared, not copied, so the pieces keep the drone's red
                // recolor.
                pieceRenderer.sharedMaterials = renderer.sharedMaterials;
                pieces++;
            }
            // Only the copies are kept. The holder and the kitbashed instance are discarded.
            UnityEngine.Object.Destroy(holder);
            return pieces;
        }

        /// <summary>
        /// Checks activeSelf on node and each ancestor up to root. The root itself is not checked.
        /// </summary>
        private static bool ActiveUnder(Transform node, Transform root)
        {
            for (var t = node; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf)
                    return false;
            return true;
        }

        /// <summary>
        /// Particle, trail, line and VFX renderers, LOD, shadow and collider meshes, and
        /// beam, shield, glow, flare, VFX, particle and collider materials: the ship's
        /// visual effects rather than its hull.
        /// </summary>
        private static bool IsEffect(Renderer renderer)
        {
            // Particle, trail and line renderers, and any renderer with a VisualEffect on the same
            // object, count as effects without further checks.
            if (renderer is ParticleSystemRenderer or TrailRenderer or LineRenderer ||
                renderer.GetComponent<UnityEngine.VFX.VisualEffect>() != null)
                return true;

            var name = renderer.name;
            // These name checks are case-sensitive substring matches.
            if (name.Contains("LOD1") || name.Contains("LOD2") || name.Contains("Shadow") || name.Contains("Collider"))
                return true;

            var material = renderer.sharedMaterial;
            // A missing material or shader gives empty strings, which match no marker.
            var shader = material != null && material.shader != null ? material.shader.name : string.Empty;
            // "GlowPalette" in a material name does not mark it as a glow effect
            var materialName = material != null ? material.name.Replace("GlowPalette", "") : string.Empty;
            // A marker found in either the shader name or the material name marks the renderer as
            // an effect.
            foreach (var marker in new[] { "Beam", "Shield", "Glow", "Flare", "VFX", "Particle", "Collider" })
                if (shader.Contains(marker) || materialName.Contains(marker))
                    return true;

            return false;
        }

        /// <summary>
        /// The carrier's drop: one controller from the run's loot table, rolled by the
        /// carrier's rarity chances (rarest first), else one of the table's commonest
        /// controllers, else a random offered variant (Mk3 5%, Mk2 25%, else Mk1); plus,
        /// by chance, a Void Hive Mind.
        /// </summary>
        public static List<GUIDUnion> RollDrop(GameObject carrier)
        {
            // The list ends up with zero, one or two GUIDs: at most one controller, plus possibly
            // the hive mind box.
            var drops = new List<GUIDUnion>();

            // Every offered variant of every drone type at tiers 0–2 counts as a controller. Loot
            // entries are kept only when their GUID is in this set.
            var controllers = new HashSet<GUIDUnion>(DroneTypeDef.All
                .SelectMany(type => Enumerable.Range(0, 3).SelectMany(tier => DroneBayAssets.VariantsOf(type.Type, tier)))
                .Where(variant => variant.Offered)
                .Select(variant => variant.Guid));

            // This is empty when no quest loot table is active.
            var entries = RunLootEntries(guid => controllers.Contains(guid));
            // Rarity rolls are ordered rarest first, so the first rarity that both has entries and
            // passes its roll wins.
            var rolls = RollChances(carrier);

            var dropped = default(GUIDUnion);
            var didDrop = false;
            foreach (var (rarity, chance) in rolls)
            {
                var pool = entries.Where(e => e.LootRarity == rarity).ToList();
                // A rarity with no entries is skipped without rolling. With the default rolls,
                // Unique passes when a 0–100 roll is at most 4. Common, at 100, always passes if
                // it has entries.
                if (pool.Count > 0 && UnityEngine.Random.Range(0f, 100f) <= chance)
                {
                    dropped = PickWeighted(pool);
                    didDrop = true;
                    break;
                }
            }

            // A drop is guaranteed whenever the table holds any controller, even if every rarity
            // roll failed.
            if (!didDrop && entries.Count > 0)
            {
                // The lowest rarity value among the entries is taken as the commonest.
                var commonest = entries.Min(e => e.LootRarity);
                dropped = PickWeighted(entries.Where(e => e.LootRarity == commonest).ToList());
                didDrop = true;
            }

            // This is reached only when the run's table has no controller entries at all.
            if (!didDrop)
            {
                var roll = UnityEngine.Random.value;
                // For example, a roll of 0.03 gives tier 2 (Mk3), 0.2 gives tier 1 (Mk2), and 0.7
                // gives tier 0 (Mk1).
                var tier = roll < 0.05f ? 2 : roll < 0.30f ? 1 : 0;
                var pool = DroneTypeDef.All
                    .SelectMany(type => DroneBayAssets.VariantsOf(type.Type, tier))
                    .Where(v => v.Offered).ToList();
                // If no variant is offered at the rolled tier, no controller drops.
                if (pool.Count > 0)
                {
                    dropped = pool[UnityEngine.Random.Range(0, pool.Count)].Guid;
                    didDrop = true;
                }
            }

            if (didDrop)
                drops.Add(dropped);

            // The hive mind chance is rolled on its own. A setting of 0.1 adds the box about one
            // time in ten, whether or not a controller dropped.
            if (UnityEngine.Random.value < Plugin.CarrierHiveMindChance.Value)
                drops.Add(AutopilotAssets.BoxGuid);

            // The log counts entries per rarity and names the drops through NameOf.
            Plugin.Log.LogInfo($"{CarrierName} drop: {entries.Count} controller entries in the run's loot table " +
                $"({string.Join(", ", entries.GroupBy(e => e.LootRarity).Select(g => $"{g.Key} {g.Count()}"))}); " +
                $"dropped {string.Join(", ", drops.Select(NameOf))}");
            return drops;
        }

        /// <summary>
        /// Used when the carrier's own loot container yields fewer than two usable rolls. The
        /// values are percentages, matching the 0–100 range rolled in RollDrop.
        /// </summary>
        private static readonly (LootRarities rarity, float chance)[] DefaultRolls =
        {
            (LootRarities.Unique, 4f),
            (LootRarities.Epic, 12f),
            (LootRarities.Rare, 35f),
            (LootRarities.Common, 100f),
        };

        /// <summary>
        /// Picks an entry with probability proportional to its Amount, treating Amount below 1 as
        /// 1.
        /// </summary>
        private static GUIDUnion PickWeighted(List<LootTableEntry> entries)
        {
            // For example, Amounts (3, 0, 2) give weights (3, 1, 2), for a total of 6.
            var totalWeight = entries.Sum(e => Mathf.Max(1, e.Amount));
            // The integer Range excludes its upper bound, so the pick lies between 0 and total −
            // 1.
            var pick = UnityEngine.Random.Range(0, totalWeight);
            foreach (var entry in entries)
            {
                pick -= Mathf.Max(1, entry.Amount);
                // Continuing the example, a pick of 4 goes 4 − 3 = 1, then 1 − 1 = 0, which is not
                // below zero, then 0 − 2 = −2, so the third entry is returned.
                if (pick < 0)
                    return entry.ItemRef.AssetGuid;
            }
            return entries[entries.Count - 1].ItemRef.AssetGuid;
        }

        /// <summary>
        /// The wanted entries of a copy of the active quest's loot table, mirrored and with
        /// the table's limiters applied.
        /// </summary>
        private static List<LootTableEntry> RunLootEntries(Func<GUIDUnion, bool> wanted)
        {
            // Any exception while reaching the active quest's table is swallowed and treated as
            // having no table.
            LootTable baseTable = null;
            try { baseTable = GameSessionManager.ActiveSession?.ActiveQuest?.Asset?.LootTable; }
            catch (Exception) { }
            if (baseTable == null)
                return new List<LootTableEntry>();

            // Mirror and ApplyLimiters run on a copy, so the quest's loot table asset itself is
            // not changed.
            var table = UnityEngine.Object.Instantiate(baseTable);
            DroneLoot.Mirror(table);
            table.ApplyLimiters();
            // Null entries and entries without an item ref are dropped before the wanted filter is
            // applied.
            var entries = table.Loot.Where(e => e != null && e.ItemRef != null && wanted(e.ItemRef.AssetGuid)).ToList();
            // The copy is destroyed once its entries have been collected into the list.
            UnityEngine.Object.Destroy(table);
            return entries;
        }

        /// <summary>
        /// Rarity rolls of this carrier's own loot container (rarest first), else the
        /// default rolls.
        /// </summary>
        private static List<(LootRarities rarity, float chance)> RollChances(GameObject carrier)
        {
            // Reads the roll attempts of the container named by the carrier's LootOnDeathDropper.
            // A null carrier or a missing dropper falls straight to the default rolls.
            var rolls = new List<(LootRarities rarity, float chance)>();
            var dropper = carrier != null ? carrier.GetComponent<LootOnDeathDropper>() : null;
            if (dropper != null)
            {
                foreach (var attempt in ResourceAssetContainer<LootOnDeathDropperContainer, LootOnDeathDropper, LootOnDeathDropperDef>
                             .Instance.GetLootRollAttempts(dropper.ContainerGuid))
                {
                    // Attempts with a chance of zero or less, and Legendary attempts, are left
                    // out.
                    if (attempt != null && attempt.ChanceToRollLoot > 0 && attempt.Rarity != LootRarities.Legendary)
                        rolls.Add((attempt.Rarity, attempt.ChanceToRollLoot));
                }
            }

            // Fewer than two usable rolls throws the container's rolls away and uses the default
            // table instead.
            if (rolls.Count < 2)
                rolls = DefaultRolls.ToList();

            // Sorted by the enum's integer value, highest first.
            return rolls.OrderByDescending(r => (int)r.rarity).ToList();
        }

        private static string NameOf(GUIDUnion guid)
        {
            if (guid == AutopilotAssets.BoxGuid)
                return "Void Hive Mind";
            // Unknown GUIDs are logged as the raw GUID string. Known variants show their
            // controller name and tier + 1, so tier 0 prints as Mk1.
            return DroneBayAssets.TryGetVariant(guid, out var variant) ? $"{variant.Type.ControllerName} Mk{variant.Tier + 1}" : guid.ToString();
        }
    }

}
