/*
 * Harmony patches that make the game's AI treat drones as combatants in their own right. A hit
 * signal whose source is a drone's weapon module is reattributed to that drone's craft. After the
 * target selector has picked its closest opponent, a hostile drone in the same sector and within
 * range may take that opponent's place. Both patches read the shared DroneController.ByBay map,
 * which is keyed by the photon view ID of a weapon module. Targeting compares each drone's
 * distance, scaled by the configured bias, against the chosen opponent's distance less its
 * signature radius.
 */
using CG.Game.SpaceObjects.Controllers;
using CG.Space;
using Gameplay.CompositeWeapons;
using Gameplay.NPC.AI;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches;

// A hit whose source is a drone's weapon module is attributed to the drone's craft instead.
[HarmonyPatch(typeof(SignalHitFromSource), MethodType.Constructor, new[] { typeof(OrbitObject), typeof(float) })]
internal static class DroneAggroSourcePatch
{
    private static void Postfix(SignalHitFromSource __instance)
    {
        if (__instance.Source is CompositeWeaponModule module &&
            module.photonView != null &&
            DroneController.ByBay.TryGetValue(module.photonView.ViewID, out DroneController drone) &&
            drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed)
        {
            // Crafts that are being destroyed are passed over, so the hit keeps the module as its
            // source.
            __instance.Source = drone.Craft;
        }
    }
}

// Drones are the preferred quarry and the ship is the fallback: a hostile drone within range replaces the
// selected opponent when its weighted distance is the shorter.
[HarmonyPatch(typeof(TargetSelector), nameof(TargetSelector.GetClosestOpponent))]
internal static class DroneTargetSelectionPatch
{
    private static readonly AccessTools.FieldRef<TargetSelector, OrbitObject> Owner =
        AccessTools.FieldRefAccess<TargetSelector, OrbitObject>("_owner");

    private static void Postfix(TargetSelector __instance, ref OrbitObject __result)
    {
        if (DroneController.ByBay.Count == 0)
            return;

        OrbitObject owner = Owner(__instance);
        // When the selector belongs to a drone's own craft, its choice is left untouched.
        if (owner == null || owner.GetComponent<DroneController>() != null)
            return;

        // With the opponent 500 units away and a signature radius of 120, the measure is 380; with
        // no opponent, any drone in range wins.
        float bestMeasure = __result != null
            ? Mathf.Max(0f, Vector3.Distance(__result.WorldPosition, owner.WorldPosition) - __result.SignatureRadius)
            : float.MaxValue;
        float range = Plugin.DroneTargetRange.Value;

        // The 0.01 floor keeps the weight positive. With a bias of 0.5, a drone 600 units away
        // measures 300, which is under 380, so it replaces the opponent.
        float weight = Mathf.Max(0.01f, Plugin.DroneTargetBias.Value);

        foreach (DroneController drone in DroneController.ByBay.Values)
        {
            SpaceCraft craft = drone != null ? drone.Craft : null;
            if (craft == null || craft.IsBeingDestroyed || !craft.IsTargetable)
                continue;
            if (!owner.IsObjectFromEnemyFaction(craft) || craft.Sector != owner.Sector)
                continue;

            float distance = Vector3.Distance(craft.WorldPosition, owner.WorldPosition);
            // Range is checked on the raw distance, not the weighted one. Because the test is >=,
            // a tie keeps the earlier choice.
            if (distance > range || distance * weight >= bestMeasure)
                continue;

            // Each later drone must beat this new measure, so the lowest weighted drone wins.
            bestMeasure = distance * weight;
            __result = craft;
        }
    }
}
