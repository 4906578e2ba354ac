// Stand-in for the geometry inside Unity's 2D physics: the exact world shapes behind colliders and queries.
namespace UnityEngine
{
    // A shape is a core (one point, a segment, or a polygon whose inside counts) grown by Radius.
    // Skin is Box2D's polygon radius (Unity's default contact offset, 0.01): it widens shape-to-shape
    // overlaps and casts only, so boxes that merely touch are found by an OverlapBox of the same size.
    // Points, rays and closest points use the exact shape.
    internal sealed class Shape2D
    {
        private const float PolygonSkin = 0.01f;
        private const float Touch = 1.2e-6f; // Box2D: shapes nearer than ten float epsilons overlap
        private const float Slop = 0.005f; // Box2D's linear slop
        internal readonly Vector2[] Core;
        internal readonly float Radius, Skin;
        // The box round the core grown by Radius, which lets queries pass over shapes far away.
        private readonly Vector2 min, max;

        private Shape2D(Vector2[] core, float radius, float skin)
        {
            Core = core; Radius = radius; Skin = skin;
            if (core.Length == 0) return;
            min = max = core[0];
            foreach (Vector2 p in core) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            min -= new Vector2(radius, radius);
            max += new Vector2(radius, radius);
        }

        // False only when the boxes, the first grown by margin, are apart.
        private static bool Near(Vector2 aMin, Vector2 aMax, float margin, Shape2D b) =>
            aMin.x - margin <= b.max.x && b.min.x <= aMax.x + margin && aMin.y - margin <= b.max.y && b.min.y <= aMax.y + margin;

        // False only when the segment from o along d for length can't reach the shape.
        internal bool Near(Vector2 o, Vector2 d, float length)
        {
            if (Core.Length == 0 || float.IsInfinity(length)) return Core.Length > 0;
            Vector2 end = o + d * length;
            return Near(Vector2.Min(o, end), Vector2.Max(o, end), 1e-4f, this);
        }

        internal static Shape2D Polygon(Vector2[] points) => new Shape2D(points, 0f, PolygonSkin);
        internal static Shape2D Circle(Vector2 center, float radius) => new Shape2D(new[] { center }, radius, 0f);

        internal static Shape2D Box(Vector2 center, Vector2 size, float angle)
        {
            Vector2 x = Rotate(new Vector2(size.x * 0.5f, 0f), angle), y = Rotate(new Vector2(0f, size.y * 0.5f), angle);
            return Polygon(new[] { center - x - y, center + x - y, center + x + y, center - x + y });
        }

        // The side across the direction is the diameter; the rest of the length is the straight part.
        internal static Shape2D Capsule(Vector2 center, Vector2 size, CapsuleDirection2D direction, float angle)
        {
            bool vertical = direction == CapsuleDirection2D.Vertical;
            float radius = (vertical ? size.x : size.y) * 0.5f;
            float half = Mathf.Max(0f, (vertical ? size.y : size.x) * 0.5f - radius);
            if (half <= 0f) return Circle(center, radius);
            Vector2 axis = Rotate(vertical ? new Vector2(0f, half) : new Vector2(half, 0f), angle);
            return new Shape2D(new[] { center - axis, center + axis }, radius, 0f);
        }

        internal static Vector2 Rotate(Vector2 v, float degrees)
        {
            float c = Mathf.Cos(degrees * Mathf.Deg2Rad), s = Mathf.Sin(degrees * Mathf.Deg2Rad);
            return new Vector2(c * v.x - s * v.y, s * v.x + c * v.y);
        }

        internal Bounds Bounds(float z)
        {
            Vector2 min = Core[0], max = Core[0];
            foreach (Vector2 p in Core) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            var bounds = new Bounds();
            bounds.SetMinMax(new Vector3(min.x - Radius, min.y - Radius, z), new Vector3(max.x + Radius, max.y + Radius, z));
            return bounds;
        }

        internal bool Contains(Vector2 p) => Core.Length > 0 && Distance(Core, p) <= Radius;

        // The point itself when inside, else the nearest point of the outline.
        internal Vector2 Closest(Vector2 p)
        {
            if (Core.Length == 0 || Contains(p)) return p;
            Vector2 best = Core[0];
            for (int i = 0; i < Edges(Core); i++)
            {
                Vector2 q = OnSegment(p, Core[i], Core[(i + 1) % Core.Length]);
                if ((p - q).sqrMagnitude < (p - best).sqrMagnitude) best = q;
            }
            return best + (p - best).normalized * Radius;
        }

