/*
 * Acts as a scene-persistent singleton that turns a resolved DamageResult into a short game pause,
 * a generated impact sound and a burst of spark particles. Play is the single entry point. It
 * creates the object on demand, then passes through separate cooldowns for hit-stop, audio and
 * sparks, all timed in unscaled seconds. Update ends a running hit-stop by releasing the GameTime
 * hold taken in RequestHitStop. Sparks come from a fixed pool of sixteen particle emitters that is
 * reused round-robin.
 */
using TopDownActionRPG.World.Simulation;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Persistent combat feedback broker.  It pools impact effects, throttles repeated hits and hit-stop requests,
    /// and owns no combat rule or mutable gameplay state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CombatFeedback2D : MonoBehaviour
    {
        private const int AudioSampleRate = 44100;
        private const int SparkPoolSize = 16;
        private const float MinimumAudioInterval = 0.035f;
        private const float MinimumSparkInterval = 0.012f;
        private const float MinimumHitStopInterval = 0.12f;

        private static CombatFeedback2D instance;
        private readonly SparkEmitter[] sparkPool = new SparkEmitter[SparkPoolSize];
        private AudioSource audioSource;
        private AudioClip hitClip;
        private AudioClip blockedClip;
        /// <summary>
        /// Unscaled time at which the hit-stop ends; -1 means none is running.
        /// </summary>
        private float restoreTimeScaleAt = -1f;
        private float nextHitStopAllowedAt;
        private float nextAudioAllowedAt;
        private float nextSparkAllowedAt;
        /// <summary>
        /// Round-robin cursor into sparkPool, always kept in 0..15.
        /// </summary>
        private int nextSparkIndex;

        private void Awake()
        {
            // A second copy destroys itself, so only one broker survives scene loads.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.32f;
            // Both clips are synthesized once per broker: a short, low hit and a longer, higher
            // block.
            hitClip = CreateImpactClip("Combat Hit", 0.055f, 92f, 3407);
            blockedClip = CreateImpactClip("Combat Block", 0.075f, 180f, 7919);
            CreateSparkPool();
        }

        private void Update()
        {
            // Unscaled time keeps advancing while the game is held, so the stop still ends on
            // schedule.
            if (restoreTimeScaleAt >= 0f && Time.unscaledTime >= restoreTimeScaleAt)
            {
                GameTime.Release(this);
                restoreTimeScaleAt = -1f;
            }
        }

        private void OnDestroy()
        {
            // Duplicates destroyed in Awake return here without clearing the live instance.
            if (instance != this)
            {
                return;
            }

            // Releases a hold that was still running, so the game is not left paused by a
            // destroyed broker.
            if (restoreTimeScaleAt >= 0f)
            {
                GameTime.Release(this);
            }
            instance = null;
        }

        /// <summary>Ensures the persistent combat feedback broker exists.</summary>
        public static void EnsureReady()
        {
            EnsureInstance();
        }

        /// <summary>Plays impact feedback after a hit is resolved.  A hit-stop already running is not extended.</summary>
        public static void Play(DamageResult result, Vector2 hitPoint, bool requestGlobalHitStop, bool playAudio = true)
        {
            // AddComponent runs Awake immediately, so the returned instance already has its audio
            // and spark pool.
            CombatFeedback2D feedback = EnsureInstance();
            bool blocked = result == DamageResult.Blocked;
            if (requestGlobalHitStop)
            {
                // Blocked hits stop for 0.035 s, kills for 0.065 s and other results for 0.045 s.
                float hitStopDuration = result == DamageResult.Blocked ? 0.035f : result == DamageResult.Killed ? 0.065f : 0.045f;
                feedback.RequestHitStop(hitStopDuration);
            }
            if (playAudio)
            {
                feedback.PlayImpactAudio(blocked);
            }
            feedback.PlaySpark(hitPoint, blocked ? new Color(0.65f, 0.9f, 1f, 1f) : new Color(1f, 0.82f, 0.25f, 1f));
        }

        private static CombatFeedback2D EnsureInstance()
        {
            if (instance == null)
            {
                GameObject owner = new GameObject("Combat Feedback");
                instance = owner.AddComponent<CombatFeedback2D>();
            }
            return instance;
        }

        private void RequestHitStop(float duration)
        {
            float now = Time.unscaledTime;
            // Skips when the duration is not positive, a stop is already running, the 0.12 s
            // cooldown has not passed, or time is already near zero. For a hit at 10.00, the stop
            // ends at 10.045, and a request at 10.05 is still refused until 10.12.
            if (duration <= 0f || restoreTimeScaleAt >= 0f || now < nextHitStopAllowedAt || Time.timeScale <= 0.0001f)
            {
                return;
            }

            restoreTimeScaleAt = now + duration;
            nextHitStopAllowedAt = now + MinimumHitStopInterval;
            GameTime.Pause(this);
        }

        private void PlayImpactAudio(bool blocked)
        {
            float now = Time.unscaledTime;
            // At most one impact sound per 0.035 s; extra requests are dropped, not queued.
            if (audioSource == null || now < nextAudioAllowedAt)
            {
                return;
            }

            nextAudioAllowedAt = now + MinimumAudioInterval;
            audioSource.PlayOneShot(blocked ? blockedClip : hitClip);
        }

        private void CreateSparkPool()
        {
            for (int index = 0; index < sparkPool.Length; index++)
            {
                GameObject owner = new GameObject($"Combat Hit Spark {index + 1}");
                // The object stays inactive while the ParticleSystem is added and configured, so
                // the system cannot start playing under its default settings.
                owner.SetActive(false);
                owner.transform.SetParent(transform, false);
                ParticleSystem particles = owner.AddComponent<ParticleSystem>();
                ConfigureSparkParticles(particles);
                owner.SetActive(true);
                sparkPool[index] = new SparkEmitter(owner, particles);
            }
        }

        private static void ConfigureSparkParticles(ParticleSystem particles)
        {
            ParticleSystem.MainModule main = particles.main;
            main.duration = MinimumHitStopInterval;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = 0.13f;
            // Start speed and emission stay off because PlaySpark supplies each particle's
            // velocity through Emit.
            main.startSpeed = 0f;
            main.startSize = 0.09f;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.stopAction = ParticleSystemStopAction.None;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.enabled = false;
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = CombatDebugDraw2D.SharedMaterial;
            renderer.sortingOrder = 20000;
        }

        private void PlaySpark(Vector2 position, Color color)
        {
            float now = Time.unscaledTime;
            // Sparks less than 0.012 s apart are dropped.
            if (now < nextSparkAllowedAt || sparkPool.Length == 0)
            {
                return;
            }

            nextSparkAllowedAt = now + MinimumSparkInterval;
            SparkEmitter emitter = FindAvailableSpark();
            ParticleSystem particles = emitter.Particles;
            // Clears any particles left on a reused emitter before moving it, so an old burst
            // never jumps to the new point.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            emitter.Owner.transform.position = position;
            for (int index = 0; index < 8; index++)
            {
                // Sends eight particles 45° apart at 1.35 units/s. Over their 0.13 s life they
                // travel about 0.18 units, and sizes alternate between large and small.
                float angle = index / 8f * Mathf.PI * 2f;
                ParticleSystem.EmitParams parameters = new ParticleSystem.EmitParams
                {
                    position = Vector3.zero,
                    velocity = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 1.35f,
                    startColor = color,
                    startLifetime = 0.13f,
                    startSize = index % 2 == 0 ? 0.11f : 0.075f
                };
                particles.Emit(parameters, 1);
            }
            particles.Play();
        }

        private SparkEmitter FindAvailableSpark()
        {
            // Scans from the cursor for the first emitter with no live particles; for example, a
            // busy slot 15 and a free slot 0 give slot 0 with the cursor moved to 1.
            for (int step = 0; step < sparkPool.Length; step++)
            {
                int index = (nextSparkIndex + step) % sparkPool.Length;
                SparkEmitter candidate = sparkPool[index];
                if (!candidate.Particles.IsAlive(true))
                {
                    nextSparkIndex = (index + 1) % sparkPool.Length;
                    return candidate;
                }
            }

            // When every emitter is busy, the one at the cursor is taken over and its burst is cut
            // short.
            SparkEmitter replacement = sparkPool[nextSparkIndex];
            nextSparkIndex = (nextSparkIndex + 1) % sparkPool.Length;
            return replacement;
        }

        private static AudioClip CreateImpactClip(string name, float duration, float toneFrequency, int seed)
        {
            // 0.055 s at 44100 Hz gives ceil(2425.5) = 2426 samples, and the minimum is one
            // sample.
            int sampleCount = Mathf.Max(1, Mathf.CeilToInt(duration * AudioSampleRate));
            float[] samples = new float[sampleCount];
            System.Random random = new System.Random(seed);
            for (int index = 0; index < sampleCount; index++)
            {
                float normalized = index / (float)sampleCount;
                // The envelope falls from 1 toward 0 as (1 − t)^2.6, giving a sharp attack with a
                // quick fade.
                float envelope = Mathf.Pow(1f - normalized, 2.6f);
                float noise = (float)(random.NextDouble() * 2d - 1d);
                float tone = Mathf.Sin((index / (float)AudioSampleRate) * toneFrequency * Mathf.PI * 2f);
                // Mixes 62% seeded noise with 38% sine tone. The fixed seed makes every run
                // produce the same clip.
                samples[index] = (noise * 0.62f + tone * 0.38f) * envelope;
            }

            AudioClip clip = AudioClip.Create(name, sampleCount, 1, AudioSampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>
        /// Pairs an emitter's object with its ParticleSystem so PlaySpark can move the object and
        /// drive its particles without lookups.
        /// </summary>
        private sealed class SparkEmitter
        {
            public SparkEmitter(GameObject owner, ParticleSystem particles)
            {
                Owner = owner;
                Particles = particles;
            }

            public GameObject Owner { get; }
            public ParticleSystem Particles { get; }
        }
    }
}
