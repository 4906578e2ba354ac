// Stand-in for Unity's Physics2D queries, ContactFilter2D, RaycastHit2D and LayerMask.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct LayerMask
    {
        internal int mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };
    }

    // A default filter has useLayerMask and useTriggers false: every layer, no trigger colliders.
    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;

        public static ContactFilter2D noFilter => new ContactFilter2D { useTriggers = true, layerMask = Physics2D.AllLayers };

        internal bool Passes(Collider2D collider) =>
            (useTriggers || !collider.isTrigger) && (!useLayerMask || (layerMask.mask & (1 << collider.gameObject.layer)) != 0);
    }

    public struct RaycastHit2D
    {
        internal RaycastHit2D(Collider2D collider, Vector2 normal, float fraction)
        {
            this.collider = collider; this.normal = normal; this.fraction = fraction;
        }

        public Collider2D collider { get; }
        public Vector2 normal { get; }
        public float fraction { get; }
    }

    // Queries find enabled colliders on active objects (a Rigidbody2D with simulated off hides its
    // colliders) by their world shapes; overlap results come in the order the objects were found,
    // line hits nearest first. Colliders read their transforms live, so nothing waits for a sync.
    public static class Physics2D
    {
        public const int AllLayers = -1;

        // The project's 2D gravity (its Physics 2D settings, not in the repository): none, as a
        // top-down game sets it. Rigidbody2D.gravityScale multiplies it.
        internal static readonly Vector2 Gravity = Vector2.zero;

        // Queries without a filter: every layer but Ignore Raycast (2), triggers included
        // (Unity's DefaultRaycastLayers and queriesHitTriggers defaults).
        private static readonly ContactFilter2D Defaults = new ContactFilter2D { useTriggers = true, useLayerMask = true, layerMask = ~(1 << 2) };

        private static readonly HashSet<(Collider2D, Collider2D)> ignoredPairs = new HashSet<(Collider2D, Collider2D)>();

        // Only collision response (Contacts2D) reads the pairs.
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (ignore) { ignoredPairs.Add((collider1, collider2)); ignoredPairs.Add((collider2, collider1)); }
            else { ignoredPairs.Remove((collider1, collider2)); ignoredPairs.Remove((collider2, collider1)); }
        }

        internal static bool Ignored(Collider2D collider1, Collider2D collider2) => ignoredPairs.Contains((collider1, collider2));

        // Colliders read their transforms at each query, so they are always in sync.
        public static void SyncTransforms()
        {
        }

        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D contactFilter, Collider2D[] results) =>
            Fill(Overlapping(Shape2D.Box(point, size, angle), contactFilter, null), results);

        public static int OverlapBox(Vector2 point, Vector2 size, float angle, ContactFilter2D contactFilter, List<Collider2D> results) =>
            Fill(Overlapping(Shape2D.Box(point, size, angle), contactFilter, null), results);

        public static int OverlapCapsule(Vector2 point, Vector2 size, CapsuleDirection2D direction, float angle, ContactFilter2D contactFilter, Collider2D[] results) =>
            Fill(Overlapping(Shape2D.Capsule(point, size, direction, angle), contactFilter, null), results);

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results) =>
            Fill(Overlapping(Shape2D.Circle(point, radius), contactFilter, null), results);

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) =>
            Overlapping(Shape2D.Circle(point, radius), Defaults, null).ToArray();

        // Every collider on the line from start to end, once each, where the line first meets it.
        public static int Linecast(Vector2 start, Vector2 end, ContactFilter2D contactFilter, RaycastHit2D[] results)
        {
            Vector2 delta = end - start;
            float length = delta.magnitude;
            Vector2 direction = length > 0f ? delta / length : Vector2.zero;
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D collider in Live(contactFilter))
                if (collider.Shape().Near(start, direction, length) && collider.Shape().Raycast(start, direction, length, out float t, out Vector2 normal))
                    hits.Add(new RaycastHit2D(collider, normal, length > 0f ? t / length : 0f));
            return Fill(hits, results);
        }

        internal static bool IsLive(Collider2D collider)
        {
            if (collider == null || !collider.isActiveAndEnabled) return false;
            Rigidbody2D body = collider.attachedRigidbody;
            return body == null || body.simulated;
        }

        // Every collider, active or not, in the order the Find queries give, kept until a component comes or goes.
        private static Collider2D[] s_All = new Collider2D[0];
        private static int s_AllVersion = -1;

        internal static IEnumerable<Collider2D> Live(ContactFilter2D filter)
        {
            if (s_AllVersion != ObjectIndex.Version)
            {
                s_All = Object.FindObjectsByType<Collider2D>(FindObjectsInactive.Include);
                s_AllVersion = ObjectIndex.Version;
            }
            foreach (Collider2D collider in s_All)
                if (IsLive(collider) && filter.Passes(collider)) yield return collider;
        }

        internal static List<Collider2D> Overlapping(Shape2D shape, ContactFilter2D filter, Collider2D self)
        {
            var found = new List<Collider2D>();
            foreach (Collider2D collider in Live(filter))
                if (collider != self && Shape2D.Overlaps(shape, collider.Shape())) found.Add(collider);
            return found;
        }

        internal static int Fill(List<Collider2D> found, Collider2D[] results)
        {
            int count = System.Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }

        internal static int Fill(List<RaycastHit2D> hits, RaycastHit2D[] results)
        {
            RaycastHit2D[] nearestFirst = hits.OrderBy(hit => hit.fraction).ToArray();
            int count = System.Math.Min(nearestFirst.Length, results.Length);
            System.Array.Copy(nearestFirst, results, count);
            return count;
        }

        internal static int Fill(List<Collider2D> found, List<Collider2D> results)
        {
            results.Clear();
            results.AddRange(found);
            return found.Count;
        }
    }
}
