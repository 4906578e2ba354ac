/*
 * Sets a SpriteRenderer's sorting order each LateUpdate from an anchor's world y, so objects lower
 * on screen draw in front. A serialized offset and a separate runtime offset are added to it. The
 * Configure overloads replace the renderer, the anchor and the serialized offset, but leave the
 * runtime offset unchanged.
 */
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    [DisallowMultipleComponent, RequireComponent(typeof(SpriteRenderer))]
    public sealed class TopDownSpriteSorter : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private Transform sortAnchor;
        [SerializeField] private int baseSortingOrder = 500;
        [SerializeField, Min(1)] private float sortingUnitsPerWorldUnit = 10f;
        [SerializeField] private int sortingOrderOffset;
        private int runtimeSortingOrderOffset;
        public Vector3 SortPosition => (sortAnchor != null ? sortAnchor : transform).position;
        public int CurrentSortingOrder => spriteRenderer != null ? spriteRenderer.sortingOrder : 0;

        private void Awake()
        {
            // Falling back to this object's renderer and transform lets a component added without
            // Configure still sort.
            if (spriteRenderer == null) spriteRenderer = GetComponent<SpriteRenderer>();
            if (sortAnchor == null) sortAnchor = transform;
            UpdateSortingOrder();
        }

        private void LateUpdate() => UpdateSortingOrder();

        public void Configure(SpriteRenderer targetRenderer)
        {
            Configure(targetRenderer, transform);
        }

        public void Configure(SpriteRenderer targetRenderer, Transform targetSortAnchor)
        {
            Configure(targetRenderer, targetSortAnchor, 0);
        }

        public void Configure(SpriteRenderer targetRenderer, Transform targetSortAnchor, int orderOffset)
        {
            spriteRenderer = targetRenderer;
            sortAnchor = targetSortAnchor != null ? targetSortAnchor : transform;
            sortingOrderOffset = orderOffset;
            UpdateSortingOrder();
        }

        // Body turns without a translation would keep this entity's correct lane but
        // the wrong intra-lane order. The runtime actor sets this one explicit value.
        public void SetRuntimeSortingOrderOffset(int orderOffset)
        {
            runtimeSortingOrderOffset = orderOffset;
            UpdateSortingOrder();
        }

        private void UpdateSortingOrder()
        {
            if (spriteRenderer == null || sortAnchor == null) return;
            // Each world unit is 10 order steps by default: anchor y 2.34 gives 23.4, rounded to
            // 23, so order 500 − 23 = 477 with zero offsets, while y −1 gives 510 and draws in
            // front.
            spriteRenderer.sortingOrder = baseSortingOrder
                - Mathf.RoundToInt(SortPosition.y * sortingUnitsPerWorldUnit)
                + sortingOrderOffset + runtimeSortingOrderOffset;
        }
    }
}
