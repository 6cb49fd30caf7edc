/*
 * Points object-marker distance and visibility math at the piloted drone. A transpiler scans the
 * IL of three marker methods for the pattern "LocalPlayer instance, then its transform, then its
 * position". Each match becomes one call to ReferencePosition, which gives the drone's position
 * while the local player flies one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CG.Game.Player;
using HarmonyLib;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    // Object markers measure their distance and visibility from the local player. While a drone
    // is being flown, the player position they read is swapped for the drone's.
    internal static class DronePerspective
    {
        /// <summary>
        /// Cached getters, used to match the instruction pattern and as the replacement call.
        /// </summary>
        private static readonly MethodInfo GetTransform = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
        private static readonly MethodInfo GetPosition = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
        private static readonly MethodInfo Reference = AccessTools.PropertyGetter(typeof(DronePerspective), nameof(ReferencePosition));

        // Where to measure from: the drone being flown, else the player, as the game would
        public static Vector3 ReferencePosition
        {
            get
            {
                // With neither a piloted drone nor a local player, Vector3.zero is returned.
                DroneController? drone = DroneController.LocalPiloted;
                if (drone != null)
                    return drone.transform.position;

                LocalPlayer? player = LocalPlayer.Instance;
                return player != null ? player.transform.position : Vector3.zero;
            }
        }

        // LocalPlayer.I.transform.position is three instructions in a row; each occurrence is
        // replaced by a call to ReferencePosition.
        public static IEnumerable<CodeInstruction> ReplacePlayerPosition(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int replaced = 0;
            // The condition i + 2 < Count keeps the three-instruction window inside the list.
            for (int i = 0; i + 2 < code.Count; i++)
            {
                // The first instruction must be a direct call to LocalPlayer's get_I or
                // get_Instance getter.
                if (code[i].opcode != OpCodes.Call || code[i].operand is not MethodInfo source ||
                    source.DeclaringType != typeof(LocalPlayer) || (source.Name != "get_I" && source.Name != "get_Instance"))
                    continue;
                if (!code[i + 1].Calls(GetTransform) || !code[i + 2].Calls(GetPosition))
                    continue;

                // The one call now pushes the same Vector3 the three instructions did. The other
                // two become Nop, which keeps the list length and any labels attached to those
                // instructions.
                code[i].operand = Reference;
                code[i + 1].opcode = OpCodes.Nop;
                code[i + 1].operand = null;
                code[i + 2].opcode = OpCodes.Nop;
                code[i + 2].operand = null;
                replaced++;
            }

            // A method with no match is returned unchanged, and a warning is logged.
            if (replaced == 0)
                Plugin.Log.LogWarning($"Drone perspective: no player position found in {original.DeclaringType?.Name}.{original.Name}");
            return code;
        }
    }

    [HarmonyPatch]
    internal static class DroneMarkerDistancePatch
    {
        /// <summary>
        /// The three marker methods that read the player position. IsVisible is chosen by its
        /// ObjectMarkerData overload.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(UI.ObjectMarker.ObjectMarkerData), nameof(UI.ObjectMarker.ObjectMarkerData.UpdateDistance));
            yield return AccessTools.Method(typeof(UI.ObjectMarker.ObjectMarkerViewer), nameof(UI.ObjectMarker.ObjectMarkerViewer.IsVisible), new[] { typeof(UI.ObjectMarker.ObjectMarkerData) });
            yield return AccessTools.Method(typeof(UI.ObjectMarker.ObjectMarkerTooltip), nameof(UI.ObjectMarker.ObjectMarkerTooltip.UpdateDistanceLabel));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) =>
            DronePerspective.ReplacePlayerPosition(instructions, __originalMethod);
    }
}
