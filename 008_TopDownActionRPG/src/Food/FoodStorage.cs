/*
 * Keeps a lot-based freshness ledger for the food held in an inventory. Expiry is measured in "age
 * days", and the age-day clock lives in the campaign's FoodStorageState. It only moves forward on
 * calendar days at or after the settlement's season start day. FoodStorage plugs into an inventory
 * as its accounting: it mirrors item counts as lots, consumes the earliest-expiring lots first,
 * and removes expired stock. Advance is the daily driver: it ages the clock, then spoils food in
 * storage, households, the logistics service and workstation queues. Static helpers combine
 * communal and household lots into localized forecasts and reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using UnityEngine;
namespace TopDownActionRPG.Food
{
#pragma warning disable CS0618
    public sealed class FoodStorage : IInventoryAccounting
    {
        /// <summary>
        /// state is the object passed in, not a copy, so every lot change made here writes straight
        /// into it.
        /// </summary>
        readonly ItemInventory2D inventory; readonly FoodStorageState state;
        readonly FoodCatalog catalog;
        /// <summary>
        /// Normalize runs before Reconcile so that invalid saved lots are dropped before the lot
        /// totals are matched to the inventory's real counts.
        /// </summary>
        public FoodStorage(ItemInventory2D target, FoodStorageState saved) { inventory = target; state = saved; catalog = FoodCatalog.Load(); Normalize(state); Reconcile(); }
        public static FoodStorageState State {
            get {
                CampaignState campaign = CampaignSession.State;
                // Creates the state on first access, so callers never see null as long as the
                // campaign state exists.
                return campaign.foodStorage ?? (campaign.foodStorage = new FoodStorageState());
            }
        }
        /// <summary>
        /// Food aging is treated as ready only when the catalog loads and lists an item with id
        /// "ration_dried_vegetables".
        /// </summary>
        public static bool ContentReady { get { FoodCatalog catalog = FoodCatalog.Load(); return catalog != null && catalog.ItemsInConsumptionOrder.Any(x => x.ItemId == "ration_dried_vegetables"); } }
        public static int AgeDay { get { return State.ageDay; } }
        public static int NewExpiry(ItemDefinition item)
        {
            // Returns 0 (no expiry) for items outside the catalog or before content is ready.
            // Otherwise it returns the current age day plus the shelf life, so age 7 with a shelf
            // life of 5 gives 12.
            FoodCatalogEntry entry = ContentReady ? FoodCatalog.Load()?.Find(item) : null;
            return entry == null ? 0 : AgeDay + entry.ShelfLifeDays;
        }
        /// <summary>
        /// An expiry of 0 or less never expires. A lot marked 12 counts as expired once AgeDay
        /// reaches 12.
        /// </summary>
        public static bool Expired(int expiry) { return expiry > 0 && expiry <= AgeDay; }
        public static void Normalize(FoodStorageState saved)
        {
            saved.ageDay = Math.Max(0, saved.ageDay); saved.lastCalendarDay = Math.Max(0, saved.lastCalendarDay); saved.spoiledToday = Math.Max(0, saved.spoiledToday);
            // Drops null, empty, unnamed and non-expiring lots, and copies the rest so the saved
            // list is not shared.
            saved.lots = (saved.lots ?? new List<FoodLot>()).Where(x => x != null && x.quantity > 0 && !string.IsNullOrWhiteSpace(x.itemId) && x.expiresOnDay > 0).Select(x => x.Copy()).ToList();
        }
        /// <summary>
        /// Both Capture and Restore deep-copy, so later edits can't change a stored snapshot.
        /// Restore expects the list that Capture produced.
        /// </summary>
        public object Capture() { return state.lots.Select(x => x.Copy()).ToList(); }
        public void Restore(object snapshot) { state.lots = ((List<FoodLot>)snapshot).Select(x => x.Copy()).ToList(); }
        public void Exchange(IReadOnlyList<ItemAmount> inputs, IReadOnlyList<ItemAmount> outputs)
        {
            // Takes inputs from the earliest-expiring lots first. Taking 5 from 3@10 and 4@12
            // leaves 0@10 and 2@12, and any amount beyond the recorded lots is ignored.
            foreach (ItemAmount amount in inputs ?? Array.Empty<ItemAmount>())
            { int left = amount.quantity; foreach (FoodLot lot in state.lots.Where(x => x.itemId == amount.item?.ItemId).OrderBy(x => x.expiresOnDay).ToArray()) { int take = Math.Min(left, lot.quantity); lot.quantity -= take; left -= take; if (left == 0) break; } }
            state.lots.RemoveAll(x => x.quantity <= 0);
            // Only catalog food with a positive quantity is recorded. It keeps the amount's own
            // expiry when set and otherwise gets a fresh one.
            foreach (ItemAmount amount in outputs ?? Array.Empty<ItemAmount>()) if (amount.quantity > 0) { FoodCatalogEntry entry = catalog?.Find(amount.item); if (entry != null) Add(amount.item.ItemId, amount.quantity, amount.expiresOnDay > 0 ? amount.expiresOnDay : state.ageDay + entry.ShelfLifeDays); }
        }
        /// <summary>
        /// Merges into an existing lot with the same item and expiry, so each item/expiry pair
        /// stays a single lot.
        /// </summary>
        void Add(string id, int quantity, int expiry)
        { FoodLot lot = state.lots.FirstOrDefault(x => x.itemId == id && x.expiresOnDay == expiry); if (lot != null) lot.quantity += quantity; else state.lots.Add(new FoodLot { itemId = id, quantity = quantity, expiresOnDay = expiry }); }
        /// <summary>
        /// Matches each catalog item's lot total to the inventory count. A shortfall becomes one
        /// fresh lot. A surplus is taken from the latest-expiring lots first, so the oldest
        /// recorded stock survives.
        /// </summary>
        public void Reconcile()
        {
            if (catalog == null)
            {
                return;
            }

            foreach (ItemDefinition item in catalog.ItemsInConsumptionOrder)
            {
                // Summed as long so that many large lots cannot overflow.
                long representedQuantity = state.lots.Where(x => x.itemId == item.ItemId).Sum(x => (long)x.quantity);
                int actualQuantity = inventory.GetCount(item);
                if (representedQuantity < actualQuantity)
                {
                    Add(item.ItemId, (int)(actualQuantity - representedQuantity), state.ageDay + catalog.Find(item).ShelfLifeDays);
                }
                else if (representedQuantity > actualQuantity)
                {
                    long removeQuantity = representedQuantity - actualQuantity;
                    // Inventory 5 against lots 3@10 and 4@12 removes 2 from the day-12 lot,
                    // leaving 3@10 and 2@12. Once the surplus reaches 0, each remaining lot loses
                    // nothing.
                    foreach (FoodLot lot in state.lots.Where(x => x.itemId == item.ItemId).OrderByDescending(x => x.expiresOnDay))
                    {
                        int take = (int)Math.Min(removeQuantity, lot.quantity);
                        lot.quantity -= take;
                        removeQuantity -= take;
                    }
                }
            }

            state.lots.RemoveAll(x => x.quantity <= 0);
        }
        /// <summary>
        /// Reports which lots would cover the inputs without changing state, because it works on a
        /// copy. The copy is shared across inputs, so repeated inputs of the same item never count
        /// the same lot twice, and any uncovered remainder is listed with expiry 0.
        /// </summary>
        public ItemAmount[] Receipt(IReadOnlyList<ItemAmount> inputs)
        { List<FoodLot> copy = state.lots.Select(x => x.Copy()).ToList(); List<ItemAmount> removed = new List<ItemAmount>(); foreach (ItemAmount input in inputs) { int left = input.quantity; foreach (FoodLot lot in copy.Where(x => x.itemId == input.item.ItemId).OrderBy(x => x.expiresOnDay)) { int take = Math.Min(left, lot.quantity); if (take > 0) removed.Add(new ItemAmount(input.item, take, lot.expiresOnDay)); lot.quantity -= take; left -= take; } if (left > 0) removed.Add(new ItemAmount(input.item, left, 0)); } return removed.ToArray(); }
        /// <summary>
        /// Returns int.MaxValue when no lot has stock; Description uses that to omit the freshness
        /// line.
        /// </summary>
        public int Earliest(ItemDefinition item) { return state.lots.Where(x => x.itemId == item.ItemId && x.quantity > 0).Select(x => x.expiresOnDay).DefaultIfEmpty(int.MaxValue).Min(); }
        /// <summary>
        /// Groups all lots at or past the age day by item and removes their total from the
        /// inventory. The amount counts as spoiled only when TryRemove succeeds.
        /// </summary>
        public int Spoil()
        {
            int spoiled = 0;
            foreach (IGrouping<string, FoodLot> group in state.lots.Where(x => x.expiresOnDay <= state.ageDay).GroupBy(x => x.itemId).ToArray())
            { ItemDefinition item = CampaignSession.FindItemDefinition(group.Key) ?? catalog.ItemsInConsumptionOrder.FirstOrDefault(x => x.ItemId == group.Key);
              int q = group.Sum(x=>x.quantity); if (item != null && inventory.TryRemove(item, q)) spoiled += q; }
            return spoiled;
        }
        public static void Advance(ItemInventory2D inventory, int calendarDay)
        {
            FoodStorage food = inventory?.Accounting as FoodStorage;
            if (food == null)
            {
                return;
            }

            FoodStorageState state = food.state;
            int winterStartDay = CampaignSession.Settlement.seasonStartDay;
            // The first call only records the day, so no aging happens on it.
            if (state.lastCalendarDay == 0)
            {
                state.lastCalendarDay = calendarDay;
            }

            // Ages by the days elapsed since the later of season start and the last recorded day.
            // With a start of 20, last day 18 and today 22, that adds 2; days before the start add
            // 0, and nothing ages while the start day is 0.
            if (calendarDay > state.lastCalendarDay)
            {
                if (winterStartDay > 0)
                {
                    int elapsedWinterDays = calendarDay - Math.Max(winterStartDay, state.lastCalendarDay);
                    state.ageDay += Math.Max(0, elapsedWinterDays);
                }

                state.lastCalendarDay = calendarDay;
                state.spoiledToday = 0;
            }

            // Spoilage runs on every call, even repeated calls on the same day, and accumulates
            // into spoiledToday.
            state.spoiledToday += food.Spoil();
            foreach (VillageHouseholdState household in VillageHouseholds.All)
            {
                HouseholdSupplies.Normalize(household);
                state.spoiledToday += HouseholdSupplies.RemoveSpoiled(household);
            }

            // Scene lookup; when no logistics service exists, that step is skipped.
            VillageLogisticsService2D domestic = UnityEngine.Object.FindAnyObjectByType<VillageLogisticsService2D>();
            if (domestic != null)
            {
                state.spoiledToday += domestic.RemoveSpoiledFood();
            }

            // Iterates a copy of the active stations while each one's queue is pruned.
            foreach (ProductionWorkstation2D workstation in ProductionWorkstation2D.ActiveStations.ToArray())
            {
                FoodProductionAccounting.DiscardExpired(workstation);
            }
        }
        /// <summary>
        /// Returns an empty string for non-food items. Otherwise it shows the shelf life, the days
        /// left on the earliest lot (floored at 0, omitted with no stock), and a grace note while
        /// the season has not started.
        /// </summary>
        public static string Description(ItemInventory2D inventory, ItemDefinition item)
        { FoodCatalogEntry entry = FoodCatalog.Load()?.Find(item); if (entry == null) return ""; FoodStorage f = inventory?.Accounting as FoodStorage; int days = f != null ? f.Earliest(item) : int.MaxValue; string fresh = days == int.MaxValue ? "" : "\n" + GameLocalization.Format("food.freshness", Math.Max(0, days - AgeDay)); return GameLocalization.Format("food.shelf", entry.ShelfLifeDays) + fresh + (CampaignSession.Settlement.seasonStartDay <= 0 ? "\n" + GameLocalization.Get("food.grace") : ""); }

        public static FoodReserveEstimate Forecast(int dailyDemand, int horizonDays = 0)
        {
            // A positive horizonDays overrides the season-derived reserve horizon.
            int winterDays = horizonDays > 0 ? horizonDays : SettlementSeasons.ReserveDays(
                CampaignSession.Settlement, CampaignSession.Settlement.day, FarmZone2D.HasCurrentAutumnHarvest);
            return FoodReserveForecast.Estimate(ReserveLots().Select(x => new ReserveFoodLot(x.quantity, x.expiresOnDay)), AgeDay, dailyDemand, winterDays);
        }
        /// <summary>
        /// Combines the communal stockpile (planned with an unlimited amount) with each household's
        /// home and carried food, keeping only lots that are non-empty and unexpired.
        /// </summary>
        static FoodLot[] ReserveLots()
        {
            ItemInventory2D stockpile = UnityEngine.Object.FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
            IEnumerable<FoodLot> communal = stockpile == null ? Enumerable.Empty<FoodLot>() : FoodInventoryService.Plan(stockpile, int.MaxValue, FoodInventoryService.ResolveFoodItems())
                .Select(l => new FoodLot { itemId = l.item.ItemId, quantity = l.quantity, expiresOnDay = l.expiresOnDay });
            return communal.Concat(VillageHouseholds.All.SelectMany(h => h.supplies.food.Concat(h.supplies.carriedFood)))
                .Where(l => l.quantity > 0 && !Expired(l.expiresOnDay)).ToArray();
        }

        public static string ReserveExplanation()
        {
            string help = GameLocalization.Get("food.forecast_help");
            // Before content is ready or the season starts, only the help text is shown.
            if (!ContentReady || CampaignSession.Settlement.seasonStartDay <= 0)
            {
                return help;
            }

            int horizon = SettlementSeasons.ReserveDays(
                CampaignSession.Settlement, CampaignSession.Settlement.day, FarmZone2D.HasCurrentAutumnHarvest);
            FoodLot[] lots = ReserveLots();
            // Durable lots outlast the horizon or never expire; fresh lots expire within two age
            // days. At age 10 with a 30-day horizon, durable means expiry above 40 or at most 0,
            // and fresh means expiry 11 or 12.
            long durable = lots.Where(l => l.expiresOnDay <= 0 || l.expiresOnDay > (long)AgeDay + horizon).Sum(l => (long)l.quantity);
            long freshToday = lots.Where(l => l.expiresOnDay > 0 && l.expiresOnDay <= AgeDay + 2L).Sum(l => (long)l.quantity);
            return GameLocalization.Format("food.reserve", durable, freshToday) + "\n" + help;
        }
        public static string ReserveReport(int dailyDemand = 0)
        {
            // Empty without content; before the season starts, only the grace note is returned.
            if (!ContentReady) return ""; if (CampaignSession.Settlement.seasonStartDay <= 0) return GameLocalization.Get("food.grace");
            FoodLot[] lots = ReserveLots();
            long total = lots.Sum(x => (long)x.quantity);
            long homes = VillageHouseholds.All.Sum(h => (long)HouseholdSupplies.FoodCount(h.supplies.food));
            long carried = VillageHouseholds.All.Sum(h => (long)HouseholdSupplies.FoodCount(h.supplies.carriedFood));
            int winterDays = SettlementSeasons.ReserveDays(
                CampaignSession.Settlement, CampaignSession.Settlement.day, FarmZone2D.HasCurrentAutumnHarvest);
            FoodReserveEstimate estimate = FoodReserveForecast.Estimate(
                lots.Select(x => new ReserveFoodLot(x.quantity, x.expiresOnDay)), AgeDay, dailyDemand, winterDays);
            string days = (estimate.CoversHorizon ? ">=" : "") + estimate.FullDays;
            // The communal figure is the total minus the home and carried counts. The days figure
            // gets a ">=" prefix when the estimate covers the horizon. The forecast line appears
            // only with positive demand, and the spoiled line only when something spoiled today.
            return GameLocalization.Format("food.locations", total - homes - carried, homes, carried) + "\n" +
                FoodSupplySnapshot.Read().PendingReport + "\n" +
                GameLocalization.Format("food.auto_target", 5) +
                (dailyDemand > 0 ? "\n" + GameLocalization.Format("food.forecast", days, winterDays, estimate.Shortfall) : "") +
                (State.spoiledToday > 0 ? "\n" + GameLocalization.Format("food.spoiled", State.spoiledToday) : "");
        }
    }

    /// <summary>
    /// Read-only food accounting.
    /// Physical ground and hauled food is reported separately so it never counts
    /// as available stock until a courier deposits it.
    /// </summary>
    public readonly struct FoodSupplySnapshot
    {
        public readonly int Warehouse;
        public readonly int Homes;
        public readonly int DomesticCargo;
        public readonly int Ground;
        public readonly int Hauling;
        /// <summary>
        /// Ground and hauled food are excluded from Available and appear only in PhysicalTotal.
        /// </summary>
        public int Available => Warehouse + Homes + DomesticCargo;
        public int PhysicalTotal => Available + Ground + Hauling;

        FoodSupplySnapshot(int warehouse, int homes, int domestic, int ground, int hauling)
        {
            Warehouse = warehouse;
            Homes = homes;
            DomesticCargo = domestic;
            Ground = ground;
            Hauling = hauling;
        }

        /// <summary>
        /// A null item reads every kind of food; otherwise each figure covers that item only.
        /// </summary>
        public static FoodSupplySnapshot Read(ItemDefinition item = null)
        {
            ItemInventory2D warehouse = UnityEngine.Object.FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
            // Empty and expired lots are left out of the home and carried counts.
            int homes = Settlement.VillageHouseholds.All.Sum(h => h.supplies.food
                .Where(lot => lot.quantity > 0 && !FoodStorage.Expired(lot.expiresOnDay) &&
                    (item == null || lot.itemId == item.ItemId)).Sum(lot => lot.quantity));
            int domestic = Settlement.VillageHouseholds.All.Sum(h => h.supplies.carriedFood
                .Where(lot => lot.quantity > 0 && !FoodStorage.Expired(lot.expiresOnDay) &&
                    (item == null || lot.itemId == item.ItemId)).Sum(lot => lot.quantity));

            int ground = 0;
            int hauling = 0;
            VillageLogisticsService2D logistics = UnityEngine.Object.FindAnyObjectByType<VillageLogisticsService2D>();
            if (logistics != null)
            {
                foreach (GroundItemPile2D pile in logistics.Piles)
                {
                    if (pile == null ||
                        !Settlement.PublicHauling.IsFood(pile.Item) ||
                        FoodStorage.Expired(pile.ExpiresOnDay) ||
                        (item != null && pile.Item != item))
                    {
                        continue;
                    }

                    // A pile with any carried quantity adds only that carried amount to hauling;
                    // otherwise its whole quantity counts as ground.
                    if (pile.CarriedQuantity > 0)
                    {
                        hauling += pile.CarriedQuantity;
                    }
                    else
                    {
                        ground += pile.Quantity;
                    }
                }
            }

            // Without a warehouse, the per-item count falls back to 0.
            return new FoodSupplySnapshot(
                item == null
                    ? FoodInventoryService.GetTotalFood(warehouse)
                    : warehouse?.GetCount(item) ?? 0,
                homes,
                domestic,
                ground,
                hauling);
        }

        public string PendingReport => GameLocalization.Format("food.pending_supply", Ground, Hauling);
        public string ItemReport =>
            GameLocalization.Format("food.item_locations", Homes, DomesticCargo, Ground, Hauling);
    }
#pragma warning restore CS0618
}
