/*
 * Precomputes, once per weapon style, the blade segments of the active part of a melee swing. It
 * uses them to answer two questions: whether a target can be reached, and over which forward
 * distances. Envelope samples the blade at fixed phase steps with the attacker at the origin
 * facing right, and the For cache keeps one per style. The CanHit overloads mirror or re-aim those
 * samples onto an attacker and test each against the target. The distance-band methods slide a
 * probe target forward through the same CanHit checks and memoise the first and last hit per
 * target shape or aim sector.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Sampled swept-blade envelope used for melee reach checks.
    /// </summary>
    public static class RigidMeleeEnvelope
    {
        /// <summary>Half thickness of the rendered blade.</summary>
        public const float BladeRadius = 0.5f / 32f;

        /// <summary>Padding between a finite render footprint and its solver body.</summary>
        public const float VisibleBodyInset = 3f / 16f;

        public const float ImpactHoldDuration = 0.075f;

        /// <summary>Sampling step for the sweep phase and the reach scans.</summary>
        public const float SweepPhaseStep = 0.005f;

        /// <summary>
        /// Shrinks the target radius by the inset but never below 0.01, so a small body still has a
        /// contact area. For example, radius 0.4 with the default inset gives 0.2125.
        /// </summary>
        public static float ContactRadius(RigidMeleeTarget target,
            float inset = VisibleBodyInset) =>
            Mathf.Max(0.01f, target.Radius - inset);

        public static bool VisibleContact(Vector2 a, Vector2 b,
            RigidMeleeTarget target, float inset = VisibleBodyInset)
        {
            // Blade and target are both treated as capsules, so contact means the two spines are
            // within the sum of their radii. With radius 0.4 that limit is about 0.228.
            var radius = ContactRadius(target, inset) + BladeRadius;
            return SegmentDistanceSquared(a, b, target.AxisA, target.AxisB)
                <= radius * radius;
        }

        /// <summary>
        /// Blade spine endpoints, in world units, sampled from ActiveStart to ActiveEnd with feet
        /// at the origin and facing +1, so x is distance ahead of the feet.
        /// </summary>
        private sealed class Envelope
        {
            public readonly Vector2[] A;
            public readonly Vector2[] B;
            /// <summary>
            /// Furthest forward reach of any sampled blade edge, including blade thickness. It
            /// starts at 0 and bounds the distance scans below.
            /// </summary>
            public readonly float MaximumForward;
            /// <summary>
            /// Memoised results of DistanceBand, keyed by target centre offset, radius and axis
            /// length, so targets with the same shape share one scan.
            /// </summary>
            public readonly Dictionary<Vector4, RigidMeleeDistanceBand> Bands =
                new();
            public readonly Dictionary<int, RigidMeleeDistanceBand>
                DirectionalBands = new();

            public Envelope(RigidWeaponStyle style)
            {
                // Roughly 64 intervals at 0.005 across the 0.32-long active window. The extra
                // array slot makes both ends of the window sampled.
                var samples = Mathf.CeilToInt(
                    (RigidMeleeMotion.ActiveEnd - RigidMeleeMotion.ActiveStart)
                    / SweepPhaseStep);
                A = new Vector2[samples + 1];
                B = new Vector2[samples + 1];
                for (var i = 0; i <= samples; i++)
                {
                    var phase = Mathf.Lerp(
                        RigidMeleeMotion.ActiveStart,
                        RigidMeleeMotion.ActiveEnd,
                        i / (float)samples);
                    RigidMeleeMotion.Blade(style, phase, Vector2.zero, 1,
                        out A[i], out B[i]);
                    MaximumForward = Mathf.Max(MaximumForward, A[i].x + BladeRadius,
                        B[i].x + BladeRadius);
                }
            }
        }

        /// <summary>
        /// One lazily built envelope per style, indexed by the enum's integer value, so at most
        /// three styles are supported.
        /// </summary>
        private static readonly Envelope[] cache = new Envelope[3];
        private static Envelope For(RigidWeaponStyle style) =>
            cache[(int)style] ??= new Envelope(style);

        public static bool CanHit(RigidWeaponStyle style, Vector2 feet,
            int facing, RigidMeleeTarget target)
        {
            var delta = target.Feet - feet;
            // Cheap rejection before the per-sample loop: the target must be strictly ahead in the
            // facing direction and within the style's vertical lane.
            if (delta.x * facing <= 0f ||
                Mathf.Abs(delta.y) > RigidMeleeMotion.LaneTolerance(style))
                return false;
            var envelope = For(style);
            for (var i = 0; i < envelope.A.Length; i++)
            {
                // Samples were built facing right, so x is mirrored by facing and the result is
                // offset to the attacker's feet.
                var a = feet + new Vector2(envelope.A[i].x * facing,
                    envelope.A[i].y);
                var b = feet + new Vector2(envelope.B[i].x * facing,
                    envelope.B[i].y);
                if (VisibleContact(a, b, target))
                    return true;
            }

            return false;
        }

        public static bool CanHit(RigidWeaponStyle style, RigidMeleeFrame frame,
            Vector2 targetFeet)
        {
            if (Vector2.Dot(targetFeet - frame.Feet, frame.Forward) <= 0f)
                return false;
            var envelope = For(style);
            for (var i = 0; i < envelope.A.Length; i++)
            {
                // Samples are in world units, so dividing by VisualScale returns them to local
                // weapon units, which frame.Point scales back while rotating them onto the frame's
                // aim.
                if (RigidMeleeBody.Contact(
                    frame.Point(envelope.A[i] / RigidMeleeMotion.VisualScale),
                    frame.Point(envelope.B[i] / RigidMeleeMotion.VisualScale),
                    targetFeet))
                    return true;
            }

            return false;
        }

        public static RigidMeleeDistanceBand DirectionalDistanceBand(
            RigidWeaponStyle style, Vector2 direction, int facing)
        {
            var envelope = For(style);
            // Quantises the aim into 16 sectors of 22.5 degrees. The rounded value runs from -8 to
            // 8, and the mask wraps negatives, so -1 becomes 15 and both 8 and -8 become 8.
            var cardinal = Mathf.RoundToInt(Mathf.Atan2(direction.y, direction.x)
                * 8f / Mathf.PI) & 15;
            // Left-facing frames mirror Side, so they get their own 16 keys, offset by 16.
            var key = cardinal + (facing < 0 ? 16 : 0);
            if (envelope.DirectionalBands.TryGetValue(key, out var cached))
                return cached;
            var normalized = RigidMeleeMotion.Rotate(Vector2.right,
                cardinal * 22.5f);
            var frame = new RigidMeleeFrame(Vector2.zero, normalized, facing, style);
            var first = float.PositiveInfinity;
            var last = 0f;
            float range =
                envelope.MaximumForward + 0.44f + 0.25f;
            // Scans forward distances at the sweep step, keeping the nearest and furthest hit. A
            // gap between them can still occur.
            for (var forward = 0.3f; forward <= range; forward += SweepPhaseStep)
            {
                if (CanHit(style, frame, normalized * forward))
                {
                    first = Mathf.Min(first, forward);
                    last = forward;
                }
            }

            // If nothing was hit, the band collapses to (0, 0).
            cached = new RigidMeleeDistanceBand(
                float.IsPositiveInfinity(first) ? 0f : first, last);
            envelope.DirectionalBands[key] = cached;
            return cached;
        }

        /// <summary>
        /// Forward distances, in world metres from the aim origin, where the
        /// discrete sweep overlaps the target. Finite endpoint pieces may
        /// have an uncovered middle, so callers must select only an endpoint.
        /// </summary>
        public static RigidMeleeDistanceBand DistanceBand(RigidWeaponStyle style,
            RigidMeleeTarget target)
        {
            var envelope = For(style);
            var delta = target.Center - target.Feet;
            var key = new Vector4(delta.x, delta.y, target.Radius,
                (target.AxisB - target.AxisA).magnitude);
            if (envelope.Bands.TryGetValue(key, out var cached))
                return cached;
            var first = float.PositiveInfinity;
            var last = 0f;
            float range = envelope.MaximumForward +
                target.Radius +
                Mathf.Abs(delta.x) + 0.05f;
            for (var forward = 0.4f;
                forward <= range;
                forward += SweepPhaseStep)
            {
                // The probe target is slid straight ahead of an attacker at the origin facing
                // right. This matches the frame used to build the envelope.
                if (CanHit(style, Vector2.zero,
                    1, target.At(new Vector2(forward, 0f))))
                {
                    first = Mathf.Min(first, forward);
                    last = forward;
                }
            }

            cached = new RigidMeleeDistanceBand(
                float.IsPositiveInfinity(first) ? 0f : first, last);
            envelope.Bands[key] = cached;
            return cached;
        }

        static float SegmentDistanceSquared(Vector2 a, Vector2 b,
            Vector2 c, Vector2 d)
        {
            var u = b - a;
            var v = d - c;
            var w = a - c;
            var uu = Vector2.Dot(u, u);
            var uv = Vector2.Dot(u, v);
            var vv = Vector2.Dot(v, v);
            var uw = Vector2.Dot(u, w);
            var vw = Vector2.Dot(v, w);
            // A degenerate segment falls back to a point-to-segment distance, which avoids
            // dividing by a near-zero length.
            if (uu < 0.000001f) return PointDistanceSquared(a, c, d);
            if (vv < 0.000001f) return PointDistanceSquared(c, a, b);
            var determinant = uu * vv - uv * uv;
            // For near-parallel segments, s is pinned to 0 and t alone finds the closest point.
            var s = determinant > 0.000001f
                ? Mathf.Clamp01((uv * vw - vv * uw) / determinant) : 0f;
            var t = (uv * s + vw) / vv;
            // When t leaves the segment it is clamped, and s is recomputed as the best point on
            // the first segment for that fixed endpoint.
            if (t < 0f) { t = 0f; s = Mathf.Clamp01(-uw / uu); }
            else if (t > 1f) { t = 1f; s = Mathf.Clamp01((uv - uw) / uu); }
            return (w + s * u - t * v).sqrMagnitude;
        }

        static float PointDistanceSquared(Vector2 point, Vector2 a, Vector2 b)
        {
            var axis = b - a;
            // The floor on the squared length keeps the division finite when a and b coincide.
            var t = Mathf.Clamp01(Vector2.Dot(point - a, axis)
                / Mathf.Max(0.000001f, axis.sqrMagnitude));
            return (point - (a + axis * t)).sqrMagnitude;
        }
    }
}
