using System.Collections.Generic;
using CG.Game;
using CG.Space;
using CG.Ship.Modules;
using UnityEngine;

namespace VoidDrones
{
    // Lets a remote-flown drone pass through the player ship's repulsion bumpers while it is clear of
    // the hull, and restores the collision once it comes within the configured clearance. Checked
    // every CheckInterval and only re-applied when the verdict changes.
    public class DroneShipClearance : MonoBehaviour
    {
        /// <summary>
        /// Seconds between checks; the raycast and the collider pair loop run at most five times a
        /// second.
        /// </summary>
        private const float CheckInterval = 0.2f;

        private readonly List<Collider> bumpers = new List<Collider>();
        private Collider[] droneColliders;
        private PlayerControlledShip bumperShip;
        /// <summary>
        /// Null means no verdict has been applied yet, so the first check always applies one,
        /// whichever way it goes.
        /// </summary>
        private bool? ignoring;
        private float nextCheck;
        private static readonly RaycastHit[] Hits = new RaycastHit[64];

        private void Update()
        {
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + CheckInterval;

            PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
            if (ship == null) return;

            // Which colliders count as bumpers: every collider under a RepulsionSystem. Rebuilt if the
            // player's ship is swapped under us.
            if (ship != bumperShip)
            {
                bumperShip = ship;
                bumpers.Clear();
                foreach (RepulsionSystem repulsion in ship.GetComponentsInChildren<RepulsionSystem>(true))
                    bumpers.AddRange(repulsion.GetComponentsInChildren<Collider>(true));
                // Forces the new bumpers to be applied on the next check.
                ignoring = null;
            }
            // A ship with no repulsion colliders leaves nothing to toggle.
            if (bumpers.Count == 0) return;

            // Gathered on first use.
            if (droneColliders == null) droneColliders = GetComponentsInChildren<Collider>(true);

            bool clear = HullDistance(ship) > Plugin.ShipClearance.Value;
            // The collider pairs are touched only when the verdict flips.
            if (ignoring == clear) return;
            ignoring = clear;

            // Every drone-collider and bumper pair. Destroyed colliders are skipped.
            foreach (Collider drone in droneColliders)
                foreach (Collider bumper in bumpers)
                    if (drone != null && bumper != null)
                        Physics.IgnoreCollision(drone, bumper, clear);
        }

        // The nearest hull surface of the player's ship along the line to it, or float.MaxValue if the
        // ray meets no hull collider at all. Measured hull to hull rather than origin to origin: the ship
        // is big, so a centre-to-centre distance means little. Anything under the ship's root counts as
        // hull. Triggers are not hulls.
        private float HullDistance(PlayerControlledShip ship)
        {
            Vector3 origin = transform.position;
            Vector3 delta = ship.transform.position - origin;
            float range = delta.magnitude;
            // A drone sitting on the ship's origin counts as touching the hull.
            if (range < 0.01f) return 0f;

            float nearest = float.MaxValue;
            Transform shipRoot = ship.transform.root;
            // Every layer, triggers excluded. Only the first 64 hits are seen.
            int count = Physics.RaycastNonAlloc(origin, delta / range, Hits, range, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = Hits[i].collider;
                if (hit == null || !hit.transform.IsChildOf(shipRoot)) continue;
                // Not hulls: the repulsion bumper, which is ON the hull so it measures zero; and our
                // own drone, whose colliders may be parented under the ship.
                if (bumpers.Contains(hit) || hit.transform.IsChildOf(transform)) continue;
                nearest = Mathf.Min(nearest, Hits[i].distance);
            }
            return nearest;
        }

        // Restore the collisions if the drone goes away while they are ignored.
        private void OnDestroy()
        {
            // Undoes the ignore only when it is in force. The pairs are restored against the last
            // ship's bumper list.
            if (ignoring != true || droneColliders == null) return;
            foreach (Collider drone in droneColliders)
                foreach (Collider bumper in bumpers)
                    if (drone != null && bumper != null)
                        Physics.IgnoreCollision(drone, bumper, false);
        }
    }
}
