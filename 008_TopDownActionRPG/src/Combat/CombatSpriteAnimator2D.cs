/*
 * Plays sprite animations frame by frame on a SpriteRenderer, using clips read from a
 * CombatCharacterVisualDefinition and cached in a dictionary by key. Each frame Update picks a
 * base clip (Block while blocking, otherwise Walk or Idle from the motor's speed), unless a timed
 * override with a priority holds the sprite: charge 8, attack 10, block impact 15, hurt 20, death
 * 100. A new override is taken only if its priority is at least the current one, and it ends when
 * its time runs out or a matching Cancel call clears it. A second renderer plays a one-shot block
 * effect over the body, and LateUpdate copies the body's flip and sorting onto it. After PlayDeath
 * the dead flag blocks every later override, and nothing in this class clears it.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class CombatSpriteAnimator2D : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private SpriteRenderer blockEffectRenderer;
        [SerializeField] private UnitMotor2D motor;
        [SerializeField] private CombatCharacterVisualDefinition visualDefinition;
        /// <summary>
        /// Definition keys for the idle and walk clips. LoadAllClips stores their frames under the
        /// fixed keys "Idle" and "Walk", and a blank value falls back to those names.
        /// </summary>
        [SerializeField] private string idleAnimationKey = "Idle";
        [SerializeField] private string walkAnimationKey = "Walk";
        /// <summary>
        /// Index of a block-impact frame inside a legacy "Block" clip; -1 or any index out of range
        /// turns the split off (see LoadAllClips).
        /// </summary>
        [SerializeField] private int embeddedBlockImpactFrame = -1;
        [SerializeField, Min(1f)] private float idleFramesPerSecond = 8f;
        [SerializeField, Min(1f)] private float walkFramesPerSecond = 10f;
        [SerializeField, Min(1f)] private float blockFramesPerSecond = 12f;
        [SerializeField, Min(0f)] private float movingSpeedThreshold = 0.05f;
        [SerializeField] private Color resolveTint = new Color(1f, 0.72f, 0.28f, 1f);

        /// <summary>
        /// Override priorities. A higher value wins, and an equal value replaces the current
        /// override, so a new attack restarts over an attack already playing.
        /// </summary>
        private const int ChargePriority = 8;
        private const int AttackPriority = 10;
        private const int BlockImpactPriority = 15;
        private const int HurtPriority = 20;
        private const int DeathPriority = 100;

        /// <summary>
        /// Frames cached by clip key. Filled by LoadAllClips and added to lazily by GetClip.
        /// </summary>
        private readonly Dictionary<string, Sprite[]> clips = new Dictionary<string, Sprite[]>();
        /// <summary>
        /// State key of the clip now shown. Segments get keys such as "Attack01[2:3]", so two
        /// segments of one clip count as different states.
        /// </summary>
        private string currentKey;
        private Sprite[] currentFrames = Array.Empty<Sprite>();
        private int frameIndex;
        private float frameTimer;
        private float currentFramesPerSecond = 10f;
        /// <summary>
        /// Time.time at which the current override ends. PositiveInfinity holds it until a cancel
        /// or a stronger override.
        /// </summary>
        private float overrideUntil;
        /// <summary>
        /// 0 means no override, so Update shows the base clip.
        /// </summary>
        private int overridePriority;
        private bool currentLoop;
        private bool holdLastFrame;
        private bool blocking;
        private bool dead;
        private Color baseSpriteColor = Color.white;
        private bool resolveActive;
        private Sprite[] blockEffectFrames = Array.Empty<Sprite>();
        private float blockEffectFramesPerSecond = 12f;
        private int blockEffectFrameIndex;
        private float blockEffectFrameTimer;
        private bool blockEffectPlaying;

        public CombatCharacterVisualDefinition VisualDefinition => visualDefinition;
        /// <summary>
        /// Uses the RealtimeSoldierRig2D portrait if that component is on the object. Otherwise it
        /// uses the first idle frame, then the renderer's current sprite, and returns null if none
        /// of these exists.
        /// </summary>
        public Sprite PortraitSprite
        {
            get
            {
                var rig = GetComponent<RealtimeSoldierRig2D>();
                if (rig != null)
                {
                    return rig.Portrait;
                }

                var frames = visualDefinition != null ? visualDefinition.GetFrames(idleAnimationKey) : Array.Empty<Sprite>();
                return frames.Length > 0 && frames[0] != null ? frames[0] : spriteRenderer != null ? spriteRenderer.sprite : null;
            }
        }

        /// <summary>
        /// Looks up any references not set in the Inspector, including a child named "BlockEffect".
        /// It then stores the renderer's color as the untinted color, builds the clip cache, hides
        /// the effect overlay and shows the first base clip.
        /// </summary>
        private void Awake()
        {
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }

            if (blockEffectRenderer == null)
            {
                var effectTransform = transform.Find("BlockEffect");
                blockEffectRenderer = effectTransform != null ? effectTransform.GetComponent<SpriteRenderer>() : null;
            }

            if (motor == null)
            {
                motor = GetComponent<UnitMotor2D>();
            }

            baseSpriteColor = spriteRenderer.color;
            LoadAllClips();
            StopBlockEffect();
            ResolveBaseClip();
        }

        /// <summary>
        /// Only one branch runs: an override that has expired is cleared, and with no override the
        /// base clip is chosen again every frame. This is how Idle and Walk switch as the velocity
        /// changes. Calling again with the same key does not restart the clip (see SetClipFrames).
        /// </summary>
        private void Update()
        {
            if (!dead && overridePriority > 0 && Time.time >= overrideUntil)
            {
                overridePriority = 0;
                ResolveBaseClip();
            }
            else if (!dead && overridePriority == 0)
            {
                ResolveBaseClip();
            }

            AdvanceAnimation();
            AdvanceBlockEffect();
        }

        private void LateUpdate()
        {
            SyncBlockEffectRenderer();
        }

        /// <summary>
        /// The base clip changes at once only when no override is running; otherwise Update applies
        /// the new state once the override ends.
        /// </summary>
        public void SetBlocking(bool value)
        {
            blocking = value;
            if (!dead && overridePriority == 0)
            {
                ResolveBaseClip();
            }
        }

        public void PlayAttackSegment(string clipKey, int firstFrame, int frameCount, float duration)
        {
            PlayOverrideSegment(clipKey, firstFrame, frameCount, duration, AttackPriority);
        }
        /// <summary>
        /// The charge lasts until CancelCharge or any override of priority 8 or more. A looping
        /// phase repeats, and a one-shot phase holds its last frame because holdLast is set to
        /// !loop.
        /// </summary>
        public void PlayChargePhase(string clipKey, int firstFrame, int frameCount, float framesPerSecond, bool loop)
        {
            if (dead || ChargePriority < overridePriority)
            {
                return;
            }

            overridePriority = ChargePriority;
            overrideUntil = float.PositiveInfinity;
            SetClipSegment(clipKey, firstFrame, frameCount, framesPerSecond, loop, !loop, forceRestart: true);
        }

        /// <summary>
        /// Without a "BlockFx" clip but with a "BlockImpact" frame, only that impact plays, for its
        /// frame count divided by the block fps; for example 1 frame at 12 fps lasts about 0.083 s.
        /// Otherwise the Block body plays for its own length, for example 6 frames at 12 fps for
        /// 0.5 s, or 0.1 s if it is empty, and the overlay effect starts at the same fps.
        /// </summary>
        public void PlayBlockImpact()
        {
            if (dead)
            {
                return;
            }

            var impact = GetClip("BlockImpact");
            if (GetClip("BlockFx").Length == 0 && impact.Length > 0)
            {
                var impactDuration = impact.Length / Mathf.Max(1f, blockFramesPerSecond);
                PlayOverride("BlockImpact", impactDuration, BlockImpactPriority);
                return;
            }

            var body = GetClip("Block");
            var fps = Mathf.Max(1f, blockFramesPerSecond);
            var duration = body.Length > 0 ? body.Length / fps : 0.1f;
            PlayOverride("Block", duration, BlockImpactPriority);
            StartBlockEffect(fps);
        }

        /// <summary>
        /// The block overlay is cleared first, even if a stronger override then rejects the hurt
        /// clip.
        /// </summary>
        public void PlayHurt(float duration)
        {
            StopBlockEffect();
            PlayOverride("Hurt", duration, HurtPriority);
        }

        /// <summary>
        /// Clears the tint and the block effect, then locks the Death clip at priority 100 with no
        /// end time. It plays at a fixed 10 fps and stays on its last frame.
        /// </summary>
        public void PlayDeath()
        {
            StopBlockEffect();
            resolveActive = false;
            if (spriteRenderer != null)
            {
                spriteRenderer.color = baseSpriteColor;
            }
            dead = true;
            overridePriority = DeathPriority;
            overrideUntil = float.PositiveInfinity;
            SetClip("Death", 10f, loop: false, holdLast: true, forceRestart: true);
        }

        /// <summary>
        /// After death the tint is always forced off.
        /// </summary>
        public void SetResolveActive(bool active)
        {
            resolveActive = active && !dead;
            if (spriteRenderer != null)
            {
                spriteRenderer.color = resolveActive ? resolveTint : baseSpriteColor;
            }
        }
        /// <summary>
        /// Cancels only an attack override, so a hurt or block-impact override that has taken over
        /// keeps running. overrideUntil is reset so the expiry check in Update stays consistent.
        /// </summary>
        public void CancelAttack()
        {
            if (!dead && overridePriority == AttackPriority)
            {
                overridePriority = 0;
                overrideUntil = 0f;
                ResolveBaseClip();
            }
        }

        /// <summary>
        /// Same as CancelAttack, but only for the charge priority.
        /// </summary>
        public void CancelCharge()
        {
            if (!dead && overridePriority == ChargePriority)
            {
                overridePriority = 0;
                overrideUntil = 0f;
                ResolveBaseClip();
            }
        }

        /// <summary>
        /// Replaces the renderers, motor and visuals while the object runs. Clearing currentKey
        /// makes the next SetClipFrames restart instead of keeping an old frame index, and the tint
        /// is applied again so it uses the new renderer's base color.
        /// </summary>
        public void Configure(
            SpriteRenderer targetRenderer,
            UnitMotor2D unitMotor,
            CombatCharacterVisualDefinition characterVisuals,
            SpriteRenderer targetBlockEffectRenderer = null)
        {
            spriteRenderer = targetRenderer;
            blockEffectRenderer = targetBlockEffectRenderer;
            motor = unitMotor;
            visualDefinition = characterVisuals;
            currentKey = null;
            currentFrames = Array.Empty<Sprite>();
            frameIndex = 0;
            frameTimer = 0f;
            LoadAllClips();
            if (spriteRenderer != null)
            {
                baseSpriteColor = spriteRenderer.color;
                SetResolveActive(resolveActive);
            }

            ResolveBaseClip();
        }

        /// <summary>
        /// Sets the fps so the whole clip fills the duration: for example 4 frames over 0.4 s gives
        /// 10 fps. The duration has a floor of 0.05 s, and an empty clip uses 10 fps.
        /// </summary>
        private void PlayOverride(string clipKey, float duration, int priority)
        {
            if (dead || priority < overridePriority)
            {
                return;
            }

            var frames = GetClip(clipKey);
            var safeDuration = Mathf.Max(0.05f, duration);
            var fps = frames.Length > 0 ? frames.Length / safeDuration : 10f;
            overridePriority = priority;
            overrideUntil = Time.time + safeDuration;
            SetClip(clipKey, fps, loop: false, holdLast: true, forceRestart: true);
        }

        /// <summary>
        /// Works like PlayOverride, but on a slice of the clip, stored under a key built from the
        /// clip name and the slice range.
        /// </summary>
        private void PlayOverrideSegment(string clipKey, int firstFrame, int frameCount, float duration, int priority)
        {
            if (dead || priority < overridePriority)
            {
                return;
            }

            var frames = GetClipSegment(clipKey, firstFrame, frameCount);
            var safeDuration = Mathf.Max(0.05f, duration);
            var fps = frames.Length > 0 ? frames.Length / safeDuration : 10f;
            overridePriority = priority;
            overrideUntil = Time.time + safeDuration;
            SetClipFrames(BuildSegmentKey(clipKey, firstFrame, frameCount), frames, fps, loop: false, holdLast: true, forceRestart: true);
        }

        /// <summary>
        /// Velocities are compared as squared values against the squared threshold, so no square
        /// root is taken; the default 0.05 becomes 0.0025. Block does not loop and holds its last
        /// frame for as long as blocking stays true.
        /// </summary>
        private void ResolveBaseClip()
        {
            if (blocking)
            {
                SetClip("Block", blockFramesPerSecond, loop: false, holdLast: true);
                return;
            }

            var moving = motor != null && motor.Velocity.sqrMagnitude > movingSpeedThreshold * movingSpeedThreshold;
            SetClip(
                moving ? "Walk" : "Idle",
                moving ? walkFramesPerSecond : idleFramesPerSecond,
                loop: true,
                holdLast: false);
        }

        private void SetClip(string clipKey, float framesPerSecond, bool loop, bool holdLast, bool forceRestart = false)
        {
            SetClipFrames(clipKey, GetClip(clipKey), framesPerSecond, loop, holdLast, forceRestart);
        }

        private void SetClipSegment(string clipKey, int firstFrame, int frameCount, float framesPerSecond, bool loop, bool holdLast, bool forceRestart = false)
        {
            SetClipFrames(BuildSegmentKey(clipKey, firstFrame, frameCount), GetClipSegment(clipKey, firstFrame, frameCount), framesPerSecond, loop, holdLast, forceRestart);
        }

        /// <summary>
        /// When the key matches and no restart is forced, only the playback settings change and the
        /// frame position is kept, so per-frame calls from ResolveBaseClip do not reset the
        /// animation. Otherwise playback starts at frame 0 and the fps has a floor of 1.
        /// </summary>
        private void SetClipFrames(string stateKey, Sprite[] frames, float framesPerSecond, bool loop, bool holdLast, bool forceRestart)
        {
            if (!forceRestart && currentKey == stateKey)
            {
                currentFramesPerSecond = framesPerSecond;
                currentLoop = loop;
                holdLastFrame = holdLast;
                return;
            }

            currentKey = stateKey;
            currentFrames = frames ?? Array.Empty<Sprite>();
            currentFramesPerSecond = Mathf.Max(1f, framesPerSecond);
            currentLoop = loop;
            holdLastFrame = holdLast;
            frameIndex = 0;
            frameTimer = 0f;
            ApplyFrame();
        }

        /// <summary>
        /// The start is clamped into the clip, and a frameCount of 0 or less means "to the end".
        /// For example, with 10 frames, firstFrame 8 and frameCount 5 give start 8, 2 available, so
        /// a 2-frame segment; firstFrame -3 starts at 0. Each call returns a new copy of the
        /// frames.
        /// </summary>
        private Sprite[] GetClipSegment(string clipKey, int firstFrame, int frameCount)
        {
            var frames = GetClip(clipKey);
            if (frames.Length == 0)
            {
                return Array.Empty<Sprite>();
            }

            var start = Mathf.Clamp(firstFrame, 0, frames.Length - 1);
            var available = frames.Length - start;
            var count = frameCount <= 0 ? available : Mathf.Min(frameCount, available);
            var segment = new Sprite[count];
            Array.Copy(frames, start, segment, 0, count);
            return segment;
        }

        private static string BuildSegmentKey(string clipKey, int firstFrame, int frameCount)
        {
            return $"{clipKey}[{firstFrame}:{frameCount}]";
        }

        /// <summary>
        /// Clips with one frame or none never advance. The while loop lets a long frame step past
        /// several frames. With neither loop nor hold set, the index stays on the last frame and
        /// the loop just uses up the timer.
        /// </summary>
        private void AdvanceAnimation()
        {
            if (currentFrames.Length <= 1)
            {
                return;
            }

            frameTimer += Time.deltaTime;
            var secondsPerFrame = 1f / currentFramesPerSecond;
            while (frameTimer >= secondsPerFrame)
            {
                frameTimer -= secondsPerFrame;
                if (frameIndex < currentFrames.Length - 1)
                {
                    frameIndex++;
                }
                else if (currentLoop)
                {
                    frameIndex = 0;
                }
                else if (holdLastFrame)
                {
                    frameIndex = currentFrames.Length - 1;
                    frameTimer = 0f;
                    return;
                }

                ApplyFrame();
            }
        }

        /// <summary>
        /// Plays the "BlockFx" clip once on the overlay renderer. If there is no overlay renderer
        /// or no effect frames, it hides the overlay instead.
        /// </summary>
        private void StartBlockEffect(float framesPerSecond)
        {
            blockEffectFrames = GetClip("BlockFx");
            if (blockEffectRenderer == null || blockEffectFrames.Length == 0)
            {
                StopBlockEffect();
                return;
            }

            blockEffectFramesPerSecond = Mathf.Max(1f, framesPerSecond);
            blockEffectFrameIndex = 0;
            blockEffectFrameTimer = 0f;
            blockEffectPlaying = true;
            blockEffectRenderer.enabled = true;
            ApplyBlockEffectFrame();
            SyncBlockEffectRenderer();
        }

        /// <summary>
        /// The effect stops once its last frame has been shown for a full frame interval; it never
        /// loops.
        /// </summary>
        private void AdvanceBlockEffect()
        {
            if (!blockEffectPlaying || blockEffectFrames.Length == 0)
            {
                return;
            }

            blockEffectFrameTimer += Time.deltaTime;
            var secondsPerFrame = 1f / blockEffectFramesPerSecond;
            while (blockEffectFrameTimer >= secondsPerFrame)
            {
                blockEffectFrameTimer -= secondsPerFrame;
                if (blockEffectFrameIndex >= blockEffectFrames.Length - 1)
                {
                    StopBlockEffect();
                    return;
                }

                blockEffectFrameIndex++;
                ApplyBlockEffectFrame();
            }
        }

        private void ApplyBlockEffectFrame()
        {
            if (blockEffectRenderer == null || blockEffectFrames.Length == 0)
            {
                return;
            }

            blockEffectFrameIndex = Mathf.Clamp(blockEffectFrameIndex, 0, blockEffectFrames.Length - 1);
            blockEffectRenderer.sprite = blockEffectFrames[blockEffectFrameIndex];
        }

        private void StopBlockEffect()
        {
            blockEffectPlaying = false;
            blockEffectFrames = Array.Empty<Sprite>();
            blockEffectFrameIndex = 0;
            blockEffectFrameTimer = 0f;
            if (blockEffectRenderer != null)
            {
                blockEffectRenderer.sprite = null;
                blockEffectRenderer.enabled = false;
            }
        }

        /// <summary>
        /// Called from LateUpdate, after this frame's Update calls, so it picks up flip values set
        /// during them. Sorting order +1 draws the overlay above the body.
        /// </summary>
        private void SyncBlockEffectRenderer()
        {
            if (spriteRenderer == null || blockEffectRenderer == null)
            {
                return;
            }

            blockEffectRenderer.flipX = spriteRenderer.flipX;
            blockEffectRenderer.flipY = spriteRenderer.flipY;
            blockEffectRenderer.sortingLayerID = spriteRenderer.sortingLayerID;
            blockEffectRenderer.sortingOrder = spriteRenderer.sortingOrder + 1;
        }

        /// <summary>
        /// A null frame is replaced by the first non-null frame in the clip. If every frame is
        /// null, the renderer keeps its current sprite.
        /// </summary>
        private void ApplyFrame()
        {
            if (spriteRenderer == null || currentFrames.Length == 0)
            {
                return;
            }

            frameIndex = Mathf.Clamp(frameIndex, 0, currentFrames.Length - 1);
            var sprite = currentFrames[frameIndex];
            if (sprite == null)
            {
                foreach (var candidate in currentFrames)
                {
                    if (candidate != null)
                    {
                        sprite = candidate;
                        break;
                    }
                }
            }

            if (sprite != null)
            {
                spriteRenderer.sprite = sprite;
            }
        }

        /// <summary>
        /// Block frames come from the first case that applies: a dedicated "BlockBody" clip (with
        /// no separate impact); or the legacy "Block" clip with the embedded impact frame taken
        /// out; or "Block" unchanged. For example, 5 legacy frames with embeddedBlockImpactFrame 2
        /// give Block frames 0,1,3,4 and BlockImpact frame 2.
        /// </summary>
        private void LoadAllClips()
        {
            clips.Clear();
            clips["Idle"] = GetDefinitionFrames(NormalizeClipKey(idleAnimationKey, "Idle"));
            clips["Walk"] = GetDefinitionFrames(NormalizeClipKey(walkAnimationKey, "Walk"));
            foreach (var key in new[] { "Attack01", "Attack02", "Attack03", "Hurt", "Death" })
            {
                clips[key] = GetDefinitionFrames(key);
            }

            var dedicatedBlockBody = GetDefinitionFrames("BlockBody");
            var legacyBlockFrames = GetDefinitionFrames("Block");
            if (dedicatedBlockBody.Length > 0)
            {
                clips["Block"] = dedicatedBlockBody;
                clips["BlockImpact"] = Array.Empty<Sprite>();
            }
            else if (embeddedBlockImpactFrame >= 0 && embeddedBlockImpactFrame < legacyBlockFrames.Length)
            {
                clips["Block"] = RemoveFrame(legacyBlockFrames, embeddedBlockImpactFrame);
                clips["BlockImpact"] = new[] { legacyBlockFrames[embeddedBlockImpactFrame] };
            }
            else
            {
                clips["Block"] = legacyBlockFrames;
                clips["BlockImpact"] = Array.Empty<Sprite>();
            }

            clips["BlockFx"] = GetDefinitionFrames("BlockFx");
        }

        private static string NormalizeClipKey(string configuredKey, string fallback)
        {
            return string.IsNullOrWhiteSpace(configuredKey) ? fallback : configuredKey.Trim();
        }

        /// <summary>
        /// Arrays of one element or none come back unchanged, so a 1-frame legacy Block keeps its
        /// frame even when that frame is also used as the impact.
        /// </summary>
        private static Sprite[] RemoveFrame(Sprite[] source, int removedIndex)
        {
            if (source == null || source.Length <= 1)
            {
                return source ?? Array.Empty<Sprite>();
            }

            var result = new Sprite[source.Length - 1];
            var write = 0;
            for (var index = 0; index < source.Length; index++)
            {
                if (index != removedIndex)
                {
                    result[write++] = source[index];
                }
            }

            return result;
        }

        /// <summary>
        /// Keys not yet cached are fetched from the definition and cached, empty results included,
        /// until LoadAllClips clears the cache.
        /// </summary>
        private Sprite[] GetClip(string key)
        {
            if (!clips.TryGetValue(key, out var frames))
            {
                frames = GetDefinitionFrames(key);
                clips[key] = frames;
            }

            return frames ?? Array.Empty<Sprite>();
        }
        private Sprite[] GetDefinitionFrames(string clipKey)
        {
            return visualDefinition != null
                ? visualDefinition.GetFrames(clipKey)
                : Array.Empty<Sprite>();
        }
    }
}
