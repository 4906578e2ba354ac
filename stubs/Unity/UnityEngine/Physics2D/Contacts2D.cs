// Stand-in for Unity's 2D collision response: dynamic bodies are kept out of the solid colliders they meet.
using System.Collections.Generic;

namespace UnityEngine
{
    // After the bodies move, each simulated dynamic body is pushed out of every live solid (non-trigger)
    // collider that one of its own solid colliders reaches into, unless Physics2D.IgnoreCollision parted
    // the pair. As Box2D's position solver leaves a contact, the push stops one linear slop deep, along the
    // normal of least depth, and the body's velocity into the other collider is taken away. A collider with
    // no body or a kinematic one does not give way; two dynamic bodies share the push by their masses.
    // One pass a step, body by body in the order the bodies are found.
    internal static class Contacts2D
    {
        private const float Slop = 0.005f; // Box2D's linear slop
        private static readonly Dictionary<Rigidbody2D, List<Collider2D>> owned = new Dictionary<Rigidbody2D, List<Collider2D>>();
        private static readonly List<Collider2D> solid = new List<Collider2D>();

        internal static void Step()
        {
            owned.Clear();
            solid.Clear();
            foreach (Collider2D collider in Physics2D.Live(default))
            {
                solid.Add(collider);
                Rigidbody2D body = collider.attachedRigidbody;
                if (!Dynamic(body)) continue;
                if (!owned.TryGetValue(body, out List<Collider2D> list)) owned[body] = list = new List<Collider2D>();
                list.Add(collider);
            }
            foreach (KeyValuePair<Rigidbody2D, List<Collider2D>> entry in owned)
                foreach (Collider2D own in entry.Value)
                {
                    Shape2D shape = own.Shape();
                    foreach (Collider2D other in solid)
                    {
                        Shape2D otherShape = other.Shape();
                        if (!Shape2D.Overlaps(shape, otherShape)) continue;
                        Rigidbody2D otherBody = other.attachedRigidbody;
                        if (otherBody == entry.Key || Physics2D.Ignored(own, other)) continue;
                        float depth = Shape2D.Penetration(shape, otherShape, out Vector2 normal) - Slop;
                        if (depth <= 0f) continue;
                        float share = Dynamic(otherBody) ? otherBody.mass / (entry.Key.mass + otherBody.mass) : 1f;
                        Push(entry.Key, normal, depth * share);
                        if (share < 1f) Push(otherBody, -normal, depth * (1f - share));
                        shape = own.Shape();
                    }
                }
        }

        private static bool Dynamic(Rigidbody2D body) =>
            body != null && body.simulated && body.bodyType != RigidbodyType2D.Kinematic && body.bodyType != RigidbodyType2D.Static;

        private static void Push(Rigidbody2D body, Vector2 normal, float distance)
        {
            Transform transform = body.transform;
            Vector3 at = transform.position;
            transform.position = new Vector3(at.x + normal.x * distance, at.y + normal.y * distance, at.z);
            float into = Vector2.Dot(body.linearVelocity, normal);
            if (into < 0f) body.linearVelocity -= normal * into;
        }
    }
}
