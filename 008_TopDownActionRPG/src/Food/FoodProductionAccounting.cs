/*
 * Tracks food freshness on production orders. StampInputs asks the inventory's FoodStorage which
 * lots would cover each food input, earliest expiry first, and copies those lots onto the batch
 * without changing storage. StampOutputs gives any output that has no lots yet one fresh lot.
 * HasExpiredInputs and DiscardExpired compare those lots with the storage age day. DiscardExpired
 * cancels affected orders and adds their expired quantity to the day's spoilage.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Settlement.Production;

namespace TopDownActionRPG.Food
{
    public static class FoodProductionAccounting
    {
        /// <summary>
        /// True if the batch is still in progress and one of its inputs holds an expired lot.
        /// </summary>
        public static bool HasExpiredInputs(ProductionBatch batch)
        {
            // A null batch gives false. Once progress reaches the required minutes, the inputs no
            // longer matter and the result is false.
            return batch != null
                   && batch.progressMinutes < batch.requiredMinutes
                   && batch.inputs.Any(x => x.lots != null && x.lots.Any(l => FoodStorage.Expired(l.expiresOnDay)));
        }

        public static void StampInputs(ItemInventory2D inventory, IReadOnlyList<ProductionAmount> amounts)
        {
            // Only inventories whose accounting is a FoodStorage get stamped; for any other
            // inventory the amounts keep whatever lots they had.
            if (!(inventory.Accounting is FoodStorage storage)) return;
            if (amounts == null) return;
            foreach (var amount in amounts)
            {
                var definition = CampaignSession.FindItemDefinition(amount.itemId);
                // Items missing from the food catalog are skipped, and so is every item when the
                // catalog fails to load.
                if (FoodCatalog.Load()?.Find(definition) == null) continue;
                // Receipt splits the quantity across lots, earliest expiry first. For example, 5
                // drawn from lots 3@day10 and 4@day12 becomes 3@10 and 2@12, and any uncovered
                // remainder gets expiry 0, which never counts as expired.
                amount.lots = storage.Receipt(new[] { new ItemAmount(definition, amount.quantity) })
                    .Select(x => new ProductionLot
                    {
                        quantity = x.quantity,
                        expiresOnDay = x.expiresOnDay
                    }).ToList();
            }
        }

        public static void StampOutputs(IReadOnlyList<ProductionAmount> amounts)
        {
            if (amounts == null) return;
            foreach (var amount in amounts)
            {
                // Outputs that already carry lots keep them unchanged.
                if (amount.lots != null && amount.lots.Count > 0) continue;
                var expiresOnDay = FoodStorage.NewExpiry(CampaignSession.FindItemDefinition(amount.itemId));
                // NewExpiry returns 0 for non-food items or before food content is ready, so those
                // outputs stay without lots.
                if (expiresOnDay > 0)
                    amount.lots = new List<ProductionLot> { new ProductionLot { quantity = amount.quantity, expiresOnDay = expiresOnDay } };
            }
        }

        public static void DiscardExpired(ProductionWorkstation2D station)
        {
            // Iterates a copy because Cancel removes orders from the queue inside the loop.
            foreach (var order in station.Queue.Orders.ToArray())
            {
                var batch = order.batch;
                if (batch == null) continue;
                // <summary>Discard the stage-appropriate amounts: inputs before outputs exist, outputs after.</summary>
                var amounts = batch.progressMinutes >= batch.requiredMinutes ? batch.outputs : batch.inputs;
                if (!amounts.Any(x => x.lots != null && x.lots.Any(l => FoodStorage.Expired(l.expiresOnDay)))) continue;
                // Counts only the expired lots of the chosen stage, not the whole batch quantity.
                var quantity = amounts.Sum(x => x.lots == null ? 0 : x.lots.Where(l => FoodStorage.Expired(l.expiresOnDay)).Sum(l => l.quantity));
                // If the cancel fails, no spoilage is recorded and the order stays.
                if (!station.Queue.Cancel(order.orderId)) continue;
                FoodStorage.State.spoiledToday += quantity;
                // Policy orders pass their stored enabled flag and target stock back to the
                // station through SetProductPolicy after the cancel.
                if (order.isPolicy)
                {
                    var recipe = station.FindRecipe(order.recipeId);
                    if (recipe != null) station.SetProductPolicy(recipe, order.policyEnabled, order.targetStock);
                }
            }
        }
    }
}
