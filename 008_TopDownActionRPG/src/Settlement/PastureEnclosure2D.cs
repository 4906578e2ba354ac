/*
 * Checks whether a placed pasture sign or animal shelter sits inside a closed, gated enclosure,
 * and manages feeding pigs from village food stores. Refresh flood-fills the build grid outward
 * from the building across eight directions to find the enclosed cells. It then looks for a gate
 * that links that area to a working storehouse and flood-fills the walkable area reached from that
 * gate. Finally it counts usable and grass cells and publishes the results through Valid, Status,
 * WalkableCells and Revision. PigFattening works on a pen's saved state in a fixed order:
 * Normalize repairs the state, Load moves two food units out of stock into cargo, and Deliver
 * consumes that cargo and then calls Clear.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Farming;
using UnityEngine;

namespace TopDownActionRPG.Settlement {
    /// <summary>Derived, transactionless validation of a player-built sheep pasture.</summary>
    public sealed class PastureEnclosure2D : MonoBehaviour {
        public const string SignId = "building_pasture_sign";
        public const string GateId = "building_pasture_gate";
        public const string CoopId = "building_chicken_coop";
        public const string BarnId = "building_pasture_barn";
        private static readonly Vector2Int[] Directions = new[] { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left };
        private static readonly Vector2Int[] FloodDirections = { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left, new(1, 1), new(1, -1), new(-1, 1), new(-1, -1) };
        /// <summary>
        /// A single static cache of obstacle-covered cells, shared by every pasture. It is rebuilt
        /// only when the grid, the navigation object or its NavigationVersion changes.
        /// </summary>
        private static SettlementBuildGrid2D solidGrid; private static DynamicNavigationGrid2D solidNavigation; private static readonly HashSet<Vector2Int> solidCells = new(); private static int solidVersion = -1;
        public int Revision { get; private set; }
        private readonly HashSet<Vector2Int> interior = new();
        private readonly List<Vector2Int> available = new();
        private readonly AnimalHabitat foodHabitat = new();
        private int navigationVersion = -1, occupancyVersion = -1;
        private float refreshAt;
        public Vector2 WorkPoint { get; private set; }
        public bool Valid { get; private set; }
        public int GrassCells { get; private set; } public int UsableCells { get; private set; }
        public IReadOnlyList<Vector2Int> WalkableCells => available; public string Status { get; private set; } = "pasture.open";
        private static bool IsShelter(PlacedBuilding2D b) => b != null && b.Definition.BuildingId is CoopId or BarnId;
        public static bool IsSolidBoundary(PlacedBuilding2D b) => b && b.IsRegistered && b.IsOperational && !IsShelter(b) && (b.Definition.BlocksMovement || b.GetComponent<Buildings.Fences.ConnectableBarrier2D>());
        /// <summary>
        /// Compares the numeric suffix after the last underscore when both ids have one, so "p_9"
        /// counts as older than "p_12". If either suffix is not a number, it falls back to an
        /// ordinal string comparison.
        /// </summary>
        private static bool Older(string a, string b) => long.TryParse(a[(a.LastIndexOf('_') + 1)..], out var x) && long.TryParse(b[(b.LastIndexOf('_') + 1)..], out var y) ? x < y : string.CompareOrdinal(a, b) < 0;
        private void RefreshSolidCells(SettlementBuildGrid2D grid, DynamicNavigationGrid2D navigation) {
            if (solidGrid == grid && solidNavigation == navigation && solidVersion == navigation.NavigationVersion) return;
            solidGrid = grid; solidNavigation = navigation; solidVersion = navigation.NavigationVersion; solidCells.Clear();
            foreach (var obstacle in navigation.RegisteredObstacles) {
                if (obstacle == null || !obstacle.isActiveAndEnabled) continue;
                var bounds = obstacle.WorldBounds; float size = grid.CellSize;
                // Keeps only the cells whose centres lie inside the obstacle bounds, clamped to
                // the grid. For example, with origin 0, size 1 and x bounds 2.2 to 4.8, left is
                // ceil(1.7)=2 and right is floor(4.3)=4, so cells 2 to 4 are marked.
                int left = Mathf.Max(0, Mathf.CeilToInt((bounds.min.x - grid.WorldOrigin.x) / size - 0.5f));
                int right = Mathf.Min(grid.GridSize.x - 1, Mathf.FloorToInt((bounds.max.x - grid.WorldOrigin.x) / size - 0.5f));
                int bottom = Mathf.Max(0, Mathf.CeilToInt((bounds.min.y - grid.WorldOrigin.y) / size - 0.5f));
                int top = Mathf.Min(grid.GridSize.y - 1, Mathf.FloorToInt((bounds.max.y - grid.WorldOrigin.y) / size - 0.5f));
                for (int y = bottom; y <= top; y++) for (int x = left; x <= right; x++) solidCells.Add(new Vector2Int(x, y));
            }
        }

        public void Refresh(bool force = false) {
            var grid = FindAnyObjectByType<SettlementBuildGrid2D>(); var navigation = FindAnyObjectByType<DynamicNavigationGrid2D>(); var own = GetComponent<PlacedBuilding2D>();
            if (grid == null || navigation == null || own == null || !own.IsRegistered) return;
            // Unless forced, a refresh runs only once a second has passed or when navigation or
            // occupancy has changed.
            if (!force && Time.unscaledTime < refreshAt && navigationVersion == navigation.NavigationVersion && occupancyVersion == grid.OccupancyVersion) return;
            // Clears all earlier results before recomputing, so any early return leaves the
            // pasture invalid with the status set at that point.
            refreshAt = Time.unscaledTime + 1f; Revision++; navigationVersion = navigation.NavigationVersion; occupancyVersion = grid.OccupancyVersion; Valid = false; UsableCells = GrassCells = 0; interior.Clear(); available.Clear(); Status = "pasture.open";
            if (!own.IsOperational) { Status = "sheep.building"; return; }
            bool shelter = IsShelter(own); if (!shelter) RefreshSolidCells(grid, navigation);
            // The flood uses diagonal steps, so a wall with only a diagonal gap still leaks. Gates
            // are collected but not entered.
            var queue = new Queue<Vector2Int>(); queue.Enqueue(own.Anchor); interior.Add(own.Anchor);
            var gates = new HashSet<PlacedBuilding2D>();
            while (queue.Count > 0) {
                var c = queue.Dequeue();
                foreach (var d in FloodDirections) {
                    var n = c + d;
                    // Reaching the grid edge means the area is not enclosed, so the refresh stops
                    // with the status "pasture.open".
                    if (n.x < 0 || n.y < 0 || n.x >= grid.GridSize.x || n.y >= grid.GridSize.y) return;
                    if (grid.TryGetOccupant(n, out var occupant) && occupant.IsRegistered && occupant.IsOperational && occupant.Definition.BuildingId == GateId) { gates.Add(occupant); continue; }
                    // A cell acts as a wall if it is an operational solid building (a shelter
                    // counts only fences as walls). For a sign pasture, any obstacle-covered cell
                    // not occupied by a shelter also counts.
                    if (IsSolidBoundary(occupant) && (!shelter || occupant.GetComponent<Buildings.Fences.ConnectableBarrier2D>()) || !shelter && !IsShelter(occupant) && solidCells.Contains(n)) continue;
                    if (interior.Add(n)) queue.Enqueue(n);
                }
            }
            // When an older operational pasture has its anchor in this same interior, this one
            // yields and reports a duplicate.
            foreach (var p in FindObjectsByType<PastureEnclosure2D>()) { var o = p.GetComponent<PlacedBuilding2D>(); if (o && o != own && o.IsRegistered && o.IsOperational && interior.Contains(o.Anchor) && Older(o.InstanceId, own.InstanceId)) { Status = "pasture.duplicate"; return; } }
            Status = gates.Count == 0 ? "pasture.no_gate" : "pasture.blocked_gate";
            if (gates.Count == 0) return;
            var storehouse = FindObjectsByType<VillageStorehouse2D>().FirstOrDefault(x => { var owner = x.GetComponentInParent<PlacedBuilding2D>(); return owner is not null && owner.IsRegistered && owner.IsOperational; });
            if (!storehouse) { Status = "pasture.no_warehouse"; return; }
            // The result is used below as a set of navigation indices that can be reached from the
            // storehouse delivery point.
            var storageAccess = WildCropSourceService2D.Reachable(navigation, storehouse.DeliveryPosition);
            bool WalkableCell(Vector2Int c) { int i; return navigation.TryWorldToIndex(grid.GetPlacementCenter(c, Vector2Int.one), out i) && navigation.IsWalkable(i); }
            bool Touches(Vector2Int cell) => Directions.Any(d => grid.TryGetOccupant(cell + d, out var occupant) && occupant == own);
            Vector2Int? gateCell = null; bool sealedGate = false;
            // Gates are sorted by id so the same gate is chosen on every refresh.
            foreach (var gate in gates.OrderBy(g => g.InstanceId)) {
                if (!WalkableCell(gate.Anchor)) continue;
                foreach (var direction in Directions) {
                    var toward = gate.GetComponent<LivestockGate2D>();
                    // Skips directions the gate itself connects along, such as fence runs, so that
                    // inside and outside are tested only across the opening.
                    if (toward != null && toward.ConnectsTo(direction)) continue;
                    var inside = gate.Anchor + direction; var outside = gate.Anchor - direction;
                    if (!interior.Contains(inside) || interior.Contains(outside)) continue;
                    if (!WalkableCell(inside) || !WalkableCell(outside)) continue;
                    // Records that a passable gate exists, so the status can tell an unreachable
                    // gate apart from a blocked one.
                    sealedGate = true;
                    if (navigation.TryWorldToIndex(grid.GetPlacementCenter(outside, Vector2Int.one), out var access) && storageAccess.Contains(access)) { gateCell = inside; break; }
                }
                if (gateCell.HasValue) break;
            }
            // If a passable gate exists but none connects to storage, the status becomes
            // "pasture.disconnected_gate". Otherwise "pasture.blocked_gate" stays.
            if (!gateCell.HasValue) { Status = sealedGate ? "pasture.disconnected_gate" : Status; return; }
            // The queue is empty at this point and is reused. This second flood moves in four
            // directions over walkable interior cells only.
            var reachable = new HashSet<Vector2Int> { gateCell.Value }; queue.Enqueue(gateCell.Value);
            while (queue.Count > 0) {
                var c = queue.Dequeue(); available.Add(c);
                foreach (var d in Directions) { var n = c + d; if (interior.Contains(n) && WalkableCell(n) && reachable.Add(n)) queue.Enqueue(n); }
            }
            // A sign pasture needs its own anchor to be reachable from the gate. A shelter needs
            // some reachable cell next to it.
            if (!(shelter ? reachable.Any(Touches) : reachable.Contains(own.Anchor))) { Status = shelter ? "pasture.blocked_shelter" : "pasture.blocked_sign"; return; }
            WorkPoint = grid.GetPlacementCenter(gateCell.Value, Vector2Int.one);
            var renderer = FindAnyObjectByType<World.ProceduralTerrainRenderer>();
            var purchasedFields = new HashSet<Vector2Int>(FindObjectsByType<FarmPlot2D>().Select(plot => grid.SnapAnchor(plot.transform.position, Vector2Int.one)));
            foreach (var cell in available) {
                // Cells holding any building other than the sign are not counted as usable.
                if (grid.TryGetOccupant(cell, out var occupant) && occupant.Definition.BuildingId != SignId) continue;
                // Cells under farm plots are excluded, and nothing is counted when no terrain
                // renderer exists.
                if (renderer != null && !purchasedFields.Contains(cell)) UsableCells++;
            }
            foodHabitat.Configure(WorkPoint, navigation, grid, available, Revision, legacy: false);
            // The pasture is marked valid even with no grass, and then the status is
            // "pasture.no_grass".
            GrassCells = renderer != null ? renderer.CountGrass(foodHabitat, new Vector2(0.435f, 0.24f)) : 0; Valid = true; Status = GrassCells == 0 ? "pasture.no_grass" : "pasture.valid";
        }
    }

    /// <summary>Finite, copied food cargo and opt-in fattening. No regeneration or spoilage source.</summary>
    public static class PigFattening {
        public const int FeedAmount = 2, DeliveryMinutes = 30, MaximumExtraMeat = 4;
        public static bool Reserved(LivestockPenState pen, string id) => pen.feedTargetId == id;
        /// <summary>
        /// Drops null, unnamed and non-positive cargo lots. When nothing remains, the feed target
        /// and labor are cleared. Labor is clamped to 0–30 minutes, and each animal's extra meat is
        /// clamped to 0–4.
        /// </summary>
        public static void Normalize(LivestockPenState pen) {
            (pen.feedCargo ??= new()).RemoveAll(l => l == null || string.IsNullOrEmpty(l.itemId) || l.quantity <= 0);
            if (pen.feedCargo.Count == 0) { pen.feedTargetId = null; pen.feedLabor = 0; }
            pen.feedLabor = float.IsFinite(pen.feedLabor) ? Mathf.Clamp(pen.feedLabor, 0, DeliveryMinutes) : 0;
            if (!float.IsFinite(pen.feedX) || !float.IsFinite(pen.feedY)) pen.feedX = pen.feedY = 0;
            foreach (var s in (pen.sheep ?? new()).Where(a => a != null)) { s.extraMeat = Mathf.Clamp(s.extraMeat, 0, MaximumExtraMeat); s.fedOnDay = Mathf.Max(0, s.fedOnDay); }
        }
        /// <summary>
        /// Picks only from pig pens that are enabled, not paused, valid and within capacity. It
        /// skips animals fed today, adults already at maximum meat, the slaughter target and
        /// animals reserved for transfer. Young animals come first, then the youngest by age.
        /// </summary>
        public static LivestockAnimalState Candidate(LivestockPenState pen, int day) => LivestockSpecies.For(pen) == LivestockSpecies.Pig && pen.fatteningEnabled && !pen.paused && pen.pastureValid && pen.sheep.Count <= pen.pastureCapacity
            ? pen.sheep.Where(s => s.fedOnDay < day && (!s.Adult || s.extraMeat < MaximumExtraMeat) && s.id != pen.slaughterId && !LivestockTransfers.Reserved(s.id)).OrderBy(s => s.Adult).ThenBy(s => s.age).FirstOrDefault() : null;
        public static Items.ItemAmount[] Plan(Items.ItemInventory2D stock) {
            // Keeps two food units per household member in reserve. For example, 3 members need at
            // least 8 food in stock before any feed is planned.
            int people = VillageHouseholds.All.Sum(h => h.memberIds.Count) * 2;
            if (stock == null || Food.FoodInventoryService.GetTotalFood(stock) < people + FeedAmount) return System.Array.Empty<Items.ItemAmount>();
            var staples = Food.FoodInventoryService.ResolveFoodItems().Where(i => i.ItemId.StartsWith("produce_", System.StringComparison.Ordinal) && HouseholdDiet.Describe(i.ItemId).staple);
            var plan = Food.FoodInventoryService.Plan(stock, FeedAmount, staples);
            // Returns a plan only when it covers exactly two staple units. Otherwise it returns an
            // empty array.
            return plan.Sum(l => l.quantity) == FeedAmount ? plan : System.Array.Empty<Items.ItemAmount>();
        }
        /// <summary>
        /// The target must already be set in feedTargetId and must match the current candidate. The
        /// feed is removed from stock inside a transaction that fills the cargo with the planned
        /// lots and their expiry days.
        /// </summary>
        public static bool Load(LivestockPenState pen, Items.ItemInventory2D stock, int day) {
            if (pen.feedCargo.Count > 0) return false;
            var sheep = Candidate(pen, day); var feed = Plan(stock);
            if (sheep == null || sheep.id != pen.feedTargetId || feed.Length == 0) return false;
            return stock.TryExchangeTransaction(feed, System.Array.Empty<Items.ItemAmount>(), () => {
                pen.feedCargo = feed.Select(l => new Food.FoodLot { itemId = l.item.ItemId, quantity = l.quantity, expiresOnDay = l.expiresOnDay }).ToList(); return true; });
        }
        public static bool Deliver(LivestockPenState pen, int day) {
            var sheep = pen.sheep.FirstOrDefault(s => s.id == pen.feedTargetId);
            if (sheep == null || pen.feedCargo.Sum(l => l.quantity) != FeedAmount || pen.feedCargo.Any(l => Food.FoodStorage.Expired(l.expiresOnDay))
                || !pen.pastureValid || pen.sheep.Count > pen.pastureCapacity || sheep.fedOnDay >= day) return false;
            // One feeding sets an adult straight to maximum extra meat. A young animal gains two
            // days of age, capped at maturity; for example, age 5 with maturity 6 becomes 6.
            if (sheep.Adult) sheep.extraMeat = MaximumExtraMeat; else sheep.age = System.Math.Min(sheep.maturityDays, sheep.age + FeedAmount);
            sheep.fedOnDay = day; Clear(pen); return true;
        }
        public static void Clear(LivestockPenState pen) { pen.feedCargo.Clear(); pen.feedTargetId = null; pen.feedLabor = 0; }
    }
}
