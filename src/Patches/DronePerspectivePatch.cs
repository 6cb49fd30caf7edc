/*
 * Makes object-marker distances, marker visibility and tooltip distance labels measure from the
 * piloted drone rather than from the player. ReferencePosition chooses the point to measure from.
 * ReplacePlayerPosition rewrites each of the three marker methods' IL: wherever it finds a static
 * LocalPlayer instance getter followed by .transform and .position, it substitutes a single call
 * to the ReferencePosition getter.
 */
using System.Collections.Generic;
using System.Reflection;
using CG.Game.Player;
using HarmonyLib;
using UI.ObjectMarker;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches;

internal static class DronePerspective
{
    /// <summary>
    /// The getter takes no arguments and pushes one Vector3, which is the same net stack effect as
    /// the three calls it replaces.
    /// </summary>
    private static readonly MethodInfo Reference = AccessTools.PropertyGetter(typeof(DronePerspective), nameof(ReferencePosition));
    private static readonly MethodInfo GetTransform = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
    private static readonly MethodInfo GetPosition = AccessTools.PropertyGetter(typeof(Transform), "position");

    public static Vector3 ReferencePosition
    {
        get
        {
            DroneController drone = DroneController.LocalPiloted;
            if (drone != null)
                return drone.transform.position;

            LocalPlayer player = LocalPlayer.Instance;
            // When there is neither a drone nor a player, measurements are taken from the origin.
            return player != null ? player.transform.position : Vector3.zero;
        }
    }

    // Replaces the read of the player's position with the point measurements should be relative to: the
    // remote pilot's drone while one is piloted, otherwise the player, so a game with no drones in it is
    // unchanged.
    public static IEnumerable<CodeInstruction> ReplacePlayerPosition(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        List<CodeInstruction> codes = new(instructions);
        int replaced = 0;
        // The bound i + 2 < Count guarantees that both following instructions exist before they
        // are inspected.
        for (int i = 0; i + 2 < codes.Count; i++)
        {
            // Only a plain Call is matched, which fits the static LocalPlayer getters.
            if (codes[i].opcode != System.Reflection.Emit.OpCodes.Call)
                continue;
            if (codes[i].operand is not MethodInfo read)
                continue;
            if (read.DeclaringType != typeof(LocalPlayer) || (read.Name != "get_I" && read.Name != "get_Instance"))
                continue;
            if (!codes[i + 1].Calls(GetTransform) || !codes[i + 2].Calls(GetPosition))
                continue;

            codes[i].operand = Reference;
            // The two calls are turned into Nop rather than removed, so any labels attached to
            // those instructions stay where they are.
            codes[i + 1].opcode = System.Reflection.Emit.OpCodes.Nop;
            codes[i + 1].operand = null;
            codes[i + 2].opcode = System.Reflection.Emit.OpCodes.Nop;
            codes[i + 2].operand = null;
            replaced++;
        }
        // If the pattern is not found, the method is returned unchanged and only a warning is
        // logged.
        if (replaced == 0)
            Plugin.Log.LogWarning($"Drone perspective: no player position found in {original.DeclaringType?.Name}.{original.Name}");
        return codes;
    }
}

[HarmonyPatch]
internal static class DroneMarkerDistancePatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ObjectMarkerData), nameof(ObjectMarkerData.UpdateDistance));
        yield return AccessTools.Method(typeof(ObjectMarkerViewer), nameof(ObjectMarkerViewer.IsVisible),
            new[] { typeof(ObjectMarkerData) });
        yield return AccessTools.Method(typeof(ObjectMarkerTooltip), nameof(ObjectMarkerTooltip.UpdateDistanceLabel));
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        => DronePerspective.ReplacePlayerPosition(instructions, __originalMethod);
}
