using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CG.Graphics;

namespace VoidDrones.Content
{
    /// <summary>
    /// Keeps a Hive Mind module visible: its renderers are taken out of the ship's occlusion
    /// nodes, and the module's own occlusion nodes are removed.
    /// </summary>
    internal static class HiveMindOcclusion
    {
        /// <summary>
        /// These private fields are read by name, so the names must match the game's OcclusionNode.
        /// </summary>
        private static readonly AccessTools.FieldRef<OcclusionNode, List<Renderer>> RenderersRef =
            AccessTools.FieldRefAccess<OcclusionNode, List<Renderer>>("_renderersToDisable");
        private static readonly AccessTools.FieldRef<OcclusionNode, bool> ShowingRef =
            AccessTools.FieldRefAccess<OcclusionNode, bool>("_isShowingRenderers");

        /// <summary>
        /// Removes every occlusion node inside the module.
        /// </summary>
        public static void RemoveOwnNodes(GameObject module)
        {
            // Renderers that a node has already hidden stay hidden here. Exempt turns them back on
            // first.
            foreach (OcclusionNode node in module.GetComponentsInChildren<OcclusionNode>(includeInactive: true))
                UnityEngine.Object.Destroy(node);
        }

        public static int Exempt(GameObject module, Transform ship)
        {
            if (module == null || ship == null) return 0;
            var mine = new HashSet<Renderer>(module.GetComponentsInChildren<Renderer>(includeInactive: true));
            int count = 0;
            foreach (OcclusionNode node in ship.GetComponentsInChildren<OcclusionNode>(includeInactive: true))
            {
                var list = RenderersRef.Invoke(node);
                bool hidden = !ShowingRef.Invoke(node);
                if (node.transform.IsChildOf(module.transform))
                {
                    // A node of the module itself: show what it hid, then remove it.
                    if (hidden) node.ToggleRenderers(true);
                    // Destroy is deferred to the end of the frame, so the node still exists for
                    // the rest of this loop.
                    UnityEngine.Object.Destroy(node);
                    continue;
                }
                if (list == null) continue;
                // Walks backwards so that RemoveAt does not skip the next entry.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    Renderer r = list[i];
                    if (r == null || !mine.Contains(r)) continue;
                    list.RemoveAt(i);
                    // Only a node that is currently hiding has turned the renderer off. It will no
                    // longer restore it, so it is re-enabled here.
                    if (hidden) r.enabled = true;
                    count++;
                }
            }
            // Counts only renderers taken out of other nodes. The module's own removed nodes are
            // not counted.
            return count;
        }
    }
}
