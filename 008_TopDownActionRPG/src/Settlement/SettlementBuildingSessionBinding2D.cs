/*
 * Keeps the campaign session's list of placed buildings in step with the buildings in the scene.
 * On Start it hides scene-authored wells and expedition tables and rebuilds saved buildings
 * through the placement service. On a campaign whose buildings were never initialized, it also
 * turns that authored infrastructure into placed buildings and creates founder homes and a farm
 * plot; on every load it may add a founder storehouse, then takes one snapshot. After that,
 * placement service events trigger a new snapshot, with batched changes captured once when the
 * batch completes. The restoring flag blocks captures during restore, and failedRestores carries
 * saved entries that could not be rebuilt into every later snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Buildings.Defense;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// The negative order makes OnEnable and Start run ahead of components left at the default
    /// order of 0.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    [DisallowMultipleComponent]
    public sealed class SettlementBuildingSessionBinding2D : MonoBehaviour
    {
        [SerializeField] private BuildingPlacementService2D placementService;
        [SerializeField] private BuildingDefinition[] knownBuildings = System.Array.Empty<BuildingDefinition>();
        [SerializeField] private BuildingDefinition initialHousing;
        [SerializeField] private Vector2Int[] initialHousingAnchors = System.Array.Empty<Vector2Int>();
        [SerializeField] private BuildingDefinition initialFarmPlot;
        [SerializeField] private Vector2Int initialFarmPlotAnchor;
        [SerializeField] private BuildingDefinition initialStorehouse;
        [SerializeField] private Vector2Int initialStorehouseAnchor;
        /// <summary>
        /// True only while RestoreBuildingsAndMigrateLegacyInfrastructure runs, so events raised by
        /// each TryRestore cannot write a half-restored list into the session.
        /// </summary>
        private bool restoring;
        /// <summary>
        /// Copies of saved states whose definition was missing or whose restore failed; cleared at
        /// the start of each restore and merged back into every capture.
        /// </summary>
        private readonly System.Collections.Generic.List<PlacedBuildingState> failedRestores = new System.Collections.Generic.List<PlacedBuildingState>();

        /// <summary>
        /// Detaches from the previous service before swapping, so its events no longer reach this
        /// component; a null definitions array becomes empty.
        /// </summary>
        public void Configure(BuildingPlacementService2D service, BuildingDefinition[] definitions)
        {
            Unsubscribe();
            placementService = service;
            knownBuildings = definitions ?? System.Array.Empty<BuildingDefinition>();
            Subscribe();
        }

        /// <summary>
        /// Like the other ConfigureInitial methods, this only sets fields that Start reads, so
        /// calling it after Start does not create founder buildings.
        /// </summary>
        public void ConfigureInitialHousing(BuildingDefinition housingDefinition, Vector2Int[] anchors)
        {
            initialHousing = housingDefinition;
            initialHousingAnchors = anchors ?? System.Array.Empty<Vector2Int>();
        }

        public void ConfigureInitialFarmPlot(BuildingDefinition farmPlotDefinition, Vector2Int anchor)
        {
            initialFarmPlot = farmPlotDefinition;
            initialFarmPlotAnchor = anchor;
        }

        public void ConfigureInitialStorehouse(BuildingDefinition storehouseDefinition, Vector2Int anchor)
        {
            initialStorehouse = storehouseDefinition;
            initialStorehouseAnchor = anchor;
        }

        private void OnEnable() => Subscribe();
        /// <summary>
        /// The founding camp is ensured on the grid first because the restore below checks
        /// SettlementFoundingCamp.Active to decide whether founder content is created.
        /// </summary>
        private void Start()
        {
            if (placementService != null)
                SettlementFoundingCamp.Ensure(placementService.BuildGrid);
            RestoreBuildingsAndMigrateLegacyInfrastructure();
        }
        private void OnDisable() => Unsubscribe();

        private void RestoreBuildingsAndMigrateLegacyInfrastructure()
        {
            if (placementService == null)
            {
                return;
            }

            // Initial definitions are appended after knownBuildings, so on a duplicate BuildingId
            // the known entry wins; null definitions and blank ids are dropped.
            Dictionary<string, BuildingDefinition> definitions = knownBuildings
                .Concat(new[] { initialHousing, initialFarmPlot, initialStorehouse })
                .Where(definition => definition != null && !string.IsNullOrWhiteSpace(definition.BuildingId))
                .GroupBy(definition => definition.BuildingId)
                .ToDictionary(group => group.Key, group => group.First());
            // Snapshot of the saved list taken before anything is placed, so the loop works on the
            // state as loaded.
            List<PlacedBuildingState> storedBuildings = CampaignSession.PlacedBuildings.ToList();
            List<LegacyInfrastructure> legacyInfrastructure = FindLegacyInfrastructure();
            // True only when the session reports its placed buildings were never initialized,
            // which is the only case that migrates authored infrastructure and creates founder
            // homes and farm plot.
            bool initializeFounderSite = !CampaignSession.PlacedBuildingsInitialized;
            failedRestores.Clear();
            // Fallback lookup by the fixed id; any definition found this way already came from
            // knownBuildings, so it is in the dictionary too.
            if (initializeFounderSite && initialFarmPlot == null)
                initialFarmPlot = knownBuildings.FirstOrDefault(definition => definition != null && definition.BuildingId == "building_farm_plot");

            restoring = true;
            try
            {
                // Every authored well and table is hidden on every load, not only the first;
                // MigrateLegacyInfrastructure shows again only those it fails to convert.
                foreach (LegacyInfrastructure item in legacyInfrastructure)
                    item.Source.SetActive(false);

                if (initializeFounderSite && !SettlementFoundingCamp.Active)
                {
                    MigrateLegacyInfrastructure(legacyInfrastructure, definitions);
                    CreateInitialHousing();
                    CreateInitialFarmPlot();
                }

                // A null entry is skipped, while an entry with no known definition or a failed
                // restore is cloned into failedRestores so the next capture keeps it.
                foreach (PlacedBuildingState savedBuilding in storedBuildings)
                {
                    if (savedBuilding == null)
                    {
                        continue;
                    }

                    if (!definitions.TryGetValue(savedBuilding.buildingId, out BuildingDefinition definition))
                    {
                        Debug.LogWarning($"Saved building definition is unavailable: {savedBuilding.buildingId}", this);
                        failedRestores.Add(CloneState(savedBuilding));
                        continue;
                    }

                    if (!placementService.TryRestore(
                            definition,
                            new Vector2Int(savedBuilding.x, savedBuilding.y),
                            savedBuilding.instanceId,
                            savedBuilding.rotation,
                            out PlacedBuilding2D restored,
                            out string reason))
                    {
                        failedRestores.Add(CloneState(savedBuilding));
                        Debug.LogWarning($"Could not restore {definition.DisplayName}: {reason}", this);
                    }
                    else
                    {
                        // Improvement state is applied before construction progress, and the
                        // improvement site is bound only after progress, the paused flag and
                        // priority are set; defense health is restored last from its normalized
                        // value.
                        restored.Improvement?.Restore(
                            savedBuilding.improved,
                            savedBuilding.upgrading,
                            savedBuilding.improvementPaidCosts,
                            savedBuilding.improvementLevel);
                        placementService.RestoreConstructionProgress(
                            restored,
                            savedBuilding.constructionProgress,
                            savedBuilding.constructionPaused,
                            (ConstructionWorkPriority)savedBuilding.constructionPriority);
                        restored.Improvement?.BindRestoredSite();
                        restored.GetComponent<DefenseStructure2D>()
                            ?.RestoreNormalized(savedBuilding.healthNormalized);
                    }
                }

                // Runs on every load, not just the first, so a campaign without a placed
                // storehouse gains one unless the founding camp is active.
                if (!SettlementFoundingCamp.Active)
                    EnsureInitialStorehouse();
            }
            finally
            {
                // Reset in finally so an exception during restore cannot leave every later
                // CaptureNow silently skipped.
                restoring = false;
            }

            // A single capture replaces the session list with what is now in the scene plus the
            // failed entries.
            CaptureNow();
        }

        private void CreateInitialHousing()
        {
            if (initialHousing == null || initialHousingAnchors == null) return;
            // When there are fewer anchors than founder families, four anchors are built around
            // the first anchor or the grid centre; for a 64x64 grid with no anchors that gives
            // (32,32), (44,32), (22,32) and (32,42).
            if (initialHousingAnchors.Length < PopulationRules.FounderFamilySizes.Length)
            {
                Vector2Int fallback = initialHousingAnchors.Length > 0
                    ? initialHousingAnchors[0]
                    : placementService.BuildGrid.GridSize / 2;
                initialHousingAnchors = new[]
                {
                    fallback,
                    fallback + new Vector2Int(12, 0),
                    fallback + new Vector2Int(-10, 0),
                    fallback + new Vector2Int(0, 10)
                };
            }
            // Ids are zero-padded to two digits, so the first home is founder_home_01; a failed
            // home is logged and the remaining homes are still attempted.
            for (int i = 0; i < PopulationRules.FounderFamilySizes.Length; i++)
            {
                if (!placementService.TryRestore(initialHousing, initialHousingAnchors[i],
                        $"founder_home_{i + 1:00}", 0, out _, out string reason))
                    Debug.LogWarning($"Could not create founder home {i + 1}: {reason}", this);
            }
        }

        private void CreateInitialFarmPlot()
        {
            if (initialFarmPlot == null) return;
            // Uses a fixed instance id and rotation 0; failure is only logged.
            if (!placementService.TryRestore(initialFarmPlot, initialFarmPlotAnchor,
                    "founder_farm_plot_01", 0, out _, out string reason))
                Debug.LogWarning($"Could not create founder farm plot: {reason}", this);
        }

        private void EnsureInitialStorehouse()
        {
            // Skipped when any active VillageStorehouse2D sits under a PlacedBuilding2D; an
            // authored storehouse without one does not count.
            if (initialStorehouse == null || FindObjectsByType<VillageStorehouse2D>(FindObjectsInactive.Exclude)
                    .Any(storehouse => storehouse != null
                        && storehouse.GetComponentInParent<PlacedBuilding2D>() != null)) return;
            if (!placementService.TryRestore(initialStorehouse, initialStorehouseAnchor,
                    "founder_storehouse_01", 0, out _, out string reason))
                Debug.LogWarning($"Could not create founder storehouse: {reason}", this);
        }

        /// <summary>
        /// Pairs an authored scene object with the building id it becomes and the instance id it
        /// will carry.
        /// </summary>
        private readonly struct LegacyInfrastructure
        {
            public LegacyInfrastructure(GameObject source, string buildingId, string instanceId)
            {
                Source = source;
                BuildingId = buildingId;
                InstanceId = instanceId;
            }

            public GameObject Source { get; }
            public string BuildingId { get; }
            public string InstanceId { get; }
            /// <summary>
            /// Falls back to the world origin when the source object has been destroyed.
            /// </summary>
            public Vector2 Position => Source != null ? (Vector2)Source.transform.position : Vector2.zero;
        }

        /// <summary>
        /// Sorting by name, then x, then y makes the numbering repeatable across loads, so the same
        /// object gets the same id, for example authored_well_000001; objects already under a
        /// PlacedBuilding2D are not counted.
        /// </summary>
        private static List<LegacyInfrastructure> FindLegacyInfrastructure()
        {
            List<LegacyInfrastructure> result = new List<LegacyInfrastructure>();
            int well = 0;
            int expedition = 0;
            foreach (WaterSource2D water in FindObjectsByType<WaterSource2D>(FindObjectsInactive.Exclude)
                         .OrderBy(water => water != null ? water.name : string.Empty)
                         .ThenBy(water => water != null ? water.transform.position.x : 0f)
                         .ThenBy(water => water != null ? water.transform.position.y : 0f))
            {
                if (water == null || water.GetComponentInParent<PlacedBuilding2D>() != null) continue;
                well++;
                result.Add(new LegacyInfrastructure(water.gameObject, "building_well",
                    $"authored_well_{well:000000}"));
            }
            foreach (TopDownActionRPG.Expedition.ExpeditionCommandTable2D table in FindObjectsByType<TopDownActionRPG.Expedition.ExpeditionCommandTable2D>(FindObjectsInactive.Exclude)
                         .OrderBy(table => table != null ? table.name : string.Empty)
                         .ThenBy(table => table != null ? table.transform.position.x : 0f)
                         .ThenBy(table => table != null ? table.transform.position.y : 0f))
            {
                if (table == null || table.GetComponentInParent<PlacedBuilding2D>() != null) continue;
                expedition++;
                result.Add(new LegacyInfrastructure(table.gameObject, "building_expedition_table",
                    $"authored_expedition_table_{expedition:000000}"));
            }
            return result;
        }

        /// <summary>
        /// Runs only on the first initialization; each item that cannot be converted is shown again
        /// so the scene still has it.
        /// </summary>
        private void MigrateLegacyInfrastructure(
            IReadOnlyList<LegacyInfrastructure> legacyInfrastructure,
            IReadOnlyDictionary<string, BuildingDefinition> definitions)
        {
            foreach (LegacyInfrastructure item in legacyInfrastructure)
            {
                // Preset because when the definition lookup fails the || short-circuits and
                // TryRestoreAtWorld never writes reason.
                string reason = "Building definition is missing.";
                if (!definitions.TryGetValue(item.BuildingId, out BuildingDefinition definition)
                    || !placementService.TryRestoreAtWorld(definition, item.Position, item.InstanceId,
                        out _, out reason))
                {
                    item.Source.SetActive(true);
                    Debug.LogWarning($"Could not migrate authored infrastructure {item.Source.name}: {reason}", this);
                }
            }
        }

        /// <summary>
        /// Does nothing while restoring; otherwise builds the full list from inactive as well as
        /// active buildings, keeping those registered or pending relocation that have a definition.
        /// </summary>
        public void CaptureNow()
        {
            if (restoring)
            {
                return;
            }

            List<PlacedBuildingState> buildings = FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Include)
                .Where(building => building != null && (building.IsRegistered || building.IsPendingRelocation)
                    && building.Definition != null)
                .Select(building =>
                {
                    // Rotation comes from the z Euler angle rounded to an integer, so 89.6 degrees
                    // is stored as 90.
                    var state = new PlacedBuildingState(
                        building.InstanceId,
                        building.Definition.BuildingId,
                        building.Anchor.x,
                        building.Anchor.y,
                        Mathf.RoundToInt(building.transform.eulerAngles.z));
                    DefenseStructure2D defense = building.GetComponent<DefenseStructure2D>();
                    // Buildings with no defense or construction site are stored at full health and
                    // full progress (1).
                    state.healthNormalized = defense != null ? defense.NormalizedHealth : 1f;
                    ConstructionSite2D site = building.GetComponent<ConstructionSite2D>();
                    state.constructionProgress = site != null ? site.Progress : 1f;
                    state.improved = building.Improvement?.IsImproved ?? false;
                    state.improvementLevel = building.Improvement?.CompletedLevel ?? 0;
                    state.upgrading = building.Improvement?.IsUpgrading ?? false;
                    state.improvementPaidCosts = building.Improvement?.CapturePaidCosts();
                    state.constructionPaused = site != null && site.IsWorkPaused;
                    state.constructionPriority = site != null ? (int)site.WorkPriority : (int)ConstructionWorkPriority.Normal;
                    return state;
                })
                .ToList();
            // Ordinal set of ids already captured; Add returns false for an id the scene already
            // has or a failed entry already added, so that entry is skipped.
            var capturedIds = buildings
                .Where(building => building != null)
                .Select(building => building.instanceId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(System.StringComparer.Ordinal);
            // A restore failure is not permission to forget a site; it stays in
            // the saved payload until its definition can be restored.
            foreach (PlacedBuildingState unavailable in failedRestores)
            {
                if (unavailable == null || string.IsNullOrWhiteSpace(unavailable.instanceId)
                    || !capturedIds.Add(unavailable.instanceId)) continue;
                // Cloned so the session list and failedRestores never share the same state object.
                buildings.Add(CloneState(unavailable));
            }
            CampaignSession.ReplacePlacedBuildings(buildings);
        }

        /// <summary>
        /// Copies the paid-cost list entry by entry into new CampaignItemState objects; a null
        /// source gives null and a null list stays null.
        /// </summary>
        private static PlacedBuildingState CloneState(PlacedBuildingState source)
        {
            return source == null
                ? null
                : new PlacedBuildingState(source.instanceId, source.buildingId, source.x, source.y, source.rotation)
                {
                    healthNormalized = source.healthNormalized,
                    constructionProgress = source.constructionProgress,
                    improved = source.improved,
                    improvementLevel = source.improvementLevel,
                    upgrading = source.upgrading,
                    improvementPaidCosts = source.improvementPaidCosts
                        ?.Select(x => new CampaignItemState(x.itemId, x.quantity)).ToList(),
                    constructionPaused = source.constructionPaused,
                    constructionPriority = source.constructionPriority
                };
        }

        /// <summary>
        /// While the service is batching changes, per-building captures are skipped; BatchCompleted
        /// calls CaptureNow once instead.
        /// </summary>
        private void CaptureBuildings(PlacedBuilding2D _)
        {
            if (placementService != null && placementService.IsBatchingChanges)
            {
                return;
            }
            CaptureNow();
        }

        /// <summary>
        /// Each handler is removed before it is added, so Subscribe from both OnEnable and
        /// Configure still leaves one handler per event.
        /// </summary>
        private void Subscribe()
        {
            if (placementService == null)
            {
                return;
            }
            placementService.BuildingPlaced -= CaptureBuildings;
            placementService.BuildingPlaced += CaptureBuildings;
            placementService.BuildingRemoved -= CaptureBuildings;
            placementService.BuildingRemoved += CaptureBuildings;
            placementService.BuildingMoved -= CaptureBuildings;
            placementService.BuildingMoved += CaptureBuildings;
            placementService.BuildingChanged -= CaptureBuildings;
            placementService.BuildingChanged += CaptureBuildings;
            placementService.BatchCompleted -= CaptureNow;
            placementService.BatchCompleted += CaptureNow;
        }

        /// <summary>
        /// Called from OnDisable and before Configure swaps services; does nothing when no service
        /// is set.
        /// </summary>
        private void Unsubscribe()
        {
            if (placementService != null)
            {
                placementService.BuildingPlaced -= CaptureBuildings;
                placementService.BuildingRemoved -= CaptureBuildings;
                placementService.BuildingMoved -= CaptureBuildings;
                placementService.BuildingChanged -= CaptureBuildings;
                placementService.BatchCompleted -= CaptureNow;
            }
        }
    }
}
