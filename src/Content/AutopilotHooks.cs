using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoidDrones.Content
{
    // Extension point for other mods: sources of spots the pilot may leave
    // the ship for. A source is a Func<Vector3?> returning such a position,
    // or null when there is none, with a short label. Sources are asked in
    // the order they were added; one that throws is skipped for that call.
    public static class AutopilotHooks
    {
        private static readonly List<(Func<Vector3?> where, string label)> EvaPoints =
            new List<(Func<Vector3?>, string)>();

        /// <summary>
        /// A null source is ignored. A null label is stored as "EVA", but the log shows the label
        /// as passed.
        /// </summary>
        public static void AddEvaPoint(Func<Vector3?> where, string label)
        {
            if (where == null) { return; }
            EvaPoints.Add((where, label ?? "EVA"));
            Plugin.Log.LogInfo($"Autopilot: another mod added an EVA spot source ({label})");
        }

        /// <summary>
        /// The first source, in the order added, whose spot is strictly closer than maxDistance
        /// wins; later sources are not asked. A spot exactly maxDistance away is rejected.
        /// </summary>
        internal static bool TryEvaPoint(Vector3 from, float maxDistance, out Vector3 point, out string label)
        {
            foreach (var entry in EvaPoints)
            {
                Vector3? candidate;
                try { candidate = entry.where(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Autopilot: an EVA spot source failed ({e.Message})");
                    candidate = null;
                }
                if (candidate.HasValue && Vector3.Distance(candidate.Value, from) < maxDistance)
                {
                    point = candidate.Value;
                    label = entry.label;
                    return true;
                }
            }
            point = default;
            label = null;
            return false;
        }
    }
}
