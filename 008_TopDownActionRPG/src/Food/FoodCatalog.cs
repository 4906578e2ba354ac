/*
 * Defines edible items in a serialized catalogue asset loaded from resources, then counts and
 * spends food from an inventory using that catalogue. ResolveFoodItems turns the catalogue into an
 * ordered, de-duplicated item list with an optional fallback item appended, and GetTotalFood,
 * GetCampaignTotalFood and TryConsume all start from that list. TryConsume checks the total,
 * builds a plan with Plan, and only then asks the inventory to remove it. It returns the plan as a
 * receipt that TryRefund can later give back. Plan spends the lots that expire soonest first when
 * the inventory's accounting is a FoodStorage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Items;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Food
{
    [Serializable]
    public sealed class FoodCatalogEntry
    {
        [SerializeField] private ItemDefinition item;
        [SerializeField, Min(1)] private int shelfLifeDays = 10;
        [SerializeField] private int consumptionPriority;
        [SerializeField] private bool hearty;
        [SerializeField] private string preparationKey = "food.raw";

        public ItemDefinition Item => item;
        public int ConsumptionPriority => consumptionPriority;
        /// <summary>
        /// The Min attribute only limits inspector edits, so the getter clamps again and a
        /// serialized 0 or negative value still reads as 1.
        /// </summary>
        public int ShelfLifeDays => Math.Max(1, shelfLifeDays);
        public bool Hearty => hearty;
        /// <summary>
        /// A null or empty key falls back to the same value as the field default.
        /// </summary>
        public string PreparationKey => string.IsNullOrEmpty(preparationKey) ? "food.raw" : preparationKey;
    }

    [CreateAssetMenu(fileName = "FoodCatalog", menuName = "Top-Down RPG/Food/Food Catalog")]
    public sealed class FoodCatalog : ScriptableObject
    {
        private const string ResourcesPath = "Farming/FoodCatalog";
        [SerializeField] private FoodCatalogEntry[] entries = Array.Empty<FoodCatalogEntry>();

        /// <summary>
        /// A null serialized array reads as empty, so the queries below need no null check.
        /// </summary>
        public IReadOnlyList<FoodCatalogEntry> Entries => entries ?? Array.Empty<FoodCatalogEntry>();

        /// <summary>
        /// Entries that are null or have no item are dropped. The rest sort by ascending priority,
        /// then by ordinal item id, so equal priorities have a stable order. Distinct keeps only
        /// the first position of an item listed twice.
        /// </summary>
        public IEnumerable<ItemDefinition> ItemsInConsumptionOrder =>
            Entries.Where(entry => entry?.Item != null)
                .OrderBy(entry => entry.ConsumptionPriority)
                .ThenBy(entry => entry.Item.ItemId, StringComparer.Ordinal)
                .Select(entry => entry.Item)
                .Distinct();

        public bool Contains(ItemDefinition item) =>
            item != null && Entries.Any(entry => entry?.Item == item);

        /// <summary>
        /// Returns the first matching entry, or null when none matches.
        /// </summary>
        public FoodCatalogEntry Find(ItemDefinition item) => Entries.FirstOrDefault(x => x?.Item == item);

        public static FoodCatalog Load() => ArtResources.Load<FoodCatalog>(ResourcesPath);
    }

    /// <summary>
    /// Aggregates and spends edible inventory using catalogue order plus an
    /// optional legacy fallback item.
    /// </summary>
    public static class FoodInventoryService
    {
        /// <summary>
        /// Without a catalogue the list holds only the fallback, or nothing. The fallback is
        /// appended only when it is absent, so it is never counted twice and comes after every
        /// catalogue item.
        /// </summary>
        public static IReadOnlyList<ItemDefinition> ResolveFoodItems(ItemDefinition legacyFallback = null)
        {
            FoodCatalog catalog = FoodCatalog.Load();
            var ordered = catalog != null
                ? catalog.ItemsInConsumptionOrder.Where(item => item != null).ToList()
                : new List<ItemDefinition>();
            if (legacyFallback != null && !ordered.Contains(legacyFallback))
                ordered.Add(legacyFallback);
            return ordered;
        }

        /// <summary>
        /// Negative counts add nothing. The sum is kept in a long and clamped, so very large stacks
        /// give int.MaxValue instead of wrapping.
        /// </summary>
        public static int GetTotalFood(ItemInventory2D inventory, ItemDefinition legacyFallback = null)
        {
            if (inventory == null)
                return 0;
            long total = 0;
            foreach (ItemDefinition food in ResolveFoodItems(legacyFallback))
                total += Math.Max(0, inventory.GetCount(food));
            return total >= int.MaxValue ? int.MaxValue : (int)total;
        }

        public static int GetCampaignTotalFood(ItemDefinition legacyFallback = null)
        {
            // Returns 0 until the campaign session is initialized.
            if (!Campaign.CampaignSession.IsInitialized)
                return 0;
            long total = 0;
            foreach (ItemDefinition food in ResolveFoodItems(legacyFallback))
                total += Math.Max(0, Campaign.CampaignSession.GetItemCount(food));
            return total >= int.MaxValue ? int.MaxValue : (int)total;
        }

        public static bool TryConsume(ItemInventory2D inventory, int requested,
            ItemDefinition legacyFallback, out ItemAmount[] receipt)
        {
            // The receipt is empty on every failure path, so callers never refund a partial plan.
            receipt = Array.Empty<ItemAmount>();
            if (inventory == null || requested <= 0 || GetTotalFood(inventory, legacyFallback) < requested)
                return false;
            receipt = Plan(inventory, requested, ResolveFoodItems(legacyFallback));
            // The total above includes expired food that Plan skips, so the plan can fall short.
            // The sum check rejects that case before anything is removed.
            if (receipt.Sum(x => x.quantity) != requested || !inventory.TryConsume(receipt))
            {
                receipt = Array.Empty<ItemAmount>();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lots sort by expiry day, and a day of 0 or less sorts last. Example: requested 5, lot A
        /// has 3 expiring day 4 and lot B has 10 with day 0, so the plan is A×3 then B×2. OrderBy
        /// is stable, so equal days keep the order of foods.
        /// </summary>
        public static ItemAmount[] Plan(ItemInventory2D inventory, int requested,
            IEnumerable<ItemDefinition> foods)
        {
            var inventoryLots = foods.Where(x => x != null && inventory.GetCount(x) > 0)
                .Distinct()
                .Select(x => new ItemAmount(x, inventory.GetCount(x)))
                .ToArray();
            // A FoodStorage replaces the per-item totals with its own lots, which carry expiry
            // days. Any other accounting uses plain per-item counts.
            var lots = inventory.Accounting is FoodStorage storage
                ? storage.Receipt(inventoryLots)
                : inventoryLots;
            var plan = new List<ItemAmount>();
            foreach (var lot in lots.OrderBy(x => x.expiresOnDay > 0 ? x.expiresOnDay : int.MaxValue))
            {
                if (FoodStorage.Expired(lot.expiresOnDay)) continue;
                int take = Math.Min(requested, lot.quantity);
                if (take > 0) plan.Add(new ItemAmount(lot.item, take, lot.expiresOnDay));
                requested -= take;
                if (requested <= 0) break;
            }
            return plan.ToArray();
        }

        /// <summary>
        /// Returns only the receipt lines that have not expired since they were taken, giving
        /// nothing in exchange. Null inputs return false.
        /// </summary>
        public static bool TryRefund(ItemInventory2D inventory, IReadOnlyList<ItemAmount> receipt)
        {
            if (inventory != null && receipt != null)
                return inventory.TryExchange(Array.Empty<ItemAmount>(),
                    receipt.Where(x => !FoodStorage.Expired(x.expiresOnDay)).ToArray());
            return false;
        }
    }
}
