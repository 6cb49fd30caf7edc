// Stand-in for UnityEngine's physics (not available here): colliders and bodies; queries test the live, enabled colliders' world bounds.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>
        /// Unlike Unity, which tests each collider's true shape, every query here tests the world
        /// bounds box of each collider, so a sphere or capsule can be hit at its box corners too;
        /// the filled hits come sorted nearest first.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Live(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int count = Mathf.Min(found.Length, results.Length);
            System.Array.Copy(found, results, count);
            return count;
        }
        /// <summary>Collider pairs that don't collide, either way round.</summary>
        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add((collider1, collider2));
            else ignored.RemoveWhere(pair => pair == (collider1, collider2) || pair == (collider2, collider1));
        }

        /// <summary>Whether two solid, live, enabled colliders' boxes meet and the pair collides (not the engine's API).</summary>
        internal static bool Collide(Collider a, Collider b) =>
            a != null && b != null && a.enabled && b.enabled && !a.isTrigger && !b.isTrigger && !ignored.Contains((a, b)) && !ignored.Contains((b, a)) && a.bounds.Intersects(b.bounds);

        /// <summary>Live, enabled colliders on the mask's layers; triggers too, unless the query ignores them.</summary>
        private static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction query) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        /// <summary>
        /// The colliders a sphere of the radius (0: a ray) meets moving along the direction, nearest first: a collider's box
        /// grown by the radius is tested against the ray. A ray starting inside a box misses it; a sphere starting inside
        /// meets it at distance 0. The point is on the collider's box, the normal is that of the face met.
        /// </summary>
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var collider in Live(layerMask, query))
            {
                var box = collider.bounds;
                var grown = box;
                grown.Expand(radius * 2f);
                if (radius <= 0f && box.Contains(origin)) continue;
                if (!grown.IntersectRay(ray, out float distance) || distance > maxDistance) continue;
                Vector3 centre = ray.origin + ray.direction * distance, local = centre - grown.center;
                int axis = 0;
                for (int i = 1; i < 3; i++)
                    if (Mathf.Abs(local[i]) / Mathf.Max(grown.extents[i], 1e-6f) > Mathf.Abs(local[axis]) / Mathf.Max(grown.extents[axis], 1e-6f)) axis = i;
                var normal = Vector3.zero;
                normal[axis] = local[axis] < 0f ? -1f : 1f;
                // A sphere that starts inside a box gets the box's closest point here, where Unity
                // returns the zero vector as the point along with distance 0.
                hits.Add(new RaycastHit { collider = collider, distance = distance, point = box.ClosestPoint(centre), normal = distance > 0f ? normal : -ray.direction });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int count = Mathf.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The world box of the collider's local shape.</summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds();
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }

        internal virtual Bounds LocalBounds() => new Bounds();

        /// <summary>
        /// Returns the closest point on the bounds box rather than on the collider's shape, as
        /// Unity does.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            var size = Vector3.one * radius * 2f;
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// convex is stored but never read; the mesh's bounds box stands for the collider either
        /// way.
        /// </summary>
        public bool convex { get; set; }
        internal override Bounds LocalBounds() => sharedMesh?.bounds ?? new Bounds();
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing moves the body here: velocity is only stored, while Unity's simulation applies
        /// it each physics step.
        /// </summary>
        public Vector3 velocity { get; set; }
    }
}
