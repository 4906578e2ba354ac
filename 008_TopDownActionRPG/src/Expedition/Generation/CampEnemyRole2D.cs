/*
 * Moves an enemy back and forth between two configured world points when its role is Patrol,
 * sending the movement and aim direction to the sibling motor and facing components that Awake
 * fetches. On each LateUpdate it first checks whether the melee brain's target is within awareness
 * range. If it is, the component disables itself, and OnDisable zeroes the move input so the brain
 * can take over. At each endpoint it reverses direction and holds still for pauseAtEndpoint
 * seconds. Configure must supply the patrol points before the first patrolling frame, because
 * serialized defaults leave both points at the origin.
 */
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Expedition.Generation
{
    /// <summary>
    /// Role metadata and patrol inputs for generated camp enemies.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CampEnemyRole2D : MonoBehaviour
    {
        [SerializeField] private CampEnemyRole role;
        [SerializeField, Min(0.05f)] private float arrivalDistance = 0.18f;
        [SerializeField, Min(0f)] private float pauseAtEndpoint = 0.8f;
        [SerializeField] private Vector2 patrolPointA;
        [SerializeField] private Vector2 patrolPointB;

        private UnitMotor2D motor;
        private UnitFacing2D facing;
        private SimpleMeleeBrain2D combatBrain;
        /// <summary>
        /// Starts true, so the first leg heads toward point B.
        /// </summary>
        private bool movingToB = true;
        /// <summary>
        /// Zero by default, so patrolling starts without a pause.
        /// </summary>
        private float resumeAt;

        public CampEnemyRole Role => role;

        public void Configure(CampEnemyRole enemyRole, Vector2 firstPatrolPoint, Vector2 secondPatrolPoint)
        {
            role = enemyRole;
            patrolPointA = firstPatrolPoint;
            patrolPointB = secondPatrolPoint;
        }

        private void Awake()
        {
            motor = GetComponent<UnitMotor2D>();
            facing = GetComponent<UnitFacing2D>();
            combatBrain = GetComponent<SimpleMeleeBrain2D>();
        }

        private void LateUpdate()
        {
            if (role != CampEnemyRole.Patrol || motor == null)
            {
                return;
            }

            // Both checks compare squared distances to avoid a square root; with an awareness of
            // 5, the patrol stops once the target is within 25 squared units.
            if (combatBrain != null && combatBrain.HasValidTarget)
            {
                Vector2 toTarget = combatBrain.Target.position - transform.position;
                float awareness = combatBrain.AwarenessDistance;
                if (toTarget.sqrMagnitude <= awareness * awareness)
                {
                    // Disabling runs OnDisable, which stops the motor; nothing in this component
                    // turns patrolling back on.
                    enabled = false;
                    return;
                }
            }

            if (Time.time < resumeAt)
            {
                // Zero input is sent again on every paused frame, so the unit stays still until
                // resumeAt.
                motor.SetMoveInput(Vector2.zero);
                return;
            }

            Vector2 destination = movingToB ? patrolPointB : patrolPointA;
            Vector2 toDestination = destination - (Vector2)transform.position;
            // With the default 0.18, arrival means within 0.0324 squared units of the destination.
            if (toDestination.sqrMagnitude <= arrivalDistance * arrivalDistance)
            {
                movingToB = !movingToB;
                resumeAt = Time.time + pauseAtEndpoint;
                motor.SetMoveInput(Vector2.zero);
                return;
            }

            Vector2 direction = toDestination.normalized;
            motor.SetMoveInput(direction);
            // Facing is optional, and aim is skipped when it is absent.
            facing?.SetAimDirection(direction);
        }

        private void OnDisable()
        {
            motor?.SetMoveInput(Vector2.zero);
        }
    }
}
