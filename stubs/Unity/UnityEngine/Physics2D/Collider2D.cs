// Stand-in for Unity's 2D colliders: Collider2D and its box, circle, capsule and polygon shapes.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CapsuleDirection2D { Vertical = 0, Horizontal = 1 }

    // Shapes follow the transform (position, rotation, lossy scale): a shape is kept until the transform or the
    // collider's own values change.
    public abstract class Collider2D : Behaviour
    {
        private Vector2 m_Offset;
        [System.NonSerialized] private Shape2D m_Shape;
        [System.NonSerialized] private int m_ShapeVersion;

        public Vector2 offset { get => m_Offset; set { m_Offset = value; m_Shape = null; } }
        public bool isTrigger { get; set; }
        [System.NonSerialized] private Rigidbody2D m_Body;
        [System.NonSerialized] private int m_BodyStructure = -1;

        // Looked up again only after a component, an activation or a parent has changed.
        public Rigidbody2D attachedRigidbody
        {
            get
            {
                if (m_BodyStructure != ObjectIndex.Structure)
                {
                    m_Body = GetComponentInParent<Rigidbody2D>();
                    m_BodyStructure = ObjectIndex.Structure;
                }
                return m_Body;
            }
        }

        public Bounds bounds
        {
            get
            {
                Shape2D shape = Shape();
                return shape.Core.Length > 0 ? shape.Bounds(transform.position.z) : new Bounds(World(offset), Vector3.zero);
            }
        }

        internal Shape2D Shape()
        {
            int version = transform.m_Version;
            if (m_Shape == null || m_ShapeVersion != version)
            {
                m_Shape = WorldShape();
                m_ShapeVersion = version;
            }
            return m_Shape;
        }

        internal abstract Shape2D WorldShape();

        // A value of the shape changed.
        internal void Reshape() => m_Shape = null;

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
        private Vector2 m_Size = Vector2.one;

        public Vector2 size { get => m_Size; set { m_Size = value; Reshape(); } }

        internal override Shape2D WorldShape()
        {
            Vector2 h = size * 0.5f;
            return Shape2D.Polygon(new[] { World(offset - h), World(offset + new Vector2(h.x, -h.y)), World(offset + h), World(offset + new Vector2(-h.x, h.y)) });
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        private float m_Radius = 0.5f;

        public float radius { get => m_Radius; set { m_Radius = value; Reshape(); } }

        internal override Shape2D WorldShape()
        {
            Vector3 scale = transform.lossyScale;
            return Shape2D.Circle(World(offset), radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)));
        }
    }

    public sealed class CapsuleCollider2D : Collider2D
    {
        private Vector2 m_Size = new Vector2(0.5f, 1f);
        private CapsuleDirection2D m_Direction;

        public Vector2 size { get => m_Size; set { m_Size = value; Reshape(); } }
        public CapsuleDirection2D direction { get => m_Direction; set { m_Direction = value; Reshape(); } }

        internal override Shape2D WorldShape()
        {
            Vector3 scale = transform.lossyScale;
            return Shape2D.Capsule(World(offset), new Vector2(size.x * Mathf.Abs(scale.x), size.y * Mathf.Abs(scale.y)), direction, WorldAngle());
        }
    }

    // A new PolygonCollider2D has no points until the game sets them (Unity would trace a sprite).
    public sealed class PolygonCollider2D : Collider2D
    {
        /// <summary>
        /// This collider holds a single path, whereas Unity's PolygonCollider2D also offers
        /// pathCount, GetPath and SetPath for several paths.
        /// </summary>
        private Vector2[] path = new Vector2[0];

        public Vector2[] points { get => (Vector2[])path.Clone(); set { path = (Vector2[])value.Clone(); Reshape(); } }

        internal override Shape2D WorldShape()
        {
            var world = new Vector2[path.Length];
            for (int i = 0; i < path.Length; i++) world[i] = World(path[i] + offset);
            return Shape2D.Polygon(world);
        }
    }
}