        internal static bool Overlaps(Shape2D a, Shape2D b) =>
            a.Core.Length > 0 && b.Core.Length > 0 && Near(a.min, a.max, a.Skin + b.Skin + 2f * Touch, b)
            && CoreDistance(a.Core, b.Core) < a.Radius + a.Skin + b.Radius + b.Skin + Touch;

        // A ray from o along the unit (or zero) direction d: where it first meets the shape within max.
        // A ray that starts inside meets it at once, with the normal against the ray, as Unity reports.
        internal bool Raycast(Vector2 o, Vector2 d, float max, out float t, out Vector2 normal)
        {
            t = float.PositiveInfinity; normal = -d;
            if (Core.Length == 0) return false;
            if (Contains(o)) { t = 0f; return true; }
            Enter(o, d, Core, Radius, ref t, ref normal);
            return t <= max;
        }

        // Shape a moved along the unit direction d: where it first touches b within max. Every first
        // touch puts a corner of one core on the other grown core, so corner rays both ways find it.
        // As Box2D's shape cast, it stops three slops short of the full radii and counts shapes nearer
        // than that (plus a quarter slop) at the start as overlapping: then the normal is against d.
        internal static bool Cast(Shape2D a, Vector2 d, float max, Shape2D b, out float t, out Vector2 normal)
        {
            t = float.PositiveInfinity; normal = -d;
            if (a.Core.Length == 0 || b.Core.Length == 0) return false;
            if (!float.IsInfinity(max))
            {
                Vector2 moved = d * Mathf.Max(0f, max);
                if (!Near(Vector2.Min(a.min, a.min + moved), Vector2.Max(a.max, a.max + moved), a.Skin + b.Skin + 2f * Slop, b)) return false;
            }
            float r = Mathf.Max(Slop, a.Radius + a.Skin + b.Radius + b.Skin - 3f * Slop);
            if (CoreDistance(a.Core, b.Core) <= r + 0.25f * Slop) { t = 0f; return true; }
            foreach (Vector2 v in a.Core) Enter(v, d, b.Core, r, ref t, ref normal);
            foreach (Vector2 w in b.Core)
            {
                float back = t; Vector2 n = normal;
                Enter(w, -d, a.Core, r, ref back, ref n);
                if (back < t) { t = back; normal = -n; }
            }
            return t <= max;
        }

        // How far a reaches into b: the depth (the sum of both radii and skins less the cores' distance)
        // and the unit normal that pushes a out of b. Cores that cross are parted along the axis of
        // least overlap among their edges' normals, as convex shapes are.
        internal static float Penetration(Shape2D a, Shape2D b, out Vector2 normal)
        {
            float reach = a.Radius + a.Skin + b.Radius + b.Skin;
            normal = Vector2.zero;
            if (a.Core.Length == 0 || b.Core.Length == 0) return float.NegativeInfinity;
            if (CoreDistance(a.Core, b.Core) > 0f)
            {
                float best = float.PositiveInfinity;
                Closest(a.Core, b.Core, 1f, ref best, ref normal);
                Closest(b.Core, a.Core, -1f, ref best, ref normal);
                return reach - best;
            }
            float depth = float.PositiveInfinity;
            Part(a.Core, a, b, reach, ref depth, ref normal);
            Part(b.Core, a, b, reach, ref depth, ref normal);
            return normal == Vector2.zero ? float.NegativeInfinity : depth;
        }

        // The nearest pair of a corner of from and a point on an edge of to; the normal points from to's point to from's corner, times sign.
        private static void Closest(Vector2[] from, Vector2[] to, float sign, ref float best, ref Vector2 normal)
        {
            foreach (Vector2 p in from)
                for (int i = 0; i < Edges(to); i++)
                {
                    Vector2 q = OnSegment(p, to[i], to[(i + 1) % to.Length]);
                    float d = (p - q).magnitude;
                    if (d < best && d > 0f) { best = d; normal = (p - q) / d * sign; }
                }
        }

        // Tries the normal of each edge of core (and of a lone segment) as the axis parting a from b.
        private static void Part(Vector2[] core, Shape2D a, Shape2D b, float reach, ref float depth, ref Vector2 normal)
        {
            int edges = core.Length >= 2 ? Edges(core) : 0;
            for (int i = 0; i < edges; i++)
            {
                Vector2 e = core[(i + 1) % core.Length] - core[i];
                if (e.sqrMagnitude <= 0f) continue;
                Vector2 n = new Vector2(-e.y, e.x).normalized;
                Project(a.Core, n, out float aMin, out float aMax);
                Project(b.Core, n, out float bMin, out float bMax);
                float up = bMax - aMin + reach, down = aMax - bMin + reach;
                if (up < depth) { depth = up; normal = n; }
                if (down < depth) { depth = down; normal = -n; }
            }
        }

