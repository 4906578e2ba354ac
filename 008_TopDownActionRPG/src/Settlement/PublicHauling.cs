/*
 * Indexes loose ground piles into a per-frame spatial grid and uses it to decide when a hauling
 * job is worth publishing, how much storage remains once in-flight reservations are subtracted,
 * and how a carried load absorbs neighbouring stacks. HaulDispatch rebuilds its buckets and
 * per-item reserved totals lazily, at most once per frame unless Invalidate forces it, so every
 * query in one frame sees the same snapshot. HaulRouting checks path reachability and picks a
 * walkable delivery pose, while PublicHauling holds the shared priority, eligibility, capacity and
 * food checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.World.Navigation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Cell buckets over loose stacks. Free storage accounts for loads that reserved piles are already bringing.</summary>
    public sealed class HaulDispatch
    {
        /// <summary>
        /// Cell size equals the merge distance of 2 used below, so any pile within that distance
        /// lies in the same or an adjacent cell and a 3x3 cell scan finds it.
        /// </summary>
        public const float CollectionRadius = 2f;
        public const double SmallLoadWaitMinutes = 30.0;

        private readonly VillageLogisticsService2D logistics;
        private readonly ItemInventory2D stock;
        /// <summary>
        /// Cached across instances; cleared at subsystem registration so a stale reference does not
        /// survive between play sessions.
        /// </summary>
        private static SettlementClock2D clock;
        private readonly Dictionary<Vector2Int, List<GroundItemPile2D>> buckets = new Dictionary<Vector2Int, List<GroundItemPile2D>>();
        private readonly Dictionary<ItemDefinition, long> incoming = new Dictionary<ItemDefinition, long>();
        /// <summary>
        /// Starts at -1, which never equals Time.frameCount, so the first query always builds the
        /// index.
        /// </summary>
        private int indexedFrame = -1;
        public HaulDispatch(VillageLogisticsService2D service, ItemInventory2D inventory) { logistics = service; stock = inventory; }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)] private static void ResetClock() { clock = null; }
        /// <summary>
        /// Absolute minutes at 1440 per day, e.g. day 2 at minute 90 gives 2970; without a clock in
        /// the scene it falls back to the campaign's saved day, hour and minute.
        /// </summary>
        public static double Minute { get { if (clock == null) clock = UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>(); return clock != null ? clock.CurrentDay * 1440.0 + clock.MinuteOfDay : CampaignSession.Settlement.day * 1440.0 + CampaignSession.Settlement.hour * 60 + CampaignSession.Settlement.minute; } }
        internal void Invalidate() { indexedFrame = -1; }
        private static Vector2Int Cell(Vector2 position) => new Vector2Int(Mathf.FloorToInt(position.x / CollectionRadius), Mathf.FloorToInt(position.y / CollectionRadius));
        private void EnsureIndex()
        {
            if (indexedFrame == Time.frameCount) return;
            indexedFrame = Time.frameCount;
            // Lists are emptied rather than removed, so cells keep their allocated lists from
            // frame to frame.
            foreach (List<GroundItemPile2D> list in buckets.Values) list.Clear();
            incoming.Clear();
            foreach (GroundItemPile2D pile in logistics.Piles)
            {
                if (pile == null || !pile.isActiveAndEnabled || pile.Item == null) continue;
                Vector2Int key = Cell(pile.CollectionOrigin);
                if (!buckets.TryGetValue(key, out List<GroundItemPile2D> list)) buckets.Add(key, list = new List<GroundItemPile2D>());
                list.Add(pile);
                // Totals per item the quantity that reserved piles will add to storage, which
                // FreeFor subtracts.
                if (pile.IsReserved) { incoming.TryGetValue(pile.Item, out long old); incoming[pile.Item] = old + pile.ReservedQuantity; }
            }
        }
        private IEnumerable<GroundItemPile2D> Nearby(Vector2 position)
        {
            EnsureIndex(); Vector2Int center = Cell(position);
            // Yields piles from the 3x3 block of cells around the position; callers still apply
            // their own distance test.
            for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) if (buckets.TryGetValue(center + new Vector2Int(x, y), out List<GroundItemPile2D> list)) foreach (GroundItemPile2D pile in list) yield return pile;
        }
        /// <summary>Exact remaining storage, less what reserved piles are already bringing; the owner's own reservation is not counted.</summary>
        public int FreeFor(ItemDefinition item, GroundItemPile2D owner = null)
        {
            if (item == null || stock == null) return 0;
            EnsureIndex(); incoming.TryGetValue(item, out long reserved);
            // Removing the owner's own reservation keeps a pile from blocking itself.
            if (owner != null && owner.isActiveAndEnabled && owner.Item == item && owner.IsReserved) reserved -= owner.ReservedQuantity;
            long limit = stock.IgnoreStorageLimits ? int.MaxValue : item.MaximumStoredQuantity;
            // E.g. limit 100, 60 in stock, 30 reserved of which the owner holds 10: 100 - 60 - 20
            // = 20; a negative result becomes 0.
            return (int)Math.Clamp(limit - stock.GetCount(item) - reserved, 0, int.MaxValue);
        }
        /// <summary>Only publish a job that has a useful load and free storage left for it.</summary>
        public bool CanDispatch(GroundItemPile2D target, VillagerBrain2D worker)
        {
            int capacity = target.CarryingCapacityFor(worker);
            long total = 0; int free = 0;
            foreach (GroundItemPile2D pile in Nearby(target.CollectionOrigin))
                if (pile != null && pile.Item == target.Item && pile.ExpiresOnDay == target.ExpiresOnDay && (pile.CollectionOrigin - target.CollectionOrigin).sqrMagnitude <= 4f && !FoodStorage.Expired(pile.ExpiresOnDay) && logistics.CanMergeAcross(target.CollectionOrigin, pile.CollectionOrigin))
                {
                    // Only stacks nobody is carrying count towards the load; the target itself
                    // passes these tests and is included.
                    if (pile.CarriedQuantity == 0) total += pile.Quantity;
                    // Reserved but not yet carried piles stand for trips already assigned to this
                    // cluster.
                    if (pile.IsReserved && pile.CarriedQuantity == 0) free++;
                }
            // Trips needed, rounded up: 25 items at capacity 10 need 3.
            long needed = Math.Max(1L, (total + capacity - 1L) / capacity);
            if (free >= needed || FreeFor(target.Item) <= 0) return false;
            // With capacity 10, total 25 and one assigned trip, 15 remain, a full load, so it
            // dispatches; with two assigned trips only 5 remain and it waits until the target is
            // 30 minutes old.
            return total - (long)free * capacity >= capacity || Minute - target.CreatedMinute >= SmallLoadWaitMinutes;
        }
        /// <summary>Join nearby compatible stacks while continuing the same single trip to storage.</summary>
        public void TopUp(GroundItemPile2D load, int capacity)
        {
            // Candidates are snapshotted nearest first before any transfer changes quantities.
            foreach (GroundItemPile2D pile in Nearby(load.CollectionOrigin).Where(p => p != null && p != load && p.CanMerge && p.Item == load.Item && p.ExpiresOnDay == load.ExpiresOnDay && (p.CollectionOrigin - load.CollectionOrigin).sqrMagnitude <= 4f).OrderBy(p => (p.CollectionOrigin - load.CollectionOrigin).sqrMagnitude).ToArray())
            {
                int amount = Math.Min(capacity - load.Quantity, pile.Quantity);
                // Stops once the load reaches capacity.
                if (amount <= 0) break;
                if (logistics.CanMergeAcross(load.CollectionOrigin, pile.CollectionOrigin)) pile.TransferTo(load, amount);
            }
        }
    }

    /// <summary>Reachability and delivery pose checks for hauling trips.</summary>
    internal static class HaulRouting
    {
        private static readonly GridPathSearch search = new GridPathSearch();
        public static bool CanReach(DynamicNavigationGrid2D grid, Vector2 from, Vector2 to)
        {
            // Without a grid every target counts as reachable.
            if (grid == null) return true;
            int start = grid.FindNearestWalkableIndex(from, 3), goal;
            if (start < 0 || !grid.TryWorldToIndex(to, out goal) || !grid.IsWalkable(goal)) return false;
            // The search is bounded by the grid size or 16384 steps, whichever is smaller, so a
            // path not found within that budget counts as unreachable.
            search.Begin(grid, start, goal); search.Step(Mathf.Min(grid.CellCount, 16384));
            return search.Success;
        }

        public static bool Delivery(VillageLogisticsService2D logistics, VillageWorkBoard2D board, DynamicNavigationGrid2D grid, VillagerBrain2D worker, bool requireFreePose, Vector2? avoid, out Vector2 point, out Vector2 facing)
        {
            Vector2 target = logistics.DeliveryPosition;
            // Candidates are tested where the navigation body would stand, which is the pose plus
            // this offset, or the pose itself when the worker has no navigation agent.
            Vector2 offset = worker.GetComponent<VillagerNavigationAgent2D>()?.NavigationBodyOffset ?? Vector2.zero;
            return VillageWorkPoseUtility.TryResolvePerimeterPose(target, new Vector2(1.1f, .25f), .4f, .65f,
                worker.transform.position, grid, 3, out point, out facing,
                candidate =>
                {
                    // Rejects poses whose body cell is off the grid or blocked.
                    if (grid != null && (!grid.TryWorldToIndex(candidate + offset, out int index) || !grid.IsWalkable(index))) return false;
                    return !requireFreePose || board.IsWorkPoseAvailable(worker, candidate);
                }, avoid);
        }
    }

    public static class PublicHauling
    {
        public const int Priority = 100;
        public static bool Eligible(VillagerBrain2D worker) => VillagePopulation.CanWork(worker);
        public static int Capacity(int baseCapacity) => SettlementResearch.HaulingCapacity(baseCapacity);
        /// <summary>
        /// False when the catalog fails to load as well as when the item is missing from it.
        /// </summary>
        public static bool IsFood(ItemDefinition item) => item != null && FoodCatalog.Load()?.Contains(item) == true;
    }
}
