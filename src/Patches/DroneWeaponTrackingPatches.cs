/*
 * Two patches make drones count as combatants. After the game picks an enemy's closest opponent,
 * an enemy-faction drone in the same sector can replace that pick. A hit signal whose source is a
 * drone bay's weapon module is re-pointed to that drone's craft, found in ByBay by the module's
 * view ID.
 */
using System;
using CG.Game.SpaceObjects.Controllers;
using Gameplay.CompositeWeapons;
using CG.Space;
using Gameplay.NPC.AI;
using HarmonyLib;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    // Enemies may pick a drone as their target when it is within range and, weighted by the
    // configured bias, closer than the game's own pick.
    [HarmonyPatch(typeof(TargetSelector), nameof(TargetSelector.GetClosestOpponent))]
    internal static class DroneTargetSelectionPatch
    {
        private static readonly AccessTools.FieldRef<TargetSelector, OrbitObject?> Owner =
            AccessTools.FieldRefAccess<TargetSelector, OrbitObject?>("_owner");

        private static void Postfix(TargetSelector __instance, ref OrbitObject? __result)
        {
            if (DroneController.ByBay.Count == 0)
                return;

            OrbitObject? owner = Owner(__instance);
            // Selectors with no owner, or owned by a drone, are left alone, so drones' own target
            // choices are untouched.
            if (owner == null || owner.GetComponent<DroneController>() != null)
                return;

            // The game's pick is measured to its surface: distance minus SignatureRadius, floored
            // at 0. With no pick, any drone within range wins.
            float best = __result != null ? Mathf.Max(0f, Vector3.Distance(__result.WorldPosition, owner.WorldPosition) - __result.SignatureRadius) : float.MaxValue;
            float range = Plugin.DroneTargetRange.Value;
            // Bias is floored at 0.01. Example: game pick at 400 with bias 2; a drone at 150
            // scores 300 and wins, while one at 250 scores 500 and loses. Either drone must also
            // be within range.
            float bias = Mathf.Max(0.01f, Plugin.DroneTargetBias.Value);
            foreach (DroneController drone in DroneController.ByBay.Values)
            {
                SpaceCraft? craft = drone != null ? drone.Craft : null;
                if (craft == null || craft.IsBeingDestroyed || !craft.IsTargetable ||
                    !owner.IsObjectFromEnemyFaction(craft) || craft.Sector != owner.Sector)
                    continue;

                float distance = Vector3.Distance(craft.WorldPosition, owner.WorldPosition);
                if (distance > range || distance * bias >= best)
                    continue;
                // The winning drone's weighted score becomes the new bar, so the lowest weighted
                // drone ends up as the result.
                best = distance * bias;
                __result = craft;
            }
        }
    }

    // A hit signalled from a drone bay's weapon module is attributed to the drone itself.
    [HarmonyPatch(typeof(SignalHitFromSource), MethodType.Constructor, new Type[] { typeof(OrbitObject), typeof(float) })]
    internal static class DroneAggroSourcePatch
    {
        private static void Postfix(SignalHitFromSource __instance)
        {
            if (__instance.Source is CompositeWeaponModule module &&
                module.photonView != null &&
                DroneController.ByBay.TryGetValue(module.photonView.ViewID, out DroneController? drone) &&
                drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed)
            {
                // Only a live drone takes the source; otherwise the module stays the source.
                __instance.Source = drone.Craft;
            }
        }
    }
}
