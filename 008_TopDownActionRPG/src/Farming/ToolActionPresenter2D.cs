/*
 * Plays a tool animation as an overlay sprite at a target cell and reports its impact and
 * completion through callbacks. TryPlay claims the shared action coordinator, turns the character
 * toward the target, locks movement, moves the overlay into world space at the target and shows
 * the first frame. Update then steps through the frames at a fixed rate, fires the impact callback
 * once and calls Finish after the last frame. Finish and Cancel both release the movement lock and
 * the coordinator and hide the overlay, which also puts it back under its saved parent and pose.
 * Only one action plays at a time, and disabling the component cancels a running action without
 * calling its completion callback.
 */
using System;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Interaction;
using UnityEngine;

namespace TopDownActionRPG.Farming
{
    [DisallowMultipleComponent]
    public sealed class ToolActionPresenter2D : MonoBehaviour
    {
        [SerializeField] private Transform overlayRoot;
        [SerializeField] private SpriteRenderer overlayRenderer;
        [SerializeField] private SpriteRenderer bodyRenderer;
        [SerializeField] private UnitFacing2D facing;
        [SerializeField] private EightDirectionSpriteAnimator2D directionalAnimator;
        [SerializeField] private UnitMotor2D motor;
        [SerializeField] private PlayerActionCoordinator2D actionCoordinator;
        /// <summary>
        /// Added to the body's sorting order every LateUpdate so the tool draws above the
        /// character.
        /// </summary>
        [SerializeField] private int sortingOrderOffset = 2;

        private ToolActionDefinition activeAction;
        private Action impactCallback;
        private Action completedCallback;
        private int frameIndex;
        private float frameTimer;
        private bool impactInvoked;

        /// <summary>
        /// The resting fields record where the overlay sat under the character. They are captured
        /// before the overlay is detached so HideOverlay can put it back.
        /// </summary>
        private Transform restingParent;
        private int restingSiblingIndex;
        private Vector3 restingLocalPosition;
        private Quaternion restingLocalRotation;
        private Vector3 restingLocalScale;
        /// <summary>
        /// True while the overlay root is unparented and placed in world space at a target.
        /// </summary>
        private bool overlayDetached;

        public bool IsPlaying => activeAction != null;
        internal bool OverlayIsWorldAnchored => overlayDetached;
        internal bool OverlayFlippedX => overlayRenderer != null && overlayRenderer.flipX;
        internal Vector2 OverlayWorldPosition => overlayRoot != null ? (Vector2)overlayRoot.position : (Vector2)transform.position;

        private void Awake()
        {
            ResolveReferences();
            // Starts hidden, so the overlay sprite is only visible during an action.
            HideOverlay();
        }

        private void Update()
        {
            if (activeAction == null)
            {
                return;
            }

            // Time accumulates, so a long frame can advance several animation frames at once. At
            // 12 fps (about 0.083 s per frame), a 0.2 s delta advances two frames and carries
            // about 0.033 s over.
            frameTimer += Time.deltaTime;
            float secondsPerFrame = 1f / activeAction.FramesPerSecond;
            // activeAction is checked again because the impact callback that ApplyFrame runs can
            // cancel the action.
            while (activeAction != null && frameTimer >= secondsPerFrame)
            {
                frameTimer -= secondsPerFrame;
                frameIndex++;
                // Stepping past the last frame finishes the action, so the last frame stays
                // visible for one full frame interval first.
                if (frameIndex >= activeAction.Frames.Length)
                {
                    Finish();
                    return;
                }

                ApplyFrame();
            }
        }

        private void LateUpdate()
        {
            if (overlayRenderer == null || bodyRenderer == null)
            {
                return;
            }

            // Copied every LateUpdate so the overlay follows the body's sorting layer and order
            // even when they change during the frame.
            overlayRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
            overlayRenderer.sortingOrder = bodyRenderer.sortingOrder + sortingOrderOffset;
        }

        private void OnDisable()
        {
            // Scene unloads or player replacement must not leave the shared
            // coordinator permanently locked by a disabled action presenter.
            Cancel();
        }

