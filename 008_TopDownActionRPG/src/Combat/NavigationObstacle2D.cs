/*
 * Keeps a box collider registered as a navigation blocker with a DynamicNavigationGrid2D for as
 * long as the component is enabled. The grid is updated when the transform changes or the size is
 * set, and the entry is removed on disable. Configure and SetSize change the collider size and
 * flush pending transforms before the grid reads the collider bounds through WorldBounds.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [RequireComponent(typeof(BoxCollider2D))]
    [DisallowMultipleComponent]
    public sealed class NavigationObstacle2D : MonoBehaviour
    {
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        [SerializeField] private BoxCollider2D obstacleCollider;

        private bool registered;

        /// <summary>
        /// Without a collider the bounds are a zero-size box at the transform position.
        /// </summary>
        public Bounds WorldBounds =>
            obstacleCollider != null
                ? obstacleCollider.bounds
                : new Bounds(transform.position, Vector3.zero);

        private void Awake()
        {
            if (obstacleCollider == null)
            {
                obstacleCollider = GetComponent<BoxCollider2D>();
            }
        }

        private void OnEnable()
        {
            Register();
        }

        private void Update()
        {
            // Same update pattern as cost areas: only after a successful registration, and once
            // per transform change.
            if (!registered || !transform.hasChanged)
            {
                return;
            }

            transform.hasChanged = false;
            navigationGrid.RegisterOrUpdateObstacle(this);
        }

        private void OnDisable()
        {
            if (registered && navigationGrid != null)
            {
                navigationGrid.UnregisterObstacle(this);
            }

            registered = false;
        }

        public void Configure(DynamicNavigationGrid2D grid, Vector2 size)
        {
            // Unregisters from the previous grid before taking the new one.
            if (registered && navigationGrid != null)
            {
                navigationGrid.UnregisterObstacle(this);
            }

            navigationGrid = grid;

            if (obstacleCollider == null)
            {
                obstacleCollider = GetComponent<BoxCollider2D>();
            }

            obstacleCollider.size = size;
            obstacleCollider.isTrigger = false;
            // Pushes pending transform changes to the physics engine before Register reads the
            // collider's bounds.
            Physics2D.SyncTransforms();
            registered = false;
            Register();
        }

        public void SetSize(Vector2 size)
        {
            if (obstacleCollider == null)
            {
                obstacleCollider = GetComponent<BoxCollider2D>();
            }

            if (obstacleCollider == null)
            {
                return;
            }

            obstacleCollider.size = size;
            Physics2D.SyncTransforms();

            // Updates the grid only when registered; otherwise the next Register picks up the new
            // size.
            if (registered && navigationGrid != null)
            {
                navigationGrid.RegisterOrUpdateObstacle(this);
            }
        }

        private void Register()
        {
            // Registration needs an active component, a grid and a collider; without them
            // registered stays false and Update sends nothing.
            if (!isActiveAndEnabled || navigationGrid == null || obstacleCollider == null)
            {
                return;
            }

            navigationGrid.RegisterOrUpdateObstacle(this);
            registered = true;
            transform.hasChanged = false;
        }
    }
}
