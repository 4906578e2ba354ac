/*
 * Builds a sprite character out of nested Unity transforms and poses it every frame in one of
 * three ways. TickToward drives it directly from move and aim input, runs the timed tool action,
 * and fires Impact once per action at 52% of the action plus repeated Water events for the
 * watering can. PresentExternal takes displacement, phase and activity from an outside simulation;
 * PresentCombat calls it first and then overrides the hands with a weapon pose. All paths share
 * gait, motion, poseClock and actionTime. Pose lays out the base rig, PoseTravel adds the hop and
 * tilt, ToolPose and Track shape the per-tool swing curves, and ApplyActivityPose overlays
 * activity gestures that blend in over 0.12 s.
 */
using System;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.Rendering;

namespace TopDownActionRPG.Prototypes.RigMotionLab
{
    /// <summary>
    /// Owns every bone and renderer it creates. Root holds the shadow and facingRoot. facingRoot
    /// mirrors left and right through its x scale. TravelRoot carries the hop and sway, and Body
    /// carries Head, Grip, the support hand, the cargo and the work prop.
    /// </summary>
    public sealed class RigLabActor
    {
        /// <summary>
        /// World radius used to place the aim target in Tick, the initial cursor, the Reset cursor
        /// and the watering-can clamp in ResolveTarget.
        /// </summary>
        public const float Reach = 0.9f;
        /// <summary>
        /// Indexed by Tool. The six entries match the modulo 6 in SetTool and the tool indices
        /// handled in ToolPose.
        /// </summary>
        public static readonly string[] ToolNames = { "斧子", "锄头", "浇水壶", "镐", "剑", "铲子" };
        public static readonly string[] StyleNames = { "灰衣", "绿衣" };
        public static readonly string[] HairNames = { "红发", "金发" };
        public Transform Root { get; }
        public Transform Body { get; }
        public Transform Head { get; }
        /// <summary>
        /// Finds the highest world point of the head, including the hair when it is shown. All four
        /// rotated corners of the local box are tested because the head bone may be tilted. The x
        /// stays at the box centre.
        /// </summary>
        public Vector3 HeadTop
        {
            get
            {
                // Bounds is a value type, so Encapsulate below grows only this local copy and
                // never the shared art data.
                var bounds = art.HeadBounds;
                // Zero-sized hair bounds are skipped, because encapsulating them would stretch the
                // box out to include their centre.
                if (hairImage.enabled && art.HairBounds[HairVariant].size.sqrMagnitude > 0f) bounds.Encapsulate(art.HairBounds[HairVariant]);
                var min = bounds.min; var max = bounds.max; var center = Head.TransformPoint(bounds.center);
                center.y = Mathf.Max(Head.TransformPoint(min).y, Head.TransformPoint(max).y, Head.TransformPoint(new Vector3(min.x, max.y)).y, Head.TransformPoint(new Vector3(max.x, min.y)).y);
                return center;
            }
        }
        public Transform TravelRoot { get; }
        public int HairVariant { get; private set; }
        /// <summary>
        /// World distance walked per full gait cycle of 2π. UpdateTravelPose floors it at 0.01.
        /// </summary>
        public float TravelCycleDistance { get; set; } = 1f;
        /// <summary>
        /// Peak hop used only when unloaded. Loaded travel uses a fixed 0.035 instead.
        /// </summary>
        public float TravelHopHeight { get; set; } = 0.055f;
        public float GaitPhase => gait;
        /// <summary>
        /// Head-local point; when set, the Eat pose steers the spoon to it instead of playing the
        /// fixed wrist sweep.
        /// </summary>
        public Vector2? MealMouthAnchor { get; set; }
        /// <summary>
        /// Added to both the cargo position and the support hand in the anchored Eat pose, so the
        /// bowl and the cupping hand move together.
        /// </summary>
        public Vector2 MealOffset { get; set; }
        /// <summary>
        /// Also checks facingRoot because PresentExternal hides the whole rig by deactivating that
        /// object, which leaves cargoImage.enabled unchanged.
        /// </summary>
        public bool CargoVisible => cargoImage.enabled && facingRoot.gameObject.activeSelf;
        public bool HandsVisible => handImage.enabled || offhandImage.enabled;
        public bool ToolVisible => toolImage.enabled;
        public Transform CargoAnchor => cargo;
        /// <summary>
        /// A null sprite falls back to the default cargo art. The local scale is derived from the
        /// parent's world scale through WorldItemPresentation.
        /// </summary>
        public void SetCargoSprite(Sprite sprite) { cargoImage.sprite = WorldItemPresentation.Resolve(sprite ?? art.Cargo); cargo.localScale = WorldItemPresentation.LocalScale(cargo.parent.lossyScale); }
        /// <summary>
        /// Cargo can only be shown while Loaded. Pose rewrites cargoImage.enabled to Loaded on
        /// every call, so this setting lasts only until the next pose.
        /// </summary>
        public void SetCargoVisible(bool value) { cargoImage.enabled = value && Loaded; }
        public Transform Grip { get; }
        public Transform FreeHand => supportHand;
        public Transform ActionOrigin { get; }
        public Transform ToolContact { get; }
        public Vector2 Position => Root.position;
        /// <summary>
        /// Unit direction from AimOrigin toward the cursor. It is frozen while an action runs.
        /// </summary>
        public Vector2 Aim { get; private set; } = Vector2.right;
        public Vector2 AimOrigin => ActionOrigin.position;
        public Vector2 CursorTarget { get; private set; }
        public Vector2 ActionTarget { get; private set; }
        /// <summary>
        /// While acting, this returns the target locked when the action began; otherwise the cursor
        /// is resolved fresh every time it is read.
        /// </summary>
        public Vector2 ResolvedTarget => Acting ? ActionTarget : ResolveTarget(CursorTarget);
        /// <summary>
        /// Either +1 or -1. Pose copies it into facingRoot's x scale, so every child is mirrored
        /// together.
        /// </summary>
        public float Facing { get; private set; } = 1f;
        /// <summary>
        /// Multiplies the body swing in Pose and the travel intensity in PoseTravel. PoseTravel
        /// clamps it to the range 0 to 1.8.
        /// </summary>
        public float MotionScale = 1f;
        public Vector2 Velocity { get; private set; }
        public int Tool { get; private set; }
        public int Variant { get; private set; }
        public int Impacts { get; private set; }
        public bool Loaded { get; private set; }
        /// <summary>
        /// An actionTime of -1 means idle. Any value of zero or more means an action is running.
        /// </summary>
        public bool Acting => actionTime >= 0f;
        public bool Running { get; private set; }
        public float Phase => Acting ? Mathf.Clamp01(actionTime / Duration) : 0f;
        /// <summary>
        /// Action length in seconds per tool. Tool 2 takes 1.25, tool 4 takes 0.46, tools 1 and 5
        /// take 0.82, and tools 0 and 3 take 0.7.
        /// </summary>
        public float Duration => Tool == 2 ? 1.25f : Tool == 4 ? 0.46f : (Tool == 1 || Tool == 5 ? 0.82f : 0.7f);
        /// <summary>
        /// Impact receives the actor and the hit point. Water receives the spout's world position
        /// and the locked target.
        /// </summary>
        public event Action<RigLabActor, Vector2> Impact; public event Action<Vector2, Vector2> Water;
        private readonly RigLabSprites art; private readonly Transform facingRoot, supportHand, cargo;
        private readonly SpriteRenderer bodyImage, headImage, hairImage, toolImage, handImage, offhandImage, shadow, cargoImage;
        /// <summary>
        /// actionTime counts seconds into the action. gait is a 0 to 2π angle. motion is the 0 to 1
        /// travel blend. waterClock counts down between pours, and timeRemainder carries time left
        /// over after the impact clamp.
        /// </summary>
        private readonly SortingGroup sorting; private float actionTime = -1f, gait, motion, waterClock, timeRemainder;
        /// <summary>
        /// struck records that Impact already fired this action. actionShift is the clamped hand
        /// offset toward the click, and actionDirection is the unit aim in the facing frame.
        /// </summary>
        private bool struck; private Vector2 actionShift, actionDirection = Vector2.right;

