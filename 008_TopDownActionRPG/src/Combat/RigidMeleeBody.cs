/*
 * Shape math for melee hits. RigidMeleeBody defines a fixed ellipse standing on a unit's feet and
 * tests segments against it. RigidMeleeTarget turns a CapsuleCollider2D into a world-space axis
 * segment plus a radius that can be shifted to new feet positions, and RigidMeleeDistanceBand
 * holds a near and a far distance.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    public static class RigidMeleeBody
    {
        public const float RadiusX = 0.22f;
        public const float RadiusY = 0.44f;
        public const float OffsetY = 0.5f;
        public const int Segments = 24;
        public const float ContactInset = 0.025f;

        public static Vector2 Center(Vector2 feet) => feet + Vector2.up * OffsetY;

        /// <summary>
        /// Gives outline points, Segments per full turn; index 6 gives angle π/2 and the point (0,
        /// 0.44).
        /// </summary>
        public static Vector2 Vertex(int index)
        {
            float angle = index * Mathf.PI * 2f / Segments;
            return new Vector2(Mathf.Cos(angle) * RadiusX, Mathf.Sin(angle) * RadiusY);
        }

        /// <summary>
        /// Scales the points so that a fixed ellipse, slightly smaller than RadiusX by RadiusY,
        /// becomes the unit circle, then finds the segment point nearest the center. A segment from
        /// 1 left to 1 right of the center gives t = 0.5 and (0, 0), so it counts as a contact.
        /// </summary>
        public static bool Contact(Vector2 a, Vector2 b, Vector2 feet)
        {
            Vector2 center = Center(feet);
            const float radiusX = 0.210625f;
            const float radiusY = 0.430625f;
            a = new Vector2((a.x - center.x) / radiusX, (a.y - center.y) / radiusY);
            b = new Vector2((b.x - center.x) / radiusX, (b.y - center.y) / radiusY);
            Vector2 segment = b - a;
            float t = Mathf.Clamp01(-Vector2.Dot(a, segment) / Mathf.Max(0.000001f, segment.sqrMagnitude));
            return (a + segment * t).sqrMagnitude <= 1f;
        }
    }

    public readonly struct RigidMeleeTarget
    {
        public readonly Vector2 Feet;
        public readonly Vector2 Center;
        public readonly Vector2 AxisA;
        public readonly Vector2 AxisB;
        public readonly float Radius;

        /// <summary>
        /// A vertical 0.4 by 1.2 capsule at unit scale gives Radius 0.2 and a half-axis of 0.6 -
        /// 0.2 = 0.4.
        /// </summary>
        public RigidMeleeTarget(CapsuleCollider2D collider, Vector2 feet)
        {
            Feet = feet;
            Center = (Vector2)collider.transform.TransformPoint(collider.offset);
            Vector2 scale = collider.transform.lossyScale;
            Vector2 size = Vector2.Scale(collider.size, new Vector2(Mathf.Abs(scale.x), Mathf.Abs(scale.y)));
            bool vertical = collider.direction == CapsuleDirection2D.Vertical;
            Radius = (vertical ? size.x : size.y) * 0.5f;
            float capsuleHalf = Mathf.Max(0f, (vertical ? size.y : size.x) * 0.5f - Radius);
            Vector2 axis = (Vector2)collider.transform.TransformDirection(vertical ? Vector3.up : Vector3.right);
            AxisA = Center - axis * capsuleHalf;
            AxisB = Center + axis * capsuleHalf;
        }

        RigidMeleeTarget(RigidMeleeTarget source, Vector2 delta) => (Feet, Center, AxisA, AxisB, Radius) =
            (source.Feet + delta, source.Center + delta, source.AxisA + delta, source.AxisB + delta, source.Radius);

        /// <summary>
        /// Shifts every point by the same offset and keeps the radius.
        /// </summary>
        public RigidMeleeTarget At(Vector2 feet) => new RigidMeleeTarget(this, feet - Feet);
    }

    public readonly struct RigidMeleeDistanceBand
    {
        public readonly float Near;
        public readonly float Far;

        public RigidMeleeDistanceBand(float near, float far) => (Near, Far) = (near, far);
        /// <summary>
        /// Gives Far minus 0.08 but never less than Near: (0.5, 0.7) gives 0.62, and (0.5, 0.55)
        /// gives 0.5.
        /// </summary>
        public float ContactDistance => Mathf.Max(Near, Far - 0.08f);
    }
}
