/*
 * Manages farm fields as zones of one-cell farm buildings placed on the settlement build grid. A
 * field request snaps two points to grid cells, walks the rectangle between them, and places a
 * farm building on each placeable cell, adding its plot to a new or given zone. This runs either
 * at once or spread over frames by Update, in slices of at most 64 cells or about 3 ms. Only one
 * queued plan exists at a time, and each synchronous call that edits zones finishes it first.
 * Configure must run before planning, because CreatePlan returns null without the grid, the
 * placement service and the farm definition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace TopDownActionRPG.Farming
{
    [DisallowMultipleComponent]
    public sealed class FarmZoneManager2D : MonoBehaviour
    {
        /// <summary>
        /// Zones are keyed by ZoneId. Callers that pass a zone in are checked against the instance
        /// stored under its id, so a zone not held here is rejected.
        /// </summary>
        private readonly Dictionary<string, FarmZone2D> zones = new Dictionary<string, FarmZone2D>();
        private Settlement.SettlementBuildGrid2D grid;
        private Settlement.BuildingPlacementService2D placement;
        private Settlement.BuildingDefinition farmDefinition;
        private Transform zoneRoot;
        /// <summary>
        /// This is the plan being worked across frames, or null when idle.
        /// </summary>
        private FieldPlan pendingPlan;

        public bool IsPlanning { get { return pendingPlan != null; } }
        /// <summary>
        /// Covers the whole slice, including the boundary flush and EndBatchChanges.
        /// </summary>
        internal double LastPlanningSliceMilliseconds { get; private set; }

        private void Update()
        {
            if (pendingPlan == null)
            {
                return;
            }
            FieldPlan plan = pendingPlan;
            // RunPlanSlice returns true only once the cell enumerator is exhausted. Until then the
            // plan stays pending and resumes next frame where the enumerator stopped.
            if (!RunPlanSlice(plan, 3d, 64))
            {
                return;
            }
            // The plan is cleared before FinishPlan, so the completion callback can queue another
            // field.
            pendingPlan = null;
            FinishPlan(plan);
        }

        private void OnDisable()
        {
            // Disabling drops the queued plan without FinishPlan. Its callback does not run, and a
            // zone already created keeps the plots placed so far.
            pendingPlan?.Cells.Dispose();
            pendingPlan = null;
        }

        public bool QueueField(Vector2 start, Vector2 end, CropDefinition crop, FarmZone2D target, Action<FarmZone2D, int> completed)
        {
            // While a plan is pending, a new request is refused rather than replacing it.
            if (pendingPlan != null) { return false; }
            pendingPlan = CreatePlan(start, end, crop, target);
            if (pendingPlan == null) { return false; }
            pendingPlan.Completed = completed;
            return true;
        }

        public void CompletePlanning()
        {
            if (pendingPlan == null) { return; }
            // Clearing pending first means calls made from the callback see no plan. The remaining
            // cells then run with no time or count limit.
            FieldPlan plan = pendingPlan; pendingPlan = null;
            RunPlanSlice(plan, double.PositiveInfinity, int.MaxValue);
            FinishPlan(plan);
        }

        public IReadOnlyCollection<FarmZone2D> Zones { get { return zones.Values; } }

        public void Configure(Settlement.SettlementBuildGrid2D buildGrid, Settlement.BuildingPlacementService2D placementService, Settlement.BuildingDefinition definition)
        {
            grid = buildGrid; placement = placementService; farmDefinition = definition;
            // The root is made once, so repeated Configure calls keep the same parent.
            if (zoneRoot == null)
            {
                GameObject object_ = new GameObject("Farm Fields");
                object_.transform.SetParent(transform, false);
                zoneRoot = object_.transform;
            }
        }

        public int PlanField(Vector2 start, Vector2 end)
        {
            int created;
            PlanField(start, end, out created, out _);
            return created;
        }

        public FarmZone2D PlanField(Vector2 start, Vector2 end, out int created, out int merged)
        {
            // This overload never merges, so merged is always 0.
            merged = 0;
            CropCatalog catalog = CropCatalog.Load();
            // The catalog's first crop is used. If the catalog is missing or empty, crop is null
            // and CreatePlan returns null, giving 0 and null.
            return PlanField(start, end, catalog?.Crops.FirstOrDefault(), null, out created);
        }

        public FarmZone2D PlanField(Vector2 start, Vector2 end, CropDefinition crop, FarmZone2D target, out int created)
        {
            // Finishes any queued plan first, so two plans never share the grid at once.
            CompletePlanning();
            created = 0;
            FieldPlan plan = CreatePlan(start, end, crop, target);
            if (plan == null) { return null; }
            RunPlanSlice(plan, double.PositiveInfinity, int.MaxValue);
            FinishPlan(plan);
            created = plan.Created;
            return plan.Zone;
        }

        private FieldPlan CreatePlan(Vector2 start, Vector2 end, CropDefinition crop, FarmZone2D target)
        {
            if (!Settlement.ResearchProgression.CanGrow(crop) || grid == null || placement == null || farmDefinition == null || crop == null) { return null; }
            // A target must be the very instance registered under its ZoneId. A destroyed or
            // unregistered zone makes the request fail.
            if (target != null
                && (!zones.TryGetValue(target.ZoneId, out FarmZone2D current) || current != target))
            {
                return null;
            }
            // Area is lazy, so snapping and cell generation happen as slices call MoveNext.
            return new FieldPlan { Cells = Area(start, end).GetEnumerator(), Crop = crop, Zone = target };
        }

        private bool RunPlanSlice(FieldPlan plan, double milliseconds, int maximumCells)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            bool complete = false;
            int processed = 0;
            // Placement changes are batched, and the batch always ends in the finally block below.
            placement.BeginBatchChanges();
            try
            {
                // The limits are checked before each cell, so one cell's work can run past the
                // time budget. For example, at 64 cells per slice, a 20x20 drag of 400 cells needs
                // at least 7 frames.
                while (processed < maximumCells && stopwatch.Elapsed.TotalMilliseconds < milliseconds)
                {
                    if (!plan.Cells.MoveNext()) { complete = true; break; }
                    processed++;
                    Vector2Int anchor = plan.Cells.Current;
                    // A cell that fails CanPlace still counts toward maximumCells.
                    if (!grid.CanPlace(farmDefinition, anchor, out _)) { continue; }
                    // The zone is made on the first placeable cell, so a drag over no free cell
                    // creates no zone.
                    if (plan.Zone == null) { plan.Zone = CreateZone(Campaign.CampaignSession.AllocateRuntimeId("field"), plan.Crop, false, Settlement.ConstructionWorkPriority.Normal); }
                    if (!placement.TryRestore(farmDefinition, anchor, Campaign.CampaignSession.AllocateRuntimeId("farmcell"), 0, out Settlement.PlacedBuilding2D created, out _)) { continue; }
                    FarmPlot2D plot = created.GetComponent<FarmPlot2D>();
                    // A building without a FarmPlot2D is removed again and not counted.
                    if (plot == null) { placement.TryRemove(created, out _); continue; }
                    plot.SetSoilPrepared(false);
                    plan.Zone.AddPlot(plot, created);
                    plan.Created++;
                }
            }
            finally
            {
                // The nested try makes EndBatchChanges run even if FlushBoundary throws. Its flag
                // is true only on the final slice of a plan that placed at least one plot.
                try { plan.Zone?.FlushBoundary(); }
                finally { placement.EndBatchChanges(complete && plan.Created > 0); }
                LastPlanningSliceMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            }
            return complete;
        }

        private void FinishPlan(FieldPlan plan)
        {
            plan.Cells.Dispose();
            // A zone can end up empty if every TryRestore failed after it was created. It is then
            // unregistered and destroyed, and the callback receives null.
            if (plan.Zone != null && plan.Zone.CellCount == 0)
            {
                zones.Remove(plan.Zone.ZoneId);
                Destroy(plan.Zone.gameObject);
                plan.Zone = null;
            }
            if (plan.Created > 0)
            {
                GameSave.CampaignSaveController.RequestAutosave(0.75f);
            }
            // The callback gets the zone, or null, and the number of plots placed.
            plan.Completed?.Invoke(plan.Zone, plan.Created);
        }

        public int ShrinkField(FarmZone2D zone, Vector2 start, Vector2 end, out int protectedCrops)
        {
            CompletePlanning();
            protectedCrops = 0;
            // Uses the same identity check as CreatePlan. A foreign zone removes nothing.
            if (zone == null || !zones.TryGetValue(zone.ZoneId, out FarmZone2D current) || current != zone) { return 0; }
            HashSet<Vector2Int> removalCells = new HashSet<Vector2Int>(Area(start, end));
            int removed = 0;
            placement.BeginBatchChanges();
            try
            {
                // The members are copied because RemoveMember changes Members during the loop.
                foreach (FarmZoneMember2D member in zone.Members.ToArray())
                {
                    if (member?.Building == null || !removalCells.Contains(member.Building.Anchor)) { continue; }
                    // A plot with a crop and no residue is kept and counted in protectedCrops.
                    if (member.Plot != null && member.Plot.Crop != null && !member.Plot.HasResidue) { protectedCrops++; continue; }
                    // A member leaves the zone only if its building was actually removed.
                    if (placement.TryRemove(member.Building, out _))
                    {
                        zone.RemoveMember(member);
                        removed++;
                    }
                }
            }
            finally { zone.FlushBoundary(); placement.EndBatchChanges(true); }
            if (zone.CellCount == 0) { zones.Remove(zone.ZoneId); Destroy(zone.gameObject); }
            if (removed > 0)
            {
                GameSave.CampaignSaveController.RequestAutosave(0.75f);
            }
            return removed;
        }

        private IEnumerable<Vector2Int> Area(Vector2 start, Vector2 end)
        {
            // The rectangle includes both ends in either drag direction and is clamped to the
            // grid, row by row. For example, snapped points (5,2) and (3,-1) on a 10x10 grid give
            // y 0..2 and x 3..5, which is 9 cells. A rectangle lying fully outside the grid yields
            // nothing.
            Vector2Int first = grid.SnapAnchor(start, Vector2Int.one);
            Vector2Int second = grid.SnapAnchor(end, Vector2Int.one);
            for (int y = Mathf.Max(0, Mathf.Min(first.y, second.y)); y <= Mathf.Min(grid.GridSize.y - 1, Mathf.Max(first.y, second.y)); y++)
                for (int x = Mathf.Max(0, Mathf.Min(first.x, second.x)); x <= Mathf.Min(grid.GridSize.x - 1, Mathf.Max(first.x, second.x)); x++)
                    yield return new Vector2Int(x, y);
        }

        public bool RemoveZone(FarmZone2D zone)
        {
            CompletePlanning();
            // Removal is by ZoneId. An unknown id returns false and changes nothing.
            if (zone == null || !zones.Remove(zone.ZoneId)) { return false; }
            // Members are detached before their buildings are removed. Failed removals are
            // ignored.
            FarmZoneMember2D[] members = zone.DetachAllMembers();
            placement.BeginBatchChanges();
            try
            {
                for (int i = 0; i < members.Length; i++)
                {
                    if (members[i]?.Building != null)
                    {
                        placement.TryRemove(members[i].Building, out _);
                    }
                }
            }
            finally
            {
                placement.EndBatchChanges(true);
            }
            Destroy(zone.gameObject);
            // An autosave is requested even when the zone had no members.
            GameSave.CampaignSaveController.RequestAutosave(0.75f);
            return true;
        }

        public void RestoreZones(IReadOnlyList<Campaign.FarmZoneState> states, IReadOnlyList<Campaign.FarmPlotState> plotStates)
        {
            // Every zone is rebuilt. Old zone objects are destroyed, and their plots are re-added
            // to fresh zones below.
            foreach (FarmZone2D zone in zones.Values) { if (zone != null) { Destroy(zone.gameObject); } }
            zones.Clear();
            // Collects every FarmPlot2D in the scene that has a PlacedBuilding2D on itself or a
            // parent. Plots without one are skipped.
            var plots = FindObjectsByType<FarmPlot2D>().Select(plot => new { Plot = plot, Building = plot.GetComponentInParent<Settlement.PlacedBuilding2D>() }).Where(pair => pair.Building != null).ToArray();
            // Entries with blank keys are dropped. For duplicate keys the last entry wins, and the
            // zone states below follow the same rule.
            Dictionary<string, Campaign.FarmPlotState> plotByInstance = (plotStates ?? Array.Empty<Campaign.FarmPlotState>()).Where(state => state != null && !string.IsNullOrWhiteSpace(state.buildingInstanceId)).GroupBy(state => state.buildingInstanceId).ToDictionary(group => group.Key, group => group.Last());
            Dictionary<string, Campaign.FarmZoneState> stateById = (states ?? Array.Empty<Campaign.FarmZoneState>()).Where(state => state != null && !string.IsNullOrWhiteSpace(state.zoneId)).GroupBy(state => state.zoneId).ToDictionary(group => group.Key, group => group.Last());
            foreach (var pair in plots)
            {
                plotByInstance.TryGetValue(pair.Building.InstanceId, out Campaign.FarmPlotState persistedPlot);
                string zoneId = persistedPlot?.zoneId;
                // A plot with no saved zone gets a zone of its own, named from its building id.
                if (string.IsNullOrWhiteSpace(zoneId)) { zoneId = "legacy_field_" + pair.Building.InstanceId; }
                stateById.TryGetValue(zoneId, out Campaign.FarmZoneState state);
                if (!zones.TryGetValue(zoneId, out FarmZone2D zone))
                {
                    // The first plot added to a zone decides its crop: the saved crop id if the
                    // plot resolves it, otherwise that plot's default.
                    CropDefinition crop = pair.Plot.ResolveCrop(state?.cropId) ?? pair.Plot.DefaultCrop;
                    // The saved priority is used only if it is a defined enum value, otherwise
                    // Normal.
                    zone = CreateZone(zoneId, crop, state?.paused == true, state != null && Enum.IsDefined(typeof(Settlement.ConstructionWorkPriority), state.priority) ? (Settlement.ConstructionWorkPriority)state.priority : Settlement.ConstructionWorkPriority.Normal);
                }
                zone.AddPlot(pair.Plot, pair.Building);
            }
            // Boundaries are flushed once, after all plots have been added.
            foreach (FarmZone2D zone in zones.Values) { zone.FlushBoundary(); }
        }

        public List<Campaign.FarmZoneState> CaptureZones()
        {
            // Only zones with cells are saved. A zone with no planned crop saves an empty crop id.
            return zones.Values.Where(zone => zone != null && zone.CellCount > 0).Select(zone => new Campaign.FarmZoneState { zoneId = zone.ZoneId, cropId = zone.PlannedCrop != null ? zone.PlannedCrop.CropId : string.Empty, paused = zone.IsWorkPaused, priority = (int)zone.WorkPriority, buildingInstanceIds = zone.Members.Where(member => member != null && member.Building != null).Select(member => member.Building.InstanceId).ToList() }).ToList();
        }

        public void EnsureLegacyPlotsBound()
        {
            // If even one plot has no FarmZoneMember2D, all zones are rebuilt from the session's
            // settlement data.
            if (FindObjectsByType<FarmPlot2D>().Any(plot => plot.GetComponent<FarmZoneMember2D>() == null))
            {
                RestoreZones(Campaign.CampaignSession.Settlement.farmZones, Campaign.CampaignSession.Settlement.farmPlots);
            }
        }

        private FarmZone2D CreateZone(string id, CropDefinition crop, bool paused, Settlement.ConstructionWorkPriority priority)
        {
            GameObject object_ = new GameObject("Farm Field - " + id);
            // Zones fall back to the manager as parent if Configure has not made the root.
            object_.transform.SetParent(zoneRoot != null ? zoneRoot : transform, false);
            FarmZone2D zone = object_.AddComponent<FarmZone2D>();
            zone.Configure(id, crop, paused, priority);
            // The indexer replaces any zone already stored under this id without destroying it.
            zones[id] = zone;
            return zone;
        }

        /// <summary>
        /// Holds the progress shared across slices: the cell enumerator, the crop, the zone so far,
        /// the count placed and the callback.
        /// </summary>
        private sealed class FieldPlan
        {
            public IEnumerator<Vector2Int> Cells; public CropDefinition Crop; public FarmZone2D Zone; public int Created; public Action<FarmZone2D, int> Completed;
        }
    }
}