        /// <summary>
        /// variant indexes art.Bodies and art.Heads directly before SetVariant wraps it, so it must
        /// already be in range. Renderer sorting orders given here are relative within the
        /// SortingGroup.
        /// </summary>
        public RigLabActor(RigLabSprites sprites, Transform parent, string name, Vector2 position, int variant = 0)
        {
            art = sprites;
            Root = Bone(name, parent); Root.position = position;
            shadow = art.Draw("Ground shadow", Root, art.Shadow, new Vector2(0f, .025f), 0, new Color(0f, 0f, 0f, .24f));
            facingRoot = Bone("Facing (left-right only)", Root);
            // The SortingGroup makes all attachments sort as one unit against other actors, while
            // their own orders only decide layering inside the character.
            sorting = facingRoot.gameObject.AddComponent<SortingGroup>();
            TravelRoot = Bone("Whole character - sway and hop", facingRoot);
            Body = Bone("Body bone", TravelRoot);
            // The torso origin sits 0.3 up, scaled by GestureScale. ToolPose, ResolveTarget and
            // BeginAction all use (0, 0.3) as the shoulder.
            ActionOrigin = Bone("Action origin - torso", Body); ActionOrigin.localPosition = new Vector3(0f, .3f * art.GestureScale);
            bodyImage = art.Draw("Body attachment", Body, art.Bodies[variant], Vector2.zero, 2);
            Head = Bone("Head bone", Body);
            headImage = art.Draw("Head attachment", Head, art.Heads[variant], Vector2.zero, 5);
            hairImage = art.Draw("Hair attachment", Head, art.Hair[0], Vector2.zero, 6);
            // The occlusion component is given only the body, head and hair renderers; tools and
            // hands are not passed.
            Root.gameObject.AddComponent<VillageOcclusionActor2D>().Configure(sorting, new[] { bodyImage, headImage, hairImage });
            Grip = Bone("Grip bone - tool and hand anchor", Body);
            toolImage = art.Draw("Tool attachment", Grip, art.Tools[0], Vector2.zero, 7);
            ToolContact = Bone("Tool contact - blade or spout", Grip); ToolContact.localPosition = art.ToolContacts[0];
            handImage = art.Draw("Grip hand", Grip, art.Hand, Vector2.zero, 8);
            supportHand = Bone("Support hand bone", Body);
            offhandImage = art.Draw("Free hand", supportHand, art.Hand, Vector2.zero, 1);
            // Both hand sprites share GestureScale so they match the gesture offsets that
            // ApplyActivityPose scales the same way.
            handImage.transform.localScale = offhandImage.transform.localScale = Vector3.one * art.GestureScale;
            cargoImage = art.Draw("Carry object in arms", Body, art.Cargo, new Vector2(.19f, .28f), 6);
            cargo = cargoImage.transform;
            // cargo must be assigned before SetCargoSprite reads its parent.
            // InitializeActivityPose must run before any call to ApplyActivityPose or ResetMotion,
            // since both use the prop and the blend bones.
            SetCargoSprite(null); InitializeActivityPose();
            CursorTarget = AimOrigin + Vector2.right * Reach;
            // Pose(0) gives a complete layout before the first tick without advancing any clock.
            SetVariant(variant); Pose(0f);
        }
        /// <summary>
        /// Passing false to SetParent keeps a fresh bone at local zero under its parent.
        /// </summary>
        private static Transform Bone(string name, Transform parent) { var bone = new GameObject(name); bone.transform.SetParent(parent, false); return bone.transform; }

