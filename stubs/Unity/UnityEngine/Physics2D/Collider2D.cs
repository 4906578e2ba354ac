// Stand-in for Unity's 2D colliders: Collider2D and its box, circle, capsule and polygon shapes.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CapsuleDirection2D { Vertical = 0, Horizontal = 1 }

    // Shapes are read live from the transform (position, rotation, lossy scale) at each query.
    public abstract class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }
        public bool isTrigger { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        public Bounds bounds
        {
            get
            {
                Shape2D shape = Shape();
                return shape.Core.Length > 0 ? shape.Bounds(transform.position.z) : new Bounds(World(offset), Vector3.zero);
            }
        }

        internal abstract Shape2D Shape();

        internal Vector2 World(Vector2 local) => transform.TransformPoint(local);

        internal float WorldAngle()
        {
            Vector3 right = transform.TransformDirection(Vector3.right);
            return Mathf.Atan2(right.y, right.x) * Mathf.Rad2Deg;
        }

        public Vector2 ClosestPoint(Vector2 position) => Shape().Closest(position);

        public bool OverlapPoint(Vector2 point) => Physics2D.IsLive(this) && Shape().Contains(point);

        public int Overlap(ContactFilter2D contactFilter, Collider2D[] results) =>
            Physics2D.IsLive(this) ? Physics2D.Fill(Physics2D.Overlapping(Shape(), contactFilter, this), results) : 0;

        public int Overlap(ContactFilter2D contactFilter, List<Collider2D> results) =>
            Physics2D.Fill(Physics2D.IsLive(this) ? Physics2D.Overlapping(Shape(), contactFilter, this) : new List<Collider2D>(), results);

        // Casts this shape along direction; colliders on the same Rigidbody2D are left out, as Unity's
        // default ignoreSiblingColliders does.
        public int Cast(Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance)
        {
            var hits = new List<RaycastHit2D>();
            if (Physics2D.IsLive(this))
            {
                Shape2D shape = Shape();
                Rigidbody2D body = attachedRigidbody;
                foreach (Collider2D other in Physics2D.Live(contactFilter))
                {
                    if (other == this || (body != null && other.attachedRigidbody == body)) continue;
                    if (Shape2D.Cast(shape, direction.normalized, distance, other.Shape(), out float t, out Vector2 normal))
                        hits.Add(new RaycastHit2D(other, normal, distance > 0f ? t / distance : 0f));
                }
            }
            return Physics2D.Fill(hits, results);
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        internal override Shape2D Shape()
        {
            Vector2 h = size * 0.5f;
            return Shape2D.Polygon(new[] { World(offset - h), World(offset + new Vector2(h.x, -h.y)), World(offset + h), World(offset + new Vector2(-h.x, h.y)) });
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Shape2D Shape()
        {
            Vector3 scale = transform.lossyScale;
            return Shape2D.Circle(World(offset), radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)));
        }
    }

    public sealed class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        public CapsuleDirection2D direction { get; set; }

        internal override Shape2D Shape()
        {
            Vector3 scale = transform.lossyScale;
            return Shape2D.Capsule(World(offset), new Vector2(size.x * Mathf.Abs(scale.x), size.y * Mathf.Abs(scale.y)), direction, WorldAngle());
        }
    }

    // A new PolygonCollider2D has no points until the game sets them (Unity would trace a sprite).
    public sealed class PolygonCollider2D : Collider2D
    {
        private Vector2[] path = new Vector2[0];

        public Vector2[] points { get => (Vector2[])path.Clone(); set => path = (Vector2[])value.Clone(); }

        internal override Shape2D Shape()
        {
            var world = new Vector2[path.Length];
            for (int i = 0; i < path.Length; i++) world[i] = World(path[i] + offset);
            return Shape2D.Polygon(world);
        }
    }
}
