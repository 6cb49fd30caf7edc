/*
 * Recalls every drone through DroneLauncher.RecallAll as either the aligning state or the spin-up
 * state of a void jump is entered, passing the same reason text in both cases.
 */
using Gameplay.Ship.VoidJump;
using HarmonyLib;
using VoidDrones.Content;

namespace VoidDrones.Patches;

// All drones are recalled when a void jump starts.
[HarmonyPatch(typeof(VoidJumpAligning), "OnEnter")]
internal static class VoidJumpAligningRecallPatch
{
    private static void Postfix() => DroneLauncher.RecallAll("void jump started");
}

[HarmonyPatch(typeof(VoidJumpSpinningUp), "OnEnter")]
internal static class VoidJumpSpinningUpRecallPatch
{
    private static void Postfix() => DroneLauncher.RecallAll("void jump started");
}
