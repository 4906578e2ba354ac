// Stand-in for Unity's Rigidbody2D and its enums: keeps its settings and moves its transform in each fixed step.
namespace UnityEngine
{
    public enum RigidbodyType2D { Kinematic = 1, Static = 2 }

    [System.Flags]
    public enum RigidbodyConstraints2D { FreezeRotation = 4 }

    public enum RigidbodyInterpolation2D { None = 0, Interpolate = 1 }

    public enum CollisionDetectionMode2D { Continuous = 1 }

    // The body's pose is its transform's. After the scripts' FixedUpdate, each fixed step moves a
    // simulated dynamic or kinematic body to its MovePosition target, else by its velocity, and turns
    // it by its angular velocity, then pushes dynamic bodies out of the solid colliders they meet (Contacts2D)
    // and sends the trigger messages (Triggers2D).
    public sealed class Rigidbody2D : Component
    {
        private RigidbodyType2D type;
        [System.NonSerialized] private Vector2 velocity;
        [System.NonSerialized] private float spin;
        [System.NonSerialized] private Vector2? target;

        public Rigidbody2D()
        {
            Subscribe();
        }

        public RigidbodyType2D bodyType
        {
            get => type;
            set { type = value; if (value == RigidbodyType2D.Static) { velocity = Vector2.zero; spin = 0f; } }
        }

        public Vector2 linearVelocity { get => velocity; set { if (type != RigidbodyType2D.Static) velocity = value; } }
        public float angularVelocity { get => spin; set { if (type != RigidbodyType2D.Static) spin = value; } }
        public RigidbodyConstraints2D constraints { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public float gravityScale { get; set; } = 1f;
        public float mass { get; set; } = 1f;
        public bool simulated { get; set; } = true;

        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation;
        }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public void MovePosition(Vector2 position) => target = position;

        // Each body subscribes again, so the step survives the host clearing its events on a reset.
        private static void Subscribe()
        {
            PlayerLoopHost.FixedStepped -= Step;
            PlayerLoopHost.FixedStepped += Step;
        }

        private static void Step()
        {
            foreach (Rigidbody2D body in FindObjectsByType<Rigidbody2D>()) body.Advance(Time.fixedDeltaTime);
            Contacts2D.Step();
            Triggers2D.Step();
        }

        private void Advance(float dt)
        {
            Vector2? moveTo = target;
            target = null;
            if (!simulated || type == RigidbodyType2D.Static) return;
            if (type != RigidbodyType2D.Kinematic) velocity += Physics2D.Gravity * (gravityScale * dt);
            Vector3 at = transform.position;
            Vector2 next = moveTo ?? (Vector2)at + velocity * dt;
            if (next.x != at.x || next.y != at.y) transform.position = new Vector3(next.x, next.y, at.z);
            if (spin != 0f && !freezeRotation) transform.rotation = Quaternion.Euler(0f, 0f, spin * dt) * transform.rotation;
        }
    }
}
