/*
 * Flips a sprite horizontally so the unit faces left or right according to the latest aim
 * direction. Facing starts to the right.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class UnitFacing2D : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer spriteRenderer;
        /// <summary>
        /// Compared against the raw, unnormalized x: with 0.08, an aim of (0.05, 1) keeps the
        /// current facing, while (-0.2, 1) turns the sprite left.
        /// </summary>
        [SerializeField, Min(0f)] private float horizontalSwitchThreshold = 0.08f;

        private Vector2 aimDirection = Vector2.right;
        private bool facingRight = true;

        public bool FacingRight => facingRight;

        private void Awake()
        {
            if (spriteRenderer == null)
            {
                spriteRenderer = GetComponent<SpriteRenderer>();
            }

            ApplyFacing();
        }

        public void SetAimDirection(Vector2 direction)
        {
            // Near-zero directions are ignored so that stopping does not reset the facing.
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            if (Mathf.Abs(direction.x) >= horizontalSwitchThreshold)
            {
                facingRight = direction.x >= 0f;
                aimDirection = facingRight ? Vector2.right : Vector2.left;
                ApplyFacing();
            }
        }

        public void Configure(SpriteRenderer targetRenderer)
        {
            spriteRenderer = targetRenderer;
            ApplyFacing();
        }

        private void ApplyFacing()
        {
            if (spriteRenderer != null)
            {
                spriteRenderer.flipX = !facingRight;
            }
        }
    }
}