        /// <summary>
        /// Makes the next PresentCombat snap the shield hand to its target instead of easing it
        /// there.
        /// </summary>
        public void ResetCombatEquipmentPose() { combatShieldInitialized = false; }
        /// <summary>
        /// Runs PresentExternal with no tool so gait, motion and sorting update, then overrides the
        /// rig. The order is step gait, body lean, settling while attacking, the death fall, grip
        /// and shield hands, the aim frame, ambient follow, and finally sprites and tints.
        /// </summary>
        public void PresentCombat(float dt, Vector2 displacement, float speed, int side, int order, RigidWeaponPose pose,
            Sprite weapon, Sprite shield, bool attacking, float hurt, float death, float recoil = -1f, Vector2 aim = default(Vector2), RigidWeaponStyle style = RigidWeaponStyle.SwordShield,
            Vector2? shieldWorld = null, string sortingLayer = "Default", bool ambientMotion = false, float? stepPhase = null)
        {
            // Captures last frame's travel offset before PresentExternal recomputes it, so an
            // attack can ease away from it rather than snap.
            var disabledRoot = TravelRoot.localPosition; var disabledAngle = TravelRoot.localRotation;
            // Displacement and speed are both divided by 1.5, so the motion ratio is unchanged but
            // the gait advances more slowly. With a cycle distance of 1, a 0.03 step adds 0.02 ×
            // 2π instead of 0.03 × 2π.
            PresentExternal(dt, displacement / 1.5f, speed / 1.5f, false, false, false, 0f, -1, side, order, sortingLayer, true);
            if (ambientMotion && stepPhase.HasValue)
            {
                // The side flips only when a new stepping run begins, so separate step runs
                // alternate which half of the gait cycle they use.
                if (!combatStepping) combatAlternateStep = !combatAlternateStep;
                // Each step covers half a gait cycle, plus π on alternate steps. personality is
                // subtracted because PoseTravel adds it back. With the alternate flag set and
                // stepPhase 0.5, PoseTravel sees 1.5π, giving stride 0.5 and tilt to the negative
                // side.
                gait = Mathf.Repeat(((combatAlternateStep ? 1 : 0) + Mathf.Clamp01(stepPhase.Value)) * Mathf.PI - personality, Mathf.PI * 2f);
                motion = 1f; PoseTravel();
            }
            combatStepping = ambientMotion && stepPhase.HasValue;
            // The ambient weight is 1 at idle and 0.25 with a world-placed shield. It is 0 while
            // attacking, hurt, dying or when ambient motion is off.
            var naturalMotion = ambientMotion && !attacking && hurt <= 0f && death <= 0f
                ? (shieldWorld.HasValue ? .25f : 1f) : 0f;
            // Idle head and body motion is allowed only when the character is not travelling.
            var headStill = motion > .001f ? 0f : naturalMotion;
            // A slerp weight of 1 keeps the idle head tilt set by Pose, and a weight of 0 removes
            // it.
            Head.localRotation = Quaternion.Slerp(Quaternion.identity, Head.localRotation, headStill);
            // Scales Pose's idle bob by 3 × headStill, which zeroes it while moving or when
            // ambient motion is off.
            Body.localPosition *= headStill * 3f;
            // A negative recoil means hurt drives the flinch instead. Either one adds up to 9
            // degrees on top of the lean and the slow personal sway.
            Body.localRotation = Quaternion.Euler(0, 0, pose.Lean + (recoil < 0 ? hurt : recoil) * 9f + Mathf.Sin(poseClock * 1.3f + personality) * .7f * headStill);
            if (attacking)
            {
                // Exponential settle that does not depend on frame rate; at dt = 1/60 it closes
                // about 34% of the gap per frame.
                var lunge = 1f - Mathf.Exp(-25f * dt);
                TravelRoot.localPosition = Vector3.Lerp(disabledRoot, Vector3.zero, lunge);
                TravelRoot.localRotation = Quaternion.Slerp(disabledAngle, Quaternion.identity, lunge);
            }
            if (death > 0f)
            {
                // Falls to -85 degrees along a smoothstep and sinks 0.03 by the time death reaches
                // 1.
                TravelRoot.localRotation = Quaternion.Euler(0, 0, -85f * Mathf.SmoothStep(0f, 1f, death));
                TravelRoot.localPosition = new Vector3(0f, -.03f * death);
            }
            // Grip is a child of Body, so subtracting the body angle keeps the weapon at
            // pose.Angle in the facing frame.
            Grip.position = HandFrameWorld(pose.Grip); Grip.localRotation = Quaternion.Euler(0, 0, pose.Angle - Body.localEulerAngles.z);
            var offDesired = pose.OtherHand;
            const float shieldHandSpeed = .16f; // local trajectory units per second allowed through the guard
            if (shield != null && !shieldWorld.HasValue)
            {
                // The first shielded frame starts at the target, so the shield never sweeps in
                // from a stale position.
                if (!combatShieldInitialized) combatShieldHand = offDesired;
                // The step rate is the relaxed-to-guard distance divided by 0.16 per second, so a
                // full move between those two grips takes 0.16 s of dt whatever their separation.
                // A negative dt is treated as zero.
                var shieldTransit = Vector2.Distance(RigidMeleeMotion.ShieldRelaxedGrip, RigidMeleeMotion.ShieldGuardGrip) / shieldHandSpeed;
                combatShieldHand = Vector2.MoveTowards(combatShieldHand, offDesired, shieldTransit * Mathf.Max(0f, dt));
                combatShieldInitialized = true;
                offDesired = combatShieldHand;
            }
            else combatShieldInitialized = false;
            supportHand.position = HandFrameWorld(offDesired);
            // A shield is held upright with no pose angle; a free off hand follows the weapon
            // angle, as on a two-handed grip.
            supportHand.localRotation = Quaternion.Euler(0, 0, (shield == null ? pose.Angle : 0f) - Body.localEulerAngles.z);
            // With an aim vector, points come from RigidMeleeFrame instead, and rotations are
            // rebuilt by converting the world weapon vector into each hand's parent space.
            if (aim.sqrMagnitude > .0001f)
            {
                var frame = new RigidMeleeFrame(Root.position, aim, side, style);
                Grip.position = frame.Point(pose.Grip);
                // The shield hand keeps its eased facing-frame position; only a free hand follows
                // the aim frame.
                supportHand.position = shield != null ? HandFrameWorld(offDesired) : frame.Point(offDesired);
                var vector = frame.Vector(RigidMeleeMotion.Rotate(Vector2.right, pose.Angle));
                var local = (Vector2)Grip.parent.InverseTransformVector(vector);
                Grip.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg);
                if (shield == null)
                {
                    local = (Vector2)supportHand.parent.InverseTransformVector(vector);
                    supportHand.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg);
                }
            }
            // A world shield position overrides every earlier placement of the off hand.
            if (shield != null && shieldWorld.HasValue) supportHand.position = shieldWorld.Value;
            if (naturalMotion > 0f)
            {
                // Re-expresses both hands relative to Body so they ride along with the idle bob
                // and lean.
                FollowAmbientPose(Grip); FollowAmbientPose(supportHand);
            }
            toolImage.sprite = weapon; toolImage.enabled = true; toolImage.transform.localScale = Vector3.one;
            // The grip hand draws over the weapon. A free hand draws on top at 10, while a shield
            // hand draws at 5, behind the shield sprite at 10.
            toolImage.sortingOrder = 8; handImage.sortingOrder = 9; offhandImage.sortingOrder = shield == null ? 10 : 5;
            SetHandsVisible(true);
            // Created once on the support hand. PresentExternal disables it on every call, so the
            // next line must enable it again each frame.
            if (combatOffhand == null) combatOffhand = art.Draw("Combat offhand equipment", supportHand, shield, Vector2.zero, 10);
            combatOffhand.sprite = shield; combatOffhand.enabled = shield != null;
            // Equipment fades out completely as death reaches 1, while the limbs below fade only
            // to 0.65 alpha.
            var equipmentAlpha = 1f - death; offhandImage.color = combatOffhand.color = toolImage.color = handImage.color = new Color(1f, 1f, 1f, equipmentAlpha);
            // hurt from 0 to 1 blends the limb tint from white toward a red-orange.
            var limbTint = Color.Lerp(Color.white, new Color(1f, .55f, .45f), hurt);
            limbTint.a = 1f - death * .35f; SetAppearanceTint(limbTint);
        }
        private SpriteRenderer combatOffhand; private Vector2 combatShieldHand; private bool combatShieldInitialized, combatStepping, combatAlternateStep;
        private float poseClock, personality, activityPhase, blendStarted;
        private RigActivity activity;
        /// <summary>
        /// Reads the hand's position and x axis in the facing frame, then reapplies them in the
        /// Body frame, so any Body offset or rotation carries the hand along. The angle is
        /// recomputed relative to the hand's own parent.
        /// </summary>
        private void FollowAmbientPose(Transform hand)
        {
            var localPosition = facingRoot.InverseTransformPoint(hand.position);
            var localVector = facingRoot.InverseTransformVector(hand.TransformVector(Vector3.right));
            hand.position = Body.TransformPoint(localPosition);
            var local = hand.parent.InverseTransformVector(Body.TransformVector(localVector));
            hand.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg);
        }
        /// <summary>
        /// World point the animal-tending poses reach toward. When it is null, those poses use a
        /// default body-local point of (0.35, 0.1).
        /// </summary>
        public void SetAnimalContact(Vector2? worldPosition) { animalContact = worldPosition; }
        Vector2? animalContact;

        private Transform workProp; private SpriteRenderer workPropImage;
        private Sprite bowRest, bowDrawn; private Vector2 bowNock, drawnBowNock;
        /// <summary>
        /// Shared by the bow sprite, the nocked arrow's scale and the nock offsets applied to the
        /// draw hand.
        /// </summary>
        private const float BowScale = 0.85f;
        private SpriteRenderer nockedArrow; private Vector2 bowDirection;

        public void SetBowDirection(Vector2 direction) { bowDirection = direction; }
        /// <summary>
        /// World position of the arrow sprite's right tip as SpriteSilhouette2D reports it; falls
        /// back to the grip without an arrow renderer.
        /// </summary>
        public Vector2 BowArrowTip => nockedArrow != null && nockedArrow.sprite != null
            ? (Vector2)nockedArrow.transform.TransformPoint(SpriteSilhouette2D.RightTip(nockedArrow.sprite))
            : (Vector2)Grip.position;
        /// <summary>
        /// Takes the absolute value so the facing mirror's negative x scale does not flip the
        /// result.
        /// </summary>
        public float BowArrowScale => nockedArrow != null ? Mathf.Abs(nockedArrow.transform.lossyScale.x) : 1f;
        /// <summary>
        /// The arrow's world x axis, which already includes the facing mirror and the body
        /// rotation.
        /// </summary>
        public Vector2 BowWorldDirection => nockedArrow != null
            ? ((Vector2)nockedArrow.transform.TransformVector(Vector3.right)).normalized
            : Vector2.right * Facing;
        /// <summary>
        /// Multiplying x by Facing turns the world direction into the facing frame. Facing -1 with
        /// direction (-1, 1) gives atan2(1, 1) = 45 degrees. Directions with a squared length under
        /// 0.001 give 0.
        /// </summary>
        private float BowAngle => bowDirection.sqrMagnitude > .001f
            ? Mathf.Atan2(bowDirection.y, bowDirection.x * Facing) * Mathf.Rad2Deg : 0f;
        public bool BowArrowVisible => nockedArrow != null && nockedArrow.enabled;

        /// <summary>
        /// The arrow renderer is created once and stays hidden until a bow activity pose shows it.
        /// </summary>
        public void SetBowSprites(Sprite bow, Sprite drawn, Sprite arrow, Vector2 relaxedNock, Vector2 drawnNock)
        {
            bowRest = bow; bowDrawn = drawn; bowNock = relaxedNock; drawnBowNock = drawnNock;
            if (nockedArrow == null) nockedArrow = art.Draw("Nocked arrow", Body, arrow, Vector2.zero, 7);
            nockedArrow.sprite = arrow; nockedArrow.enabled = false;
        }        public RigActivity Activity => activity;
        /// <summary>
        /// Maps the seed to an angle in [0, 2π). Seed 1000 gives 3/997 × 2π, about 0.019 rad. The
        /// angle offsets idle sway, gait and relax timing so that actors do not move in step.
        /// </summary>
        public void SetPersonality(uint seed) { personality = (seed % 997u) / 997f * Mathf.PI * 2f; }
        private void InitializeActivityPose()
        {
            workPropImage = art.Draw("Work prop", Body, art.Book, new Vector2(.18f, .25f), 6);
            workProp = workPropImage.transform; workPropImage.enabled = false;
            // The order here matches the five-slot snapshot arrays used by SetActivity.
            blendBones = new[] { Body, Head, Grip, supportHand, cargo };
        }
        /// <summary>
        /// Snapshots the local transforms of the blend bones only when the activity changes; repeat
        /// calls with the same activity just update the phase, clamped to 0..1.
        /// </summary>
        private void SetActivity(RigActivity next, float phase)
        {
            if (activity != next)
            {
                for (var i = 0; i < blendBones.Length; i++) { blendPositions[i] = blendBones[i].localPosition; blendRotations[i] = blendBones[i].localRotation; }
                blendStarted = poseClock; activity = next; blending = true;
            }
            activityPhase = Mathf.Clamp01(phase);
        }
        private bool blending;
        private Transform[] blendBones;
        /// <summary>
        /// Fixed at five to match blendBones.
        /// </summary>
        private readonly Vector3[] blendPositions = new Vector3[5];
        private readonly Quaternion[] blendRotations = new Quaternion[5];

        /// <summary>
        /// Runs after Pose inside PresentExternal and overrides it per activity. The prop and arrow
        /// are hidden first so only the current case can show them. Case values are in unscaled
        /// gesture units until they are multiplied by GestureScale below.
        /// </summary>
        private void ApplyActivityPose(float dt)
        {
            workPropImage.enabled = false;
            if (nockedArrow != null) nockedArrow.enabled = false;
            // hold ramps from 0 to 1 between phase 0.08 and 0.35, stays at 1 until 0.62, and falls
            // to 0 by 0.94. oscillation completes one sine cycle over the phase.
            var p = activityPhase; var oscillation = Mathf.Sin(p * Mathf.PI * 2f); var hold = Envelope(p, .08f, .35f, .62f, .94f);
            var desiredGrip = (Vector2)Grip.localPosition; var desiredSupport = (Vector2)supportHand.localPosition;
            // Euler z comes back in 0..360, so it is wrapped to -180..180 so that the additive
            // cases lean the right way.
            var bodyAngle = Body.localEulerAngles.z; if (bodyAngle > 180f) bodyAngle -= 360f;
            var bodyY = Body.localPosition.y;
            // These activities place their hands in facing-frame coordinates through
            // HandFrameWorld, so the body lean does not drag them along. All other activities set
            // the hands in Body-local space.
            var useGestureHands = activity == RigActivity.Sow || activity == RigActivity.Gather || activity == RigActivity.Harvest
                || activity == RigActivity.PlantTree || activity == RigActivity.Research || activity == RigActivity.Cook
                || activity == RigActivity.Saw || activity == RigActivity.Build || activity == RigActivity.Forge || activity == RigActivity.MakeFurniture || activity == RigActivity.Smelt
                || activity == RigActivity.Sew || activity == RigActivity.TendLivestock || activity == RigActivity.Eat
                || activity == RigActivity.PickUp || activity == RigActivity.PutDown || activity == RigActivity.OfferMeal || activity == RigActivity.CollectDish
                || activity == RigActivity.EquipHelmet || activity == RigActivity.EquipArmor || activity == RigActivity.RemoveHelmet || activity == RigActivity.RemoveArmor || activity == RigActivity.DrawEquipment
                || activity == RigActivity.DrawBow || activity == RigActivity.AimBow || activity == RigActivity.ReleaseBow
                || activity == RigActivity.Shear || activity == RigActivity.Milk || activity == RigActivity.CollectEggs || activity == RigActivity.FeedAnimal || activity == RigActivity.ButcherAnimal;
            switch (activity)
            {
                // Carry changes only the lean and the head; the hands keep Pose's loaded layout.
                case RigActivity.Carry: bodyAngle = -2.5f; Head.localRotation = Quaternion.Euler(0, 0, 1.5f); break;
                case RigActivity.Sow: case RigActivity.Harvest: case RigActivity.Gather:
                    bodyAngle = -14f * hold; bodyY = -.045f * hold;
                    desiredGrip = new Vector2(.17f + .13f * hold, .21f - .16f * hold);
                    desiredSupport = new Vector2(.08f + .08f * hold, .24f - .11f * hold);
                    if (activity == RigActivity.Harvest) desiredGrip.x += .025f * oscillation;
                    if (activity == RigActivity.Gather) desiredSupport.y += .025f * oscillation;
                    break;
                case RigActivity.PlantTree: bodyAngle = -12f * hold; bodyY = -.04f * hold; desiredGrip = new Vector2(.27f, .23f - .16f * hold); desiredSupport = new Vector2(.11f, .25f - .14f * hold); break;
                // The page-turn motion uses a cosine at twice the main frequency on top of the
                // horizontal sine.
                case RigActivity.Research: SetProp(art.Book, new Vector2(.2f, .26f), .65f);
                    desiredGrip = new Vector2(.23f + .04f * oscillation, .30f + .012f * Mathf.Cos(p * Mathf.PI * 4f)); desiredSupport = new Vector2(.08f, .25f); bodyAngle = -3f; bodyY = -.008f; Head.localRotation = Quaternion.Euler(0, 0, -7f + oscillation * 1.5f); break;
                case RigActivity.Cook:
                    SetProp(art.Pot, new Vector2(.24f, .22f), .8f);
                    desiredGrip = new Vector2(.27f + .035f * oscillation, .41f + .015f * Mathf.Cos(p * Mathf.PI * 2f));
                    desiredSupport = new Vector2(.09f, .25f);
                    // The spoon's 0.55 scale is multiplied again by GestureScale after the switch.
                    toolImage.sprite = art.Spoon; toolImage.enabled = true; toolImage.transform.localScale = Vector3.one * .55f;
                    Grip.localRotation = Quaternion.Euler(0, 0, -105f + oscillation * 10f);
                    bodyAngle = -3f + oscillation * 2f; bodyY = -.012f; break;
                case RigActivity.Saw:
                    desiredGrip = new Vector2(.22f + oscillation * .08f, .28f); desiredSupport = new Vector2(.09f + oscillation * .04f, .29f);
                    // The contact point is moved for the saw and stays there until PresentExternal
                    // resets it from the tool table.
                    toolImage.sprite = art.Saw; toolImage.enabled = true; Grip.localRotation = Quaternion.Euler(0, 0, -4f); ToolContact.localPosition = new Vector2(.42f, -.025f);
                    bodyAngle = -3f - oscillation * 2f; bodyY = -.015f; break;
                case RigActivity.Forge:
                    // Reuses the swing timing curve: 0 at rest, 1 at windup, 0 at contact and
                    // -0.22 in follow-through, so the hand rises on the windup.
                    var strike = Track(p, 0f, 1f, 0f, -.22f, 0f);
                    desiredGrip = new Vector2(.22f + .07f * (1f - strike), .27f + .13f * strike);
                    desiredSupport = new Vector2(.10f, .24f);
                    toolImage.sprite = art.Hammer; toolImage.enabled = true; ToolContact.localPosition = new Vector2(0f, .25f);
                    // Wrist angle keyed to the same timing: up to 12 degrees on the windup, down
                    // to -125 at contact and -140 after.
                    Grip.localRotation = Quaternion.Euler(0, 0, Track(p, -35f, 12f, -125f, -140f, -35f));
                    bodyAngle = -3f - 5f * (1f - strike); bodyY = -.015f; break;
                case RigActivity.Build: case RigActivity.MakeFurniture:
                    var carpentryStrike = Track(p, 0f, 1f, 0f, -.22f, 0f);
                    desiredGrip = new Vector2(.22f + .07f * (1f - carpentryStrike), .27f + .13f * carpentryStrike);
                    desiredSupport = new Vector2(.10f, .24f); toolImage.sprite = art.Hammer; toolImage.enabled = true; ToolContact.localPosition = new Vector2(0, .25f);
                    Grip.localRotation = Quaternion.Euler(0, 0, Track(p, -35f, 12f, -125f, -140f, -35f));
                    bodyAngle = -3f - 5f * (1f - carpentryStrike); bodyY = -.015f;
                    if (activity == RigActivity.MakeFurniture) { desiredSupport.x += .025f * oscillation; desiredGrip.y += .02f; }
                    if (activity == RigActivity.Build) desiredGrip.x += .035f; break;
                case RigActivity.Smelt:
                    desiredGrip = new Vector2(.22f + .08f * hold, .26f + .055f * hold); desiredSupport = new Vector2(.08f, .25f);
                    toolImage.sprite = art.Spoon; toolImage.enabled = true; Grip.localRotation = Quaternion.Euler(0, 0, -25f - hold * 30f);
                    bodyAngle = -4f * hold; bodyY = -.012f; break;
                case RigActivity.Sew:
                    SetProp(art.Fabric, new Vector2(.2f, .24f), .75f); desiredGrip = new Vector2(.21f + .04f * oscillation, .30f + .07f * hold); desiredSupport = new Vector2(.08f, .27f);
                    toolImage.sprite = art.Needle; toolImage.enabled = true; Grip.localRotation = Quaternion.Euler(0, 0, -oscillation * 12f);
                    bodyAngle = -3f; bodyY = -.009f; Head.localRotation = Quaternion.Euler(0, 0, -7f); break;
                case RigActivity.TendLivestock:
                    desiredGrip = new Vector2(.18f + .13f * hold, .23f - .075f * hold); desiredSupport = new Vector2(.09f, .26f);
                    bodyAngle = -5f * hold; bodyY = -.01f * hold; break;
                case RigActivity.Shear: case RigActivity.Milk: case RigActivity.CollectEggs:
                case RigActivity.FeedAnimal: case RigActivity.ButcherAnimal:
                    // The animal point is brought into Body space and clamped into a reach box of
                    // x 0.16..0.62 and y -0.1..0.42, so distant animals do not overstretch the
                    // arms.
                    var contact = animalContact.HasValue
                        ? (Vector2)Body.InverseTransformPoint(animalContact.Value) : new Vector2(.35f, .1f);
                    contact = new Vector2(Mathf.Clamp(contact.x, .16f, .62f), Mathf.Clamp(contact.y, -.1f, .42f));
                    desiredGrip = contact + new Vector2(.025f * oscillation, .025f * hold);
                    desiredSupport = contact + new Vector2(-.1f, -.015f);
                    bodyY = -.025f; bodyAngle = -5f; Head.localRotation = Quaternion.Euler(0, 0, -4f);
                    if (activity == RigActivity.Shear)
                    {
                        desiredGrip.y += .045f * oscillation; desiredSupport.y += .035f;
                        toolImage.sprite = art.Shears; toolImage.enabled = true; Grip.localRotation = Quaternion.Euler(0, 0, 12f * oscillation);
                    }
                    if (activity == RigActivity.Milk)
                    {
                        // The hands pull alternately: the grip drops as oscillation rises and the
                        // support hand drops as it falls, and the two drops always sum to 0.12.
                        desiredGrip.y -= .06f * (oscillation + 1f); desiredSupport.y -= .06f * (1f - oscillation);
                        SetProp(art.Pot, contact + new Vector2(-.04f, -.12f), .5f);
                    }
                    if (activity == RigActivity.CollectEggs) { desiredGrip.y -= .1f * hold; desiredSupport.x -= .03f; }
                    // Pose resets the cargo position on every call, so this override lasts only
                    // for the current frame.
                    if (activity == RigActivity.FeedAnimal) { desiredGrip.x += .06f * hold; cargo.localPosition = new Vector3(.21f, .18f); }
                    if (activity == RigActivity.ButcherAnimal)
                    {
                        desiredGrip.x += .055f * oscillation; desiredGrip.y -= .04f * hold;
                        toolImage.sprite = art.Knife; toolImage.enabled = true;
                        Grip.localRotation = Quaternion.Euler(0, 0, -15f * oscillation);
                    }
                    break;
                case RigActivity.BurnCharcoal: desiredGrip = new Vector2(.18f + .15f * hold, .23f - .055f * hold); desiredSupport = new Vector2(.08f + .04f * hold, .25f); bodyAngle = -6f * hold; bodyY = -.018f * hold; break;
                case RigActivity.Haul: bodyAngle = -3f * hold; bodyY = -.012f * hold; desiredGrip = new Vector2(.25f, .22f - .035f * hold); desiredSupport = new Vector2(.07f, .24f - .025f * hold); break;
                case RigActivity.Release: desiredGrip = new Vector2(.19f + .05f * hold, .23f); desiredSupport = new Vector2(.08f, .24f); bodyAngle = 0f; break;
                // These cases add to the angle and height Pose already set instead of replacing
                // them.
                case RigActivity.Compost: case RigActivity.Fertilize: bodyAngle -= 3f * hold; bodyY -= .015f * hold; break;
                case RigActivity.Eat:
                    // bite ramps in from phase 0.12 to 0.43, holds until 0.63 and releases by
                    // 0.88.
                    var bite = Envelope(p, .12f, .43f, .63f, .88f);
                    cargo.localPosition = new Vector3(.18f, .29f);
                    cargo.localRotation = Quaternion.identity;
                    desiredGrip = Vector2.Lerp(new Vector2(.25f, .40f), new Vector2(.30f, .46f), bite);
                    desiredSupport = new Vector2(.075f, .255f);
                    // With a mouth anchor the wrist turns only from -175 to -190 degrees, because
                    // the anchored branch below moves the spoon by position instead.
                    Grip.localRotation = Quaternion.Euler(0, 0, MealMouthAnchor.HasValue ? Mathf.Lerp(-175f, -190f, bite) : Mathf.Lerp(-110f, -195f, bite));
                    toolImage.sprite = art.Spoon; toolImage.enabled = true; toolImage.transform.localScale = Vector3.one * .55f;
                    bodyAngle = -1f; Head.localRotation = Quaternion.Euler(0, 0, -4f * bite + Mathf.Sin(p * Mathf.PI * 8f) * bite * 1.2f); break;
                case RigActivity.PickUp: case RigActivity.CollectDish:
                    // bend reaches full at phase 0.38, holds until 0.52 and releases by 0.98.
                    var bend = Envelope(p, .04f, .38f, .52f, .98f); bodyAngle = -15f * bend; bodyY = -.05f * bend;
                    desiredGrip = Vector2.Lerp(new Vector2(.34f, .23f), new Vector2(.24f, .025f), bend);
                    desiredSupport = Vector2.Lerp(new Vector2(.045f, .25f), new Vector2(.12f, .045f), bend); break;
                case RigActivity.PutDown: case RigActivity.OfferMeal:
                    var set = Envelope(p, .08f, .48f, .68f, .98f); bodyAngle = -10f * set; bodyY = -.035f * set;
                    desiredGrip = Vector2.Lerp(new Vector2(.34f, .23f), new Vector2(.30f, .07f), set);
                    desiredSupport = Vector2.Lerp(new Vector2(.045f, .25f), new Vector2(.14f, .08f), set);
                    // The cargo lowers and moves forward together with the hands as set goes from
                    // 0 to 1.
                    cargo.localPosition = new Vector3(.19f + .04f * set, .28f - .12f * set); break;
                case RigActivity.Relax:
                    // Driven by poseClock rather than by phase. The cycle repeats about every 8.3
                    // s, personality × 0.159 spreads its start across actors, and the shift runs
                    // from 15% to 54% of each cycle.
                    var shift = Envelope(Mathf.Repeat(poseClock * .12f + personality * .159f, 1f), .15f, .30f, .37f, .54f);
                    desiredGrip = new Vector2(.15f + .045f * shift, .21f + .07f * shift); desiredSupport = new Vector2(.08f, .23f);
                    Head.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(poseClock * .7f + personality) * 2f);
                    break;
                case RigActivity.EquipHelmet: case RigActivity.RemoveHelmet:
                    // The hands lift to head height at phase 0.52 and hold until 0.74.
                    var helmet = Envelope(p, 0f, .52f, .74f, 1f);
                    desiredGrip = Vector2.Lerp(new Vector2(.27f, .25f), new Vector2(.14f, .57f), helmet);
                    desiredSupport = Vector2.Lerp(new Vector2(.07f, .24f), new Vector2(-.04f, .54f), helmet);
                    Head.localRotation = Quaternion.Euler(0, 0, -3f * helmet); bodyAngle = -2f * helmet; break;
                case RigActivity.EquipArmor: case RigActivity.RemoveArmor:
                    var armor = Envelope(p, 0f, .38f, .7f, 1f);
                    desiredGrip = Vector2.Lerp(new Vector2(.30f, .22f), new Vector2(.16f, .42f), armor);
                    desiredSupport = Vector2.Lerp(new Vector2(.06f, .23f), new Vector2(-.04f, .39f), armor); bodyAngle = -3f * armor; break;
                case RigActivity.DrawEquipment:
                    desiredGrip = new Vector2(.18f + .17f * hold, .24f + .04f * hold); desiredSupport = new Vector2(.05f + .10f * hold, .25f); break;
                case RigActivity.DrawBow: case RigActivity.AimBow: case RigActivity.ReleaseBow:
                    // draw stays 0 until phase 0.3 of DrawBow and then eases to 1 at 1. AimBow
                    // holds at 1. ReleaseBow eases from 1 back to 0.
                    var draw = activity == RigActivity.DrawBow ? Smooth((p - .3f) / .7f) : (activity == RigActivity.AimBow ? 1f : 1f - Smooth(p));
                    // During DrawBow the bow hand rises to its aim position over the first 30% of
                    // the phase.
                    desiredGrip = activity == RigActivity.DrawBow ? Vector2.Lerp(new Vector2(.20f, .23f), new Vector2(.29f, .32f), Smooth(p / .3f)) : new Vector2(.29f, .32f);
                    // The string hand follows the bow hand, offset by the nock point moving from
                    // relaxed to drawn and scaled by BowScale.
                    desiredSupport = desiredGrip + Vector2.Lerp(bowNock, drawnBowNock, draw) * BowScale;
                    var aim = Quaternion.Euler(0, 0, BowAngle); var shoulder = new Vector2(.06f, .3f);
                    // Both hands rotate together by BowAngle around a shoulder at (0.06, 0.3).
                    desiredGrip = shoulder + (Vector2)(aim * (Vector3)(desiredGrip - shoulder));
                    desiredSupport = shoulder + (Vector2)(aim * (Vector3)(desiredSupport - shoulder));
                    // The tool sprite is hidden because the bow is drawn as the work prop below.
                    bodyAngle = -2f * draw; Grip.localRotation = aim; toolImage.enabled = false; break;
            }
            if (activity != RigActivity.None)
            {
                // Scaling happens after the switch, so case values stay in gesture units. None
                // skips the block, so Pose's layout is never rescaled.
                desiredGrip *= art.GestureScale; desiredSupport *= art.GestureScale; bodyY *= art.GestureScale;
                cargo.localPosition *= art.GestureScale; toolImage.transform.localScale *= art.GestureScale;
                Body.localRotation = Quaternion.Euler(0, 0, bodyAngle); Body.localPosition = new Vector3(0, bodyY);
                if (useGestureHands)
                {
                    // Read after the switch because several cases set the grip rotation there.
                    var wrist = Grip.localEulerAngles.z;
                    // Hold the small bowl in the actual cupped hand; only the
                    // spoon travels from that point to the mouth. The offset
                    // subtracts wrist roll so its mouth contact remains fixed.
                    if (activity == RigActivity.Eat && MealMouthAnchor.HasValue)
                    {
                        cargo.localPosition += (Vector3)MealOffset; desiredSupport += MealOffset;
                        // Offset from the spoon sprite's pivot to its pixel (7, 1), converted to
                        // world units and multiplied by the current tool scale.
                        var mouthDirection = ((new Vector2(7f, 1f) - art.Spoon.pivot) / art.Spoon.pixelsPerUnit) * toolImage.transform.localScale.x;
                        // The cupped hand sits at the bowl's world position, raised by 0.01,
                        // expressed in the facing frame.
                        var cupHand = HandFrameLocal((Vector2)cargo.position) + Vector2.up * .01f;
                        var tooth = HandFrameLocal((Vector2)Head.TransformPoint(MealMouthAnchor.Value));
                        // Places the grip so that the wrist-rotated spoon point, not the grip,
                        // travels along the line from the bowl to the mouth.
                        desiredGrip = Vector2.Lerp(cupHand, tooth, Envelope(p, .12f, .43f, .63f, .88f))
                            - (Vector2)(Quaternion.Euler(0f, 0f, wrist) * (Vector3)mouthDirection);
                    }
                    Grip.position = HandFrameWorld(desiredGrip);
                    supportHand.position = HandFrameWorld(desiredSupport);
                    // Grip is a child of Body, so subtracting the lean keeps the wrist angle that
                    // the case chose.
                    Grip.localRotation = Quaternion.Euler(0, 0, wrist - bodyAngle);
                }
                else { Grip.localPosition = desiredGrip; supportHand.localPosition = desiredSupport; }
                handImage.sortingOrder = offhandImage.sortingOrder = 8;
            }
            // Until 0.12 s of poseClock has passed since the activity changed, each blend bone is
            // interpolated from its snapshot toward the new pose. poseClock advances only in
            // UpdateTravelPose.
            var blend = Smooth((poseClock - blendStarted) / .12f); if (blend < 1f && blending) for (var i = 0; i < blendBones.Length; i++)
            {
                var bone = blendBones[i]; bone.localPosition = Vector3.Lerp(blendPositions[i], bone.localPosition, blend);
                bone.localRotation = Quaternion.Slerp(blendRotations[i], bone.localRotation, blend);
            } if (blend >= 1f) blending = false;
            // Bow props are placed after the blend so they follow the blended hands.
            if (activity == RigActivity.DrawBow || activity == RigActivity.AimBow || activity == RigActivity.ReleaseBow)
            {
                if (bowRest != null)
                {
                    // Uses the drawn bow sprite while aiming, after 30% of the draw, and during
                    // the first 18% of the release.
                    var useDrawn = activity == RigActivity.AimBow || (activity == RigActivity.DrawBow && p > .3f) || (activity == RigActivity.ReleaseBow && p < .18f);
                    SetProp(useDrawn ? bowDrawn : bowRest, Vector2.zero, BowScale);
                    // The prop is a child of Body, so the inverse body rotation cancels the lean
                    // and the bow points along BowAngle.
                    workProp.position = Grip.position; workProp.localRotation = Quaternion.Euler(0, 0, BowAngle) * Quaternion.Inverse(Body.localRotation);
                    if (nockedArrow != null)
                    {
                        nockedArrow.enabled = activity != RigActivity.ReleaseBow || p < .18f;
                        nockedArrow.transform.position = supportHand.position;
                        nockedArrow.transform.localRotation = Quaternion.Euler(0, 0, BowAngle) * Quaternion.Inverse(Body.localRotation);
                        nockedArrow.transform.localScale = Vector3.one * BowScale;
                    }
                }
            }
            // The hair sways only while standing still and only for hair indices below
            // HairstyleCount.
            hairImage.transform.localRotation = Quaternion.Euler(0, 0, motion > .001f || HairVariant >= art.HairstyleCount ? 0f : Mathf.Sin(poseClock * 2.1f + personality - .28f) * .8f);
        }

        private void SetProp(Sprite sprite, Vector2 position, float size) { workPropImage.sprite = sprite; workPropImage.enabled = true; workProp.localPosition = position; workProp.localRotation = Quaternion.identity; workProp.localScale = Vector3.one * size; }
        /// <summary>
        /// A trapezoid with smoothed edges. With p = 0.2 and edges (0.08, 0.35, 0.62, 0.94), (0.2 -
        /// 0.08) / 0.27 ≈ 0.444, which smooths to about 0.417.
        /// </summary>
        private static float Envelope(float p, float start, float peak, float hold, float end)
        {
            if (p < start) return 0f; if (p < peak) return Smooth((p - start) / (peak - start));
            if (p < hold) return 1f; return p < end ? 1f - Smooth((p - hold) / (end - hold)) : 0f;
        }
        /// <summary>
        /// Clears the activity without a blend, so the next activity starts from a fresh snapshot.
        /// </summary>
        private void ResetMotion() { poseClock = 0f; activity = RigActivity.None; blending = false; workPropImage.enabled = false; if (nockedArrow != null) nockedArrow.enabled = false; }
        public void SetVariant(int index)
        {
            // Wraps into range, including negative indices: with 2 bodies, an index of -1 becomes
            // 1.
            Variant = ((index % art.Bodies.Length) + art.Bodies.Length) % art.Bodies.Length;
            bodyImage.sprite = art.Bodies[Variant]; headImage.sprite = art.Heads[Variant];
            Head.localPosition = new Vector3(0f, art.NeckHeights[Variant]);
        }
        public void SetHair(int index)
        {
            // Wraps the same way as SetVariant and re-enables the hair renderer.
            HairVariant = ((index % art.Hair.Length) + art.Hair.Length) % art.Hair.Length;
            hairImage.enabled = true; hairImage.sprite = art.Hair[HairVariant];
        }
        /// <summary>
        /// Calls each setter only when the value changes, so hair visibility is not forced on every
        /// frame.
        /// </summary>
        public void SetAppearance(int outfit, int headwear) { if (Variant != outfit) SetVariant(outfit); if (HairVariant != headwear) SetHair(headwear); }
        public void SetAppearanceTint(Color tint) { headImage.color = hairImage.color = bodyImage.color = tint; }

        /// <summary>
        /// Wraps to 0..5 and cancels any running action, so a swing never continues with another
        /// tool's timing.
        /// </summary>
        public void SetTool(int index) { Tool = ((index % 6) + 6) % 6; Cancel(); toolImage.sprite = art.Tools[Tool]; ToolContact.localPosition = art.ToolContacts[Tool]; }

        public void SetLoaded(bool value) { Loaded = value; Cancel(); }
        /// <summary>
        /// Leaves the action idle and clears the carried time and water clock so the next
        /// BeginAction starts clean.
        /// </summary>
        public void Cancel() { actionTime = -1f; waterClock = timeRemainder = 0f; struck = false; }

        /// <summary>
        /// A tool below zero means no tool; Tool is clamped to 0 only for sprite lookup. The action
        /// time comes from workPhase, so no Impact or Water events fire on this path. The sorting
        /// values set here replace the y-based ones that Pose computes.
        /// </summary>
        public void PresentExternal(float dt, Vector2 displacement, float nominalSpeed, bool loaded, bool run, bool work, float workPhase, int tool, float side, int sortingOrder, string sortingLayer, bool visible, RigActivity activity = RigActivity.None, float activityPhase = 0f)
        {
            SetActivity(activity, activityPhase);
            if (combatOffhand != null) combatOffhand.enabled = false;
            // Running is ignored while loaded, and the aim is always horizontal on the facing
            // side.
            Loaded = loaded; Running = run && !loaded; Tool = Mathf.Max(0, tool); Facing = side; Aim = new Vector2(side, 0f);
            toolImage.sprite = art.Tools[Tool]; ToolContact.localPosition = art.ToolContacts[Tool];
            // The nominal speed floor of 0.01 keeps the motion ratio finite.
            UpdateTravelPose(dt, displacement, Mathf.Max(.01f, nominalSpeed));
            actionDirection = Vector2.right; actionShift = Vector2.zero;
            actionTime = work && tool >= 0 && !loaded ? Mathf.Clamp01(workPhase) * Duration : -1f;
            Pose(dt);
            sorting.sortingOrder = sortingOrder; sorting.sortingLayerName = sortingLayer;
            shadow.sortingOrder = sortingOrder - 1; shadow.sortingLayerName = sortingLayer;
            // Deactivating facingRoot hides every attachment at once, but the shadow lives on Root
            // and needs its own toggle.
            facingRoot.gameObject.SetActive(visible); shadow.enabled = visible;
            toolImage.enabled = visible && tool >= 0 && !loaded; hairImage.enabled = visible;
            if (!work && tool < 0 && !loaded) PoseEmptyHands();
            // Empty-handed work wiggles the two hands in opposite directions by up to 0.06.
            if (work && tool < 0 && !loaded) { var swing = Mathf.Sin(workPhase * Mathf.PI * 2f) * .06f; Grip.localPosition = new Vector3(.18f + swing, .32f); Grip.localRotation = Quaternion.identity; supportHand.localPosition = new Vector3(-.1f, .30f - swing); handImage.sortingOrder = offhandImage.sortingOrder = 8; }
            ApplyActivityPose(dt);
            // Hands show when loaded, working or doing any activity except Relax.
            SetHandsVisible(visible && (loaded || work || (activity != RigActivity.None && activity != RigActivity.Relax)));
        }
        private void SetHandsVisible(bool visible) { handImage.enabled = offhandImage.enabled = visible; }
        private void PoseEmptyHands() { Grip.localPosition = new Vector3(.15f, .21f); Grip.localRotation = Quaternion.identity; supportHand.localPosition = new Vector3(.08f, .23f); handImage.sortingOrder = offhandImage.sortingOrder = 8; }
        /// <summary>
        /// motion approaches the speed ratio at 9 per second, so 0 to 1 takes about 0.11 s. gait
        /// advances 2π per cycle distance travelled: a 0.05 step with a cycle of 1 adds about 0.314
        /// rad.
        /// </summary>
        private void UpdateTravelPose(float dt, Vector2 displacement, float speed)
        {
            var realSpeed = dt > 0f ? displacement.magnitude / dt : 0f; poseClock += Mathf.Max(0f, dt);
            motion = Mathf.MoveTowards(motion, Mathf.Clamp01(realSpeed / speed), dt * 9f);
            if (dt > 0f) gait = Mathf.Repeat(gait + displacement.magnitude * Mathf.PI * 2f / Mathf.Max(.01f, TravelCycleDistance), Mathf.PI * 2f);
        }
        /// <summary>
        /// Places the rig at the origin facing right and poses it at the given phase without
        /// advancing time. It returns the world contact point of the tool for that phase.
        /// </summary>
        public Vector2 SampleForBake(float phase, bool walking, bool vertical, bool loaded, int tool = -1, bool work = false, float verticalSign = 1f)
        {
            Root.position = Vector3.zero; Facing = 1f; Aim = Vector2.right; Running = false; Loaded = loaded; Tool = Mathf.Max(0, tool);
            toolImage.sprite = art.Tools[Tool]; ToolContact.localPosition = art.ToolContacts[Tool];
            motion = walking ? 1 : 0; gait = phase * Mathf.PI * 2f;
            actionDirection = Vector2.right; actionShift = Vector2.zero;
            // poseClock is set from phase so that the idle sway is also reproducible.
            actionTime = work && tool >= 0 ? phase * Duration : -1f; poseClock = phase * 2f;
            Pose(0f); shadow.enabled = false; toolImage.enabled = tool >= 0 && !loaded;
            if (work && tool < 0) { var swing = Mathf.Sin(phase * Mathf.PI * 2f) * .06f; Grip.localPosition = new Vector3(.18f + swing, .32f); Grip.localRotation = Quaternion.identity; supportHand.localPosition = new Vector3(-.1f, .30f - swing); handImage.sortingOrder = offhandImage.sortingOrder = 8; }
            SetHandsVisible(loaded || work); return ToolContact.position;
        }
        public void Reset(Vector2 position)
        {
            Root.position = position; Velocity = Vector2.zero; Aim = Vector2.right; Facing = 1;
            Running = false; Cancel(); ResetMotion(); gait = motion = 0;
            // The cursor starts forward and slightly above, so the first resolved target is not at
            // torso level.
            CursorTarget = position + new Vector2(Reach, .55f); Pose(0f);
        }
        /// <summary>
        /// The watering can just clamps to the reach circle. Other tools find the contact pose for
        /// the clicked direction and allow at most 0.12 of deviation from it, measured in the
        /// facing frame.
        /// </summary>
        public Vector2 ResolveTarget(Vector2 target)
        {
            if (Tool == 2) return AimOrigin + Vector2.ClampMagnitude(target - AimOrigin, Reach);
            // The aim origin sits at torso height. Measure the clicked point in
            // the hand-socket plane, then clamp it near the tool's contact pose.
            var requested = HandFrameLocal(target);
            // A click exactly at the shoulder normalizes to a zero vector, which the next line
            // replaces with forward.
            var direction = (requested - new Vector2(0, 0.3f)).normalized;
            if (direction.sqrMagnitude < .01f) direction = Vector2.right;
            var contact = ContactPose(direction);
            return HandFrameWorld(contact + Vector2.ClampMagnitude(requested - contact, .12f));
        }
        private Vector2 ContactPose(Vector2 direction)
        {
            // Phase 0.52 is where Track reaches its contact keys and where TickToward fires
            // Impact.
            ToolPose(.52f, direction, out var hand, out var angle);
            return hand + (Vector2)(Quaternion.Euler(0f, 0f, angle) * (Vector3)art.ToolContacts[Tool]);
        }
        private Vector2 HandFrameLocal(Vector2 point) => facingRoot.InverseTransformPoint(point);
        private Vector2 HandFrameWorld(Vector2 point) => facingRoot.TransformPoint(point);
        /// <summary>
        /// Sets the mirror first so HandFrameLocal measures the click on the current facing side.
        /// </summary>
        private void BeginAction(Vector2 target)
        {
            facingRoot.localScale = new Vector3(Facing, 1f, 1f);
            var requested = HandFrameLocal(target);
            actionDirection = (requested - new Vector2(0f, .3f)).normalized;
            if (actionDirection.sqrMagnitude < .01f) actionDirection = Vector2.right;
            // The watering can gets no shift because its pour pose ignores direction.
            actionShift = Tool == 2
                ? Vector2.zero : Vector2.ClampMagnitude(requested - ContactPose(actionDirection), .12f);
            ActionTarget = ResolveTarget(target);
            actionTime = 0f; struck = false; waterClock = timeRemainder = 0f;
        }
        /// <summary>
        /// A zero aim normalizes to zero, which makes the target AimOrigin itself.
        /// </summary>
        public void Tick(float dt, Vector2 move, Vector2 aim, bool run, bool use) => TickToward(dt, move, AimOrigin + aim.normalized * Reach, run, use);
        public void TickToward(float dt, Vector2 move, Vector2 target, bool run, bool use)
        {
            // Clamping dt to 0.05 limits the movement and action time taken from any single frame.
            dt = Mathf.Clamp(dt, 0f, .05f); Running = run && !Loaded && move.sqrMagnitude > .001f;
            var speed = Loaded ? 1.65f : Running ? 4.6f : 2.65f;
            // Acting slows travel to 0.6 of speed with the watering can and 0.35 otherwise: a run
            // at 4.6 drops to 1.61.
            if (Acting) speed *= Tool == 2 ? .6f : .35f;
            // Velocity changes by at most 22 per second unloaded, or 8 when loaded.
            Velocity = Vector2.MoveTowards(Velocity, Vector2.ClampMagnitude(move, 1f) * speed, (Loaded ? 8 : 22) * dt);
            var start = Position; var raw = Position + Velocity * dt;
            // The position is clamped to the play rectangle. travelled is measured after the
            // clamp, so the gait stops at the walls.
            Root.position = new Vector3(Mathf.Clamp(raw.x, -11.2f, 11.2f), Mathf.Clamp(raw.y, -4.4f, 3.2f));
            var travelled = Position - start; UpdateTravelPose(dt, travelled, speed); Pose(dt); CursorTarget = target;
            if (!Acting) { if ((target - AimOrigin).sqrMagnitude > .001f) Aim = (target - AimOrigin).normalized; }
            if (!Acting)
            {
                // Facing follows the aim when using, then horizontal travel, then the aim when
                // standing still; small aim x values below 0.06 never flip it.
                if (use && Mathf.Abs(Aim.x) > .06f) Facing = Mathf.Sign(Aim.x);
                else if (Mathf.Abs(travelled.x) > 1e-4f) Facing = Mathf.Sign(travelled.x);
                else if (travelled.sqrMagnitude < 1e-6f && Mathf.Abs(Aim.x) > .06f)
                    Facing = Mathf.Sign(Aim.x);
            }
            // Starting an action is blocked while carrying.
            if (use && !Acting && !Loaded) BeginAction(target);
            if (Acting)
            {
                // Time past the contact moment is held back so the hit frame poses exactly at
                // contact. With a duration of 0.7, contact is at 0.364; from 0.35 with dt 0.03,
                // actionTime becomes 0.364 and 0.016 carries to the next tick.
                var elapsed = actionTime + dt + timeRemainder; timeRemainder = 0f;
                var hit = !struck && elapsed >= Duration * .52f;
                actionTime = hit ? Duration * .52f : elapsed; if (hit) timeRemainder = elapsed - actionTime;
                Pose(dt);
                // The watering can reports its locked target; other tools report the live world
                // contact point.
                if (hit) { struck = true; Impacts++; Impact?.Invoke(this, Tool == 2 ? ActionTarget : (Vector2)ToolContact.position); }
                // Pours only between phase 0.22 and 0.82, every 0.035 s. The first pour fires at
                // once because BeginAction zeroes the clock.
                if (Tool == 2 && Phase > .22f && Phase < .82f)
                {
                    waterClock -= dt;
                    if (waterClock <= 0f) { waterClock = .035f; Water?.Invoke(ToolContact.position, ActionTarget); }
                }
                if (actionTime >= Duration) actionTime = -1f;
            }
            // Poses again so a frame where the action just ended shows the idle layout.
            Pose(dt);
        }
        /// <summary>
        /// Base layout used by every path. Later code relies on it resetting the tool scale, the
        /// cargo position and the body transform on each call.
        /// </summary>
        private void Pose(float dt)
        {
            SetHandsVisible(Loaded || Acting);
            toolImage.transform.localScale = Vector3.one; facingRoot.localScale = new Vector3(Facing, 1, 1);
            // Lower positions sort in front: y = 1 gives 80 and y = -1 gives 120.
            sorting.sortingOrder = 100 - Mathf.RoundToInt(Position.y * 20f);
            shadow.sortingOrder = sorting.sortingOrder - 1;
            var gaitWave = Mathf.Sin(gait); PoseTravel();
            // The body sways ±9 degrees over one cycle per action. The hoe and shovel subtract an
            // extra half-sine, adding a forward lean that peaks mid-action.
            var swing = Acting && Tool != 2 ? Mathf.Sin(Phase * Mathf.PI * 2f) * 9f : 0f;
            if (Acting) { if (Tool == 1 || Tool == 5) swing -= Mathf.Sin(Phase * Mathf.PI) * 9f; }
            // The idle bob applies only when neither acting nor moving.
            var rest = Acting || motion > .001f ? 0f : Mathf.Sin(poseClock * 2.1f + personality) * .0025f;
            Body.localPosition = new Vector3(0, (rest - (Acting ? .018f : 0f)));
            Body.localRotation = Quaternion.Euler(0, 0, swing * MotionScale);
            Body.localScale = Vector3.one;
            Head.localRotation = Quaternion.Euler(0, 0, -swing * .22f + (Acting || motion > .001f ? 0 : Mathf.Sin(poseClock * 1.3f + personality) * 1.2f));
            Head.localPosition = new Vector3(0f, art.NeckHeights[Variant]);
            // Aim.x × Facing makes forward positive in the mirrored frame.
            var action = Acting ? actionDirection : new Vector2(Aim.x * Facing, Aim.y);
            ToolPose(Acting ? Phase : 0, action, out var hand, out var handAngle);
            if (Acting)
            {
                // actionShift fades in over the first 22% of the phase and out over the last 22%.
                var blend = Phase < .22f ? Smooth(Phase / .22f) : Phase > .78f ? Smooth((1 - Phase) / .22f) : 1;
                hand += actionShift * blend;
                // The target tracks the shifted contact pose on every pose, so ActionTarget is up
                // to date when Impact fires.
                if (Tool != 2) ActionTarget = HandFrameWorld(ContactPose(actionDirection) + actionShift);
            }
            else hand += new Vector2(-gaitWave * .025f, 0f) * motion;
            Grip.position = HandFrameWorld(hand);
            Grip.localRotation = Quaternion.Euler(0, 0, handAngle - Body.localEulerAngles.z);
            // Aiming upward puts the tool and grip hand behind the body.
            var forward = Aim.y > .3f;
            toolImage.sortingOrder = forward ? 0 : 7;
            handImage.sortingOrder = forward ? 1 : 8;
            // The support hand takes the tool's second grip, clamped to 0.12 and turned with the
            // grip; tools 4 and 2 leave it at rest.
            supportHand.localPosition = Acting && Tool != 4 && Tool != 2
                ? Grip.localPosition + Grip.localRotation * (Vector3)Vector2.ClampMagnitude(art.SupportGrips[Tool], .12f)
                : new Vector3(.08f, .23f - gaitWave * .02f * motion);
            offhandImage.sortingOrder = Acting && !forward ? 8 : 1;
            // Carrying always replaces the tool; the hands are moved to hold the cargo below.
            cargoImage.enabled = Loaded; toolImage.enabled = !Loaded;
            cargo.localPosition = new Vector3(.19f, .28f);
            if (Loaded)
            {
                Grip.localPosition = new Vector3(.34f, .23f); Grip.localRotation = Quaternion.identity;
                supportHand.localPosition = new Vector3(.045f, .25f); offhandImage.sortingOrder = handImage.sortingOrder = 8;
                cargo.localRotation = Quaternion.identity;
            }
        }
        private void PoseTravel()
        {
            // Travel motion is suppressed while acting.
            var intensity = (Acting ? 0f : motion) * Mathf.Clamp(MotionScale, 0f, 1.8f);
            var phase = Mathf.Repeat(gait + personality, Mathf.PI * 2f);
            // stride runs from 0 to 1 over each half of the gait cycle, so there is one hop per
            // step.
            var stride = Mathf.Repeat(phase / Mathf.PI, 1f);
            // planted rises from 0 at stride 0.12 to 1 at 0.9, giving each hop a short flat start.
            var planted = Mathf.Clamp01((stride - .12f) / .78f);
            // Peak passes exactly at planted 0.5.
            var hop = 4f * planted * (1f - planted) * (Loaded ? .035f : TravelHopHeight) * intensity;
            // The sign alternates between the two halves, so the tilt alternates sides with each
            // step.
            var sign = phase < Mathf.PI ? 1f : -1f;
            var tilt = sign * Envelope(stride, .02f, .20f, .72f, .98f) * (Loaded ? 5f : 7f) * intensity;
            // A small lift follows the tilt: 7 degrees gives 0.15 × sin(7°) ≈ 0.018.
            var weightPause = .15f * Mathf.Abs(Mathf.Sin(tilt * Mathf.Deg2Rad));
            TravelRoot.localPosition = Vector3.up * (hop + weightPause);
            TravelRoot.localRotation = Quaternion.Euler(0f, 0f, tilt);
            // The shadow shrinks and fades as the hop rises.
            shadow.transform.localScale = new Vector3(.55f - hop * .6f, .6f - hop * .45f, 1f) * art.GestureScale;
            shadow.color = new Color(0f, 0f, 0f, .24f - hop * .7f);
        }
        /// <summary>
        /// Returns the facing-frame grip position and angle for tool phase p. Hand placement starts
        /// at the shoulder (0, 0.3) and moves out along the direction and across it along its
        /// normal.
        /// </summary>
        private void ToolPose(float p, Vector2 direction, out Vector2 hand, out float rotation)
        {
            var normal = new Vector2(-direction.y, direction.x);
            // Angle of the tool's contact point from the grip. Subtracting it below points the
            // contact along the action direction.
            var contact = Mathf.Atan2(art.ToolContacts[Tool].y, art.ToolContacts[Tool].x) * Mathf.Rad2Deg;
            var action = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            var distance = .18f; var side = 0f; var correction = 28f;
            switch (Tool)
            {
                case 0: distance = Track(p, .18f, .12f, .30f, .26f, .18f); side = Track(p, 0f, .16f, 0f, -.06f, 0f); correction = Track(p, 28f, 100f, 0f, -32f, 28f); break; // axe
                case 3: distance = Track(p, .18f, .08f, .30f, .28f, .18f); side = Track(p, 0f, .22f, 0f, -.035f, 0f); correction = Track(p, 28f, 120f, 0f, -18f, 28f); break; // pickaxe
                case 4: distance = Track(p, .18f, .08f, .36f, .30f, .18f); correction = Track(p, 0f, 5f, 0f, 0f, 0f); break; // thrust
                case 1: distance = Track(p, .18f, .34f, .30f, .12f, .18f); side = Track(p, .03f, .08f, 0f, -.035f, .03f); correction = Track(p, 35f, 18f, 0f, -8f, 35f); break; // hoe
                case 5: distance = Track(p, .18f, .22f, .33f, .22f, .18f); side = Track(p, 0f, .04f, 0f, .18f, 0f); correction = Track(p, 35f, 12f, 0f, 38f, 35f); break; // shovel
                case 2: // watering can: high forward pour
                {
                    // Eases into the pour over the first 22% of the phase and out over the last
                    // 18%, ignoring direction.
                    var blend = p < .22f ? Smooth(p / .22f) : p > .82f ? Smooth((1 - p) / .18f) : 1;
                    hand = new Vector2(.16f + blend * .05f, .43f + blend * .03f); rotation = -25f * blend; return;
                }
            }
            hand = new Vector2(0f, .3f) + direction * distance + normal * side;
            // Preserve each tool's own handle mount.
            rotation = action - contact + correction;
        }
        /// <summary>
        /// Keyframes sit at phase 0, 0.32, 0.52, 0.64 and 1: an eased windup, then acceleration
        /// into contact (k²), deceleration into follow-through, and an eased return. At p = 0.42, k
        /// = 0.5 gives 25% of the way from windup to contact.
        /// </summary>
        private static float Track(float p, float rest, float windup, float contact, float follow, float end)
        {
            if (p < .32f) return Mathf.Lerp(rest, windup, Smooth(p / .32f));
            if (p < .52f) { var k = (p - .32f) / .2f; return Mathf.Lerp(windup, contact, k * k); }
            if (p < .64f) { var k = (p - .52f) / .12f; return Mathf.Lerp(contact, follow, 1f - (1f - k) * (1f - k)); }
            return Mathf.Lerp(follow, end, Smooth((p - .64f) / .36f));
        }
        /// <summary>
        /// Input is clamped first, so values outside 0..1 hold at the ends.
        /// </summary>
        private static float Smooth(float x) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(x));
    }

}
