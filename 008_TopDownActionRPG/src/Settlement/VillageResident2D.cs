/*
 * Holds a resident's persistent ID, home building and fallback definition and animation. It keeps
 * SettlementSceneIndex informed through enable, disable, destroy and every ID change. SetSheltered
 * snaps the resident to a door and turns its brain, physics, colliders, renderers and canvases off
 * or back on. BeginSiegeEvacuation shows the resident outside the door with the brain and
 * colliders off. Update then walks the resident in unscaled time to a lane-offset point inside the
 * movement bounds. ApplyPopulationAppearance shrinks a child's transform relative to its adult
 * scale.
 */
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Prototypes.RigMotionLab;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Persistent identity, home and shelter/evacuation state of a village resident.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(VillagerBrain2D))]
    public sealed class VillageResident2D : MonoBehaviour
    {
        [Header("Identity While Unemployed")]
        [SerializeField] private VillagerDefinition idleDefinition;
        [SerializeField] private VillagerSpriteAnimator2D idleAnimationTemplate;
        [SerializeField] private string residentId;
        [SerializeField] private string homeBuildingInstanceId;

        /// <summary>
        /// Captured on the first ApplyPopulationAppearance call, so repeated calls do not compound
        /// the child shrink.
        /// </summary>
        private Vector3 adultScale;
        public const float ChildFootprintScale = 0.72f;
        private bool hasAdultScale;
        private bool evacuating;
        private bool sheltered;
        private Vector2 evacuationDestination;
        private const float EvacuationSpeed = 2.1f;
        /// <summary>
        /// A null person counts as an adult. For example, adult scale 1 becomes 0.72 for a child.
        /// </summary>
        public void ApplyPopulationAppearance(ResidentPopulationState person)
        {
            if (!hasAdultScale)
            {
                adultScale = transform.localScale;
                hasAdultScale = true;
            }
            transform.localScale = adultScale
                * (person != null && person.age == ResidentAgeStage.Child ? ChildFootprintScale : 1f);
        }

        public VillagerDefinition IdleDefinition => idleDefinition;
        public string ResidentId => residentId;
        public string HomeBuildingInstanceId => homeBuildingInstanceId;
        public bool IsConfigured => idleDefinition != null && idleAnimationTemplate != null;
        public bool IsSheltered => sheltered;

        private void OnEnable()
        {
            // Registration lets the settlement index find this resident; disabling marks the entry
            // stale and destroying removes it.
            SettlementSceneIndex.Register(this);
        }

        private void OnDisable()
        {
            SettlementSceneIndex.Invalidate(this);
        }

        private void OnDestroy()
        {
            SettlementSceneIndex.Remove(this);
        }

        public void Configure(
            VillagerDefinition definition,
            VillagerSpriteAnimator2D animationTemplate,
            string savedResidentId = null)
        {
            idleDefinition = definition;
            idleAnimationTemplate = animationTemplate;
            // A blank saved ID keeps the existing one; EnsureIdentity then allocates a new one if
            // that is still blank.
            residentId = string.IsNullOrWhiteSpace(savedResidentId) ? residentId : savedResidentId;
            EnsureIdentity();
            SettlementSceneIndex.Invalidate(this);
        }

        public string EnsureIdentity()
        {
            // An ID is allocated lazily, and the index is invalidated because its lookup key
            // changed.
            if (string.IsNullOrWhiteSpace(residentId))
            {
                residentId = CampaignSession.AllocateRuntimeId("resident", true);
                SettlementSceneIndex.Invalidate(this);
            }
            return residentId;
        }

        public void RestoreIdentity(string savedResidentId)
        {
            // A saved ID replaces the current one; a blank one keeps the current ID or allocates a
            // fresh one.
            if (!string.IsNullOrWhiteSpace(savedResidentId))
            {
                residentId = savedResidentId;
                SettlementSceneIndex.Invalidate(this);
            }
            else EnsureIdentity();
        }

        public void AssignHome(string buildingInstanceId)
        {
            // Null is stored as empty.
            homeBuildingInstanceId = buildingInstanceId ?? string.Empty;
        }

        /// <summary>Hides and suspends the resident at the door while sheltering, or restores them.</summary>
        public void SetSheltered(bool sheltered, Vector2 doorPosition)
        {
            VillagerBrain2D brain = GetComponent<VillagerBrain2D>();
            // Returns early only when the state already matches and the brain's enabled flag
            // agrees with it. A brain re-enabled elsewhere while sheltered causes the state to be
            // reapplied.
            if (this.sheltered == sheltered &&
                (brain == null || brain.enabled != sheltered)) return;
            this.sheltered = sheltered;
            // Any evacuation in progress is cancelled.
            evacuating = false;
            Rigidbody2D body = GetComponent<Rigidbody2D>();
            if (body != null)
            {
                body.simulated = !sheltered;
                // The body and the transform both move, so physics and transform agree on the door
                // position.
                body.position = doorPosition;
                body.linearVelocity = Vector2.zero;
            }
            transform.position = new Vector3(doorPosition.x, doorPosition.y, transform.position.z);
            if (brain != null) brain.enabled = !sheltered;
            foreach (Collider2D collider in GetComponentsInChildren<Collider2D>(true))
                collider.enabled = !sheltered;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                renderer.enabled = !sheltered;
            foreach (Canvas canvas in GetComponentsInChildren<Canvas>(true))
                canvas.enabled = !sheltered;
        }

        /// <summary>Releases a sheltered resident and moves them through the door into safe land.</summary>
        public void BeginSiegeEvacuation(Vector2 doorPosition, Vector2 threatPosition,
            Rect movementBounds)
        {
            VillagerBrain2D brain = GetComponent<VillagerBrain2D>();
            Rigidbody2D body = GetComponent<Rigidbody2D>();
            Vector2 awayFromThreat = doorPosition - threatPosition;
            // When the door is within 0.1 units of the threat, the direction comes from the ID
            // hash's parity: even goes right, otherwise left.
            if (awayFromThreat.sqrMagnitude < 0.01f)
                awayFromThreat = residentId.GetHashCode() % 2 == 0 ? Vector2.right : Vector2.left;
            awayFromThreat.Normalize();
            Vector2 lateral = new(-awayFromThreat.y, awayFromThreat.x);
            uint seed = unchecked((uint)residentId.GetHashCode());
            // Give each resident a stable separate lane so evacuees do not
            // stack at one point.
            float lateralLane = (seed % 9u - 4f) * 1.1f;
            // Target bounds are inset 2 units on each side, but never narrower than 1 unit.
            Rect targetBounds = new Rect(movementBounds.xMin + 2f, movementBounds.yMin + 2f,
                Mathf.Max(1f, movementBounds.width - 4f), Mathf.Max(1f, movementBounds.height - 4f));
            float exitDistance = ResolveDistanceToBounds(doorPosition, awayFromThreat,
                targetBounds);
            // Exit point along the escape direction plus the lane offset, then clamped into the
            // target bounds.
            Vector2 rawTarget = doorPosition + awayFromThreat * exitDistance
                + lateral * lateralLane;
            evacuationDestination = new Vector2(
                Mathf.Clamp(rawTarget.x, targetBounds.xMin, targetBounds.xMax),
                Mathf.Clamp(rawTarget.y, targetBounds.yMin, targetBounds.yMax));
            evacuating = true;
            sheltered = false;
            // Appears 0.35 units out from the door with a small lateral jitter of -0.36..0.36
            // units.
            Vector2 spawn = doorPosition + awayFromThreat * 0.35f
                + lateral * ((seed % 7u - 3f) * 0.12f);
            transform.position = new Vector3(spawn.x, spawn.y, transform.position.z);
            if (body != null)
            {
                body.simulated = true;
                body.position = spawn;
                body.linearVelocity = Vector2.zero;
            }
            // The brain stays disabled during evacuation so the daily loop
            // cannot pick a new destination.
            if (brain != null) brain.enabled = false;
            // Colliders stay off so evacuees pass through obstacles and each other.
            foreach (Collider2D collider in GetComponentsInChildren<Collider2D>(true))
                collider.enabled = false;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                renderer.enabled = true;
        }

        /// <summary>
        /// Per-axis distance along the direction to the box edge, taking the nearer one and at
        /// least 6. For example, origin (0,0), direction (1,0) and xMax 20 give 20. A zero
        /// direction gives 12.
        /// </summary>
        private static float ResolveDistanceToBounds(Vector2 origin, Vector2 direction,
            Rect bounds)
        {
            float x = float.PositiveInfinity, y = float.PositiveInfinity;
            if (direction.x > 0.001f) x = (bounds.xMax - origin.x) / direction.x;
            else if (direction.x < -0.001f) x = (bounds.xMin - origin.x) / direction.x;
            if (direction.y > 0.001f) y = (bounds.yMax - origin.y) / direction.y;
            else if (direction.y < -0.001f) y = (bounds.yMin - origin.y) / direction.y;
            float distance = Mathf.Min(x, y);
            // Fall back to a fixed distance when no axis gives a finite exit.
            return float.IsFinite(distance) ? Mathf.Max(6f, distance) : 12f;
        }

        private void Update()
        {
            if (!evacuating) return;
            Rigidbody2D body = GetComponent<Rigidbody2D>();
            // Arrival happens within about 0.35 units, since the threshold is on squared distance.
            // After arrival, evacuating clears but the brain stays disabled.
            Vector2 remaining = evacuationDestination - (Vector2)transform.position;
            if (remaining.sqrMagnitude <= 0.12f)
            {
                evacuating = false;
                if (body != null) body.linearVelocity = Vector2.zero;
                return;
            }
            Vector2 next = Vector2.MoveTowards((Vector2)transform.position,
                evacuationDestination, EvacuationSpeed * Time.unscaledDeltaTime);
            if (body != null)
            {
                body.position = next;
                // Position is driven directly and velocity is zeroed so physics adds no drift.
                body.linearVelocity = Vector2.zero;
            }
            transform.position = new Vector3(next.x, next.y, transform.position.z);
        }

        /// <summary>Returns source material for recruitment without using RNG.</summary>
        public bool TryGetIdleProfile(out VillagerDefinition definition,
            out VillagerAnimationSet animationSet)
        {
            // Returns true only when both the definition and a captured animation set exist.
            definition = idleDefinition;
            animationSet = idleAnimationTemplate != null
                ? idleAnimationTemplate.CaptureAnimationSet()
                : null;
            return definition != null && animationSet != null;
        }
    }
}
