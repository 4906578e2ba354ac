/*
 * Runs one 2D melee fighter as a Unity component: it builds its physics and hurt colliders, swings
 * a weapon and resolves hits, raises a shield against predicted strikes, and saves or restores its
 * full combat state. Initialize must run once before anything else, because it creates the Health,
 * Motor and collider references that every other method reads. Each frame, outside code calls
 * Move/Face, TryAttack or SetBlocking/ConsiderGuard, then TickCombat and AdvanceDefense. An attack
 * only hits between phases 17/50 and 33/50. In that window ResolveInterval sweeps the blade
 * between samples and checks enemy shields before enemy bodies. A hit calls the victim's Receive;
 * a shield contact calls the defender's ReceiveShield and the attacker's Deflect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Most timers are absolute Time.time deadlines, so a deadline that has passed is simply
    /// "ready". Capture turns them into remaining seconds and Restore turns them back, so a
    /// snapshot works at any clock value.
    /// </summary>
    [DisallowMultipleComponent]
    public class RigidMeleeUnit2D : MonoBehaviour
    {
        /// <summary>
        /// Seconds the defender's shield stays frozen at the impact point and its movement stays
        /// locked after a block. AdvanceAttack also uses it as the attacker's freeze after being
        /// deflected.
        /// </summary>
        public const float ShieldImpactHold = 0.1f;
        /// <summary>
        /// Seconds a deflected attack spends in its recoil animation before the attack ends.
        /// CurrentCombatPose uses it to get the animation's progress.
        /// </summary>
        public const float DeflectionRecovery = 0.28f;
        /// <summary>
        /// Shortest time after a guard ends before the shield can be raised or can intercept again.
        /// Shield travel also takes ShieldRecovery / 3.75 = 0.16 s.
        /// </summary>
        public const float ShieldRecovery = 0.6f;
        public const float MoveSpeed = 1.05f;
        /// <summary>
        /// Used as the default threat for guard prediction, for HasClearAttack and for
        /// FirstAttackDistance. It may be null.
        /// </summary>
        public RigidMeleeUnit2D Target;
        /// <summary>
        /// Optional extra wall test that receives points at foot level. Returning true blocks the
        /// attack or hit, and a null delegate counts as "not blocked".
        /// </summary>
        public Func<Vector2, Vector2, bool> TerrainBlocksAttack;
        private BoxCollider2D shieldArea;
        /// <summary>
        /// All three are offsets from Feet rather than world points, so a shield in motion or at
        /// rest moves along with the unit.
        /// </summary>
        private Vector2 shieldOffset, shieldTravelStart, shieldTravelEnd;
        private bool shieldInitialized, shieldMoving, shieldReturning;
        /// <summary>
        /// shieldHoldUntil is an absolute deadline. shieldTravelTime and deflectionTime add up the
        /// dt values they are given.
        /// </summary>
        private float shieldHoldUntil, shieldTravelTime, deflectionTime;
        /// <summary>
        /// The attacker's AttackSequence at the moment the guard was committed. A different value
        /// means the guarded swing is over.
        /// </summary>
        private int shieldThreatSequence;
        private RigidWeaponPose deflectionPose;
        /// <summary>
        /// shieldThreat is the attacker this unit's guard is aimed at. blockingDefender is the unit
        /// whose shield deflected this unit's own attack.
        /// </summary>
        private RigidMeleeUnit2D shieldThreat, blockingDefender;
        private RigidShieldShape shieldShape;
        private Collider2D movementBody;
        /// <summary>
        /// elapsed counts seconds into the current swing. The other three fields are absolute
        /// deadlines.
        /// </summary>
        private float elapsed, nextAttackAt, nextBlockAt, blockUntil;
        /// <summary>
        /// Moment when pendingKnockback is applied. Receive sets it 3/40 s after the hit.
        /// </summary>
        protected float recoilAt;
        /// <summary>
        /// impactHoldRemaining freezes the swing after a contact. deferredAttackTime carries over
        /// the swing time that passed the contact point, so that time isn't lost.
        /// </summary>
        private float impactHoldRemaining, deferredAttackTime;
        private Vector2 pendingKnockback;
        /// <summary>
        /// noFilter means overlap and linecast queries see every layer, triggers included. Later
        /// steps pick out the colliders they need.
        /// </summary>
        private ContactFilter2D filter;
        /// <summary>
        /// A value above zero replaces the style's base damage when this unit hits. Zero falls back
        /// to RigidMeleeMotion.Damage.
        /// </summary>
        private float damageOverride;

        /// <summary>
        /// A new frame is built on every access, so it always follows the current Feet, aim and
        /// Facing.
        /// </summary>
        public RigidMeleeFrame WeaponFrame => new RigidMeleeFrame(Feet, AttackDirection, Facing, Style);
        /// <summary>
        /// Arguments are attacker, defender, and true when the hit landed on a shield.
        /// </summary>
        public event Action<RigidMeleeUnit2D, RigidMeleeUnit2D, bool> ContactResolved;
        public Collider2D GroundBody => movementBody;
        public Collider2D HitBody { get; private set; }
        /// <summary>
        /// Holds a value only in side-view mode. In top-down mode HitBody is a polygon, so this is
        /// null, and it is read only on the non-directional branches.
        /// </summary>
        public CapsuleCollider2D Hurtbox => HitBody as CapsuleCollider2D;
        public bool Directional { get; private set; }
        /// <summary>
        /// Side view always points horizontally along Facing. Top-down uses committedAim while
        /// attacking, so turning in the middle of a swing can't move the blade.
        /// </summary>
        public Vector2 AttackDirection => !Directional ? Vector2.right * Facing : IsAttacking ? committedAim : aimDirection;

        private void InitializeGeometry()
        {
            // The hurt area lives on a child object, so the trigger hurtbox stays separate from
            // the solid movement collider on the root.
            GameObject hitArea = new GameObject("Stable body hurt area");
            hitArea.transform.SetParent(transform, false);
            if (Directional)
            {
                // Top-down uses a flat foot ellipse for movement and a tall ellipse raised 0.5 for
                // the body that can be hit.
                movementBody = Ellipse(gameObject, 0.28f, 0.16f, 0.06f, 24);
                HitBody = Ellipse(hitArea, 0.22f, 0.44f, 0.5f, 24);
            }
            else
            {
                CircleCollider2D body = gameObject.AddComponent<CircleCollider2D>();
                body.radius = 0.2f;
                body.offset = new Vector2(0f, 0.1f);
                movementBody = body;
                CapsuleCollider2D hurt = hitArea.AddComponent<CapsuleCollider2D>();
                hurt.size = new Vector2(0.44f, 0.88f);
                hurt.offset = new Vector2(0f, 0.5f);
                HitBody = hurt;
            }
            // Only the hurtbox is a trigger, so it never pushes other units. The movement body
            // stays solid.
            HitBody.isTrigger = true;
        }

        /// <summary>
        /// Builds a closed polygon from evenly spaced angles, with x and y as the two semi-axes.
        /// With 24 segments the steps are 15°, so point 0 is (x, 0) and point 6 is (0, y).
        /// </summary>
        private static PolygonCollider2D Ellipse(GameObject host, float x, float y, float offset, int segments)
        {
            PolygonCollider2D polygon = host.AddComponent<PolygonCollider2D>();
            Vector2[] points = new Vector2[segments];
            for (int i = 0; i < segments; i++) points[i] = new Vector2(Mathf.Cos(i * Mathf.PI * 2f / segments) * x, Mathf.Sin(i * Mathf.PI * 2f / segments) * y);
            polygon.points = points;
            polygon.offset = Vector2.up * offset;
            return polygon;
        }

        /// <summary>
        /// The target's feet must lie ahead along AttackDirection. In side view they must also sit
        /// within the style's vertical lane tolerance.
        /// </summary>
        private bool InAttackLane(Vector2 feet) =>
            Vector2.Dot(feet - Feet, AttackDirection) > 0f && (Directional || Mathf.Abs(feet.y - Feet.y) <= RigidMeleeMotion.LaneTolerance(Style));

        /// <summary>
        /// Called on the defender with the attacker's blade segment. Side view tests the capsule
        /// hurtbox with a 0.1875 margin, and top-down tests the body shape around Feet.
        /// </summary>
        private bool BodyContact(Vector2 a, Vector2 b) =>
            !Directional ? RigidMeleeEnvelope.VisibleContact(a, b, new RigidMeleeTarget(Hurtbox, Feet), 0.1875f)
                : RigidMeleeBody.Contact(a, b, Feet);

        /// <summary>
        /// Returns false for a null or dead target and for one whose hurtbox is disabled, which is
        /// the case after death.
        /// </summary>
        public bool CanReach(RigidMeleeUnit2D other) =>
            other != null && !other.Health.IsDead && other.HitBody.enabled &&
            (Directional
            ? RigidMeleeEnvelope.CanHit(Style, WeaponFrame, other.Feet)
            : RigidMeleeEnvelope.CanHit(Style, Feet, Facing, new RigidMeleeTarget(other.Hurtbox, other.Feet)));

        /// <summary>
        /// The wall test runs between points 0.5 above both units' feet, the same height
        /// ResolveInterval uses for its line of sight.
        /// </summary>
        public bool HasClearAttack() =>
            Target != null && CanReach(Target) && !WallBetween(Feet + Vector2.up * 0.5f, Target.Feet + Vector2.up * 0.5f);

        /// <summary>Current blade segment in world coordinates.</summary>
        public void BladeAt(float phase, out Vector2 tip, out Vector2 pommel)
        {
            // A deflected weapon ignores phase and shows its recoil pose. Otherwise the attack
            // pose is sampled at the phase requested, which lets TryPredictStrike look at future
            // phases of another unit.
            RigidWeaponPose pose = IsDeflected ? CurrentCombatPose()
                : RigidMeleeMotion.Sample(Style, phase, true, false);
            RigidMeleeMotion.LocalBlade(Style, pose, out Vector2 localTip, out Vector2 localPommel);
            // Local blade ends are mapped through the weapon frame into world space.
            pommel = WeaponFrame.Point(localPommel); tip = WeaponFrame.Point(localTip);
        }

        /// <summary>Returns a complete serializable runtime state.</summary>
        public RigidMeleeSnapshot Capture(Func<RigidMeleeUnit2D, string> id)
        {
            // Turns an absolute deadline into seconds left, clamped at zero, so a deadline that
            // has passed is stored as 0.
            float Remaining(float deadline) => Mathf.Max(0f, deadline - Time.time);
            RigidMeleeSnapshot s = new RigidMeleeSnapshot {
                position = Feet, health = Health.Normalized, aim = aimDirection,
                committedAim = committedAim, attacking = IsAttacking, blocking = IsBlocking,
                elapsed = elapsed, facing = Facing,
                attackWait = Remaining(nextAttackAt), blockWait = Remaining(nextBlockAt),
                blockRemaining = Remaining(blockUntil), hurtRemaining = Remaining(HurtUntil),
                recoilRemaining = Remaining(recoilAt), knockback = pendingKnockback,
                impactHold = impactHoldRemaining, deferredTime = deferredAttackTime,
                deathAge = diedAt < 0f ? -1f : Time.time - diedAt, hits = Hits,
                blocks = Blocks, attackSequence = AttackSequence, targetId = id(Target),
                shieldEquipped = ShieldEquipped,
                deflected = IsDeflected, shieldOffset = shieldOffset,
                shieldStart = shieldTravelStart, shieldEnd = shieldTravelEnd,
                shieldHold = Remaining(shieldHoldUntil), shieldTravelTime = shieldTravelTime,
                shieldInitialized = shieldInitialized, shieldMoving = shieldMoving,
                shieldReturning = shieldReturning, deflectionTime = deflectionTime,
                threatSequence = shieldThreatSequence, threatId = id(shieldThreat),
                defenderId = id(blockingDefender), lastShieldContact = LastShieldContact,
                deflectionGrip = deflectionPose.Grip, deflectionOther = deflectionPose.OtherHand,
                deflectionAngle = deflectionPose.Angle, deflectionLean = deflectionPose.Lean
            };
            // Units for which id returns null or empty are left out, and so are lost on restore.
            foreach (RigidMeleeUnit2D unit in struck) { string unitId = id(unit); if (!string.IsNullOrEmpty(unitId)) s.struck.Add(unitId); }
            foreach (KeyValuePair<RigidMeleeUnit2D, int> pair in reactedAttacks)
            {
                string unitId = id(pair.Key);
                // Ids and sequences are added as a pair, so index i of both lists describes the
                // same attacker.
                if (!string.IsNullOrEmpty(unitId)) { s.reactedIds.Add(unitId); s.reactedSequences.Add(pair.Value); }
            }
            return s;
        }

        /// <summary>Restores a snapshot and rebuilds timers and runtime references.</summary>
        public void Restore(RigidMeleeSnapshot s, Func<string, RigidMeleeUnit2D> find)
        {
            // A null snapshot leaves the unit unchanged.
            if (s == null) return;
            Motor.Stop();
            transform.position = s.position;
            // The rigidbody position is set as well as the transform, so the next physics step
            // doesn't pull the unit back.
            GetComponent<Rigidbody2D>().position = s.position;
            Health.RestoreNormalized(s.health);
            // Any non-negative stored value, zero included, becomes 1.
            Facing = s.facing < 0 ? -1 : 1;
            aimDirection = s.aim; committedAim = s.committedAim;
            // A dead unit never comes back attacking or blocking, whatever the snapshot says.
            IsAttacking = s.attacking && !Health.IsDead; IsBlocking = s.blocking && !Health.IsDead;
            // Remaining seconds are added to the current clock to rebuild the deadlines.
            elapsed = s.elapsed; nextAttackAt = Time.time + s.attackWait; nextBlockAt = Time.time + s.blockWait;
            blockUntil = Time.time + s.blockRemaining; HurtUntil = Time.time + s.hurtRemaining;
            recoilAt = Time.time + s.recoilRemaining; pendingKnockback = s.knockback;
            impactHoldRemaining = s.impactHold; deferredAttackTime = s.deferredTime;
            diedAt = s.deathAge < 0f ? -1f : Time.time - s.deathAge; Hits = s.hits; Blocks = s.blocks;
            // find may return null for unknown ids, which leaves Target, threat or defender empty.
            AttackSequence = s.attackSequence; Target = find(s.targetId);
            ShieldEquipped = s.shieldEquipped; IsDeflected = s.deflected;
            shieldOffset = s.shieldOffset; shieldTravelStart = s.shieldStart; shieldTravelEnd = s.shieldEnd;
            shieldHoldUntil = Time.time + s.shieldHold; shieldTravelTime = s.shieldTravelTime;
            shieldInitialized = s.shieldInitialized; shieldMoving = s.shieldMoving;
            shieldReturning = s.shieldReturning; deflectionTime = s.deflectionTime;
            shieldThreatSequence = s.threatSequence; shieldThreat = find(s.threatId);
            blockingDefender = find(s.defenderId); LastShieldContact = s.lastShieldContact;
            deflectionPose = new RigidWeaponPose(s.deflectionGrip, s.deflectionOther,
                s.deflectionAngle, s.deflectionLean);
            struck.Clear(); reactedAttacks.Clear();
            foreach (string unitId in s.struck ?? new List<string>()) { RigidMeleeUnit2D unit = find(unitId); if (unit != null) struck.Add(unit); }
            // Pairs are read only up to the shorter list, and units that can't be found are
            // skipped.
            for (int i = 0; i < Mathf.Min(s.reactedIds?.Count ?? 0, s.reactedSequences?.Count ?? 0); i++)
            { RigidMeleeUnit2D unit = find(s.reactedIds[i]); if (unit != null) reactedAttacks[unit] = s.reactedSequences[i]; }
            // Colliders and the attack movement lock are rebuilt from the restored flags instead
            // of being stored.
            HitBody.enabled = movementBody.enabled = !Health.IsDead; Motor.SetAttackMovementLocked(IsAttacking);
            Motor.LockMovement(s.hurtRemaining);
            // A shield that was never placed, or that is idle with no hold left, snaps to the rest
            // point for the restored position and facing.
            if (shieldArea != null && (!shieldInitialized || (!IsBlocking && !shieldMoving && s.shieldHold <= 0f)))
            { shieldOffset = RigidMeleeMotion.ShieldRestPoint(Feet, Facing) - Feet; shieldInitialized = true; }
            // The return target is computed again from the new Feet and Facing, so a shield coming
            // back heads to the correct rest point.
            if (shieldArea != null && shieldReturning) shieldTravelEnd = RigidMeleeMotion.ShieldRestPoint(Feet, Facing) - Feet;
            // Places the shield collider straight away instead of waiting for the next
            // AdvanceDefense. The shape's x offset is mirrored by Facing.
            if (shieldArea != null) { shieldArea.enabled = ShieldEquipped && !Health.IsDead; shieldArea.transform.position = ShieldCenter + new Vector2(shieldShape.Offset.x * Facing, shieldShape.Offset.y); }
        }

        public bool IsDeflected { get; private set; }
        public RigidMeleeUnit2D DeflectedBy => blockingDefender;
        public Vector2 ShieldCenter => Feet + shieldOffset;
        public Vector2 LastShieldContact { get; private set; }
        public Collider2D ShieldCollider => shieldArea;
        public RigidMeleeUnit2D GuardThreat => shieldThreat;
        public float ShieldCooldownRemaining => Mathf.Max(0f, nextBlockAt - Time.time);
        public Vector2 GuardDestination => Feet + shieldTravelEnd;
        public float ShieldImpactRemaining => Mathf.Max(0f, shieldHoldUntil - Time.time);
        /// <summary>
        /// While this is true, Face changes neither aim nor Facing. That keeps the guard frame
        /// still while blocking, returning or holding an impact.
        /// </summary>
        private bool ShieldPoseLocked => IsBlocking || shieldReturning || Time.time < shieldHoldUntil;

        /// <summary>
        /// The shape is stored even when no collider is made. Only SwordShield units with a shape
        /// get a shieldArea, and every shield path returns early when shieldArea is null.
        /// </summary>
        private void InitializeShield(RigidShieldShape shape)
        {
            shieldShape = shape;
            if (Style != RigidWeaponStyle.SwordShield || shape == null) return;
            GameObject guardArea = new GameObject("Shield contact surface");
            guardArea.transform.SetParent(transform, false);
            shieldArea = guardArea.AddComponent<BoxCollider2D>();
            shieldArea.isTrigger = true; shieldArea.size = shieldShape.Size;
            ResetShield();
        }

        public void EquipShield(bool equipped)
        {
            ShieldEquipped = equipped;
            // Taking the shield off also ends an active guard, which starts the ShieldRecovery
            // cooldown.
            if (!equipped) SetBlocking(false);
            if (shieldArea != null) shieldArea.enabled = equipped && !Health.IsDead;
        }

        /// <summary>
        /// Re-equips the shield and clears all guard, deflection and reaction memory.
        /// AdvanceDefense(0) then sets the shield at its rest point at once.
        /// </summary>
        private void ResetShield()
        {
            ShieldEquipped = true;
            shieldInitialized = false; shieldThreat = null; blockingDefender = null;
            reactedAttacks.Clear();
            shieldHoldUntil = shieldTravelTime = deflectionTime = 0f; IsDeflected = false;
            shieldMoving = shieldReturning = false; shieldThreatSequence = 0;
            AdvanceDefense(0f);
        }

        /// <summary>
        /// Per-frame shield update. It ends guards whose reason is gone, moves the shield along its
        /// travel path, or keeps an idle shield at rest. It then places the collider.
        /// </summary>
        public void AdvanceDefense(float dt)
        {
            if (shieldArea == null) return;
            // Unequipping or death turns the collider off and stops any further shield motion.
            shieldArea.enabled = ShieldEquipped && !Health.IsDead;
            if (!shieldArea.enabled) return;
            if (!shieldInitialized) shieldOffset = RigidMeleeMotion.ShieldRestPoint(Feet, Facing) - Feet;
            shieldInitialized = true;
            if (IsBlocking)
            {
                // A guard ends when its 0.5 s window runs out, or when the committed attacker
                // stops attacking, is deflected, dies or starts a new swing.
                if (Time.time >= blockUntil || (shieldThreat != null && (!shieldThreat.IsAttacking || shieldThreat.IsDeflected ||
                    shieldThreat.Health.IsDead || shieldThreat.AttackSequence != shieldThreatSequence))) EndGuard();
                else if (shieldThreat == null && shieldTravelTime == 0f && TryPredictStrike(Target, out Vector2 expectedPoint, out _))
                    CommitGuard(Target, expectedPoint);
            }
            // During an impact hold the shield stays frozen where it was hit.
            if (Time.time >= shieldHoldUntil)
            {
                // EndGuard, when called during a hold, only sets shieldMoving. This line turns
                // that into a return trip once the hold is over.
                if (!IsBlocking && !shieldReturning && shieldMoving) StartShieldReturn();
                if (shieldMoving)
                {
                    shieldTravelTime += Mathf.Max(0f, dt);
                    // Travel lasts 0.6 / 3.75 = 0.16 s. With dt = 0.04, progress is 0.25, 0.5,
                    // 0.75 and then 1. SmoothStep eases both ends of the move.
                    float progress = Mathf.Clamp01(shieldTravelTime / (ShieldRecovery / 3.75f));
                    shieldOffset = Vector2.Lerp(shieldTravelStart, shieldTravelEnd, Mathf.SmoothStep(0f, 1f, progress));
                    // On arrival a guard shield stays at its intercept point. A returned shield
                    // takes the rest-tracking branch from the next frame on.
                    if (progress >= 1f) shieldMoving = shieldReturning = false;
                }
                else if (!IsBlocking)
                    shieldOffset = RigidMeleeMotion.ShieldRestPoint(Feet, Facing) - Feet;
            }
            Vector2 offset = shieldShape.Offset;
            shieldArea.transform.position = ShieldCenter + new Vector2(offset.x * Facing, offset.y);
        }

        private Vector2 ShieldPoint(Vector2 local) => WeaponFrame.Point(local);

        /// <summary>
        /// Travel always starts from the current offset, so a move that is interrupted carries on
        /// without a jump. When returning, the local argument is ignored and the rest point is
        /// used.
        /// </summary>
        private void StartShieldTravel(Vector2 local, bool returning)
        {
            shieldTravelStart = shieldOffset; shieldTravelEnd = (returning ? RigidMeleeMotion.ShieldRestPoint(Feet, Facing)
                : ShieldPoint(local)) - Feet; shieldTravelTime = 0f; shieldMoving = true; shieldReturning = returning;
        }

        private void StartShieldReturn()
        { StartShieldTravel(RigidMeleeMotion.ShieldRelaxedGrip, true); }

        private void CommitGuard(RigidMeleeUnit2D threat, Vector2 point)
        {
            // The sequence number ties the guard to this one swing. AdvanceDefense and
            // InterceptShield compare it later.
            shieldThreat = threat; shieldThreatSequence = threat.AttackSequence;
            StartShieldTravel(InterceptGrip(point), false);
        }

        private void EndGuard()
        {
            IsBlocking = false; shieldThreat = null;
            // Max keeps any longer cooldown that is already pending instead of shortening it.
            nextBlockAt = Mathf.Max(nextBlockAt, Time.time + ShieldRecovery);
            // During an impact hold the return is put off. AdvanceDefense starts it once the hold
            // is over.
            if (Time.time >= shieldHoldUntil) StartShieldReturn();
            else { shieldMoving = true; shieldReturning = false; }
        }

        /// <summary>
        /// Turns a predicted contact into a weapon-frame grip. It shifts 2/48 forward, then clamps
        /// x to [8/48, 0.38] and y to [0.16, 0.52]. For example, local (0.5, 0.1) becomes (0.38,
        /// 0.16).
        /// </summary>
        private Vector2 InterceptGrip(Vector2 point)
        {
            Vector2 local = WeaponFrame.Local(point);
            return new Vector2(Mathf.Clamp(local.x + 2f / 48f, 8f / 48f, 0.38f),
                Mathf.Clamp(local.y, 0.16f, 0.52f));
        }

        private bool TryPredictStrike(RigidMeleeUnit2D attacker, out Vector2 point, out float delay)
        {
            point = default; delay = float.PositiveInfinity;
            // Only a living enemy in the middle of a swing that hasn't been deflected counts as a
            // threat.
            if (attacker == null || attacker.Team == Team || !attacker.IsAttacking || attacker.IsDeflected ||
                attacker.Health.IsDead) return false;
            Vector2 toDefender = attacker.Feet - Feet;
            // The attacker must be within √7 ≈ 2.65 units and in front of this unit, with a
            // normalized dot of at least 0.15.
            if (toDefender.sqrMagnitude > 7f || Vector2.Dot(toDefender.normalized, AttackDirection) < 0.15f) return false;
            // Scans from the attacker's current phase, but never before the 0.34 start of the hit
            // window, up to 0.3 s ahead, capped at 0.66. If Duration were 0.6 s, phase 0.2 would
            // scan from 0.34 to min(0.66, 0.7) = 0.66.
            float from = Mathf.Max(attacker.AttackPhase, 17f / 50f);
            float to = Mathf.Min(33f / 50f, attacker.AttackPhase + 0.3f / RigidMeleeMotion.Duration(attacker.Style));
            for (float candidate = from; candidate <= to; candidate += 0.01f)
            {
                attacker.BladeAt(candidate, out Vector2 tip, out Vector2 pommel);
                // Either a body hit or contact with the shield where it is now counts as the
                // strike.
                if (BodyContact(tip, pommel) || shieldShape.Contact(tip, pommel, ShieldCenter, Facing, out _))
                {
                    Vector2 center = HitBody.bounds.center;
                    Vector2 segment = pommel - tip;
                    // Projects the hurtbox centre onto the blade and clamps it to the segment,
                    // which gives the point of the blade closest to the body.
                    float along = Mathf.Clamp01(Vector2.Dot(center - tip, segment) / Mathf.Max(1e-6f, segment.sqrMagnitude));
                    point = tip + segment * along;
                    // The phase difference converted to seconds until impact.
                    delay = (candidate - attacker.AttackPhase) * RigidMeleeMotion.Duration(attacker.Style);
                    return true;
                }
            }
            return false;
        }

        public void ConsiderGuard(IReadOnlyList<RigidMeleeUnit2D> enemies = null)
        {
            // No guard happens while attacking, dead, unequipped, already blocking, on cooldown,
            // returning or hurt.
            if (shieldArea == null || !ShieldEquipped || IsAttacking || Health.IsDead) return;
            if (IsBlocking) return;
            if (Time.time < nextBlockAt || shieldReturning || Time.time < HurtUntil) return;
            RigidMeleeUnit2D threat = null; Vector2 strikePoint = default; float arrival = float.PositiveInfinity;
            // With no enemy list only Target is checked. With a list, the strike that arrives
            // first wins.
            if (enemies == null)
            {
                if (TryPredictStrike(Target, out strikePoint, out arrival)) threat = Target;
            }
            else foreach (RigidMeleeUnit2D enemy in enemies)
                if (TryPredictStrike(enemy, out Vector2 point, out float delay) && delay < arrival)
                {
                    threat = enemy; strikePoint = point; arrival = delay;
                }
            // Each attacker's swing gets one reaction at most, so the 70% roll isn't repeated
            // every frame of the same swing.
            if (threat != null && !(reactedAttacks.TryGetValue(threat, out int sequence) && sequence == threat.AttackSequence))
            {
                reactedAttacks[threat] = threat.AttackSequence;
                if (UnityEngine.Random.value < 0.7f)
                {
                    SetBlocking(true);
                    // SetBlocking can refuse, or can commit to Target by itself. Committing here
                    // then aims the guard at the chosen threat.
                    if (IsBlocking) CommitGuard(threat, strikePoint);
                }
            }
        }

        /// <summary>
        /// Runs on the defender from inside the attacker's ResolveInterval. A shield that is ready
        /// can catch a blade even when the unit isn't blocking.
        /// </summary>
        private bool InterceptShield(RigidMeleeUnit2D attacker, Vector2 a, Vector2 b, out Vector2 point)
        {
            point = default;
            if (!ShieldEquipped || shieldArea == null || !shieldArea.enabled || Health.IsDead || Time.time < nextBlockAt || shieldReturning) return false;
            // A guard committed to one swing catches only that attacker's same swing.
            if (IsBlocking && shieldThreat != null && (shieldThreat != attacker || shieldThreatSequence != attacker.AttackSequence)) return false;
            // Blades coming from behind or from the side (dot ≤ 0.15) get past the shield.
            if (Vector2.Dot((attacker.Feet - Feet).normalized, AttackDirection) <= 0.15f) return false;
            return shieldShape.Contact(a, b, ShieldCenter, Facing, out point);
        }

        private void ReceiveShield(Vector2 point)
        {
            // The hold is set before EndGuard, so EndGuard sees the hold active and puts off the
            // return. The block also starts the recovery cooldown.
            Blocks++; LastShieldContact = point; shieldHoldUntil = Time.time + ShieldImpactHold; EndGuard(); Motor.LockMovement(ShieldImpactHold);
        }

        private void Deflect(float phase, RigidMeleeUnit2D defender)
        {
            IsDeflected = true; blockingDefender = defender; deflectionTime = 0f;
            // Keeps the pose at the contact phase as the starting point of the recoil animation.
            deflectionPose = RigidMeleeMotion.Sample(Style, phase, true, false);
        }

        public RigidWeaponPose CurrentCombatPose()
        {
            // Without a deflection, the normal attack or guard pose for the current phase is
            // returned.
            if (!IsDeflected) return RigidMeleeMotion.Sample(Style, AttackPhase, IsAttacking, IsBlocking);
            float progress = Mathf.Clamp01(deflectionTime / DeflectionRecovery);
            Vector2 recoil = deflectionPose.Grip - new Vector2(Style == RigidWeaponStyle.Spear
                ? 0.06f : 0.04f, 0f);
            float angle = deflectionPose.Angle + (Style == RigidWeaponStyle.Spear ? 0 : 12);
            RigidWeaponPose recoiled = Repose(deflectionPose, recoil, angle, deflectionPose.Lean * 0.5f);
            // The first 35% of DeflectionRecovery (≈0.098 s) eases into the recoil: grip pulled
            // back along local x, angle +12° except for spears, lean halved. The other 65% eases
            // to the idle pose. At 0.14 s, progress 0.5 gives t = 0.15 / 0.65 ≈ 0.23 before
            // SmoothStep.
            if (progress < 0.35f) return BlendPose(deflectionPose, recoiled, Mathf.SmoothStep(0f, 1f, progress / 0.35f));
            return BlendPose(recoiled, RigidMeleeMotion.Sample(Style, 0f, false, false),
                Mathf.SmoothStep(0f, 1f, (progress - 0.35f) / 0.65f));
        }

        /// <summary>
        /// The other hand's offset from the grip is rotated by the change in angle, so the weapon
        /// stays rigid while the grip moves.
        /// </summary>
        private static RigidWeaponPose Repose(RigidWeaponPose source, Vector2 grip, float angle, float lean) =>
            new RigidWeaponPose(grip, grip + RigidMeleeMotion.Rotate(source.OtherHand - source.Grip,
                angle - source.Angle), angle, lean);

        /// <summary>
        /// Grip, angle and lean are blended. The angle takes the short way round, and the hand
        /// spacing comes from pose a.
        /// </summary>
        private static RigidWeaponPose BlendPose(RigidWeaponPose a, RigidWeaponPose b, float t) =>
            Repose(a, Vector2.Lerp(a.Grip, b.Grip, t), Mathf.LerpAngle(a.Angle, b.Angle, t),
                Mathf.Lerp(a.Lean, b.Lean, t));

        public RigidWeaponStyle Style { get; private set; }
        public int Team { get; private set; }
        public Health2D Health { get; private set; }
        public bool IsAttacking { get; private set; }
        public bool IsBlocking { get; private set; }
        public int Hits { get; private set; }
        public int Blocks { get; private set; }
        public int AttackSequence { get; private set; }
        private Vector2 aimDirection = Vector2.right, committedAim = Vector2.right;
        /// <summary>
        /// Seconds into the swing divided by the style's duration. It reads 0 when not attacking
        /// and may go past 1 until AdvanceAttack ends the swing.
        /// </summary>
        public float AttackPhase => IsAttacking ? elapsed / RigidMeleeMotion.Duration(Style) : 0f;
        public bool ShieldEquipped { get; private set; } = true;
        /// <summary>
        /// Maps each attacker to the AttackSequence this unit last reacted to.
        /// </summary>
        private readonly Dictionary<RigidMeleeUnit2D, int> reactedAttacks = new Dictionary<RigidMeleeUnit2D, int>();
        public int Facing { get; private set; } = 1;
        public float HurtUntil { get; private set; }
        /// <summary>
        /// -1 until the first TryAttack made with a Target. It is recorded once per reset.
        /// </summary>
        public float FirstAttackDistance { get; private set; } = -1f;
        public Vector2 Feet => transform.position;
        public UnitMotor2D Motor { get; private set; }

        /// <summary>
        /// Needs Initialize first. Damage is clamped to at least 0, where 0 means style damage, and
        /// the taken multiplier is clamped to [0.05, 2].
        /// </summary>
        public void ConfigureStats(float health, float speed, float damage, float armorMultiplier)
        {
            Health.Configure(health); Motor.Configure(GetComponent<Rigidbody2D>(), speed);
            damageOverride = Mathf.Max(0f, damage); damageTakenMultiplier = Mathf.Clamp(armorMultiplier, .05f, 2f);
        }
        public void CancelAction()
        {
            // Dropping an attack sets no attack cooldown. Ending a guard goes through EndGuard, so
            // the shield cooldown still applies.
            IsAttacking = IsDeflected = false; if (IsBlocking) EndGuard();
            Motor.SetAttackMovementLocked(false); Motor.Stop();
        }

        /// <summary>
        /// Units already resolved in this swing, shield blockers included. It stops a swing from
        /// hitting the same unit twice, and TryAttack clears it.
        /// </summary>
        private readonly HashSet<RigidMeleeUnit2D> struck = new HashSet<RigidMeleeUnit2D>();
        /// <summary>
        /// Shared overlap buffer; colliders beyond 64 in one query are not seen.
        /// </summary>
        private readonly Collider2D[] candidates = new Collider2D[64];
        /// <summary>
        /// -1 while alive. On death it is set to the recoil moment.
        /// </summary>
        protected float diedAt = -1f;
        private float damageTakenMultiplier = 1f;

        /// <summary>Prepares the unit without creating duplicate combat components.</summary>
        public void Initialize(RigidWeaponStyle style, int team, RigidShieldShape shield = null,
            bool topDown = true)
        {
            // Health is only set here, so a second call is rejected instead of adding a second set
            // of colliders.
            if (Health != null) throw new InvalidOperationException("Combat unit is already initialized.");
            Style = style;
            Team = team;
            Directional = topDown;
            Rigidbody2D body = GetComponent<Rigidbody2D>(); if (body == null) body = gameObject.AddComponent<Rigidbody2D>();
            // Top-down physics: no gravity and no spinning. Interpolation and continuous detection
            // smooth out fast moves.
            body.gravityScale = 0f; body.freezeRotation = true; body.mass = 1f;
            body.interpolation = RigidbodyInterpolation2D.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            Motor = GetComponent<UnitMotor2D>(); if (Motor == null) Motor = gameObject.AddComponent<UnitMotor2D>();
            Motor.Configure(body, MoveSpeed);
            Health = GetComponent<Health2D>(); if (Health == null) Health = gameObject.AddComponent<Health2D>();
            Health.Configure(100f);
            InitializeGeometry();
            // Team 0 starts facing right and every other team faces left.
            Facing = team == 0 ? 1 : -1;
            aimDirection = committedAim = Vector2.right * Facing;
            filter = ContactFilter2D.noFilter;
            // A random first delay of 0.15–0.45 s means units that start together don't all swing
            // on the same frame.
            nextAttackAt = Time.time + UnityEngine.Random.Range(0.15f, 0.45f);
            InitializeShield(shield);
        }

        public void TickCombat(float dt)
        {
            // Does nothing until Initialize has run.
            if (Health == null) return;
            if (Health.IsDead) { Motor.Stop(); return; }
            // Knockback waits until recoilAt, after the hit pause, and is then applied once and
            // cleared.
            if (pendingKnockback.sqrMagnitude > 0f && Time.time >= recoilAt)
            { Motor.ApplyImpulse(pendingKnockback); pendingKnockback = Vector2.zero; }
            if (IsAttacking) AdvanceAttack(dt);
        }

        public void Move(Vector2 direction, bool faceMovement = true)
        {
            // Input is zeroed but still sent to the motor, so a dead, attacking or hurt unit comes
            // to a stop.
            if (Health.IsDead || IsAttacking || Time.time < HurtUntil) direction = Vector2.zero;
            if (faceMovement && direction.sqrMagnitude > 0.001f) Face(direction);
            // Blocking slows movement to 40%.
            Motor.SetMoveInput(IsBlocking ? direction * 0.4f : direction);
        }

        public void Face(Vector2 direction)
        {
            if (ShieldPoseLocked) return;
            if (Directional && !IsAttacking && direction.sqrMagnitude > 0.0001f) aimDirection = direction.normalized;
            // Facing flips only when |x| > 0.12, so moving almost straight up or down keeps the
            // current side.
            if (!IsAttacking && Mathf.Abs(direction.x) > 0.12f) Facing = direction.x > 0f ? 1 : -1;
        }

        public void SetBlocking(bool value)
        {
            // Lowering the shield only has an effect during a guard, and it goes through EndGuard.
            if (!value) { if (IsBlocking) EndGuard(); return; }
            if (IsBlocking || shieldArea == null || !ShieldEquipped || IsAttacking ||
                Health.IsDead || Time.time < HurtUntil || Time.time < nextBlockAt || shieldReturning) return;
            // A raised guard lasts at most 0.5 s and starts with no committed threat.
            IsBlocking = true; blockUntil = Time.time + 0.5f; shieldThreat = null;
            StartShieldTravel(RigidMeleeMotion.ShieldGuardGrip, false);
            if (TryPredictStrike(Target, out Vector2 point, out _)) CommitGuard(Target, point);
        }

        public bool TryAttack()
        {
            if (Health.IsDead || IsAttacking || IsBlocking || Time.time < nextAttackAt || Time.time < HurtUntil) return false;
            IsAttacking = true; elapsed = 0f; impactHoldRemaining = deferredAttackTime = 0f;
            // The swing counter tells swings apart for guard commitment and the
            // one-reaction-per-swing rule.
            struck.Clear(); AttackSequence++;
            // Aim is fixed for the whole swing, and the deflection state from the last swing is
            // cleared.
            committedAim = aimDirection; IsDeflected = false; blockingDefender = null; if (FirstAttackDistance < 0f && Target != null) FirstAttackDistance = Vector2.Distance(Feet, Target.Feet);
            Motor.SetAttackMovementLocked(true); return true;
        }

        public void AdvanceAttack(float dt)
        {
            if (!IsAttacking || dt <= 0f) return;
            // An impact hold uses up dt first. Only the time left over moves the swing on.
            if (impactHoldRemaining > 0f)
            {
                float held = Mathf.Min(impactHoldRemaining, Mathf.Max(0f, dt));
                impactHoldRemaining -= held; dt -= held;
                if (dt <= 0f) return;
            }
            if (IsDeflected)
            {
                deflectionTime += dt;
                // After recovery the attack ends with a fixed 0.25 s wait before the next one.
                if (deflectionTime >= DeflectionRecovery) { IsAttacking = IsDeflected = false; blockingDefender = null; Motor.SetAttackMovementLocked(false);
                    nextAttackAt = Time.time + 0.25f; }
                return;
            }
            float from = AttackPhase;
            // Time that was deferred from the last contact is added back here. Example: a contact
            // at elapsed 0.32 found while moving to 0.35 stores 0.03 and holds 0.075 s. The next
            // dt of 0.1 loses 0.075 to the hold, leaving 0.025 + 0.03, so elapsed becomes 0.375.
            elapsed += Mathf.Max(0f, dt) + deferredAttackTime; deferredAttackTime = 0f;
            float to = Mathf.Min(1f, AttackPhase);
            float contact = ResolveInterval(from, to);
            if (contact >= 0f)
            {
                float contactTime = contact * RigidMeleeMotion.Duration(Style);
                // The swing goes back to the contact moment. Overshoot is dropped after a
                // deflection, because the swing won't continue.
                deferredAttackTime = IsDeflected ? 0f : Mathf.Max(0f, elapsed - contactTime);
                elapsed = contactTime; impactHoldRemaining = IsDeflected ? ShieldImpactHold : 3f / 40f; return;
            }
            if (AttackPhase >= 1f)
            {
                // The swing ends at phase 1 with a random 0.25–0.45 s cooldown.
                IsAttacking = false; Motor.SetAttackMovementLocked(false); nextAttackAt = Time.time + UnityEngine.Random.Range(0.25f, 0.45f);
            }
        }

        private float ResolveInterval(float from, float to)
        {
            // Only phases 0.34–0.66 can make contact. Intervals fully outside that range return
            // -1.
            if (to < 17f / 50f || from > 33f / 50f) return -1f;
            from = Mathf.Max(from, 17f / 50f); to = Mathf.Min(to, 33f / 50f);
            // Samples are no more than 0.005 phase apart, so a fast frame can't skip over a
            // target. From 0.34 to 0.37 gives 6 steps and 7 samples, both ends included.
            int samples = Mathf.Max(1, Mathf.CeilToInt((to - from) / 0.005f));
            for (int i = 0; i <= samples; i++)
            {
                float phase = Mathf.Lerp(from, to, (float)i / samples);
                BladeAt(phase, out Vector2 tip, out Vector2 pommel);
                Vector2 delta = pommel - tip;
                const float cross = 0.03125f;
                // A thin capsule (0.03125 thick) covers the blade at this sample, rotated to the
                // blade's angle and made slightly longer than the blade.
                int count = Physics2D.OverlapCapsule((tip + pommel) * 0.5f,
                    new Vector2(delta.magnitude + cross, cross), CapsuleDirection2D.Horizontal,
                    Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, filter, candidates);
                for (int j = 0; j < count; j++)
                {
                    RigidMeleeUnit2D unit = candidates[j].GetComponentInParent<RigidMeleeUnit2D>();
                    // The shield pass runs first and returns at the first block, so a shield
                    // catching the blade at a sample stops any body hit at that same sample.
                    if (unit != null && unit != this && unit.Team != Team && !unit.Health.IsDead &&
                        candidates[j] == unit.ShieldCollider && !struck.Contains(unit) &&
                        unit.InterceptShield(this, tip, pommel, out Vector2 shieldPoint) &&
                        !WallBetween(Feet + Vector2.up * 0.5f, unit.Feet + Vector2.up * 0.5f))
                    {
                        struck.Add(unit); unit.ReceiveShield(shieldPoint); Deflect(phase, unit);
                        ContactResolved?.Invoke(this, unit, true);
                        return phase;
                    }
                }
                bool hurt = false;
                for (int j = 0; j < count; j++)
                {
                    RigidMeleeUnit2D unit = candidates[j].GetComponentInParent<RigidMeleeUnit2D>();
                    // A body counts only when the overlapped collider is that unit's own hurtbox,
                    // it lies in the attack lane, the exact blade shape touches it and no wall is
                    // in between.
                    if (unit != null && unit != this && unit.Team != Team && !unit.Health.IsDead &&
                        candidates[j] == unit.HitBody && !struck.Contains(unit) && InAttackLane(unit.Feet) &&
                        unit.BodyContact(tip, pommel) && !WallBetween(Feet + Vector2.up * 0.5f, unit.Feet + Vector2.up * 0.5f))
                    { struck.Add(unit); unit.Receive(this); ContactResolved?.Invoke(this, unit, false); Hits++; hurt = true; }
                }
                // Every body touched at the same sample takes a hit before the phase is returned.
                if (hurt) return phase;
            }
            return -1f;
        }
        private readonly RaycastHit2D[] obstacles = new RaycastHit2D[32];
        private bool WallBetween(Vector2 from, Vector2 to)
        {
            // Callers pass points raised by 0.5, so they are lowered back to foot level for the
            // terrain callback.
            if (TerrainBlocksAttack?.Invoke(from - Vector2.up * 0.5f, to - Vector2.up * 0.5f) ?? false) return true;
            // Any solid collider that doesn't belong to a combat unit blocks. Triggers and unit
            // bodies never do.
            int count = Physics2D.Linecast(from, to, filter, obstacles);
            for (int i = 0; i < count; i++)
                if (!obstacles[i].collider.isTrigger && obstacles[i].collider.GetComponentInParent<RigidMeleeUnit2D>() == null)
                    return true;
            return false;
        }

        private void Receive(RigidMeleeUnit2D attacker)
        {
            // The attacker's override, or else the style damage, scaled by this unit's armor
            // multiplier.
            Health.ApplyDamage((attacker.damageOverride > 0f ? attacker.damageOverride : RigidMeleeMotion.Damage(attacker.Style)) * damageTakenMultiplier);
            // A hit cancels this unit's own swing and guard, stuns it for 0.16 s, and plans the
            // recoil 3/40 s later.
            HurtUntil = Time.time + 0.16f; recoilAt = Time.time + 3f / 40f; if (IsBlocking) EndGuard(); IsAttacking = IsDeflected = false; Motor.SetAttackMovementLocked(false); nextAttackAt = Time.time + .25f; Motor.LockMovement(.16f);
            // Top-down pushes directly away from the attacker. Side view pushes along the
            // attacker's facing. Both use a strength of 0.65.
            pendingKnockback = (Directional ? (Feet - attacker.Feet).normalized : Vector2.right * attacker.Facing) * 0.65f;
            // On death the colliders and shield turn off, so later sweeps and CanReach skip this
            // unit.
            if (Health.IsDead) { diedAt = recoilAt; HitBody.enabled = movementBody.enabled = false; Motor.Stop(); if (shieldArea != null) shieldArea.enabled = false; }
        }

        /// <summary>Places the unit at a spawn point and rearms it for a new match.</summary>
        public virtual void ResetAt(Vector2 position, int side)
        {
            // side is used directly as Facing and aim, so it should be ±1.
            Motor.Stop(); Motor.SetAttackMovementLocked(false);
            transform.position = position;
            GetComponent<Rigidbody2D>().position = position;
            Facing = side;
            // Deadlines are cleared to 0, so a unit that has been reset can act at once, without
            // Initialize's random first delay.
            Health.RestoreFull(); IsAttacking = IsBlocking = false; aimDirection = committedAim = Vector2.right * side; elapsed = 0f; diedAt = -1f; HurtUntil = nextAttackAt = blockUntil = nextBlockAt = 0f; FirstAttackDistance = -1f;
            impactHoldRemaining = deferredAttackTime = recoilAt = 0f; pendingKnockback = Vector2.zero;
            // This also clears any deflection and re-equips the shield.
            ResetShield();
            struck.Clear(); HitBody.enabled = movementBody.enabled = true;
            Hits = Blocks = 0;
        }
    }
}