        public bool TryPlay(
            ToolActionDefinition action,
            Vector2 targetWorldPosition,
            Action onImpact,
            Action onCompleted = null)
        {
            // Rejects empty actions, and any request made while another action is playing.
            if (action == null || action.Frames == null || action.Frames.Length == 0 || IsPlaying)
            {
                return false;
            }

            ResolveReferences();
            if (overlayRoot == null || overlayRenderer == null)
            {
                return false;
            }

            // A refusal from the coordinator returns before any state changes. With no
            // coordinator, play is allowed.
            if (actionCoordinator != null && !actionCoordinator.TryBeginInteraction(this))
            {
                return false;
            }

            // Picking the facing: a horizontal offset larger than 0.01 decides it directly.
            // Otherwise the eight-direction animator's current facing is used, then
            // UnitFacing2D's, and right is the default when neither is present.
            Vector2 targetOffset = targetWorldPosition - (Vector2)transform.position;
            bool faceRight = Mathf.Abs(targetOffset.x) > 0.01f
                ? targetOffset.x > 0f
                : directionalAnimator != null
                    ? directionalAnimator.FacingVector.x >= 0f
                    : facing == null || facing.FacingRight;
            facing?.SetAimDirection(targetOffset);
            directionalAnimator?.SetFacing(targetOffset);
            motor?.SetInteractionMovementLocked(true);
            activeAction = action;
            impactCallback = onImpact;
            completedCallback = onCompleted;
            frameIndex = 0;
            frameTimer = 0f;
            impactInvoked = false;

            // The sprite is mirrored only when the action asks for it and the character faces
            // right.
            bool flip = action.FlipXWhenFacingRight && faceRight;
            PlaceOverlayAtTarget(action, targetWorldPosition, flip);
            overlayRenderer.enabled = true;
            overlayRenderer.flipX = flip;

            // Frame 0 is shown at once, so an impact frame of 0 fires the impact callback inside
            // TryPlay, before it returns true.
            ApplyFrame();
            return true;
        }

        /// <summary>
        /// Setup for characters that use UnitFacing2D. It clears the directional animator field,
        /// although ResolveReferences can still fill it from the same GameObject, and it captures
        /// the overlay's current pose as the resting pose.
        /// </summary>
        public void Configure(
            Transform targetOverlayRoot,
            SpriteRenderer targetOverlayRenderer,
            SpriteRenderer targetBodyRenderer,
            UnitFacing2D unitFacing,
            UnitMotor2D unitMotor,
            PlayerActionCoordinator2D coordinator,
            int orderOffset)
        {
            overlayRoot = targetOverlayRoot;
            overlayRenderer = targetOverlayRenderer;
            bodyRenderer = targetBodyRenderer;
            facing = unitFacing;
            directionalAnimator = null;
            motor = unitMotor;
            actionCoordinator = coordinator;
            sortingOrderOffset = orderOffset;
            CaptureRestingPose();
        }

        /// <summary>
        /// The same setup for eight-direction characters, with the facing field cleared instead.
        /// </summary>
        public void Configure(
            Transform targetOverlayRoot,
            SpriteRenderer targetOverlayRenderer,
            SpriteRenderer targetBodyRenderer,
            EightDirectionSpriteAnimator2D targetDirectionalAnimator,
            UnitMotor2D unitMotor,
            PlayerActionCoordinator2D coordinator,
            int orderOffset)
        {
            overlayRoot = targetOverlayRoot;
            overlayRenderer = targetOverlayRenderer;
            bodyRenderer = targetBodyRenderer;
            facing = null;
            directionalAnimator = targetDirectionalAnimator;
            motor = unitMotor;
            actionCoordinator = coordinator;
            sortingOrderOffset = orderOffset;
            CaptureRestingPose();
        }

        /// <summary>
        /// Can be called when idle, in which case it only hides and reattaches the overlay. An
        /// active action is dropped without calling either of its pending callbacks.
        /// </summary>
        public void Cancel()
        {
            if (activeAction == null)
            {
                HideOverlay();
                return;
            }

            activeAction = null;
            impactCallback = null;
            completedCallback = null;
            motor?.SetInteractionMovementLocked(false);
            actionCoordinator?.EndInteraction(this);
            HideOverlay();
        }

