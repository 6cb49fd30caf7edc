/*
 * After the ship's own passive scan, each live drone runs the game's private PassiveScanObject,
 * from the drone's simulated position and with the configured radius, against every scannable
 * object that is not yet detected. A radius of zero or less turns the patch off.
 */
using System;
using System.Collections.Generic;
using CG.Game;
using CG.Ship.Scanning;
using CG.Space;
using HarmonyLib;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches;

// Adds passive detection from every live drone in addition to the ship's own scan.
[HarmonyPatch(typeof(ScanComponent), "UpdatePassiveScan")]
internal static class DroneScanPatch
{
    private static readonly Action<ScanComponent, OrbitObject, OrbitObject, Vector3, float> PassiveScanObject =
        AccessTools.MethodDelegate<Action<ScanComponent, OrbitObject, OrbitObject, Vector3, float>>(
            AccessTools.Method(typeof(ScanComponent), "PassiveScanObject"));

    /// <summary>
    /// This list is reused between scans and cleared at the start of each call.
    /// </summary>
    private static readonly List<DroneController> Drones = new();

    private static void Postfix(ScanComponent __instance)
    {
        if (DroneController.ByBay.Count == 0 || Plugin.DroneScanRadius.Value <= 0f)
            return;

        Drones.Clear();
        foreach (DroneController drone in DroneController.ByBay.Values)
            if (drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed)
                Drones.Add(drone);
        if (Drones.Count == 0)
            return;

        OrbitObject playerShip = ClientGame.Current?.PlayerShip;

        foreach (OrbitObject other in GameSessionManager.ActiveOrbitObjects)
        {
            if (!other.Valid() || !other.CanBeScanned || ReferenceEquals(other, playerShip))
                continue;
            // Drones themselves, and objects the ship has already detected, are skipped.
            if (DroneController.IsDrone(other) ||
                __instance.GetScanFlags(other).HasFlag(ScanFlags.ShipDetected))
                continue;

            foreach (DroneController drone in Drones)
            {
                PassiveScanObject(__instance, other, drone.Craft, drone.SimulatedPosition, Plugin.DroneScanRadius.Value);
                // Scanning an object stops at the first drone that detects it.
                if (__instance.GetScanFlags(other).HasFlag(ScanFlags.ShipDetected))
                    break;
            }
        }
    }
}
