using Client.Ship.Actor;
using Gameplay.Ship.VoidJump;
using HarmonyLib;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    // A void jump cancels drones: they are recalled when the jump starts.
    [HarmonyPatch(typeof(VoidJumpAligning), "OnEnter")]
    internal static class VoidJumpAligningRecallPatch
    {
        /// <summary>
        /// Both jump states recall drones, so either way into a jump clears them.
        /// </summary>
        private static void Postfix() => DroneLauncher.RecallAll("void jump started");
    }

    [HarmonyPatch(typeof(VoidJumpSpinningUp), "OnEnter")]
    internal static class VoidJumpSpinningUpRecallPatch
    {
        private static void Postfix() => DroneLauncher.RecallAll("void jump started");
    }
}
