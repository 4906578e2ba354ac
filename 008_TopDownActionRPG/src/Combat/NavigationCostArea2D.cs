/*
 * Registers a rectangular area of extra traversal cost with a DynamicNavigationGrid2D while the
 * component is enabled. The area is sent again whenever its transform changes and removed on
 * disable, and Configure can move it to another grid with a new size and cost. The grid reads
 * WorldBounds and TraversalCost.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    public sealed class NavigationCostArea2D : MonoBehaviour
    {
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        [SerializeField] private Vector2 size = new Vector2(3f, 3f);

        [SerializeField, Min(0f)]
        private float traversalCost = 6f;

        private bool registered;

        public float TraversalCost => traversalCost;
        /// <summary>
        /// Centred on the transform, with each side at least 0.05 and a thin 0.1 depth so the
        /// bounds are never empty.
        /// </summary>
        public Bounds WorldBounds => new Bounds(
            transform.position,
            new Vector3(Mathf.Max(0.05f, size.x), Mathf.Max(0.05f, size.y), 0.1f));

        private void OnEnable()
        {
            Register();
        }

        private void Update()
        {
            // Sends an update only after a registration succeeded and the transform has moved,
            // rotated or scaled since the flag was last cleared.
            if (!registered || !transform.hasChanged)
            {
                return;
            }

            // Cleared first, so one move causes exactly one update.
            transform.hasChanged = false;
            navigationGrid?.RegisterOrUpdateCostArea(this);
        }

        private void OnDisable()
        {
            if (registered)
            {
                navigationGrid?.UnregisterCostArea(this);
            }

            registered = false;
        }

        public void Configure(
            DynamicNavigationGrid2D grid,
            Vector2 worldSize,
            float cost)
        {
            // Removed from the old grid before switching, so it is not left registered there.
            if (registered)
            {
                navigationGrid?.UnregisterCostArea(this);
            }

            navigationGrid = grid;
            size = new Vector2(
                Mathf.Max(0.05f, worldSize.x),
                Mathf.Max(0.05f, worldSize.y));
            traversalCost = Mathf.Max(0f, cost);
            // Reset so Register decides the state again; if the object is inactive this stays
            // false until OnEnable registers it.
            registered = false;
            Register();
        }

        private void Register()
        {
            // Does nothing while inactive or without a grid; OnEnable tries again later.
            if (!isActiveAndEnabled || navigationGrid == null)
            {
                return;
            }

            navigationGrid.RegisterOrUpdateCostArea(this);
            registered = true;
            transform.hasChanged = false;
        }
    }
}
