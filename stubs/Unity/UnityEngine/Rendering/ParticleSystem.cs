// Stand-in for Unity's ParticleSystem: keeps its module values and counts the particles emitted until their lifetime ends; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0 }
    public enum ParticleSystemStopAction { None = 0 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    public struct ParticleSystemMinMaxCurve
    {
        internal float constant;
        public static implicit operator ParticleSystemMinMaxCurve(float constant) => new ParticleSystemMinMaxCurve { constant = constant };
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        // The box around the live particles.
        internal override Bounds WorldBounds()
        {
            ParticleSystem system = GetComponent<ParticleSystem>();
            return system == null ? base.WorldBounds() : system.LiveBounds() ?? base.WorldBounds();
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private struct Particle
        {
            internal Vector3 position, velocity;
            internal float size, born, lifetime;
            internal Color32 color;
        }

        // Play state and live particles are not copied by Instantiate.
        [System.NonSerialized] private readonly List<Particle> particles = new List<Particle>();
        [System.NonSerialized] private bool playing;
        [System.NonSerialized] private float playStart;
        // Unity's defaults for a new system.
        internal float duration = 5f;
        internal bool loop = true, playOnAwake = true, emitting = true;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal ParticleSystemStopAction stopAction;
        internal ParticleSystemMinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        // Playing until the duration has passed, unless it loops.
        internal bool isPlaying => playing && (loop || Time.time - playStart < duration);

        internal int particleCount
        {
            get { particles.RemoveAll(p => Time.time - p.born >= p.lifetime); return particles.Count; }
        }

        public void Play()
        {
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>())
                if (!system.isPlaying) { system.playing = true; system.playStart = Time.time; }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this })
            {
                system.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.particles.Clear();
            }
        }

        // Values left unset in emitParams come from the main module.
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
                particles.Add(new Particle
                {
                    position = emitParams.positionSet ? emitParams.position : Vector3.zero,
                    velocity = emitParams.velocitySet ? emitParams.velocity : new Vector3(0f, 0f, startSpeed.constant),
                    size = emitParams.startSizeSet ? emitParams.startSize : startSize.constant,
                    lifetime = emitParams.startLifetimeSet ? emitParams.startLifetime : startLifetime.constant,
                    color = emitParams.startColorSet ? emitParams.startColor : new Color32(255, 255, 255, 255),
                    born = Time.time
                });
        }

        // Live particles, or still playing.
        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem system in withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this })
                if (system.isPlaying || system.particleCount > 0) return true;
            return false;
        }

        // Particles move in a straight line at their velocity.
        internal Bounds? LiveBounds()
        {
            if (particleCount == 0) return null;
            Bounds box = default;
            for (int i = 0; i < particles.Count; i++)
            {
                Particle p = particles[i];
                Vector3 at = p.position + p.velocity * (Time.time - p.born);
                if (simulationSpace == ParticleSystemSimulationSpace.Local) at = transform.TransformPoint(at);
                var one = new Bounds(at, Vector3.one * p.size);
                if (i == 0) box = one; else box.Encapsulate(one);
            }
            return box;
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }

            public float duration { get => system.duration; set => system.duration = value; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
            public ParticleSystemStopAction stopAction { get => system.stopAction; set => system.stopAction = value; }
            public ParticleSystemMinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public ParticleSystemMinMaxCurve startSize { get => system.startSize; set => system.startSize = value; }
            public ParticleSystemMinMaxCurve startSpeed { get => system.startSpeed; set => system.startSpeed = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.emitting; set => system.emitting = value; }
        }

        // Each value set here overrides the system's own for the emitted particles.
        public struct EmitParams
        {
            private Vector3 at, speed;
            private float size, life;
            private Color32 tint;
            internal bool positionSet, velocitySet, startSizeSet, startLifetimeSet, startColorSet;

            public Vector3 position { get => at; set { at = value; positionSet = true; } }
            public Vector3 velocity { get => speed; set { speed = value; velocitySet = true; } }
            public float startSize { get => size; set { size = value; startSizeSet = true; } }
            public float startLifetime { get => life; set { life = value; startLifetimeSet = true; } }
            public Color32 startColor { get => tint; set { tint = value; startColorSet = true; } }
        }
    }
}
