/*
 * Hands an NPC AI's fixed-step update to an attached DroneController, passing it the AI's Movement
 * and skipping the game's update; NPCs without one run unchanged.
 */
using Gameplay.NPC.AI;
using HarmonyLib;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    [HarmonyPatch(typeof(NpcAI), "FixedUpdate")]
    internal static class DroneMovementPatch
    {
        private static bool Prefix(NpcAI __instance)
        {
            DroneController drone = __instance.GetComponent<DroneController>();
            if (drone == null)
                return true;

            drone.MovementTick(__instance.Movement);
            return false;
        }
    }
}