        private static void Project(Vector2[] core, Vector2 axis, out float min, out float max)
        {
            min = float.PositiveInfinity; max = float.NegativeInfinity;
            foreach (Vector2 p in core) { float d = Vector2.Dot(p, axis); min = Mathf.Min(min, d); max = Mathf.Max(max, d); }
        }

        private static int Edges(Vector2[] core) => core.Length >= 3 ? core.Length : System.Math.Min(core.Length, 1);

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        private static Vector2 OnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float length = Vector2.Dot(ab, ab);
            return length > 0f ? a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / length) : a;
        }

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b) => (p - OnSegment(p, a, b)).magnitude;

        private static bool Inside(Vector2[] polygon, Vector2 p)
        {
            bool inside = false;
            if (polygon.Length < 3) return false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                Vector2 a = polygon[i], b = polygon[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        private static float Distance(Vector2[] core, Vector2 p)
        {
            if (Inside(core, p)) return 0f;
            float d = float.PositiveInfinity;
            for (int i = 0; i < Edges(core); i++) d = Mathf.Min(d, SegmentDistance(p, core[i], core[(i + 1) % core.Length]));
            return d;
        }

        private static float CoreDistance(Vector2[] a, Vector2[] b)
        {
            if (Inside(a, b[0]) || Inside(b, a[0])) return 0f;
            float d = float.PositiveInfinity;
            for (int i = 0; i < Edges(a); i++)
            {
                Vector2 p0 = a[i], p1 = a[(i + 1) % a.Length];
                for (int j = 0; j < Edges(b); j++)
                {
                    Vector2 q0 = b[j], q1 = b[(j + 1) % b.Length];
                    if (Cross(p1 - p0, q0 - p0) * Cross(p1 - p0, q1 - p0) < 0f && Cross(q1 - q0, p0 - q0) * Cross(q1 - q0, p1 - q0) < 0f) return 0f;
                    d = Mathf.Min(d, Mathf.Min(Mathf.Min(SegmentDistance(p0, q0, q1), SegmentDistance(p1, q0, q1)),
                        Mathf.Min(SegmentDistance(q0, p0, p1), SegmentDistance(q1, p0, p1))));
                }
            }
            return d;
        }

        // Lowers t to where a ray from outside enters the core grown by r: the polygon itself, a circle
        // round each corner and a band along each edge.
        private static void Enter(Vector2 o, Vector2 d, Vector2[] core, float r, ref float t, ref Vector2 normal)
        {
            if (core.Length >= 3) EnterPolygon(o, d, core, ref t, ref normal);
            if (r <= 0f) return;
            foreach (Vector2 c in core)
            {
                Vector2 m = o - c;
                float b = Vector2.Dot(m, d), disc = b * b - Vector2.Dot(d, d) * (Vector2.Dot(m, m) - r * r);
                if (b >= 0f || disc < 0f) continue;
                float hit = Mathf.Max(0f, (-b - Mathf.Sqrt(disc)) / Vector2.Dot(d, d));
                if (hit < t) { t = hit; normal = (m + d * hit).normalized; }
            }
            for (int i = 0; i < Edges(core); i++)
            {
                Vector2 a = core[i], e = core[(i + 1) % core.Length] - a;
                if (e.sqrMagnitude <= 0f) continue;
                Vector2 side = new Vector2(-e.y, e.x).normalized * r;
                EnterPolygon(o, d, new[] { a + side, a + e + side, a + e - side, a - side }, ref t, ref normal);
            }
        }

        private static void EnterPolygon(Vector2 o, Vector2 d, Vector2[] polygon, ref float t, ref Vector2 normal)
        {
            float area = 0f;
            for (int i = 0; i < polygon.Length; i++) area += Cross(polygon[i], polygon[(i + 1) % polygon.Length]);
            for (int i = 0; i < polygon.Length; i++)
            {
                Vector2 a = polygon[i], e = polygon[(i + 1) % polygon.Length] - a;
                Vector2 outward = (area > 0f ? new Vector2(e.y, -e.x) : new Vector2(-e.y, e.x)).normalized;
                float den = Cross(d, e);
                if (den == 0f || Vector2.Dot(d, outward) >= 0f) continue;
                float hit = Cross(a - o, e) / den, u = Cross(a - o, d) / den;
                if (hit >= -1e-5f && u >= 0f && u <= 1f && hit < t) { t = Mathf.Max(0f, hit); normal = outward; }
            }
        }
    }
}
