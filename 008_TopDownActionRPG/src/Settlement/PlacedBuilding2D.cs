/*
 * Represents one placed structure: its definition, build-grid anchor and save-safe instance id,
 * and a footprint reservation on the build grid that is held while the object is active. Configure
 * must run after spawning to supply the grid and definition; it also adds a solid collider and
 * navigation obstacle for blocking structures. Housing, heating and display name come from the
 * definition unless an attached improvement is complete. Relocation hides the object, which frees
 * its cells, then ReactivateAt re-enables it at a new anchor and rolls back if the cells cannot be
 * reserved.
 */
using TopDownActionRPG.Campaign;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Runtime instance of a completed build-menu definition.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlacedBuilding2D : MonoBehaviour
    {
        [SerializeField] private BuildingDefinition definition;
        [SerializeField] private SettlementBuildGrid2D buildGrid;
        [SerializeField] private Combat.DynamicNavigationGrid2D navigationGrid;
        [SerializeField] private Vector2Int anchor;
        [SerializeField] private string instanceId;
        /// <summary>
        /// Mirrors whether the build grid currently holds this structure's footprint.
        /// </summary>
        private bool registered;
        public bool IsPendingRelocation { get; private set; }

        /// <summary>Definition that spawned this completed structure.</summary>
        public BuildingDefinition Definition => definition;

        /// <summary>Anchor cell occupied by this structure.</summary>
        public Vector2Int Anchor => anchor;

        /// <summary>Stable, save-safe identifier for this physical structure.</summary>
        public string InstanceId => instanceId;

        public bool IsRegistered => registered;

        /// <summary>
        /// Fetched with GetComponent on every access; null when no improvement component is
        /// attached.
        /// </summary>
        public BuildingImprovement2D Improvement => GetComponent<BuildingImprovement2D>();

        /// <summary>
        /// Definition beds plus the improvement's extra beds once improved. Example: 4 base beds
        /// and 2 extra give 6; with no definition the base is 0.
        /// </summary>
        public int HousingCapacity =>
            (definition != null ? definition.HousingCapacity : 0) +
            (Improvement?.IsImproved == true ? Improvement.CompletedDefinition.extraBeds : 0);

        /// <summary>
        /// A completed improvement replaces the definition's multiplier rather than combining with
        /// it.
        /// </summary>
        public float HeatingMultiplier => Improvement?.IsImproved == true
            ? Improvement.CompletedDefinition.heatingMultiplier : definition.HeatingMultiplier;

        public string DisplayName => Improvement?.IsImproved == true
            ? Improvement.CompletedDefinition.Title : definition.DisplayName;

        /// <summary>Construction state, absent for directly spawned structures.</summary>
        public ConstructionSite2D ConstructionSite => GetComponent<ConstructionSite2D>();

        /// <summary>The structure can provide its normal function.</summary>
        public bool IsOperational =>
            ConstructionSite == null || ConstructionSite.IsComplete ||
            Improvement?.IsUpgrading == true;

        private void OnEnable()
        {
            // Joins the scene index first; TryRegister does nothing until Configure has supplied a
            // definition and grid.
            SettlementSceneIndex.Register(this);
            TryRegister();
        }
        private void OnDisable() { SettlementSceneIndex.Invalidate(this); Unregister(); }

        /// <summary>Assigns the placement data and grid after spawning.</summary>
        public bool Configure(BuildingDefinition buildingDefinition,
                              SettlementBuildGrid2D grid,
                              Vector2Int occupiedAnchor,
            Combat.DynamicNavigationGrid2D navigationGrid,
            string savedInstanceId = null)
        {
            // Frees any reservation at the old anchor before new placement data is assigned.
            Unregister();
            definition = buildingDefinition;
            // Structures whose definition offers an improvement get the component added on demand.
            if (definition.Improvement != null && Improvement == null)
                gameObject.AddComponent<BuildingImprovement2D>();
            buildGrid = grid;
            this.navigationGrid = navigationGrid;
            anchor = occupiedAnchor;
            // A saved id is kept; otherwise a new runtime id is allocated.
            instanceId = string.IsNullOrWhiteSpace(savedInstanceId)
                ? CampaignSession.AllocateRuntimeId("building", true)
                : savedInstanceId;
            SettlementSceneIndex.Invalidate(this);
            TryRegister();
            // When the grid rejects the footprint, this returns false before any collider or
            // obstacle is set up, with the new definition and anchor still assigned.
            if (!registered) return false;
            if (definition.BlocksMovement && navigationGrid != null)
            {
                // An existing collider keeps its size; only a newly added one is sized as
                // footprint times cell size, e.g. a 2x3 footprint at 0.5-unit cells gives 1 x 1.5.
                BoxCollider2D collider = GetComponent<BoxCollider2D>();
                if (collider == null)
                {
                    collider = gameObject.AddComponent<BoxCollider2D>();
                    collider.size = new Vector2(definition.Footprint.x * buildGrid.CellSize, definition.Footprint.y * buildGrid.CellSize);
                }
                collider.isTrigger = false;
                Combat.NavigationObstacle2D obstacle = GetComponent<Combat.NavigationObstacle2D>();
                if (obstacle == null) obstacle = gameObject.AddComponent<Combat.NavigationObstacle2D>();
                // The navigation obstacle takes its size from the collider.
                obstacle.Configure(navigationGrid, collider.size);
            }
            Improvement?.ApplyPresentation();
            return true;
        }

        /// <summary>Hides while construction changes to another free footprint.</summary>
        public void SuspendForRelocation()
        {
            // An already hidden object is left as is and the pending flag is not changed.
            if (!gameObject.activeSelf) return;
            IsPendingRelocation = true;
            // Deactivation runs OnDisable, which releases the grid reservation.
            gameObject.SetActive(false);
        }

        /// <summary>Moves the existing structure instance to its resolved footprint
        /// and restores its collision/navigation. The caller reserves/releases it.</summary>
        public bool ReactivateAt(Vector2Int targetAnchor, Vector3 targetPosition)
        {
            // Works only on a hidden instance, normally one hidden by SuspendForRelocation.
            if (gameObject.activeSelf) return false;
            Vector2Int originalAnchor = anchor;
            Vector3 originalPosition = transform.position;
            anchor = targetAnchor;
            transform.position = targetPosition;
            // Activation runs OnEnable, which tries to reserve the new footprint. If that fails,
            // the object is hidden again at its old anchor and position and stays pending
            // relocation.
            gameObject.SetActive(true);
            if (!registered)
            {
                gameObject.SetActive(false);
                anchor = originalAnchor;
                transform.position = originalPosition;
            }
            else IsPendingRelocation = false;
            return registered;
        }

        private void OnDestroy() { SettlementSceneIndex.Remove(this); Unregister(); }
        private void TryRegister()
        {
            // Skips when already registered, inactive, or not yet configured.
            if (registered || !isActiveAndEnabled || definition == null || buildGrid == null) return;
            registered = buildGrid.TryRegister(this, anchor, definition.Footprint);
            // Failure is logged, and registered stays false.
            if (!registered) Debug.LogWarning($"Could not restore build-grid reservation for {name} at {anchor}.", this);
        }
        private void Unregister()
        {
            // Resets the flag even when there is no grid to release.
            if (registered && buildGrid != null) buildGrid.Unregister(this);
            registered = false;
        }
    }
}
