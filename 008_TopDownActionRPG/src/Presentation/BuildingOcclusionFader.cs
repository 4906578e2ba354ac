/*
 * Fades a set of sprites toward a lower alpha while a player's foot point lies inside this
 * object's trigger collider, and back to their starting alpha otherwise. Trigger callbacks keep a
 * set of overlapping colliders that belong to a player. Each Update prunes colliders that went
 * away, tests each remaining player's foot position against the trigger, and steps every
 * renderer's alpha. Starting alphas are cached in Awake, so they must be set before this component
 * wakes. Disabling the component snaps them back at once.
 */
using System.Collections.Generic;
using TopDownActionRPG.Characters;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    /// <summary>
    /// Fades a building's sprites while the player's foot is inside its roof trigger.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class BuildingOcclusionFader : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer[] targetRenderers;
        [SerializeField, Range(0f, 1f)] private float obscuredAlpha = 0.4f;
        [SerializeField, Min(0.01f)] private float fadeDuration = 0.18f;

        /// <summary>
        /// Holds only colliders under a PlayerMovement2D; several of them may belong to the same
        /// player.
        /// </summary>
        private readonly HashSet<Collider2D> overlappingPlayerColliders = new HashSet<Collider2D>();
        private Collider2D occlusionArea;
        private float[] visibleAlphas;

        private void Awake()
        {
            ResolveRenderers();
            CacheVisibleAlphas();

            occlusionArea = GetComponent<Collider2D>();
            if (!occlusionArea.isTrigger)
            {
                Debug.LogWarning($"{nameof(BuildingOcclusionFader)} on '{name}' needs a trigger {nameof(Collider2D)}.", this);
            }
        }

        private void Update()
        {
            // Pruned every frame because an exit callback may not arrive for a collider that is
            // disabled or destroyed while it is inside.
            overlappingPlayerColliders.RemoveWhere(IsInvalidPlayerCollider);
            UpdateRendererAlphas(IsPlayerFootInsideOcclusionArea());
        }

        private void OnTriggerEnter2D(Collider2D other) => TrackPlayerCollider(other);

        /// <summary>
        /// Stay re-adds colliders, so players who are already inside when OnDisable clears the set
        /// are tracked again after re-enabling.
        /// </summary>
        private void OnTriggerStay2D(Collider2D other) => TrackPlayerCollider(other);

        private void OnTriggerExit2D(Collider2D other) => overlappingPlayerColliders.Remove(other);

        private void OnDisable()
        {
            overlappingPlayerColliders.Clear();
            RestoreVisibleAlphas();
        }

        private void OnValidate()
        {
            obscuredAlpha = Mathf.Clamp01(obscuredAlpha);
            fadeDuration = Mathf.Max(0.01f, fadeDuration);
        }

        private void TrackPlayerCollider(Collider2D other)
        {
            if (!IsInvalidPlayerCollider(other))
            {
                overlappingPlayerColliders.Add(other);
            }
        }

        private static bool IsInvalidPlayerCollider(Collider2D other)
        {
            return other == null
                || !other.enabled
                || !other.gameObject.activeInHierarchy
                || other.GetComponentInParent<PlayerMovement2D>() == null;
        }

        private bool IsPlayerFootInsideOcclusionArea()
        {
            if (occlusionArea == null)
            {
                return false;
            }

            foreach (Collider2D playerCollider in overlappingPlayerColliders)
            {
                PlayerMovement2D player = playerCollider.GetComponentInParent<PlayerMovement2D>();
                TopDownSpriteSorter playerSorter = player.GetComponent<TopDownSpriteSorter>();
                // The sorter's sort position serves as the foot; without a sorter, the player's
                // pivot is used.
                Vector2 footPosition = playerSorter != null ? playerSorter.SortPosition : player.transform.position;

                if (occlusionArea.OverlapPoint(footPosition))
                {
                    return true;
                }
            }

            return false;
        }

        private void ResolveRenderers()
        {
            if (targetRenderers != null && targetRenderers.Length > 0)
            {
                return;
            }

            // With no assigned renderers, searches from the parent (or from this object if it has
            // no parent), including inactive children. This lets the trigger sit on a child of the
            // building.
            Transform visualRoot = transform.parent != null ? transform.parent : transform;
            targetRenderers = visualRoot.GetComponentsInChildren<SpriteRenderer>(true);
        }

        private void CacheVisibleAlphas()
        {
            visibleAlphas = new float[targetRenderers.Length];

            for (int index = 0; index < targetRenderers.Length; index++)
            {
                SpriteRenderer targetRenderer = targetRenderers[index];
                // Missing renderers are recorded as fully opaque, so indices stay aligned with
                // targetRenderers.
                visibleAlphas[index] = targetRenderer != null ? targetRenderer.color.a : 1f;
            }
        }

        private void UpdateRendererAlphas(bool isObscured)
        {
            // Re-caches when the renderer array has changed length since Awake. Whatever alphas
            // the renderers have at that moment become the new visible values.
            if (visibleAlphas == null || visibleAlphas.Length != targetRenderers.Length)
            {
                CacheVisibleAlphas();
            }

            for (int index = 0; index < targetRenderers.Length; index++)
            {
                SpriteRenderer targetRenderer = targetRenderers[index];
                if (targetRenderer == null)
                {
                    continue;
                }

                float visibleAlpha = visibleAlphas[index];
                // Never raises alpha: a sprite that is already fainter than obscuredAlpha keeps
                // its own alpha when obscured.
                float targetAlpha = isObscured ? Mathf.Min(visibleAlpha, obscuredAlpha) : visibleAlpha;
                float alphaRange = Mathf.Abs(visibleAlpha - obscuredAlpha);
                // Speed is the range divided by the duration, so a full fade lasts fadeDuration in
                // either direction. For example, alpha 1 to 0.4 over 0.18 s moves at 0.6 / 0.18 ≈
                // 3.33 per second. Equal alphas give a speed of zero, and there is then nothing to
                // move.
                float maximumAlphaChange = alphaRange / fadeDuration;

                Color color = targetRenderer.color;
                color.a = Mathf.MoveTowards(color.a, targetAlpha, maximumAlphaChange * Time.deltaTime);
                targetRenderer.color = color;
            }
        }

        private void RestoreVisibleAlphas()
        {
            if (visibleAlphas == null || targetRenderers == null)
            {
                return;
            }

            // Stops at the shorter of the two arrays in case their lengths differ.
            for (int index = 0; index < targetRenderers.Length && index < visibleAlphas.Length; index++)
            {
                SpriteRenderer targetRenderer = targetRenderers[index];
                if (targetRenderer == null)
                {
                    continue;
                }

                Color color = targetRenderer.color;
                color.a = visibleAlphas[index];
                targetRenderer.color = color;
            }
        }
    }
}
