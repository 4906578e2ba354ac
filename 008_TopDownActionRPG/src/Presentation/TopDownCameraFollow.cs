/*
 * Moves the camera after a target in LateUpdate. A dead zone sets where the camera wants to be,
 * and SmoothDamp eases toward that point. An optional velocity look-ahead is added, and the sum is
 * rounded to the screen pixel grid. The unrounded position is kept, so the rounding error can be
 * read back. Manual control suspends following for panning clamped to a world rectangle. Execution
 * order 100 puts its LateUpdate after default-order scripts.
 */
using TopDownActionRPG.WorldMap;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    [DefaultExecutionOrder(100), DisallowMultipleComponent, RequireComponent(typeof(Camera))]
    public sealed class TopDownCameraFollow : MonoBehaviour
    {
        [Header("Target")]
        [SerializeField] private Transform target;
        [SerializeField] private Vector2 positionOffset;

        [Header("Follow")]
        [SerializeField] private bool useDeadZone = true;
        [SerializeField] private Vector2 deadZoneSize = new(1.75f, 1f);
        [SerializeField, Min(0f)] private float smoothTime = .075f;

        [Header("Look Ahead")]
        [SerializeField]
        private bool useLookAhead;
        [SerializeField, Min(0f)] private float lookAheadDistance = .75f;
        [SerializeField, Min(.01f)] private float lookAheadSmoothTime = .14f;
        [SerializeField, Min(0f)] private float lookAheadVelocityThreshold = .15f;

        [Header("Pixel Rendering")]
        [SerializeField, Min(1)] private int pixelsPerUnit = 32;

        private Rigidbody2D targetBody;
        private Vector2 followPosition;
        private Vector2 continuousPosition;
        private Vector2 snappedPosition;
        private Vector2 followVelocity;
        private Vector2 lookAhead;
        private Vector2 lookAheadVelocity;
        private Vector2 previousTargetPosition;
        private float cameraZ;
        private bool initialized;
        private bool manualControlActive;
        private Rect manualControlBounds;

        public Transform Target
        {
            get => target;
            set
            {
                target = value;
                // Clearing the cached body and the initialized flag makes the next LateUpdate snap
                // to the new target instead of smoothing across the gap.
                targetBody = null;
                initialized = false;
            }
        }

        public Vector2 ContinuousPosition => continuousPosition;
        /// <summary>
        /// Sub-pixel gap between the true and the rendered position, at most half a screen pixel
        /// per axis.
        /// </summary>
        public Vector2 PresentationRemainder => continuousPosition - snappedPosition;
        public bool IsManualControlActive => manualControlActive;

        private void Awake() => cameraZ = transform.position.z;

        private void OnEnable()
        {
            cameraZ = transform.position.z;
            if (target != null) SnapToTarget();
        }

        /// <summary>
        /// Keeps the Min limits, and non-negative dead-zone sizes, whenever the editor validates
        /// the component.
        /// </summary>
        private void OnValidate()
        {
            deadZoneSize.x = Mathf.Max(0f, deadZoneSize.x);
            deadZoneSize.y = Mathf.Max(0f, deadZoneSize.y);
            smoothTime = Mathf.Max(0f, smoothTime);
            lookAheadDistance = Mathf.Max(0f, lookAheadDistance);
            lookAheadSmoothTime = Mathf.Max(0.01f, lookAheadSmoothTime);
            lookAheadVelocityThreshold = Mathf.Max(0f, lookAheadVelocityThreshold);
            pixelsPerUnit = Mathf.Max(1, pixelsPerUnit);
        }

        private void LateUpdate()
        {
            // Manual mode re-clamps every frame and renders with no smoothing or look-ahead;
            // followPosition copies it so following can resume from there.
            if (manualControlActive)
            {
                continuousPosition = ClampToManualBounds(continuousPosition);
                followPosition = continuousPosition;
                lookAhead = Vector2.zero;
                ApplyRenderedPosition();
                return;
            }

            if (target == null) return;
            if (!initialized) SnapToTarget();
            // Look-ahead runs before following and measures against previousTargetPosition, which
            // is updated only at the end, so the difference spans one frame.
            UpdateLookAhead();

            Vector2 trackedPosition = (Vector2)target.position + positionOffset;
            Vector2 desiredFollowPosition = useDeadZone ? ResolveDeadZoneTarget(trackedPosition, followPosition) : trackedPosition;
            followPosition = smoothTime <= 0f
                ? desiredFollowPosition
                : Vector2.SmoothDamp(followPosition, desiredFollowPosition, ref followVelocity, smoothTime);
            continuousPosition = followPosition + lookAhead;
            ApplyRenderedPosition();
            previousTargetPosition = target.position;
        }

        /// <summary>
        /// Restores every follow setting to its declared default, takes the new target and pixel
        /// density, then snaps at once.
        /// </summary>
        public void ConfigureForPrototype(Transform newTarget, int targetPixelsPerUnit = 32)
        {
            target = newTarget;
            positionOffset = Vector2.zero;
            useDeadZone = true;
            deadZoneSize = new Vector2(1.75f, 1f);
            smoothTime = .075f;
            useLookAhead = false;
            lookAheadDistance = .75f;
            lookAheadSmoothTime = .14f;
            lookAheadVelocityThreshold = .15f;
            pixelsPerUnit = Mathf.Max(1, targetPixelsPerUnit);
            targetBody = null;
            initialized = false;
            SnapToTarget();
        }

        public void SnapToTarget()
        {
            if (target == null) return;
            cameraZ = transform.position.z;
            targetBody = target.GetComponent<Rigidbody2D>();
            followPosition = (Vector2)target.position + positionOffset;
            continuousPosition = followPosition;
            followVelocity = Vector2.zero;
            lookAhead = Vector2.zero;
            lookAheadVelocity = Vector2.zero;
            previousTargetPosition = target.position;
            initialized = true;
            ApplyRenderedPosition();
        }

        public void BeginManualControl(Rect worldBounds)
        {
            cameraZ = transform.position.z;
            manualControlBounds = worldBounds;
            // Starting from the already snapped transform drops any sub-pixel remainder left by
            // following.
            continuousPosition = transform.position;
            continuousPosition = ClampToManualBounds(continuousPosition);
            followPosition = continuousPosition;
            followVelocity = Vector2.zero;
            lookAhead = Vector2.zero;
            lookAheadVelocity = Vector2.zero;
            manualControlActive = true;
            initialized = true;
            ApplyRenderedPosition();
        }

        public void PanManual(Vector2 worldDelta)
        {
            if (!manualControlActive) return;
            continuousPosition = ClampToManualBounds(continuousPosition + worldDelta);
        }

        public void EndManualControl(bool returnToTarget = true)
        {
            if (!manualControlActive) return;
            manualControlActive = false;
            // Without the snap, followPosition still holds the panned position and initialized
            // stays true, so following eases back from there.
            if (returnToTarget) SnapToTarget();
        }

        private void UpdateLookAhead()
        {
            Vector2 targetVelocity = ReadTargetVelocity();
            Vector2 desiredOffset = useLookAhead && targetVelocity.magnitude >= lookAheadVelocityThreshold
                ? targetVelocity.normalized * lookAheadDistance
                : Vector2.zero;
            // Below the speed threshold, or with look-ahead off, the offset eases back to zero
            // instead of vanishing.
            lookAhead = Vector2.SmoothDamp(lookAhead, desiredOffset, ref lookAheadVelocity, lookAheadSmoothTime);
        }

        private Vector2 ReadTargetVelocity()
        {
            if (targetBody == null) targetBody = target.GetComponent<Rigidbody2D>();
            // A Rigidbody2D's velocity is preferred; otherwise one frame's movement over deltaTime
            // is used, with a zero-length frame giving zero.
            if (targetBody != null) return targetBody.linearVelocity;
            return Time.deltaTime > 0f
                ? ((Vector2)target.position - previousTargetPosition) / Time.deltaTime
                : Vector2.zero;
        }

        private Vector2 ResolveDeadZoneTarget(Vector2 trackedPosition, Vector2 currentFollowPosition)
        {
            Vector2 resolved = currentFollowPosition;
            resolved.x = ResolveAxis(trackedPosition.x, currentFollowPosition.x, deadZoneSize.x * .5f);
            resolved.y = ResolveAxis(trackedPosition.y, currentFollowPosition.y, deadZoneSize.y * .5f);
            return resolved;
        }

        private static float ResolveAxis(float trackedValue, float cameraValue, float halfDeadZone)
        {
            // The camera holds still while the target is inside the zone and otherwise moves just
            // enough to leave it on the edge: half zone 0.875, camera 10, target 11.2 gives
            // 10.325.
            if (halfDeadZone <= 0f) return trackedValue;
            float min = cameraValue - halfDeadZone;
            float max = cameraValue + halfDeadZone;
            if (trackedValue < min) return trackedValue + halfDeadZone;
            if (trackedValue > max) return trackedValue - halfDeadZone;
            return cameraValue;
        }

        private void ApplyRenderedPosition()
        {
            Camera cameraComponent = GetComponent<Camera>();
            // Screen pixels per world unit come from the camera's pixel height over its view
            // height, with pixelsPerUnit only as fallback. Example: 360 pixels at size 5.625 gives
            // 32, so x = 1.23 becomes 39.36 px, rounds to 39 and renders at 1.21875.
            float worldUnitsToPixels = cameraComponent != null && cameraComponent.pixelHeight > 0
                ? cameraComponent.pixelHeight / (2f * cameraComponent.orthographicSize)
                : pixelsPerUnit;
            snappedPosition = new Vector2(
                Mathf.Round(continuousPosition.x * worldUnitsToPixels) / worldUnitsToPixels,
                Mathf.Round(continuousPosition.y * worldUnitsToPixels) / worldUnitsToPixels);
            transform.position = new Vector3(snappedPosition.x, snappedPosition.y, cameraZ);
        }

        private Vector2 ClampToManualBounds(Vector2 position)
        {
            // Held camera context has no outer wall; the world map owns its whole world space.
            if (WorldMapController2D.IsOpen) return position;
            Camera cameraComponent = GetComponent<Camera>();
            // Shrinking the bounds by half the view keeps the view's edges inside; bounds 0–20
            // with half width 8.89 allow x from 8.89 to 11.11.
            float halfHeight = cameraComponent != null && cameraComponent.orthographic ? cameraComponent.orthographicSize : 0f;
            float halfWidth = cameraComponent != null ? halfHeight * cameraComponent.aspect : 0f;
            return new Vector2(
                ClampAxis(position.x, manualControlBounds.xMin + halfWidth, manualControlBounds.xMax - halfWidth, manualControlBounds.center.x),
                ClampAxis(position.y, manualControlBounds.yMin + halfHeight, manualControlBounds.yMax - halfHeight, manualControlBounds.center.y));
        }

        private static float ClampAxis(float value, float minimum, float maximum, float fallback)
        {
            // A view wider than the bounds makes minimum exceed maximum, so the bounds' centre is
            // used.
            return minimum > maximum ? fallback : Mathf.Clamp(value, minimum, maximum);
        }
    }
}
