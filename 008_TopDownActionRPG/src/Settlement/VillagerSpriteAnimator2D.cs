using System;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.Serialization;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// One generated work clip for a villager. This deliberately separates the logical job
    /// from the pixel animation data so future worker archetypes can add or replace sets
    /// without rewriting the simulation or AI layers.
    /// </summary>
    [Serializable]
    public sealed class VillagerWorkAnimation
    {
        /// <summary>
        /// A side-facing tool/hand contact point. It is intentionally a gameplay
        /// anchor size relative to the feet, not a PNG pixel coordinate, so it
        /// remains valid through runtime sprite imports and slicing changes.
        /// </summary>
        [SerializeField]
        [Tooltip(
            "Tool contact relative to this villager's foot/sort anchor "
            + "while facing right. X is mirrored when facing left."
        )]
        [FormerlySerializedAs("sideToolContactOffset")]
        private Vector2 sideToolContactFromFeet;

        public VillagerWorkAnimation(
            VillageWorkType type,
            Sprite[] downFrames,
            Sprite[] sideFrames,
            Sprite[] upFrames,
            int impactFrame = -1,
            Vector2? sideContactFromFeet = null,
            int trailingStartFrames = 0,
            float fps = 0.0f
        )
        {
            workType = type;
            down = downFrames ?? Array.Empty<Sprite>();
            side = sideFrames ?? Array.Empty<Sprite>();
            up = upFrames ?? Array.Empty<Sprite>();
            // A value of -1 marks a clip without an impact frame. Negative trailing counts and
            // rates are raised to 0, and a rate of 0 makes the animator use its own work rate.
            impactFrameIndex = impactFrame;
            sideToolContactFromFeet = sideContactFromFeet ?? Vector2.zero;
            trailingStartFrameCount = Mathf.Max(0, trailingStartFrames);
            framesPerSecond = Mathf.Max(0.0f, fps);
        }

        [SerializeField]
        private VillageWorkType workType;

        [SerializeField]
        private Sprite[] down = Array.Empty<Sprite>();

        [SerializeField]
        private Sprite[] side = Array.Empty<Sprite>();

        [SerializeField]
        private Sprite[] up = Array.Empty<Sprite>();

        [SerializeField]
        private int impactFrameIndex = -1;

        [SerializeField]
        [Min(0)]
        private int trailingStartFrameCount;

        [SerializeField]
        [Min(0.0f)]
        private float framesPerSecond;

        public VillageWorkType WorkType => workType;
        public int ImpactFrameIndex => impactFrameIndex;
        public float FramesPerSecond => framesPerSecond;
        /// <summary>
        /// Clamped again because the serialized field can still hold a negative value.
        /// </summary>
        public int TrailingStartFrameCount => Mathf.Max(0, trailingStartFrameCount);

        public Sprite[] GetFrames(bool sideFacing, bool upFacing)
        {
            // Side facing wins over up when both flags are set.
            if (sideFacing)
            {
                return side;
            }

            return upFacing ? up : down;
        }

        public bool TryGetSideToolContactFromFeet(out Vector2 offset)
        {
            offset = sideToolContactFromFeet;
            // A zero offset means no contact was authored. Any offset shorter than 0.01 counts as
            // absent.
            return sideToolContactFromFeet.sqrMagnitude > 0.0001f;
        }
    }

    /// <summary>
    /// Visual controller for generated villager frames.
    /// It changes frame tables only; movement and gameplay timing remain outside the sprite.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class VillagerSpriteAnimator2D : MonoBehaviour
    {
        private enum Facing { Down, Side, Up }

        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private bool useSideRig = true;
        private SideRigAnimationLibrary sideRigLibrary;
        private SideRigAppearance sideRig;
        private VillageResident2D resident;
        private VillagerBrain2D brain;
        private string appearanceIdentity;
        private bool carrying;
        private RealtimeVillagerRig2D realtimeRig;
        /// <summary>
        /// True while the most recently entered work frame is the clip's authored impact pose.
        /// </summary>
        private bool impactPose;

        [SerializeField, HideInInspector]
        private int authoredDataVersion;

        [Header("Idle")]
        [SerializeField] private Sprite[] idleDown = Array.Empty<Sprite>();
        [SerializeField] private Sprite[] idleSide = Array.Empty<Sprite>();
        [SerializeField] private Sprite[] idleUp = Array.Empty<Sprite>();

        [Header("Walk")]
        [SerializeField] private Sprite[] walkDown = Array.Empty<Sprite>();
        [SerializeField] private Sprite[] walkSide = Array.Empty<Sprite>();
        [SerializeField] private Sprite[] walkUp = Array.Empty<Sprite>();

        [Header("Work")]
        [SerializeField] private VillagerWorkAnimation[] workAnimations = Array.Empty<VillagerWorkAnimation>();
        [SerializeField] [Min(0)] private int resourceWorkSortingOffset = 8;

        [Header("Timing")]
        [SerializeField] [Min(1f)] private float idleFramesPerSecond = 5f;
        [SerializeField] [Min(1f)] private float walkFramesPerSecond = 8f;
        [SerializeField] [Min(1f)] private float workFramesPerSecond = 8f;

        [Header("Direction")]
        [SerializeField] [Range(1.0f, 2.0f)]
        private float directionSwitchRatio = 1.25f;

        private Facing facing = Facing.Down;
        private bool facingRight;
        private bool moving;
        private bool working;
        private VillageWorkType workType;
        private TopDownSpriteSorter spriteSorter;
        private int animationStep;
        private float frameTimer;

        /// <summary>True once a real walk/work/idle rig is configured for this villager.</summary>
        public bool UsesSideRig => sideRig != null;

        /// <summary>True for the runtime-composited visual child. Legacy side rigs and fallbacks stay false.</summary>
        public bool UsesRealtimeRig => realtimeRig != null && realtimeRig.Actor != null;

        /// <summary>Motion state applied to the most recently shown sprite frame.</summary>
        public bool VisualMoving => moving;

        /// <summary>Work state applied to the most recently shown sprite frame.</summary>
        public bool VisualWorking => working;

        /// <summary>True when the rig is showing its right-facing side frames.</summary>
        public bool VisualFacingRight => facingRight;

        /// <summary>Current work set, including the side-rig proxy for generic resource labour.</summary>
        public VillageWorkType VisualWorkType => workType;

        /// <summary>
        /// Progress through the current work cycle from 0 to 1, where 0.52 marks the
        /// authored impact frame. Returns 0 when not working or when no frames are shown.
        /// </summary>
        public float VisualWorkPhase
        {
            get
            {
                if (!working)
                {
                    return 0f;
                }
                // Set only in the Update that entered the impact frame, so the phase reads exactly
                // 0.52 for the rest of that frame.
                if (impactPose)
                {
                    return 0.52f;
                }
                VillagerWorkAnimation activeWork = FindWorkAnimation();
                int frameCount = ResolveFrames()?.Length ?? 0;
                if (frameCount == 0)
                {
                    return 0f;
                }
                float effectiveFps = activeWork != null && activeWork.FramesPerSecond > 0f
                    ? activeWork.FramesPerSecond
                    : workFramesPerSecond;
                // The position adds the elapsed part of the current frame to the whole steps
                // taken. For example, 2 steps plus 0.05 s at 8 fps gives 2.4.
                float position = animationStep + frameTimer * effectiveFps;
                int impactFrame = activeWork?.ImpactFrameIndex ?? -1;
                // Without a usable impact index the phase is spread evenly over the clip, so
                // position 7 over 6 frames wraps to about 0.17. An impact index of 0 also takes
                // this branch.
                if (impactFrame <= 0 || impactFrame >= frameCount)
                {
                    return Mathf.Repeat(position / frameCount, 1f);
                }
                // Before impact the phase scales into 0 to 0.52, and after impact into 0.52 to 1.
                // With 6 frames and impact at 3, position 1.5 gives 0.52 × 1.5 / 3 = 0.26, and
                // position 4.5 gives 0.52 + 0.48 × 1.5 / 3 = 0.76.
                if (position <= impactFrame)
                {
                    return 0.52f * position / impactFrame;
                }
                return 0.52f + 0.48f * (position - impactFrame) / (frameCount - impactFrame);
            }
        }

        public bool IsCarrying => carrying;

        public string AppearanceName => sideRig?.name;

        public event Action<VillageWorkType> WorkImpact;
        public event Action<VillageWorkType> WorkCycleCompleted;

        public int AuthoredDataVersion => authoredDataVersion;

        /// <summary>Some art exposes the neutral base-body frame for visitor head UI directly.</summary>
        public Sprite PortraitSprite
        {
            get
            {
                if (UsesRealtimeRig)
                {
                    return realtimeRig.Portrait;
                }
                // The portrait falls back from the rig portrait to the first down idle frame, then
                // to whatever sprite is currently shown.
                return sideRig?.portrait != null
                    ? sideRig.portrait
                    : idleDown == null || idleDown.Length == 0
                        ? spriteRenderer != null ? spriteRenderer.sprite : null
                        : idleDown[0];
            }
        }

        /// <summary>
        /// The feet point relative to the root, taken from the sprite sorter's sort position.
        /// Returns zero when no sorter is attached.
        /// </summary>
        public Vector2 FootOffsetFromRoot
        {
            get
            {
                if (spriteSorter == null)
                {
                    spriteSorter = GetComponent<TopDownSpriteSorter>();
                }
                // Only the x and y of the difference are kept.
                return spriteSorter != null ? (Vector2)(spriteSorter.SortPosition - transform.position) : Vector2.zero;
            }
        }

        private void Awake()
        {
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }

            if (spriteSorter == null)
            {
                spriteSorter = GetComponent<TopDownSpriteSorter>();
            }

            brain = GetComponent<VillagerBrain2D>();
            resident = GetComponent<VillageResident2D>();
            // The rig library loads only for villagers with a brain, and only when the
            // -legacyVillagerVisuals command-line flag is absent. Otherwise the serialized frame
            // tables stay in use.
            if (useSideRig && brain != null && Array.IndexOf(Environment.GetCommandLineArgs(), "-legacyVillagerVisuals") < 0)
            {
                sideRigLibrary = ArtResources.Load<SideRigAnimationLibrary>("Characters/SideRigAnimationLibrary");
            }

            // The side rig must resolve before the realtime rig check below, because that check
            // reads UsesSideRig.
            RefreshSideRig();
            ResetFrame();

            if (UsesSideRig && ArtResources.Load<RealtimeRigVisuals>("Characters/RealtimeRigVisuals") != null)
            {
                realtimeRig = gameObject.AddComponent<RealtimeVillagerRig2D>();
                // Initialize receives this animator after its frame tables and first frame are
                // set.
                realtimeRig.Initialize(this);
            }
        }

        private void OnDisable()
        {
            // A disabled villager drops its raised draw order.
            spriteSorter?.SetRuntimeSortingOrderOffset(0);
        }

        private void Update()
        {
            // Cleared every frame so that impactPose marks only the frame in which the impact step
            // was taken.
            impactPose = false;
            RefreshSideRig();
            if (brain != null)
            {
                SetCarrying(brain.HasVisualCargo);
            }

            // A realtime rig animates locomotion itself, so sprite stepping here runs only for its
            // work clips.
            if (UsesRealtimeRig && !working)
            {
                return;
            }

            // Off-screen plain sprites stop their timer, so no impact or cycle events fire while
            // they are unseen. Villagers with a realtime rig keep stepping work while off-screen.
            if (!UsesRealtimeRig && spriteRenderer != null && !spriteRenderer.isVisible)
            {
                return;
            }

            Sprite[] frames = ResolveFrames();
            if (frames == null || frames.Length == 0)
            {
                return;
            }

            VillagerWorkAnimation activeWork = working ? FindWorkAnimation() : null;
            float effectiveFps = working
                ? activeWork != null && activeWork.FramesPerSecond > 0.0f ? activeWork.FramesPerSecond : workFramesPerSecond
                : moving ? walkFramesPerSecond : idleFramesPerSecond;
            frameTimer += Time.deltaTime;
            // Rates from ApplyAnimationSet arrive unclamped. The floor of 1 keeps the divisor
            // positive and caps a frame at one second.
            float secondsPerFrame = 1.0f / Mathf.Max(1.0f, effectiveFps);
            // One long frame can take several steps, and each step may raise impact and cycle
            // events. For example, 0.3 s at 8 fps takes 2 steps and keeps 0.05 s.
            while (frameTimer >= secondsPerFrame)
            {
                frameTimer -= secondsPerFrame;
                AdvanceAnimation(activeWork, frames.Length);
            }

            ApplyFrame();
        }

        private void RefreshSideRig(bool force = false)
        {
            if (sideRigLibrary == null)
            {
                return;
            }
            if (resident == null)
            {
                resident = GetComponent<VillageResident2D>();
            }
            // Before a resident ID is assigned, the game object name is the fallback;
            // afterwards, a resident's appearance travels with them.
            string identity = resident?.ResidentId ?? gameObject.name;
            // This runs from Update every frame, so the early-out limits library lookups to
            // identity changes and forced refreshes.
            if (!force && sideRig != null && appearanceIdentity == identity)
            {
                return;
            }
            sideRig = sideRigLibrary.ForResident(identity);
            // Identity is not stored after a failed lookup, so the lookup is retried on every
            // later call.
            if (sideRig == null)
            {
                return;
            }
            appearanceIdentity = identity;

            // One idle set from the rig serves all three facings. The rig gives no work rate, so
            // workFramesPerSecond keeps its previous value.
            idleDown = idleSide = idleUp = sideRig.idle;
            walkDown = sideRig.walkDown;
            walkSide = sideRig.walkSide;
            walkUp = sideRig.walkUp;
            workAnimations = sideRig.work;
            idleFramesPerSecond = sideRigLibrary.idleFps;
            walkFramesPerSecond = sideRigLibrary.walkFps;
            // A new appearance restarts the current clip from frame zero.
            ResetFrame();
        }

        /// <summary>
        /// The side rig has four identities: idle, carry-idle, walk, and carry-walk. Switching
        /// states resets to frame zero, so idle/work clips are not restarted every physics tick.
        /// </summary>
        public void SetCarrying(bool value)
        {
            if (carrying == value)
            {
                return;
            }
            carrying = value;
            // A carry change during work does not restart the running work clip.
            if (!working)
            {
                ResetFrame();
            }
        }

        /// <summary>
        /// Applies a visitor outfit and optional cargo sprite to this villager body through
        /// the realtime rig, creating that rig when it does not exist yet.
        /// </summary>
        public void ConfigureVisitor(int outfit, Sprite cargo)
        {
            // Visitors load the library even without a brain or with the legacy flag. A forced
            // refresh makes the rig match the current identity.
            if (sideRigLibrary == null)
            {
                sideRigLibrary = ArtResources.Load<SideRigAnimationLibrary>("Characters/SideRigAnimationLibrary");
            }
            RefreshSideRig(force: true);
            if (realtimeRig == null)
            {
                realtimeRig = gameObject.AddComponent<RealtimeVillagerRig2D>();
                realtimeRig.Initialize(this);
            }
            realtimeRig.SetVisitorAppearance(outfit, cargo);
        }

        /// <summary>Called by the pathfinding driver after each movement tick.</summary>
        public void SetMotion(Vector2 direction, float currentSpeed)
        {
            // Work owns the pose, so motion reports are dropped until EndWork.
            if (working)
            {
                return;
            }

            // Speeds at or below 0.04 count as standing, so small drift does not start the walk
            // loop.
            bool shouldMove = currentSpeed > 0.04f;
            if (shouldMove && direction.sqrMagnitude > 0.0001f)
            {
                SetFacing(direction, useHysteresis: true);
            }

            // The clip restarts only when motion starts or stops, not on every tick.
            if (moving != shouldMove)
            {
                moving = shouldMove;
                ResetFrame();
            }
        }

        /// <summary>Applies the resource-work sorting offset for gathering, mining and farming work.</summary>
        private void ApplyWorkSorting(VillageWorkType type)
        {
            if (spriteSorter == null)
            {
                spriteSorter = GetComponent<TopDownSpriteSorter>();
            }
            // Only these types raise draw order. Gather, Growth and any other type keep offset 0.
            int offset = type == VillageWorkType.Harvest
                || type == VillageWorkType.ChopWood
                || type == VillageWorkType.Harvest
                || type == VillageWorkType.TillSoil
                || type == VillageWorkType.MineStone
                || type == VillageWorkType.Plant
                || type == VillageWorkType.Harvest
                || type == VillageWorkType.Water
                ? resourceWorkSortingOffset
                : 0;
            spriteSorter?.SetRuntimeSortingOrderOffset(offset);
        }

        /// <summary>
        /// Plays work frames until the caller explicitly ends them. This is deliberate for
        /// the side-view rigs: action resolution duration is a gameplay value, while the art
        /// has authored continuous work cycles that should not be retimed by that value.
        /// </summary>
        public void BeginWork(VillageWorkType type, Vector2 direction)
        {
            // Sorting and facing are applied on every call. The clip restarts only when work
            // starts or its type changes, so repeated calls with the same type keep the cycle
            // running. A change of facing still restarts it through SetFacing.
            ApplyWorkSorting(type);
            if (direction.sqrMagnitude > 0.0001f)
            {
                // Work turns to face its target directly, without hysteresis.
                SetFacing(direction, useHysteresis: false);
            }

            if (!working || workType != type)
            {
                working = true;
                moving = false;
                workType = type;
                ResetFrame();
            }
        }

        public void EndWork()
        {
            // Cleared before the early return, so a call while not working still drops any raised
            // offset.
            spriteSorter?.SetRuntimeSortingOrderOffset(0);
            if (!working)
            {
                return;
            }

            working = false;
            ResetFrame();
        }

        /// <summary>Assembles idle, movement and work frames from generated camp art.</summary>
        public void Configure(
            SpriteRenderer targetRenderer,
            Sprite[] downIdleFrames,
            Sprite[] sideIdleFrames,
            Sprite[] upIdleFrames,
            Sprite[] downWalkFrames,
            Sprite[] sideWalkFrames,
            Sprite[] upWalkFrames,
            VillagerWorkAnimation[] workAnimationSets,
            float idleFps = 5f,
            float walkFps = 8f,
            float workFps = 8f,
            int dataVersion = 1)
        {
            spriteRenderer = targetRenderer;
            idleDown = downIdleFrames ?? Array.Empty<Sprite>();
            idleSide = sideIdleFrames ?? Array.Empty<Sprite>();
            idleUp = upIdleFrames ?? Array.Empty<Sprite>();
            walkDown = downWalkFrames ?? Array.Empty<Sprite>();
            walkSide = sideWalkFrames ?? Array.Empty<Sprite>();
            walkUp = upWalkFrames ?? Array.Empty<Sprite>();
            workAnimations = workAnimationSets ?? Array.Empty<VillagerWorkAnimation>();
            // The offset is always reset to 8 here, which discards any serialized value.
            resourceWorkSortingOffset = 8;
            idleFramesPerSecond = Mathf.Max(1f, idleFps);
            walkFramesPerSecond = Mathf.Max(1f, walkFps);
            workFramesPerSecond = Mathf.Max(1f, workFps);
            // A version below 1 is stored as 1.
            authoredDataVersion = Mathf.Max(1, dataVersion);
            // When a rig library is loaded, this forced refresh overrides the frame tables and the
            // idle and walk rates just assigned.
            RefreshSideRig(force: true);
            ResetFrame();
        }

        /// <summary>
        /// Captures the current frame tables, sorting offset and timing as an animation set.
        /// </summary>
        public VillagerAnimationSet CaptureAnimationSet()
        {
            return new VillagerAnimationSet(
                idleDown,
                idleSide,
                idleUp,
                walkDown,
                walkSide,
                walkUp,
                workAnimations,
                resourceWorkSortingOffset,
                idleFramesPerSecond,
                walkFramesPerSecond,
                workFramesPerSecond,
                directionSwitchRatio
            );
        }

        /// <summary>
        /// Replaces the whole visual profile at once. Missing newer animation arrays are
        /// normalized to empty, whose fallback behavior intentionally keeps idle art valid.
        /// </summary>
        public void ApplyAnimationSet(VillagerAnimationSet animationSet)
        {
            if (animationSet == null)
            {
                return;
            }

            // EndWork runs first to clear the work state and the raised sorting offset before the
            // tables change.
            EndWork();
            idleDown = animationSet.IdleDown ?? Array.Empty<Sprite>();
            idleSide = animationSet.IdleSide ?? Array.Empty<Sprite>();
            idleUp = animationSet.IdleUp ?? Array.Empty<Sprite>();
            walkDown = animationSet.WalkDown ?? Array.Empty<Sprite>();
            walkSide = animationSet.WalkSide ?? Array.Empty<Sprite>();
            walkUp = animationSet.WalkUp ?? Array.Empty<Sprite>();
            workAnimations = animationSet.WorkAnimations ?? Array.Empty<VillagerWorkAnimation>();
            resourceWorkSortingOffset = animationSet.ResourceWorkSortingOffset;
            idleFramesPerSecond = animationSet.IdleFramesPerSecond;
            walkFramesPerSecond = animationSet.WalkFramesPerSecond;
            workFramesPerSecond = animationSet.WorkFramesPerSecond;
            directionSwitchRatio = animationSet.DirectionSwitchRatio;
            moving = false;
            // When a rig library is loaded, this forced refresh replaces the applied frame tables
            // and the idle and walk rates with the resident's rig.
            RefreshSideRig(force: true);
            ResetFrame();
        }

        /// <summary>
        /// Finds an optional authored hand/tool contact for overlays that need to start
        /// where the current sprite points. Returning false means the caller should use
        /// its generic left/right fallback instead of guessing slot-sheet pixel numbers.
        /// </summary>
        public bool TryGetSideToolContactFromFeet(VillageWorkType type, out Vector2 offset)
        {
            offset = Vector2.zero;
            // The refresh runs first so the lookup sees the current resident's clips.
            RefreshSideRig();
            if (workAnimations == null)
            {
                return false;
            }
            // The first clip with the exact type decides. No proxy fallback applies here.
            foreach (VillagerWorkAnimation animation in workAnimations)
            {
                if (animation != null && animation.WorkType == type)
                {
                    return animation.TryGetSideToolContactFromFeet(out offset);
                }
            }
            return false;
        }

        public bool HasWorkAnimation(VillageWorkType type)
        {
            // Side rigs match the exact type only. Other villagers look up only the proxy type,
            // never the exact one.
            if (!UsesSideRig)
            {
                type = ResolvePresentationWorkType(type);
            }
            if (workAnimations == null)
            {
                return false;
            }
            foreach (VillagerWorkAnimation animation in workAnimations)
            {
                if (animation != null && animation.WorkType == type)
                {
                    // Availability is judged for the current facing only.
                    Sprite[] frames = animation.GetFrames(
                        facing == Facing.Side,
                        facing == Facing.Up
                    );
                    return frames != null && frames.Length > 0;
                }
            }
            return false;
        }

        private void SetFacing(Vector2 direction, bool useHysteresis)
        {
            float horizontal = Mathf.Abs(direction.x);
            float vertical = Mathf.Abs(direction.y);
            // Flooring the ratio at 1 stops the two switch thresholds from overlapping, which
            // would let facing swap back and forth on every tick.
            float ratio = Mathf.Max(1.0f, directionSwitchRatio);
            Facing proposedFacing = facing;

            if (!useHysteresis)
            {
                // Without hysteresis plain dominance decides, and an exact diagonal goes vertical.
                proposedFacing = horizontal > vertical
                    ? Facing.Side
                    : ResolveVerticalFacing(direction.y);
            }
            else if (facing == Facing.Side)
            {
                // Leaving side view needs the vertical part to beat the horizontal part by the
                // ratio. With ratio 1.25, the direction (0.6, 0.7) stays side because 0.7 is below
                // 0.75.
                if (vertical > horizontal * ratio)
                {
                    proposedFacing = ResolveVerticalFacing(direction.y);
                }
            }
            else if (horizontal > vertical * ratio)
            {
                // Entering side view from up or down likewise needs the horizontal part to win by
                // the ratio.
                proposedFacing = Facing.Side;
            }
            else
            {
                // Below the ratio the villager stays vertical, but it can still swap between up
                // and down with the sign of y.
                proposedFacing = ResolveVerticalFacing(direction.y);
            }

            // Perfect diagonals are common after path simplification; their horizontal
            // component must not randomly flip the side sprite back and forth.
            float flipDeadZone = useHysteresis ? Mathf.Max(0.08f, vertical * 0.28f) : 0.0001f;
            // Under hysteresis with vertical 0.7, the dead zone is 0.196, so horizontal must
            // exceed that before left and right change. Side rigs update the flip in every facing
            // because ApplyFrame mirrors them in every facing.
            if ((proposedFacing == Facing.Side || UsesSideRig) && horizontal > flipDeadZone)
            {
                facingRight = direction.x > 0f;
            }

            if (proposedFacing != facing)
            {
                facing = proposedFacing;
                ResetFrame();
            }
        }

        /// <summary>
        /// Turns an idle, standing villager toward a conversation partner without changing
        /// its motion or work state, then shows the matching frame immediately.
        /// </summary>
        public void FaceSocialTowards(Vector2 direction)
        {
            // A sqrMagnitude below 0.04 is a length under 0.2, which is treated as too short to
            // choose a facing.
            if (moving || working || direction.sqrMagnitude < 0.04f)
            {
                return;
            }
            SetFacing(direction, useHysteresis: true);
            // Applied at once because Update may not step the sprite for a standing villager, for
            // example when off-screen or under a realtime rig.
            ApplyFrame();
        }

        private static Facing ResolveVerticalFacing(float verticalDirection)
        {
            // A zero y counts as up.
            return verticalDirection >= 0.0f ? Facing.Up : Facing.Down;
        }

        private Sprite[] ResolveFrames()
        {
            if (UsesRealtimeRig && !working)
            {
                // A skinned humanoid owns locomotion motion. Static sprite contents
                // remain only through its masks, color pools, portrait and work spots.
                return idleSide;
            }
            // Carry frames exist only for side rigs and are not used during work. The idle carry
            // pose uses one set for all facings.
            if (sideRig != null && carrying && !working)
            {
                return moving
                    ? facing == Facing.Down
                        ? sideRig.carryDown
                        : facing == Facing.Up ? sideRig.carryUp : sideRig.carrySide
                    : sideRig.carryIdle;
            }
            // A work type without a clip falls through. BeginWork clears moving, so that case
            // shows idle frames.
            if (working)
            {
                VillagerWorkAnimation workAnimation = FindWorkAnimation();
                if (workAnimation != null)
                {
                    return workAnimation.GetFrames(
                        facing == Facing.Side,
                        facing == Facing.Up
                    );
                }
            }

            if (moving)
            {
                switch (facing)
                {
                    case Facing.Down: return walkDown;
                    case Facing.Side: return walkSide;
                    case Facing.Up: return walkUp;
                }
            }

            switch (facing)
            {
                case Facing.Down: return idleDown;
                case Facing.Side: return idleSide;
                case Facing.Up: return idleUp;
            }
            return Array.Empty<Sprite>();
        }

        private VillagerWorkAnimation FindWorkAnimation()
        {
            if (workAnimations == null)
            {
                return null;
            }

            foreach (VillagerWorkAnimation animation in workAnimations)
            {
                // Match the exact semantic work first; only when no clip exists for it
                // does the shared presentation proxy below take over.
                if (animation != null && animation.WorkType == workType)
                {
                    return animation;
                }
            }

            VillageWorkType proxyWork = ResolvePresentationWorkType(workType);
            foreach (VillagerWorkAnimation animation in workAnimations)
            {
                if (animation != null && animation.WorkType == proxyWork)
                {
                    return animation;
                }
            }

            return null;
        }

        private static VillageWorkType ResolvePresentationWorkType(VillageWorkType type)
        {
            // Harvest and wood gathering share the extract clip, growth shares the gather
            // clip, and mining and crop sowing/harvesting share the general work clip.
            return type == VillageWorkType.Harvest
                || type == VillageWorkType.ChopWood
                ? VillageWorkType.Harvest
                : type == VillageWorkType.PlantTree ? VillageWorkType.CollectSeeds
                : type == VillageWorkType.MineStone
                    || type == VillageWorkType.Plant
                    || type == VillageWorkType.Harvest
                    ? VillageWorkType.TillSoil
                    : type;
        }

        private void ResetFrame()
        {
            impactPose = false;
            animationStep = 0;
            frameTimer = 0.0f;
            ApplyFrame();
        }

        /// <summary>
        /// Advances through work frames 0..N-1 once before a clip may wrap. A clip with
        /// trailing start frames holds frame zero for that many extra steps, then
        /// restarts from frame one. The walk and idle clips keep their normal full loop.
        /// </summary>
        private void AdvanceAnimation(VillagerWorkAnimation animation, int frameCount)
        {
            if (frameCount <= 0)
            {
                return;
            }

            int exitStart = animation != null ? animation.TrailingStartFrameCount : 0;
            // Trailing steps extend the cycle past the last frame. With 4 frames and 2 trailing
            // steps, steps 0 to 3 show frames 0 to 3 and steps 4 and 5 hold frame 0. The step then
            // wraps to 1, so frame 0 is not shown a third time.
            int cycleLength = frameCount + exitStart;
            animationStep++;
            bool completedCycle = animationStep >= cycleLength;
            if (completedCycle)
            {
                // A one-frame clip has no frame one, so it wraps to zero even with trailing steps.
                animationStep = exitStart > 0 && frameCount > 1 ? 1 : 0;
                if (working && animation != null)
                {
                    // Fires once per wrap and only while working. Idle and walk loops pass a null
                    // animation and raise nothing.
                    WorkCycleCompleted?.Invoke(animation.WorkType);
                }
            }

            // Impact is checked only when a step advances, so ResetFrame entering frame zero never
            // raises it. An impact index of 0 matches again on every held trailing step, because
            // those steps resolve to frame zero.
            NotifyImpactIfNeeded(
                animation,
                ResolveVisualFrame(animation, frameCount)
            );
        }

        /// <summary>
        /// Maps the animation step to a frame index. Work steps past the last frame show
        /// frame zero; other steps are clamped so the array is never read out of range.
        /// </summary>
        private int ResolveVisualFrame(VillagerWorkAnimation animation, int frameCount)
        {
            if (frameCount <= 0)
            {
                return 0;
            }
            // Only work steps at or beyond frameCount, which are the trailing hold, map to frame
            // zero.
            return animation == null || animationStep < frameCount
                ? Mathf.Clamp(animationStep, 0, frameCount - 1)
                : 0;
        }

        private void NotifyImpactIfNeeded(VillagerWorkAnimation animation, int enteredFrame)
        {
            // Presenters use this to start the visible tool/charge/reward beat exactly
            // when the sprite enters its authored impact frame.
            if (animation != null && animation.ImpactFrameIndex == enteredFrame)
            {
                impactPose = true;
                WorkImpact?.Invoke(animation.WorkType);
            }
        }

        private void ApplyFrame()
        {
            if (spriteRenderer == null)
            {
                return;
            }

            Sprite[] frames = ResolveFrames();
            // An empty table keeps the previous sprite but still updates the flip.
            if (frames != null && frames.Length > 0)
            {
                VillagerWorkAnimation activeWork = working ? FindWorkAnimation() : null;
                spriteRenderer.sprite = frames[ResolveVisualFrame(activeWork, frames.Length)];
            }

            // Side rigs mirror in every facing, while plain sprites mirror only in side view.
            spriteRenderer.flipX = (facing == Facing.Side || UsesSideRig) && !facingRight;
        }
    }
}
