/*
 * Manages the lifecycle of settlement buildings: checks whether a building may go at a grid
 * anchor, creates it from its prefab, restores saved ones, lifts and re-places existing ones, and
 * demolishes them with a refund. New placements go CanPlace, then TryCreateBuilding, which
 * instantiates and configures the building before charging the inventory and, for buildings that
 * need labour, attaches a construction site. Restores skip the rule checks and the charge.
 * PlacedBuildingCount and the Placed, Removed, Moved and Changed events track every success, and
 * listener exceptions from the Placed, Moved and Changed events are logged instead of aborting the
 * operation. Nested BeginBatchChanges/EndBatchChanges calls group changes into a single campaign
 * change batch.
 */
using System.Linq;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Validates, places, restores, relocates and demolishes settlement buildings, charging and refunding
    /// the player's inventory and keeping a count of placed buildings.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BuildingPlacementService2D : MonoBehaviour
    {
        [SerializeField] private Transform player;
        [SerializeField] private ItemInventory2D inventory;
        [SerializeField] private SettlementBuildGrid2D buildGrid;
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        [SerializeField] private Transform buildingParent;
        /// <summary>
        /// Only enforced while restrictToPlayerDistance is set; Configure raises values below 1 to
        /// 1.
        /// </summary>
        [SerializeField, Min(1f)] private float maximumPlacementDistance = 7f;
        [SerializeField] private bool restrictToPlayerDistance;
        /// <summary>
        /// Nesting depth of open batches; only the transitions 0→1 and 1→0 touch the campaign
        /// session.
        /// </summary>
        private int batchDepth;

        public event System.Action<PlacedBuilding2D> BuildingPlaced;
        public event System.Action<PlacedBuilding2D> BuildingRemoved;
        public event System.Action<PlacedBuilding2D> BuildingMoved;
        /// <summary>A building's state changed without the building being
        /// added, removed, or moved.</summary>
        public event System.Action<PlacedBuilding2D> BuildingChanged;

        public bool IsBatchingChanges => batchDepth > 0;

        /// <summary>Opens a batch of building changes; the outermost call starts a campaign change batch.</summary>
        public void BeginBatchChanges()
        {
            // Post-increment compares the old depth, so the first of nested calls opens the
            // campaign batch and later ones only deepen the count.
            if (batchDepth++ == 0)
            {
                Campaign.CampaignSession.BeginChangeBatch();
            }
        }

        /// <summary>Ends a batch. Publishes the service's completion notification only after the outermost caller releases it.</summary>
        public void EndBatchChanges(bool publishCompletion = true)
        {
            // An unmatched End is ignored, so the depth never goes negative.
            if (batchDepth <= 0)
            {
                return;
            }
            // Example: Begin, Begin (depth 2), End returns here with depth 1; the second End
            // reaches 0 and finishes the batch.
            if (--batchDepth != 0)
            {
                return;
            }
            // The finally block closes the campaign batch even when a BatchCompleted handler
            // throws; passing publishCompletion false skips the event but still closes the batch.
            try
            {
                if (publishCompletion)
                {
                    BatchCompleted?.Invoke();
                }
            }
            finally
            {
                Campaign.CampaignSession.EndChangeBatch();
            }
        }

        /// <summary>Fired once after an outermost batch ends.</summary>
        public event System.Action BatchCompleted;

        public int PlacedBuildingCount { get; private set; }
        public SettlementBuildGrid2D BuildGrid => buildGrid;

        /// <summary>Restores a saved building at the grid anchor that
        /// <paramref name="worldPosition"/> snaps to.</summary>
        public bool TryRestoreAtWorld(BuildingDefinition definition, Vector2 worldPosition,
            string instanceId, out PlacedBuilding2D placedBuilding, out string reason)
        {
            if (definition == null || buildGrid == null)
            {
                placedBuilding = null;
                reason = Localization.GameLocalization.Get("build.status.data_missing");
                return false;
            }
            // The saved world position is snapped with the definition's full footprint, and
            // rotation 0 is passed because this path stores no rotation.
            Vector2Int anchor = buildGrid.SnapAnchor(worldPosition, definition.Footprint);
            return TryRestore(definition, anchor, instanceId, 0, out placedBuilding, out reason);
        }

        public void Configure(Transform playerTransform, ItemInventory2D playerInventory, SettlementBuildGrid2D grid,
            DynamicNavigationGrid2D dynamicNavigation, Transform placedBuildingParent, float placementDistance)
        {
            player = playerTransform;
            inventory = playerInventory;
            buildGrid = grid;
            navigationGrid = dynamicNavigation;
            buildingParent = placedBuildingParent;
            maximumPlacementDistance = Mathf.Max(1f, placementDistance);
        }

        /// <summary>
        /// Checks run in a fixed order and report the first failure: retired building ids,
        /// upgrade-only definitions, locked research, player distance, the grid's own check, and
        /// finally resource costs. The reason is set to empty on success.
        /// </summary>
        public bool CanPlace(BuildingDefinition definition, Vector2Int anchor, out string reason)
        {
            if (definition == null || buildGrid == null)
            {
                reason = Localization.GameLocalization.Get("build.status.not_selected");
                return false;
            }

            Vector2 center = buildGrid.GetPlacementCenter(anchor, definition.Footprint);
            // This id is always refused before any other check.
            if (definition.BuildingId == "building_seed_nursery")
            {
                reason = Localization.GameLocalization.Get("wild.retired");
                return false;
            }
            if (definition.BuildingId == "building_sheep_pen")
            {
                // The sheep pen was replaced by the tileable pasture fence and can no longer be placed.
                reason = Localization.GameLocalization.Get("pasture.legacy");
                return false;
            }
            if (definition.UpgradeOnly)
            {
                reason = Localization.GameLocalization.Get("improvement.upgrade_only");
                return false;
            }

            if (!definition.IsResearchUnlocked)
            {
                reason = Localization.GameLocalization.Format("research.requires", Localization.GameLocalization.Get("research." + definition.RequiredResearchId));
                return false;
            }

            // The distance is measured to the footprint's centre, not to the anchor cell.
            if (restrictToPlayerDistance && !IsWithinPlacementDistance(center))
            {
                reason = Localization.GameLocalization.Get("build.status.too_far");
                return false;
            }

            if (!buildGrid.CanPlace(definition, anchor, out reason, true))
            {
                return false;
            }

            // Players must own the goods first, unless the founding camp is active.
            if (!SettlementFoundingCamp.Active && definition.Costs.Count > 0)
            {
                if (inventory == null || !inventory.CanConsume(definition.Costs))
                {
                    reason = Localization.GameLocalization.Get("build.status.resources");
                    return false;
                }
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>Announces a post-placement change, such as sheep moving between transfer pens,
        /// so listeners can observe the building's state.</summary>
        public void NotifyBuildingChanged(PlacedBuilding2D building)
        {
            if (building == null)
            {
                return;
            }
            // A throwing listener is logged so the caller's state change is not interrupted.
            try
            {
                BuildingChanged?.Invoke(building);
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception, this);
            }
        }

        /// <summary>Makes a saved work package visible again and restores its partial labour.</summary>
        public ConstructionSite2D RestoreConstructionProgress(
            PlacedBuilding2D building,
            float normalizedProgress,
            bool paused = false,
            ConstructionWorkPriority priority = ConstructionWorkPriority.Normal)
        {
            // Returns null when there is no labour to do or the saved progress is already
            // complete, so a finished building gets no site.
            if (building == null || building.Definition == null || building.Definition.ConstructionLaborMinutes <= 0f
                || normalizedProgress >= 1f)
            {
                return null;
            }
            // An existing site is reconfigured instead of adding a second one.
            ConstructionSite2D site = building.GetComponent<ConstructionSite2D>();
            if (site == null)
            {
                site = building.gameObject.AddComponent<ConstructionSite2D>();
            }
            // The progress is clamped to 0–1, and the work board is looked up in the scene each
            // call and may be absent.
            site.Configure(building, Mathf.Clamp01(normalizedProgress), FindAnyObjectByType<VillageWorkBoard2D>(), paused, priority);
            return site;
        }

        /// <summary>Enables or disables the player distance limit for placement.</summary>
        public void SetPlayerDistanceRestriction(bool restricted)
        {
            restrictToPlayerDistance = restricted;
        }

        public bool TryPlace(BuildingDefinition definition, Vector2Int anchor, out PlacedBuilding2D placedBuilding,
            out string reason, int rotation = -1)
        {
            placedBuilding = null;
            if (!CanPlace(definition, anchor, out reason))
            {
                return false;
            }
            // Gates default to the orientation inferred at their target cell; an explicit
            // rotation overrides it.
            return TryCreateBuilding(definition, anchor, spendResources: true, restoredInstanceId: null,
                restoredRotation: rotation >= 0 ? rotation : (definition.BuildingId == "building_pasture_gate" && LivestockGate2D.InferVertical(buildGrid, anchor) ? 90 : 0),
                out placedBuilding, out reason);
        }

        /// <summary>
        /// Restore without rule checks or payment; a new instance id comes from configuration and
        /// the gate rotation is inferred as in TryPlace.
        /// </summary>
        public bool TryRestore(BuildingDefinition definition, Vector2Int anchor, out PlacedBuilding2D placedBuilding, out string reason)
        {
            placedBuilding = null;
            if (definition == null || definition.Prefab == null || buildGrid == null)
            {
                reason = Localization.GameLocalization.Get("build.status.data_missing");
                return false;
            }
            return TryCreateBuilding(definition, anchor, spendResources: false, restoredInstanceId: null,
                restoredRotation: definition.BuildingId == "building_pasture_gate" && LivestockGate2D.InferVertical(buildGrid, anchor) ? 90 : 0, out placedBuilding, out reason);
        }

        /// <summary>
        /// Restore with the saved instance id and the saved rotation in degrees, used as given.
        /// </summary>
        public bool TryRestore(BuildingDefinition definition, Vector2Int anchor, string instanceId, int rotation,
            out PlacedBuilding2D placedBuilding, out string reason)
        {
            placedBuilding = null;
            if (definition == null || definition.Prefab == null || buildGrid == null)
            {
                reason = "Building data is missing.";
                return false;
            }
            return TryCreateBuilding(definition, anchor, spendResources: false, restoredInstanceId: instanceId,
                restoredRotation: rotation, out placedBuilding, out reason);
        }

        public bool TryRemove(PlacedBuilding2D building, out string reason)
        {
            if (building == null || !building.IsRegistered)
            {
                reason = Localization.GameLocalization.Get("build.status.no_demolish");
                return false;
            }

            // A pen that holds sheep or takes part in a transfer cannot be demolished, so no
            // animals are left without a building.
            LivestockPen2D pen = building.GetComponent<LivestockPen2D>();
            if (pen != null && (pen.State.sheep.Count > 0 || LivestockTransfers.Involved(pen.State.buildingId)))
            {
                reason = Localization.GameLocalization.Get("sheep.no_demolish");
                return false;
            }
            foreach (ProductionWorkstation2D station in building.GetComponentsInChildren<ProductionWorkstation2D>(true))
            {
                // Any order that still has a batch or an unresolved payment blocks demolition,
                // checked across child stations including inactive ones.
                if (station.Queue.Orders.Any(order => order.batch != null || order.unresolvedLegacyPayment))
                {
                    reason = Localization.GameLocalization.Get("production.cancel_before_demolish");
                    return false;
                }
            }

            if (building.Improvement?.IsUpgrading == true)
            {
                reason = Localization.GameLocalization.Get("improvement.cancel_first");
                return false;
            }

            LivestockPen2D fodderPen = building.GetComponent<LivestockPen2D>();
            // Returning hay may fail; demolition is then refused before anything changes.
            if (fodderPen != null && !LivestockHusbandry.RecoverLegacyHay(fodderPen.State, inventory))
            {
                reason = Localization.GameLocalization.Get("sheep.fodder_busy");
                return false;
            }

            building.GetComponent<ConstructionSupplyTrip2D>()?.CancelTrips();
            // The building is deactivated and counted out before the refund, so Removed listeners
            // already see it gone from play.
            building.gameObject.SetActive(false);
            PlacedBuildingCount = Mathf.Max(0, PlacedBuildingCount - 1);
            BuildingRemoved?.Invoke(building);

            bool refunded = true;
            // Founding-camp buildings are refunded through the camp; others return their costs
            // to the player's inventory.
            if (SettlementFoundingCamp.HasConstruction(building))
            {
                SettlementFoundingCamp.RefundConstruction(building);
            }
            else if (inventory != null && building.Definition != null)
            {
                foreach (ItemAmount amount in building.Definition.Costs)
                {
                    if (amount.item != null && amount.quantity > 0)
                    {
                        // A single failed add makes the message the partial-refund one; demolition
                        // still succeeds and what did not fit is not returned.
                        refunded &= inventory.TryAdd(amount.item, amount.quantity);
                    }
                }
            }
            // Unity defers Destroy to the end of the frame, so the definition is still readable
            // for the message below.
            UnityEngine.Object.Destroy(building.gameObject);
            reason = refunded
                ? Localization.GameLocalization.Format("build.status.removed", building.Definition.DisplayName)
                : Localization.GameLocalization.Format("build.status.removed_partial", building.Definition.DisplayName);
            return true;
        }

        public bool CanBeginRelocation(PlacedBuilding2D building, out string reason)
        {
            // Sheep-holding or transferring pens are blocked here too, matching the rule for
            // demolition.
            LivestockPen2D pen = building == null ? null : building.GetComponent<LivestockPen2D>();
            if (building == null || building.Definition == null || buildGrid == null
                || (pen != null && (pen.State.sheep.Count > 0 || LivestockTransfers.Involved(pen.State.buildingId))))
            {
                reason = Localization.GameLocalization.Get("build.status.no_move");
                return false;
            }
            reason = null;
            return true;
        }

        public bool CanRelocate(PlacedBuilding2D building, Vector2Int anchor, out string reason)
        {
            if (!CanBeginRelocation(building, out reason))
            {
                return false;
            }
            // The building must already be lifted, meaning deactivated, before it can be set down;
            // an active one means no move has begun.
            if (building.gameObject.activeSelf)
            {
                reason = Localization.GameLocalization.Get("build.status.select_move");
                return false;
            }
            // Whether the building is operational is passed on, negated, to the grid check.
            return buildGrid.CanPlace(building.Definition, anchor, out reason, !building.IsOperational);
        }

        public bool TryRelocate(PlacedBuilding2D building, Vector2Int anchor, out string reason)
        {
            if (!CanRelocate(building, anchor, out reason))
            {
                return false;
            }
            Vector2 center = buildGrid.GetPlacementCenter(anchor, building.Definition.Footprint);
            // ReactivateAt may still refuse the cell, and then the building stays lifted.
            if (!building.ReactivateAt(anchor, center))
            {
                reason = Localization.GameLocalization.Get("build.status.no_new_cell");
                return false;
            }
            reason = Localization.GameLocalization.Format("build.status.moved", building.Definition.DisplayName);
            try
            {
                BuildingMoved?.Invoke(building);
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception, this);
            }
            return true;
        }

        private bool TryCreateBuilding(BuildingDefinition definition, Vector2Int anchor, bool spendResources,
            string restoredInstanceId, int restoredRotation, out PlacedBuilding2D placedBuilding, out string reason)
        {
            placedBuilding = null;
            // The instance is centred on the footprint, not on the anchor cell, and rotated about
            // the z axis only.
            Vector2 center = buildGrid.GetPlacementCenter(anchor, definition.Footprint);
            GameObject instance = null;
            try
            {
                instance = Instantiate(definition.Prefab, center, Quaternion.Euler(0f, 0f, restoredRotation),
                    buildingParent);
                // The name suffix is the next count, e.g. the third building becomes "Name_3";
                // after removals such suffixes can repeat.
                instance.name = $"{definition.DisplayName}_{PlacedBuildingCount + 1}";
                placedBuilding = instance.GetComponent<PlacedBuilding2D>();
                if (placedBuilding == null)
                {
                    // Prefabs without the component get one added, so every created building can
                    // be configured.
                    placedBuilding = instance.AddComponent<PlacedBuilding2D>();
                }
                // Configuration failing, for example when the cells can't be claimed, discards the
                // instance before any payment is taken.
                if (!placedBuilding.Configure(definition, buildGrid, anchor, navigationGrid, restoredInstanceId))
                {
                    DiscardInstance(instance);
                    placedBuilding = null;
                    reason = Localization.GameLocalization.Get("build.status.no_cell");
                    return false;
                }
            }
            catch (System.Exception exception)
            {
                // Exceptions during instantiation or configuration also discard the partial
                // instance and are logged.
                DiscardInstance(instance);
                placedBuilding = null;
                reason = Localization.GameLocalization.Get("build.status.create_failed");
                Debug.LogException(exception, this);
                return false;
            }

            // Payment happens only after configuration succeeded, so a failed creation never costs
            // the player goods; during the founding camp nothing is charged.
            if (spendResources
                && !SettlementFoundingCamp.Active
                && definition.Costs.Count > 0)
            {
                if (inventory == null || !inventory.TryConsume(definition.Costs))
                {
                    // Payment failed after creation; discard the new instance.
                    DiscardInstance(instance);
                    placedBuilding = null;
                    reason = Localization.GameLocalization.Get("build.status.payment_failed");
                    return false;
                }
            }
            // Only new placements get a construction site, starting at zero progress; restored
            // buildings get theirs through RestoreConstructionProgress from the caller. During the
            // camp the building is registered with the camp first.
            if (spendResources && definition.ConstructionLaborMinutes > 0f)
            {
                if (SettlementFoundingCamp.Active)
                {
                    SettlementFoundingCamp.RegisterConstruction(placedBuilding);
                }
                RestoreConstructionProgress(placedBuilding, 0f);
            }
            // The count rises only once every step above has succeeded.
            PlacedBuildingCount++;
            reason = spendResources
                ? Localization.GameLocalization.Format("build.status.placed", definition.DisplayName)
                : Localization.GameLocalization.Format("build.status.restored", definition.DisplayName);
            try
            {
                // The building is already placed and paid for, so a throwing listener is logged
                // rather than undoing it.
                BuildingPlaced?.Invoke(placedBuilding);
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception, this);
            }
            return true;
        }

        private bool IsWithinPlacementDistance(Vector2 center)
        {
            // With no player assigned every position passes; otherwise, e.g., a player at (0,0)
            // and a centre at (3,4) give distance 5, which passes the default limit of 7.
            return player == null || Vector2.Distance(player.position, center) <= maximumPlacementDistance;
        }

        /// <summary>Hides and destroys a transient placement object once publication has failed.</summary>
        private static void DiscardInstance(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }
            // Deactivating first stops the instance taking part in the rest of the frame, because
            // Destroy only takes effect at the end of it.
            instance.SetActive(false);
            Destroy(instance);
        }
    }
}
