/*
 * Runs after OrbitObject.ApplyRawDamage and logs positive damage to objects that
 * DroneController.IsDrone accepts, with the drone's view ID, the attacker and its hit points.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CG.Space;
using VoidDrones.Content;


namespace VoidDrones.Patches
{
    // Logs damage taken by drones, at most once every 2 seconds per drone.
    [HarmonyPatch(typeof(OrbitObject), "ApplyRawDamage")]
    internal static class DroneDamageLogPatch
    {
        /// <summary>
        /// Maps each drone's instance ID to the earliest Time.time at which its next hit may be
        /// logged.
        /// </summary>
        private static readonly Dictionary<int, float> NextLog = new Dictionary<int, float>();

        private static void Postfix(OrbitObject __instance, float damageGiven, OrbitObject attacker)
        {
            if (damageGiven <= 0f || !DroneController.IsDrone(__instance))
                return;
            int id = __instance.GetInstanceID();
            float next;
            if (NextLog.TryGetValue(id, out next) && Time.time < next)
                return;
            // A skipped hit doesn't move this time, so hits at 0 s and 1.5 s log once and a hit at
            // 2.1 s logs again.
            NextLog[id] = Time.time + 2f;
            Plugin.Log.LogInfo($"Drone {__instance.photonView?.ViewID} hit for {damageGiven:0.#} by {(attacker != null ? attacker.name : "unknown")}: {__instance.HitPoints:0}/{(__instance as SpaceCraft)?.MaxHitPoints.Value:0} HP");
        }
    }
}
