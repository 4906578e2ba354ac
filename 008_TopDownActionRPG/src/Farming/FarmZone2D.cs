/*
 * Models one farm field as a set of plot members. The field tracks a planned crop, a pause flag
 * and a work priority. It derives counts, yield estimates, farmer rosters and a localized seasonal
 * report from its members' plots. AddPlot and RemoveMember only mark the outline dirty. LateUpdate
 * then rebuilds a world-space outline mesh around the members' grid cells, or only toggles its
 * visibility when FarmPlot2D.SoilRevision changes. Changing the pause flag, priority or crop
 * requests an autosave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Items;
using TopDownActionRPG.Settlement;
using UnityEngine;
using Localized=TopDownActionRPG.Localization.GameLocalization;

namespace TopDownActionRPG.Farming
{
    /// <summary>One logically unbounded, physically modular field with a durable stable id.</summary>
    [DisallowMultipleComponent]
    public sealed class FarmZone2D : MonoBehaviour
    {
        /// <summary>
        /// Used by RecommendedFarmerCount: 25 cells give ceil(25 / 10) = 3 farmers.
        /// </summary>
        public const int MaintainedCellsPerFarmer = 10;

        /// <summary>
        /// The list keeps insertion order for iteration, while memberSet keeps it free of
        /// duplicates; both must be updated together.
        /// </summary>
        private readonly List<FarmZoneMember2D> members=new List<FarmZoneMember2D>();
        private readonly HashSet<FarmZoneMember2D> memberSet=new HashSet<FarmZoneMember2D>();
        /// <summary>
        /// Set by AddPlot and RemoveMember and consumed by FlushBoundary, so several changes in one
        /// frame cost a single mesh rebuild.
        /// </summary>
        private bool boundaryDirty;
        private bool boundarySelected;
        /// <summary>
        /// Holds the FarmPlot2D.SoilRevision seen at the last visibility check; a different value
        /// makes FlushBoundary re-evaluate visibility without rebuilding the mesh.
        /// </summary>
        private int boundarySoilRevision=-1;
        private string zoneId;
        private CropDefinition plannedCrop;
        private bool workPaused;
        private ConstructionWorkPriority workPriority=ConstructionWorkPriority.Normal;
        /// <summary>
        /// Maps each worker to the Time.time when it was last recorded. ActiveFarmerCount uses this
        /// to keep briefly idle farmers counted.
        /// </summary>
        private readonly Dictionary<VillagerBrain2D,float> participants=new Dictionary<VillagerBrain2D,float>();
        private MeshRenderer boundary;
        private Mesh boundaryMesh;
        private Material boundaryMaterial;

        /// <summary>
        /// True when any plot in the loaded scenes has a crop, no residue and growth of at least
        /// 0.6.
        /// </summary>
        public static bool HasCurrentAutumnHarvest { get { return FindObjectsByType<FarmPlot2D>().Any(p=>p.Crop!=null&&!p.HasResidue&&p.GrowthProgress>=0.6f); } }
        public string ZoneId { get { return zoneId??string.Empty; } }
        public CropDefinition PlannedCrop { get { return plannedCrop; } }
        /// <summary>
        /// Taken from the first member that still has a plot; a zone with none yields an empty
        /// list.
        /// </summary>
        public IReadOnlyList<CropDefinition> AvailableCrops { get { return members.FirstOrDefault(member=>member?.Plot!=null)?.Plot.AvailableCrops??Array.Empty<CropDefinition>(); } }
        public bool IsWorkPaused { get { return workPaused; } }
        public ConstructionWorkPriority WorkPriority { get { return workPriority; } }
        public IReadOnlyList<FarmZoneMember2D> Members { get { return members; } }
        public int CellCount { get { return members.Count(member=>member!=null); } }
        public int PreparedCellCount { get { return members.Count(member=>member!=null&&member.Plot!=null&&member.Plot.SoilPrepared); } }
        public int PlantedCellCount { get { return members.Count(member=>member!=null&&member.Plot!=null&&member.Plot.Crop!=null); } }
        public void RecordParticipant(VillagerBrain2D worker) { participants[worker]=Time.time; }
        /// <summary>
        /// Counts distinct assigned workers who are in the Working state and standing at their
        /// current work position, excluding anyone eating or waiting for lunch.
        /// </summary>
        public int WorkingFarmerCount{get{return members.Select(m=>m?.Provider?.AssignedWorker).Where(w=>w!=null&&!w.IsEatingLunch&&!w.IsWaitingForLunch&&w.State==VillagerActivityState.Working&&w.CurrentWorkPosition.HasValue&&w.IsAtWorkPosition(w.CurrentWorkPosition.Value)).Distinct().Count();}}
        public int ActiveFarmerCount
        {
            get
            {
                // A paused zone forgets all participants, so resuming starts from the currently
                // assigned workers only.
                if (workPaused) { participants.Clear(); return 0; }
                var assigned = members.Select(m => m?.Provider?.AssignedWorker).Where(w => w != null).Distinct().ToArray();
                foreach (VillagerBrain2D worker in assigned) RecordParticipant(worker);
                // ToArray snapshots the entries so participants can be removed inside the loop.
                foreach (var entry in participants.ToArray())
                {
                    VillagerBrain2D worker = entry.Key;
                    // Because && binds tighter than ||, an unassigned worker stays counted only
                    // while idle and recorded recently enough. The grace window is max(3, interval
                    // × 2 + 1) seconds: an interval of 0.5 or a missing definition gives 3 s, and
                    // an interval of 2 gives 5 s.
                    bool stillParticipating = worker != null && worker.isActiveAndEnabled
                        && worker.IsAssignedTo(VillageLaborRole.Farmer)
                        && !worker.IsEveningLeisure && !worker.IsReturningHome
                        && (assigned.Contains(worker) || worker.CurrentWorkType == null
                        && Time.time - entry.Value <= Mathf.Max(3f, (worker.Definition?.WorkSearchInterval ?? 0.5f) * 2f + 1f));
                    if (!stillParticipating)
                        participants.Remove(entry.Key);
                }
                return participants.Count;
            }
        }
        /// <summary>Advisory: one hand can manage about ten cells.</summary>
        public int RecommendedFarmerCount { get { return Mathf.CeilToInt(CellCount/(float)MaintainedCellsPerFarmer); } }
        public int EstimatedGrowthDays { get { return plannedCrop?.GrowthDays??0; } }
        /// <summary>
        /// Spreads the season estimate over 28 days: 20 cells with average yield 3 and bonus 1 give
        /// 80 per season and about 2.86 per day.
        /// </summary>
        public float EstimatedDailyYield { get { return plannedCrop==null?0f:CellCount*(plannedCrop.AverageYield+SettlementResearch.HarvestBonus(plannedCrop.CropId))/28f; } }
        public float EstimatedSeasonYield { get { return plannedCrop==null?0f:CellCount*(plannedCrop.AverageYield+SettlementResearch.HarvestBonus(plannedCrop.CropId)); } }
        public string SeasonalReport
        {
            get
            {
                FarmPlot2D[] plots=members.Where(m=>m?.Plot!=null).Select(m=>m.Plot).ToArray();
                FarmPlot2D[] occupied=plots.Where(p=>p.Crop!=null&&!p.HasResidue).ToArray();
                int ready=occupied.Count(p=>p.IsHarvestReady);
                // Only plots with at least 0.6 growth contribute, each using the floored average
                // yield plus research bonus, passed with its progress to SeasonalCropRules.Yield.
                int cartAwaiting=occupied.Sum(p=>p.GrowthProgress<0.6f?0:SeasonalCropRules.Yield(Mathf.FloorToInt(p.Crop.AverageYield)+SettlementResearch.HarvestBonus(p.Crop.CropId),p.GrowthProgress));
                VillageWorkBoard2D board=FindAnyObjectByType<VillageWorkBoard2D>();
                ItemInventory2D store=board?.Stockpile;
                int seeds=plannedCrop?.SeedItem==null?0:(store?.GetCount(plannedCrop.SeedItem)??0);
                int zonedForCrop=FindObjectsByType<FarmZone2D>().Where(z=>z.PlannedCrop==plannedCrop).Sum(z=>z.CellCount);
                SettlementState calendar=CampaignSession.Settlement; var season=SettlementSeasons.At(calendar,calendar.day);
                string roster=Localized.Format("farm.season.planted",string.Join(", ",occupied.GroupBy(p=>p.Crop).Select(g=>g.Key.DisplayName+" "+g.Count())));
                // One hint is chosen in priority order: residue on any plot, winter, autumn from
                // day 3 of the season, spring, and otherwise the no-sowing hint.
                string advice=Localized.Get(plots.Any(p=>p.HasResidue)?"farm.season.residue":season==SettlementSeason.Winter?"season.winter_hint":(season==SettlementSeason.Autumn&&SettlementSeasons.DayInSeason(calendar,calendar.day)>=3)?"farm.season.rush":season==SettlementSeason.Spring?"farm.season.spring":"farm.season.no_sow");
                string report=Localized.Format("farm.season.details",occupied.Length==0?0:Mathf.RoundToInt(occupied.Average(p=>p.GrowthProgress)*100f),occupied.Count(p=>p.NeedsWater),ready,cartAwaiting,Math.Max(0,zonedForCrop-seeds))+"\n"+roster+"\n"+advice;
                // A legacy note is appended when any occupied plot is protected until the current
                // year's autumn or later.
                return report+(occupied.Any(p=>p.SeasonalState.protectedUntilAutumnYear>=SettlementSeasons.Year(calendar,calendar.day))?"\n"+Localized.Get("farm.season.legacy"):string.Empty);
            }
        }

        public int WorkPriorityOffset => workPriority switch
        {
            ConstructionWorkPriority.Low => -20,
            ConstructionWorkPriority.High => 20,
            ConstructionWorkPriority.Urgent => 40,
            _ => 0
        };
        public Bounds WorldBounds
        {
            get
            {
                FarmZoneMember2D first = members.FirstOrDefault(member => member != null);
                // An empty zone reports a unit box at its own position.
                if (first == null) return new Bounds(transform.position, Vector3.one);
                Bounds bounds = first.WorldBounds;
                foreach (FarmZoneMember2D member in members)
                    if (member != null) bounds.Encapsulate(member.WorldBounds);
                return bounds;
            }
        }

        public void Configure(string stableId, CropDefinition crop, bool paused = false, ConstructionWorkPriority priority = ConstructionWorkPriority.Normal)
        {
            // A blank id gets a new "field_" id from a GUID in "N" format; any other id is trimmed
            // and kept, so a stored id stays stable.
            zoneId = string.IsNullOrWhiteSpace(stableId) ? "field_" + Guid.NewGuid().ToString("N") : stableId.Trim();
            plannedCrop = crop;
            // Each member's provider flushes its earned labor before the pause flag and priority
            // are replaced.
            foreach (var member in members) member?.Provider?.FlushEarnedLabor();
            workPaused = paused;
            // Values outside the enum, such as a cast from a stored integer, fall back to Normal.
            workPriority = Enum.IsDefined(typeof(ConstructionWorkPriority), priority) ? priority : ConstructionWorkPriority.Normal;
            EnsureBoundary();
            // Rebuilds at once instead of waiting for the next LateUpdate.
            RefreshBoundary();
        }

        public void AddPlot(FarmPlot2D plot, PlacedBuilding2D building)
        {
            if (plot == null) return;
            FarmZoneMember2D member = plot.GetComponent<FarmZoneMember2D>();
            // Reuses an existing member component, so adding the same plot again rebinds it rather
            // than adding a second component.
            if (member == null) member = plot.gameObject.AddComponent<FarmZoneMember2D>();
            member.Bind(this, plot, building);
            // HashSet.Add returns false for a member already present, so the list holds each
            // member only once.
            if (memberSet.Add(member)) members.Add(member);
            plot.GetComponent<FarmPlotWorkProvider2D>()?.BindZone(this);
            // The first plot's default crop becomes the plan only when none has been set.
            if (plannedCrop == null) plannedCrop = plot.DefaultCrop;
            boundaryDirty = true;
        }

        public void RemoveMember(FarmZoneMember2D member)
        {
            memberSet.Remove(member);
            members.Remove(member);
            boundaryDirty = true;
        }

        /// <summary>Detaches all member references and returns the live ones.</summary>
        internal FarmZoneMember2D[] DetachAllMembers()
        {
            // Null entries are filtered out; because the lists are then empty, RefreshBoundary
            // clears the mesh and hides the renderer.
            var detached=members.Where(member=>member!=null).ToArray();
            members.Clear();
            memberSet.Clear();
            RefreshBoundary();
            return detached;
        }

        public void SetWorkPaused(bool paused)
        {
            // Returning early avoids an autosave request when nothing changes.
            if (workPaused == paused) return;
            workPaused = paused;
            RefreshBoundary();
            CampaignSaveController.RequestAutosave(0.75f);
        }

        public void SetWorkPriority(ConstructionWorkPriority priority)
        {
            if (!Enum.IsDefined(typeof(ConstructionWorkPriority), priority)) priority = ConstructionWorkPriority.Normal;
            workPriority = priority;
            RefreshBoundary();
            CampaignSaveController.RequestAutosave(0.75f);
        }

        public void SetPlannedCrop(CropDefinition crop)
        {
            // Crops not offered by the member plots, or null, are ignored without saving.
            if (crop != null && AvailableCrops.Contains(crop))
            {
                plannedCrop = crop;
                CampaignSaveController.RequestAutosave(0.75f);
            }
        }

        private void OnDestroy()
        {
            // The mesh and material created in EnsureBoundary belong to this zone and are
            // destroyed with it.
            if (boundaryMesh != null) Destroy(boundaryMesh);
            if (boundaryMaterial != null) Destroy(boundaryMaterial);
        }

        private void EnsureBoundary()
        {
            if (boundary != null) return;
            GameObject raster = new GameObject("Field Boundary", typeof(MeshFilter), typeof(MeshRenderer));
            raster.transform.SetParent(transform, false);
            // Vertices are computed in world coordinates from the grid origin, so the child is
            // placed at the world origin.
            raster.transform.position = Vector3.zero;
            boundary = raster.GetComponent<MeshRenderer>();
            boundary.sortingOrder = 31000;
            boundaryMaterial = new Material(Shader.Find("Sprites/Default"));
            boundary.sharedMaterial = boundaryMaterial;
            // UInt32 indices let the mesh exceed 65,535 vertices; each outline edge adds four.
            boundaryMesh = new Mesh { name = "Field cell outline", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            raster.GetComponent<MeshFilter>().sharedMesh = boundaryMesh;
        }

        private void LateUpdate()
        {
            FlushBoundary();
        }

        internal void SetBoundarySelected(bool selected)
        {
            boundarySelected = selected;
            RefreshBoundaryVisibility();
        }

        private void RefreshBoundaryVisibility()
        {
            boundarySoilRevision = FarmPlot2D.SoilRevision;
            if (boundary != null)
                boundary.enabled = members.Count>0 && (boundarySelected || members.Any(member=>member?.Plot!=null&&!member.Plot.SoilPrepared));
        }


        /// <summary>
        /// Runs each LateUpdate: a full rebuild when the zone is dirty, otherwise only a visibility
        /// check when the soil revision has moved.
        /// </summary>
        internal void FlushBoundary() { if (boundaryDirty) RefreshBoundary(); else if (boundarySoilRevision!=FarmPlot2D.SoilRevision) RefreshBoundaryVisibility(); }

        private void RefreshBoundary()
        {
            boundaryDirty = false;
            EnsureBoundary();
            boundaryMesh.Clear();
            RefreshBoundaryVisibility();
            if (members.Count == 0) return;
            // Without a build grid the mesh stays cleared.
            SettlementBuildGrid2D grid = FindAnyObjectByType<SettlementBuildGrid2D>();
            if (grid == null) return;
            // Each member building contributes its grid anchor; duplicate anchors collapse into
            // one cell.
            var anchors = new HashSet<Vector2Int>(members.Where(m => m?.Building != null).Select(m => m.Building.Anchor));
            var vertices = new List<Vector3>(); var triangles = new List<int>(); var colors = new List<Color>();
            var color = workPaused ? new Color(0.55f, 0.55f, 0.55f, 0.9f) : new Color(0.95f, 0.72f, 0.18f, 0.9f);
            const float half = 0.0225f;
            // Draws a segment as a quad 2 × half = 0.045 units wide, shifting both ends along the
            // segment's perpendicular and adding two triangles and four colors.
            void Edge(Vector2 from, Vector2 to)
            {
                Vector2 shift = new Vector2(-(to - from).y, (to - from).x).normalized * half;
                int i = vertices.Count;
                vertices.Add(from - shift); vertices.Add(from + shift); vertices.Add(to + shift); vertices.Add(to - shift);
                triangles.Add(i);triangles.Add(i+1);triangles.Add(i+2);triangles.Add(i);triangles.Add(i+2);triangles.Add(i+3);
                for(int k=0;k<4;k++)colors.Add(color);
            }
            foreach (Vector2Int anchor in anchors)
            {
                float size = grid.CellSize;
                Vector2 min = grid.WorldOrigin + (Vector2)anchor * size;
                Vector2 max = min + Vector2.one * size;
                // An edge is drawn only where the neighbouring cell is outside the zone, so shared
                // interior edges vanish: two adjacent cells produce 6 edges instead of 8.
                bool bottom=!anchors.Contains(anchor+Vector2Int.down), right=!anchors.Contains(anchor+Vector2Int.right), top=!anchors.Contains(anchor+Vector2Int.up), left=!anchors.Contains(anchor+Vector2Int.left);
                if(bottom) Edge(min,new Vector2(max.x,min.y));
                if(right) Edge(new Vector2(max.x,min.y),max);
                if(top) Edge(max,new Vector2(min.x,max.y));
                if(left) Edge(new Vector2(min.x,max.y),min);
            }
            boundaryMesh.SetVertices(vertices);
            boundaryMesh.SetColors(colors);
            boundaryMesh.SetTriangles(triangles,0);
            boundaryMesh.RecalculateBounds();
        }
    }

    /// <summary>
    /// Attached to a plot's object to record the zone, plot and placed building it belongs to;
    /// FarmZone2D reads these back for counts, workers and outline anchors.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FarmZoneMember2D : MonoBehaviour
    {
        public FarmZone2D Zone { get; private set; }
        public FarmPlot2D Plot { get; private set; }
        public PlacedBuilding2D Building { get; private set; }
        public FarmPlotWorkProvider2D Provider { get { return Plot==null?null:Plot.GetComponent<FarmPlotWorkProvider2D>(); } }
        public Bounds WorldBounds
        {
        get
        {
            // Uses the bounds of the plot's child "Soil" sprite, and falls back to a unit box at
            // this object when the plot, child or sprite is missing.
            SpriteRenderer soil=Plot==null?null:Plot.transform.Find("Soil")?.GetComponent<SpriteRenderer>();
            return soil!=null&&soil.sprite!=null?soil.bounds:new Bounds(transform.position,Vector3.one);
        }
        }

        public void Bind(FarmZone2D zone, FarmPlot2D plot, PlacedBuilding2D building)
        {
            Zone = zone;
            Plot = plot;
            Building = building;
        }
    }
}
