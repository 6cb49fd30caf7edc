using System.Collections.Generic;
using CG.Space;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>
    /// The player ship's size, from its solid colliders measured along its own axes, and the kind
    /// of ship that size makes it. The autopilot's margins grow with it and its parking follows
    /// the kind.
    /// </summary>
    internal struct ShipShape
    {
        /// <summary>Half lengths (m) from which a ship counts as a frigate, and as a destroyer.</summary>
        private const float FrigateHalfLength = 15f, DestroyerHalfLength = 45f;

        /// <summary>The half length (m) the configured margins are set for.</summary>
        private const float ReferenceHalfLength = 40f;

        /// <summary>Measured shapes by ship; a ship with nothing measured yet is measured again.</summary>
        private static readonly Dictionary<int, ShipShape> Measured = new Dictionary<int, ShipShape>();

        /// <summary>From the centre out to the side, and out to the bow or stern, whichever reaches further (m).</summary>
        public float HalfWidth, HalfLength;
        public ShipKind Kind;

        /// <summary>What the dodge and avoid margins are multiplied by: 1 up to the reference length,
        /// growing with the length beyond it.</summary>
        public float Scale => Mathf.Max(1f, HalfLength / ReferenceHalfLength);

        /// <summary>How much further out than the configured gap the centre parks, so that the side
        /// reaching this far out from the centre keeps that gap.</summary>
        public float ExtraGap(float reach) => Mathf.Max(0f, reach);

        public static ShipShape Of(PlayerControlledShip ship)
        {
            if (ship == null) return default;
            int id = ship.GetInstanceID();
            if (Measured.TryGetValue(id, out ShipShape known)) return known;
            Transform frame = ship.transform;
            var shape = new ShipShape();
            foreach (Collider part in ship.GetComponentsInChildren<Collider>())
            {
                if (part.isTrigger || !part.enabled) continue;
                shape.HalfWidth = Mathf.Max(shape.HalfWidth, Reach(part.bounds, frame.position, frame.right));
                shape.HalfLength = Mathf.Max(shape.HalfLength, Reach(part.bounds, frame.position, frame.forward));
            }
            shape.Kind = shape.HalfLength >= DestroyerHalfLength ? ShipKind.Destroyer
                : shape.HalfLength >= FrigateHalfLength ? ShipKind.Frigate : ShipKind.Unknown;
            if (shape.HalfLength > 0f) Measured[id] = shape;
            return shape;
        }

        /// <summary>How far a box reaches from the origin along an axis, either way.</summary>
        private static float Reach(Bounds box, Vector3 origin, Vector3 axis) =>
            Mathf.Abs(Vector3.Dot(box.center - origin, axis))
            + Mathf.Abs(box.extents.x * axis.x) + Mathf.Abs(box.extents.y * axis.y) + Mathf.Abs(box.extents.z * axis.z);
    }
}
