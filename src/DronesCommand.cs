/*
 * Parses one lowercased subcommand and either hands it to a helper that returns a status string,
 * which is echoed to chat, or builds a text report that goes to the plugin log with a short chat
 * echo pointing there. Reports read the player ship, the active sector, and the resource asset
 * containers for clone-star objects, composite weapons and modules. The find and model subcommands
 * search asset names and paths and walk prefab transform trees, printing child paths relative to
 * the prefab root. The fx subcommand inspects the renderers of the first live drone and can toggle
 * one of them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CG;
using CG.Game;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.CompositeWeapons;
using Gameplay.NPC.AI;
using Photon.Pun;
using ResourceAssets;
using UnityEngine;
using UnityEngine.VFX;
using VoidDrones.Content;
using VoidManager.Chat.Router;
using VoidManager.Utilities;

namespace VoidDrones {

    /// <summary>
    /// Debug chat command that writes ship, sector, asset and drone information to the
    /// BepInEx log and drives the drone test helpers.
    /// </summary>
    public class DronesCommand : ChatCommand {

        public override string[] CommandAliases() => new[] { "drones" };

        public override string Description() =>
            "Void Drones debug info: ship, nearby, modules, weapons, enemies, fx [N]; carrier; park [N|stop]; unlock [on|off] (unlock all items for testing); loot";

        public override string[] UsageExamples() => new[] { "/drones ship", "/drones nearby", "/drones modules", "/drones weapons", "/drones enemies", "/drones fx", "/drones fx 3", "/drones find beamcaster", "/drones model drone", "/drones carrier", "/drones park", "/drones park stop", "/drones unlock", "/drones unlock off", "/drones loot" };

        public override void Execute(string arguments) {
            // A null argument becomes empty, then it is trimmed and lowercased so every later
            // comparison is case-insensitive; for example " FX 3 " becomes "fx 3".
            string sub = (arguments ?? string.Empty).Trim().ToLowerInvariant();
            // The prefix checks run before the switch because these subcommands carry an argument.
            // Bare "fx" gives an empty remainder, which fails the number parse and lists the
            // renderers; "fx 3" passes "3". Something like "fxy" matches neither test.
            if (sub == "fx" || sub.StartsWith("fx ")) {
                DroneEffects(sub.Substring(2).Trim());
                return;
            }
            // The trailing space is required, and the whole argument was trimmed, so a bare "find"
            // falls through to the usage text; Substring(5) strips "find ".
            if (sub.StartsWith("find ")) {
                Plugin.Log.LogInfo(FindAssets(sub.Substring(5).Trim()));
                Messaging.Echo($"/drones {sub}: results in the BepInEx log", toChat: true);
                return;
            }
            // Substring(6) strips "model " and leaves the name or GUID that DescribeModel
            // resolves.
            if (sub.StartsWith("model ")) {
                Plugin.Log.LogInfo(DescribeModel(sub.Substring(6).Trim()));
                Messaging.Echo($"/drones {sub}: model tree in the BepInEx log", toChat: true);
                return;
            }
            // Only the master client may start a sweep. The sector id passed is -1 when there is
            // no player ship or it has no sector.
            if (sub == "recon") {
                if (!PhotonNetwork.IsMasterClient) {
                    Messaging.Echo("/drones recon: host only", toChat: true);
                    return;
                }
                PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
                Messaging.Echo($"/drones recon: {ReconSweep.StartSweep(ship, ship != null && ship.Sector != null ? ship.Sector.Id : -1)}", toChat: true);
                return;
            }
            if (sub == "carrier") {
                Messaging.Echo($"/drones carrier: {HollowCarrierEvent.Spawn(ClientGame.Current?.PlayerShip)}", toChat: true);
                return;
            }
            // Bare "park" gives an empty remainder and "park 3" gives "3". A word like "parks"
            // matches neither form and ends at the usage text.
            if (sub == "park" || sub.StartsWith("park ")) {
                Messaging.Echo($"/drones park: {ParkTest.Command(sub.Substring(4).Trim())}", toChat: true);
                return;
            }
            // Substring(6) strips "unlock", so "unlock off" passes "off" and bare "unlock" passes
            // an empty string.
            if (sub == "unlock" || sub.StartsWith("unlock ")) {
                Messaging.Echo($"/drones unlock: {DroneUnlocks.Command(sub.Substring(6).Trim())}", toChat: true);
                return;
            }
            if (sub == "loot") {
                Plugin.Log.LogInfo(DroneLoot.Coverage());
                Messaging.Echo("/drones loot: where each Void Drones item drops, in the BepInEx log", toChat: true);
                return;
            }
            if (sub == "layout") {
                Messaging.Echo($"/drones layout: {DroneKitbash.Reload()} ({DroneKitbash.LayoutPath})", toChat: true);
                return;
            }
            // Only the five report subcommands reach the log. Anything else, including an empty
            // argument, echoes the usage line and returns without logging.
            string report;
            switch (sub) {
                case "ship": report = DescribePlayerShip(); break;
                case "nearby": report = DescribeNearby(); break;
                case "modules": report = DescribeModuleContainer(); break;
                case "weapons": report = DescribeWeapons(); break;
                case "enemies": report = DescribeShipPrefabs(); break;
                default:
                    Messaging.Echo("Usage: /drones ship | nearby | modules | weapons | enemies | fx [N] | find <text> | model <drone|bay|guid> | layout | recon | carrier | park [N|stop] | unlock [on|off] | loot", toChat: true);
                    return;
            }
            Plugin.Log.LogInfo(report);
            Messaging.Echo($"/drones {sub}: written to BepInEx log", toChat: true);
        }

        // --- asset search and model-tree description ---

        /// <summary>
        /// Every game asset whose name or path contains the text: clone-star objects and
        /// composite-weapon recipes with their GUIDs and element GUIDs.
        /// </summary>
        private static string FindAssets(string text) {
            // Searches two containers, clone-star objects and then composite-weapon recipes,
            // matching the text against each def's header text or its path.
            var sb = new StringBuilder($"Find \"{text}\":\n");
            foreach (CloneStarObjectDef def in ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance.AssetDescriptions) {
                // Reading the header goes through SafeHeader, so a null or throwing lookup becomes
                // an empty string and one bad def cannot abort the whole search.
                string header = SafeHeader(() => def.ContextInfo?.HeaderText);
                if (Matches(header, text) || Matches(def.Path, text)) {
                    sb.AppendLine($"  object \"{header}\" path={def.Path} guid={def.AssetGuid}");
                }
            }
            foreach (CompositeWeaponDataDef def in ResourceAssetContainer<CompositeWeaponDataContainer, CompositeWeaponData, CompositeWeaponDataDef>.Instance.AssetDescriptions) {
                string header = SafeHeader(() => def.ContextInfo?.HeaderText);
                if (Matches(header, text) || Matches(def.Path, text)) {
                    // Either the asset or its data may be null. The null-conditional chain then
                    // prints empty GUID fields instead of throwing.
                    CompositeWeapon recipe = def.Asset?.Data;
                    sb.AppendLine($"  turret \"{header}\" path={def.Path} guid={def.AssetGuid} core={recipe?.CoreElement?.AssetGuid} " +
                        $"pivot={recipe?.PivotElement?.AssetGuid} casing={recipe?.CasingElement?.AssetGuid} scope={recipe?.ScopeElement?.AssetGuid}");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null or empty value never matches. Otherwise this is a case-insensitive ordinal
        /// substring test, so "beam" matches "BeamCaster".
        /// </summary>
        private static bool Matches(string value, string text) =>
            !string.IsNullOrEmpty(value) && value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Swallows every exception from the delegate, treating failure the same as a missing
        /// header.
        /// </summary>
        private static string SafeHeader(Func<string> header) {
            try { return header() ?? string.Empty; } catch { return string.Empty; }
        }

        /// <summary>
        /// A turret recipe's elements by GUID, or the named/GUID model's mesh, material,
        /// and transform hierarchy with relative paths ready for the layout file.
        /// </summary>
        private static string DescribeModel(string target) {
            // If the target parses as a GUID that names a turret recipe, each present element's
            // GUID is fed back into DescribeModel. That call resolves it as a prefab, or recurses
            // again if it is also a recipe.
            if (DroneKitbash.TryParseGuid(target, out GUIDUnion guid) && DroneKitbash.TryGetRecipe(guid, out CompositeWeapon recipe)) {
                var recipeSb = new StringBuilder($"Turret recipe {target} parts:\n");
                foreach ((string slot, ResourceAssetRef asset) in new (string, ResourceAssetRef)[] {
                    ("core", recipe.CoreElement), ("pivot", recipe.PivotElement), ("casing", recipe.CasingElement), ("scope", recipe.ScopeElement) }) {
                    // Empty element slots are skipped, so a recipe with no scope prints only three
                    // sections.
                    if (asset == null || asset.IsNull) continue;
                    string source = asset.AssetGuid.ToString();
                    recipeSb.Append($"--- {slot} (source \"{source}\") ---\n");
                    recipeSb.Append(DescribeModel(source));
                }
                return recipeSb.ToString();
            }
            GameObject prefab = DroneKitbash.ResolvePrefab(target);
            if (prefab == null) {
                return $"Model \"{target}\": not found (use drone, bay, or a 32-character GUID from /drones find)";
            }
            var sb = new StringBuilder($"Model {prefab.name} (paths are relative, ready for the layout file):\n");
            // The prefab root itself is not printed. Each top-level child starts its path at its
            // own name, so paths read like "Body/Nozzle" relative to the root.
            for (int i = 0; i < prefab.transform.childCount; i++) {
                AppendTree(sb, prefab.transform.GetChild(i), 0, prefab.transform.GetChild(i).name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes a depth-first, pre-order listing. The indent is 2 + 2*depth spaces, so depth 0
        /// gets 2 spaces and depth 2 gets 6. The path accumulates child names joined by "/".
        /// </summary>
        private static void AppendTree(StringBuilder sb, Transform node, int depth, string path) {
            var line = new StringBuilder();
            line.Append(' ', 2 + depth * 2).Append(path);
            // activeSelf is the object's own flag, so a child under an inactive parent is not
            // marked unless it is itself disabled.
            if (!node.gameObject.activeSelf) line.Append(" [inactive]");
            line.Append($" pos={node.localPosition} rot={node.localEulerAngles} scale={node.localScale}");
            if (node.TryGetComponent(out MeshFilter meshFilter) && meshFilter.sharedMesh != null) {
                line.Append($" mesh={meshFilter.sharedMesh.name} ({meshFilter.sharedMesh.vertexCount} verts)");
            }
            if (node.TryGetComponent(out Renderer renderer)) {
                var materials = new List<string>();
                // Null material slots print as "none", which keeps the listed count equal to the
                // renderer's slot count.
                foreach (Material material in renderer.sharedMaterials) materials.Add(material != null ? material.name : "none");
                line.Append($" {renderer.GetType().Name}[{string.Join(", ", materials)}]");
            }
            sb.AppendLine(line.ToString());
            for (int i = 0; i < node.childCount; i++) AppendTree(sb, node.GetChild(i), depth + 1, path + "/" + node.GetChild(i).name);
        }

        /// <summary>
        /// Lists every renderer of a drone: name, type, material, attached VFX asset, enabled.
        /// With a number: toggles that renderer so the flame and thruster effects can be identified.
        /// </summary>
        private static void DroneEffects(string argument) {
            // Takes the first non-null drone in ByBay's enumeration order. With several drones
            // out, which one is inspected follows that order.
            DroneController drone = null;
            foreach (DroneController candidate in DroneController.ByBay.Values) {
                if (candidate != null) {
                    drone = candidate;
                    break;
                }
            }
            if (drone == null) {
                Messaging.Echo("/drones fx: launch a drone first", toChat: true);
                return;
            }
            // Passing true includes renderers on inactive children. The same array indexes both
            // the listing and the toggle, so an index stays valid only while the drone's hierarchy
            // is unchanged.
            Renderer[] renderers = drone.GetComponentsInChildren<Renderer>(true);
            if (int.TryParse(argument, out int index)) {
                // With no renderers the message reads "pick 0--1" and every index is rejected.
                if (index < 0 || index >= renderers.Length) {
                    Messaging.Echo($"/drones fx: pick 0-{renderers.Length - 1}", toChat: true);
                    return;
                }
                Renderer target = renderers[index];
                // Toggling flips the current state, so repeating "/drones fx N" restores the
                // renderer.
                target.enabled = !target.enabled;
                Messaging.Echo($"fx {index}: {target.gameObject.name} ({target.GetType().Name}, {target.sharedMaterial?.name}) " + (target.enabled ? "ON" : "OFF"), toChat: true);
                return;
            }
            var sb = new StringBuilder($"Drone renderers ({renderers.Length}):\n");
            for (int i = 0; i < renderers.Length; i++) {
                Renderer renderer = renderers[i];
                // Only a VisualEffect on the renderer's own object is reported; when there is
                // none, "-" is printed.
                VisualEffect vfx = renderer.GetComponent<VisualEffect>();
                sb.AppendLine($"  {i}: {renderer.gameObject.name} {renderer.GetType().Name} material={renderer.sharedMaterial?.name} " +
                              $"vfx={vfx?.visualEffectAsset?.name ?? "-"} enabled={renderer.enabled}");
            }
            Plugin.Log.LogInfo(sb.ToString());
            Messaging.Echo($"/drones fx: {renderers.Length} renderers listed in the log; '/drones fx N' toggles one", toChat: true);
        }

        private static string DescribePlayerShip() {
            PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
            if (ship == null) {
                return "No player ship";
            }
            var sb = new StringBuilder();
            // A null Photon owner prints as an empty owner field.
            sb.AppendLine($"Player ship {ship.name} faction={ship.Faction} guid={ship.ContainerGuid} owner={ship.photonView.Owner?.NickName}");
            foreach (CellModule module in ship.GetAllModules()) {
                sb.AppendLine($"  module {module.name} type={module.GetType().Name} guid={module.ContainerGuid}");
            }
            return sb.ToString();
        }

        private static string DescribeNearby() {
            GameSessionSector sector = GameSessionManager.ActiveSector;
            if (sector == null) {
                return "No active sector";
            }
            var sb = new StringBuilder();
            sb.AppendLine($"Sector {sector.SectorAsset?.name}: {sector.OrbitObjects.Count} orbit objects");
            // Iterates a copy of the orbit list, so changes to the sector's collection while the
            // report is built do not break enumeration.
            foreach (OrbitObject orbit in new List<OrbitObject>(sector.OrbitObjects)) {
                // Non-spacecraft orbit objects and the player ship are skipped, although the
                // header count above includes them.
                if (orbit is SpaceCraft spaceCraft && spaceCraft != ClientGame.Current.PlayerShip) {
                    bool hasAI = spaceCraft.GetComponent<NpcAI>() != null;
                    sb.AppendLine($"  {spaceCraft.name} type={spaceCraft.GetType().Name} faction={spaceCraft.Faction} size={spaceCraft.Size} " +
                                  $"guid={spaceCraft.ContainerGuid} npcAI={hasAI} owner={spaceCraft.photonView.Owner?.NickName}");
                }
            }
            return sb.ToString();
        }

        // Every composite weapon on the ship with its stats; drone bays are marked.
        private static string DescribeWeapons() {
            PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
            if (ship == null) {
                return "No player ship";
            }
            var sb = new StringBuilder();
            foreach (CompositeWeaponModule weapon in ship.GetModules<CompositeWeaponModule>()) {
                // A weapon is tagged as a drone bay when a DroneBayModule sits on the same object.
                bool isBay = weapon.GetComponent<DroneBayModule>() != null;
                sb.AppendLine($"  {weapon.DisplayName}{(isBay ? " [Drone Bay]" : "")} taken={weapon.IsTaken}: {DroneBayModule.DescribeStats(weapon)}");
            }
            // The header is added only when at least one weapon line was written; otherwise the
            // fallback message is returned.
            return sb.Length > 0 ? "Ship weapons:\n" + sb : "No weapons on ship";
        }

        private static string DescribeShipPrefabs() {
            CloneStarObjectContainer container = ResourceAssetContainer<CloneStarObjectContainer, AbstractCloneStarObject, CloneStarObjectDef>.Instance;
            // Exclusion is a case-sensitive substring test on the asset path, so any path
            // containing "Hub" or "Modules" anywhere is dropped.
            string[] excludedPaths = { "Modules", "Carryable", "CompositeWeapons", "PlayerShip", "Cosmetic", "Hub" };
            var sb = new StringBuilder();
            int count = 0;
            foreach (CloneStarObjectDef def in new List<CloneStarObjectDef>(container.AssetDescriptions)) {
                string path = def.Path ?? string.Empty;
                if (Array.Exists(excludedPaths, s => path.Contains(s))) {
                    continue;
                }
                // Player ships are filtered by type as well as by path. Only listed craft
                // increment the count, so it matches the number of lines.
                if (def.Asset is SpaceCraft spaceCraft && !(spaceCraft is PlayerControlledShip)) {
                    bool hasAI = spaceCraft.GetComponent<NpcAI>() != null;
                    sb.AppendLine($"  {spaceCraft.name} type={spaceCraft.GetType().Name} faction={spaceCraft.Faction} size={spaceCraft.Size} npcAI={hasAI} guid={def.AssetGuid} path={path}");
                    count++;
                }
            }
            // The count header is known only after the loop, so it is prepended to the collected
            // lines here.
            return $"Spacecraft prefabs: {count}\n{sb}";
        }

        private static string DescribeModuleContainer() {
            // Lists every module definition with its path, GUID and category, after a total taken
            // from the same collection.
            ModuleContainer container = ResourceAssetContainer<ModuleContainer, CellModule, ModuleDef>.Instance;
            var sb = new StringBuilder();
            sb.AppendLine($"ModuleContainer: {container.AssetDescriptions.Count} modules");
            foreach (ModuleDef def in container.AssetDescriptions) {
                sb.AppendLine($"  {def.Path} guid={def.AssetGuid} category={def.Category}");
            }
            return sb.ToString();
        }
    }
}
