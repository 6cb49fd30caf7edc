/*
 * Spawns a small wave of enemy craft a few hundred units from a given point in the player ship's
 * sector, on the master client only. Candidates filters the asset container once, by the
 * configured name tokens and by exclusions, into a static list of asset GUIDs and labels.
 * SpawnWave picks from that list at random, with repeats, and spawns each pick separately, so one
 * failed spawn doesn't stop the rest.
 */
using CG;
using CG.Ability;
using CG.Game;
using CG.Game.Scenarios;
using CG.Game.Scenarios.Actions;
using CG.Space;
using Gameplay.NPC;
using Gameplay.NPC.AI;
using Photon.Pun;
using ResourceAssets;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using VoidManager.Utilities;

namespace VoidDrones.Content
{
    /// <summary>
    /// Recon Sweep: jumps in a handful of ordinary enemy craft, with bosses and matriarchs kept out.
    /// </summary>
    internal static class ReconInterceptors
    {
        /// <summary>
        /// Null until the first Candidates call, then kept for the life of the process. The
        /// configured token list is read only when this list is built.
        /// </summary>
        private static List<(GUIDUnion guid, string label)> candidates;

        /// <summary>
        /// Jump in a handful of ordinary enemy craft near the given position, in the player ship's sector.
        /// Only the master client spawns them.
        /// </summary>
        public static void SpawnWave(Vector3 near, string reason)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            // Clamped to 0–8; a value of zero spawns nothing.
            int requested = Mathf.Clamp(Plugin.ReconWaveSize.Value, 0, 8);
            GameSessionSector sector = ClientGame.Current?.PlayerShip?.Sector;
            List<(GUIDUnion guid, string label)> pool = Candidates();
            if (requested == 0 || sector == null || pool.Count == 0) return;
            List<string> spawned = new List<string>();
            for (int i = 0; i < requested; i++)
            {
                // Picks with replacement, so the same craft can appear several times in one wave.
                var craft = pool[UnityEngine.Random.Range(0, pool.Count)];
                GUIDUnion guid = craft.guid;
                string label = craft.label;
                Vector3 direction = UnityEngine.Random.onUnitSphere;
                // Shrinking y before normalising keeps spawns near the horizontal plane. For
                // example, (0.6, 0.8, 0) becomes (0.6, 0.24, 0), which is about (0.93, 0.37, 0)
                // after normalising.
                direction.y *= 0.3f;
                Vector3 position = near + direction.normalized * UnityEngine.Random.Range(500f, 900f);
                // Each craft is turned to face the point it jumped in around.
                Quaternion rotation = Quaternion.LookRotation(near - position, Vector3.up);
                try
                {
                    SpawnUtils.Spawn(new SpawnSetup(new CloneStarObjectRef { AssetGuid = guid }), new SpawnHandle(sector, position, rotation));
                    spawned.Add(label);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Recon Sweep: " + label + " not spawned: " + ex.GetBaseException().Message);
                }
            }
            // The notification and the summary log fire only when at least one craft spawned.
            if (spawned.Count > 0)
            {
                VoidManager.Utilities.Messaging.Notification("Recon Sweep: hostiles jumping in!");
                Plugin.Log.LogInfo("Recon Sweep: " + reason + ", spawned " + string.Join(", ", spawned));
            }
        }

        /// <summary>
        /// Enemy craft whose name or header matches one of the configured tokens. Player ships, drones,
        /// boss and matriarch craft are kept out, and only craft with an AI of their own are used.
        /// </summary>
        private static List<(GUIDUnion guid, string label)> Candidates()
        {
            if (candidates != null) return candidates;
            candidates = new List<(GUIDUnion guid, string label)>();
            // Splits the comma list and drops blanks, so " Fighter, ,Hunter" gives Fighter and
            // Hunter. An empty list matches nothing and falls through to the fallback.
            string[] tokens = Plugin.ReconEnemies.Value.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            ResourceAssets.CloneStarObjectContainer container = ResourceAssets.CloneStarObjectContainer.Instance;
            List<string> verdicts = new List<string>();
            foreach (var def in container.AssetDescriptions.ToList())
            {
                CG.AbstractCloneStarObject asset = def?.Asset;
                SpaceCraft craft = asset as SpaceCraft;
                // Drone types are excluded by comparing each definition's asset GUID with every
                // DroneTypeDef.
                if (craft == null || craft is PlayerControlledShip || DroneTypeDef.All.Any(type => type.DroneGuid == def.AssetGuid)) continue;
                string header = Header(def);
                // The Boss and Matriarch exclusions apply even when a token matches; all these
                // checks ignore case.
                if (Contains(craft.name, "Boss") || Contains(header, "Matriarch") || !tokens.Any(t => Contains(craft.name, t) || Contains(header, t))) continue;
                // A craft counts as having its own AI if it carries an NpcAI component or its
                // class name contains Swarm.
                bool hasOwnAi = craft.GetComponent<NpcAI>() != null || craft.GetType().Name.Contains("Swarm");
                verdicts.Add($"{craft.name} \"{header}\" type={craft.GetType().Name} faction={craft.Faction} {(hasOwnAi ? "used" : "skipped (no AI of its own)")}");
                if (hasOwnAi) candidates.Add((def.AssetGuid, string.IsNullOrEmpty(header) ? craft.name : header));
            }
            // Fallback: if nothing matched, send a small Swarm fighter rather than nothing.
            if (candidates.Count == 0)
            {
                // The fallback is found by an exact, case-sensitive asset name match.
                ResourceAssets.CloneStarObjectDef fallback = container.AssetDescriptions.FirstOrDefault(def => def?.Asset != null && def.Asset.name == "Swarm_HOLLOW_Fighter_Small");
                if (fallback != null) candidates.Add((fallback.AssetGuid, fallback.Asset.name));
                verdicts.Add("no usable match; fallback Swarm_HOLLOW_Fighter_Small " + (fallback != null ? "used" : "not found"));
            }
            Plugin.Log.LogInfo("Recon Sweep enemies for \"" + Plugin.ReconEnemies.Value + "\": " + string.Join("; ", verdicts));
            return candidates;
        }

        /// <summary>
        /// Null or empty values never match.
        /// </summary>
        private static bool Contains(string value, string token) =>
            !string.IsNullOrEmpty(value) && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

        private static string Header(ResourceAssets.CloneStarObjectDef def)
        {
            // Any exception while reading the header yields an empty string, so one bad definition
            // doesn't abort the scan in Candidates.
            try { return def.ContextInfo?.HeaderText ?? string.Empty; } catch { return string.Empty; }
        }
    }
}
