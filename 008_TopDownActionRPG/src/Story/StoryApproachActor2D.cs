/*
 * Walks this object toward a target each frame by feeding a normalized direction to its motor and
 * facing, then stops and latches HasArrived once it is within the stop distance. Nothing moves
 * until Configure supplies a target, and calling Configure again re-arms the approach.
 */
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Story
{
    [DisallowMultipleComponent]
    public sealed class StoryApproachActor2D : MonoBehaviour
    {
        [SerializeField][Min(0.1f)] private float arrivalDistance = 1.25f;
        [SerializeField] private UnitMotor2D motor;
        [SerializeField] private UnitFacing2D facing;
        private Transform target;

        /// <summary>
        /// Latched true on arrival and cleared only by Configure, so a target that later moves away
        /// is not followed again.
        /// </summary>
        public bool HasArrived { get; private set; }

        public void Configure(Transform destination, float stopDistance = 1.25f)
        {
            if (motor == null) motor = GetComponent<UnitMotor2D>();
            if (facing == null) facing = GetComponent<UnitFacing2D>();
            target = destination;
            // Uses the same 0.1 floor as the inspector, so a stop distance of 0 becomes 0.1.
            arrivalDistance = Mathf.Max(0.1f, stopDistance);
            HasArrived = false;
        }

        private void Update()
        {
            if (HasArrived || target == null || motor == null) return;
            Vector2 delta = target.position - transform.position;
            if (delta.magnitude <= arrivalDistance)
            {
                motor.Stop();
                HasArrived = true;
                return;
            }
            Vector2 direction = delta.normalized;
            motor.SetMoveInput(direction);
            facing?.SetAimDirection(direction);
        }

        private void OnDisable() => motor?.Stop();
    }
}
