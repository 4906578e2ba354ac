/*
 * Links a trigger collider to the UnitDefense2D that takes hits landing on it, and draws the
 * collider's bounds as an outline while combat debugging is on. Incoming hits go through
 * ReceiveHit to the owner, which is set in the inspector, looked up among the parents on Awake, or
 * given through Configure.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class Hurtbox2D : MonoBehaviour
    {
        [SerializeField] private UnitDefense2D owner;
        private Collider2D hitCollider;
        private LineRenderer debugOutline;

        public UnitDefense2D Owner => owner;

        private void Awake()
        {
            hitCollider = GetComponent<Collider2D>();
            // Hits are detected as trigger overlaps, so the collider is made a trigger whatever
            // the prefab set.
            hitCollider.isTrigger = true;

            if (owner == null)
            {
                // Falls back to the nearest UnitDefense2D on this object or its parents.
                owner = GetComponentInParent<UnitDefense2D>();
            }

            EnsureDebugOutline();
        }

        private void LateUpdate()
        {
            // The outline is created again here in case it was destroyed after Awake.
            EnsureDebugOutline();
            // Drawn only while debug drawing is on and the collider is enabled; otherwise the line
            // is hidden.
            bool visible = CombatDebugSettings.Enabled && hitCollider != null && hitCollider.enabled;
            debugOutline.enabled = visible;
            if (visible)
            {
                CombatDebugDraw2D.SetShape(
                    debugOutline,
                    MeleeHitShape.Box,
                    hitCollider.bounds.center,
                    hitCollider.bounds.size,
                    new Color(0.1f, 0.9f, 1f, 0.95f));
            }
        }

        private void OnDisable()
        {
            if (debugOutline != null)
            {
                debugOutline.enabled = false;
            }
        }

        public DamageResult ReceiveHit(DamageInfo damage)
        {
            // With no owner the hit is reported as Ignored instead of failing.
            return owner != null ? owner.ReceiveHit(damage) : DamageResult.Ignored;
        }

        public void Configure(UnitDefense2D defense)
        {
            owner = defense;
            // Fetched again because Configure may run before Awake.
            hitCollider = GetComponent<Collider2D>();

            if (hitCollider != null)
            {
                hitCollider.isTrigger = true;
            }
        }

        private void EnsureDebugOutline()
        {
            if (debugOutline == null)
            {
                debugOutline = CombatDebugDraw2D.CreateLine(
                    transform,
                    "Hurtbox Debug",
                    new Color(0.1f, 0.9f, 1f, 0.95f),
                    0.025f);
            }
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, so new hurtboxes
        /// start as triggers.
        /// </summary>
        private void Reset()
        {
            Collider2D attached = GetComponent<Collider2D>();
            if (attached != null)
            {
                attached.isTrigger = true;
            }
        }
    }
}
