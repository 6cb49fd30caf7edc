/*
 * Runs after each ship passive scan. Live drones are gathered from DroneController.ByBay into a
 * reused list. Then, for each valid, scannable object that is not yet known to the parent
 * (excluding the player ship and drones), the game's private PassiveScanObject is called once per
 * drone. Each call scans from that drone's simulated position, and the loop stops as soon as one
 * drone makes the object known.
 */
using System;
using System.Collections.Generic;
using CG.Game;
using CG.Ship.Scanning;
using CG.Space;
using HarmonyLib;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    // After the ship's own passive scan, every live drone runs a passive scan of its own from
    // its position, with the configured radius, for objects not yet known.
    [HarmonyPatch(typeof(ScanComponent), "UpdatePassiveScan")]
    internal static class DroneScanPatch
    {
        /// <summary>
        /// The private method is bound once as a delegate, so no reflection happens per call.
        /// </summary>
        private static readonly System.Action<ScanComponent, OrbitObject, OrbitObject, Vector3, float> PassiveScanObject =
            AccessTools.MethodDelegate<System.Action<ScanComponent, OrbitObject, OrbitObject, Vector3, float>>(
                AccessTools.Method(typeof(ScanComponent), "PassiveScanObject"));

        /// <summary>
        /// Shared across calls and cleared at the start of each run, so it holds only the current
        /// update's drones.
        /// </summary>
        private static readonly List<DroneController> Drones = new List<DroneController>();

        private static void Postfix(ScanComponent __instance)
        {
            // A scan radius of zero or less turns drone scanning off.
            if (DroneController.ByBay.Count == 0 || Plugin.DroneScanRadius.Value <= 0f)
                return;

            Drones.Clear();
            foreach (DroneController drone in DroneController.ByBay.Values)
            {
                if (drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed)
                    Drones.Add(drone);
            }
            if (Drones.Count == 0)
                return;

            OrbitObject? playerShip = ClientGame.Current?.PlayerShip;
            foreach (OrbitObject target in GameSessionManager.ActiveOrbitObjects)
            {
                // Casting to object compares references and bypasses Unity's overloaded equality.
                if (!target.Valid() || !target.CanBeScanned || (object) target == (object) playerShip ||
                    DroneController.IsDrone(target) || __instance.GetScanFlags(target).HasFlag(ScanFlags.KnownToParent))
                    continue;

                foreach (DroneController drone in Drones)
                {
                    PassiveScanObject(__instance, target, drone.Craft, drone.SimulatedPosition, Plugin.DroneScanRadius.Value);
                    // Once the target is known, the remaining drones do not scan it again.
                    if (__instance.GetScanFlags(target).HasFlag(ScanFlags.KnownToParent))
                        break;
                }
            }
        }
    }
}