        private void ApplyFrame()
        {
            if (activeAction == null || overlayRenderer == null || frameIndex < 0 || frameIndex >= activeAction.Frames.Length)
            {
                return;
            }

            overlayRenderer.sprite = activeAction.Frames[frameIndex];
            // Fires on the first shown frame at or past the impact frame and only once per action,
            // so frames skipped in one Update cannot miss it.
            if (!impactInvoked && frameIndex >= activeAction.ImpactFrame)
            {
                impactInvoked = true;
                impactCallback?.Invoke();
            }
        }

        private void Finish()
        {
            // The callback is read and all state cleared before it runs, so the completion
            // callback can start another action through TryPlay straight away.
            Action completed = completedCallback;
            activeAction = null;
            impactCallback = null;
            completedCallback = null;
            motor?.SetInteractionMovementLocked(false);
            actionCoordinator?.EndInteraction(this);
            HideOverlay();
            completed?.Invoke();
        }

        private void ResolveReferences()
        {
            if (bodyRenderer == null) bodyRenderer = GetComponent<SpriteRenderer>();
            if (facing == null) facing = GetComponent<UnitFacing2D>();
            if (directionalAnimator == null) directionalAnimator = GetComponent<EightDirectionSpriteAnimator2D>();
            if (motor == null) motor = GetComponent<UnitMotor2D>();
            if (actionCoordinator == null) actionCoordinator = GetComponent<PlayerActionCoordinator2D>();

            if (overlayRoot == null)
            {
                overlayRoot = transform.Find("ToolOverlay");
            }

            if (overlayRenderer == null)
            {
                overlayRenderer = overlayRoot != null ? overlayRoot.GetComponent<SpriteRenderer>() : null;
            }
        }

        private void PlaceOverlayAtTarget(ToolActionDefinition action, Vector2 targetWorldPosition, bool flipX)
        {
            // The resting pose is captured only on the first detach. While the overlay is already
            // detached, further placements just move it.
            if (!overlayDetached)
            {
                CaptureRestingPose();
                // The impact sprite occupies an authored target cell, not a
                // position relative to the body. Detaching prevents player
                // scale/root changes from moving that visual away from the
                // exact cell returned by PlayerInteractor2D.
                overlayRoot.SetParent(null, true);
                overlayDetached = true;
            }

            // The anchor offset is mirrored along x together with the sprite: the default (0.75,
            // 0.4375) becomes (-0.75, 0.4375) when flipped.
            Vector2 localOffset = action.TargetAnchorOffset;
            if (flipX)
            {
                localOffset.x = -localOffset.x;
            }

            overlayRoot.position = targetWorldPosition + localOffset;
            // World rotation is reset so the overlay stays upright whatever the former parent's
            // rotation was.
            overlayRoot.rotation = Quaternion.identity;
        }

        private void CaptureRestingPose()
        {
            // Skipped while the overlay is detached, so its world-space pose never overwrites the
            // saved resting pose.
            if (overlayRoot == null || overlayDetached)
            {
                return;
            }

            restingParent = overlayRoot.parent;
            restingSiblingIndex = overlayRoot.GetSiblingIndex();
            restingLocalPosition = overlayRoot.localPosition;
            restingLocalRotation = overlayRoot.localRotation;
            restingLocalScale = overlayRoot.localScale;
        }

        private void RestoreRestingPose()
        {
            if (overlayRoot == null || !overlayDetached)
            {
                return;
            }

            // Scene unloads may destroy the body before a late action cleanup
            // executes. Never leave the shared overlay root unparented.
            overlayRoot.SetParent(restingParent, false);
            // The sibling index is clamped to the parent's current child count, which may have
            // changed while the overlay was detached.
            if (restingParent != null)
            {
                overlayRoot.SetSiblingIndex(Mathf.Clamp(restingSiblingIndex, 0, restingParent.childCount - 1));
            }

            overlayRoot.localPosition = restingLocalPosition;
            overlayRoot.localRotation = restingLocalRotation;
            overlayRoot.localScale = restingLocalScale;
            overlayDetached = false;
        }

        private void HideOverlay()
        {
            if (overlayRenderer != null)
            {
                overlayRenderer.enabled = false;
                overlayRenderer.sprite = null;
            }

            RestoreRestingPose();
        }
    }
}
