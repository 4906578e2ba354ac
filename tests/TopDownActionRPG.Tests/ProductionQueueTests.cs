/*
 * Tests ProductionQueue against an in-memory recipe source and store, and checks stock, status and
 * progress after each call. Every test starts a fresh queue over a store holding 10 wood, enqueues
 * orders, then drives them with Advance, pause, cancel and fixed-quantity calls. Recipes hands out
 * one batch per craft. Store applies an exchange only when every input is in stock, and, while
 * Full is set, only when there are no outputs; it runs the commit callback after the counts
 * change. xUnit builds a new instance per test, so the fields start fresh each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Settlement.Production;
using Xunit;

namespace TopDownActionRPG.Tests
{
    public class ProductionQueueTests
    {
        // Plank: 2 wood and 60 minutes of villager work give 1 plank. Charcoal: timed, 1 wood, 30 minutes.
        private sealed class Recipes : IProductionRecipeSource
        {
            /// <summary>
            /// Unknown recipe ids yield null, and the queue then rejects the order, as the "gold"
            /// case in EnqueueRejectsBadOrders shows.
            /// </summary>
            public ProductionBatch CreateBatch(string recipeId) => recipeId switch
            {
                "plank" => Batch(ProductionProcessKind.ActiveWork, 60, "wood", 2, "plank"),
                "charcoal" => Batch(ProductionProcessKind.Timed, 30, "wood", 1, "charcoal"),
                _ => null
            };

            /// <summary>
            /// Every batch accepts villager work only, consumes count of one input item and
            /// produces exactly one output item.
            /// </summary>
            private static ProductionBatch Batch(ProductionProcessKind kind, double minutes, string input, int count, string output) => new ProductionBatch
            {
                processKind = kind, contributors = WorkContributorKind.Villager, requiredMinutes = minutes,
                inputs = { new ProductionAmount(input, count) }, outputs = { new ProductionAmount(output, 1) }
            };
        }

        private sealed class Store : IProductionInventory
        {
            /// <summary>
            /// Ids that are absent read as zero through GetStoredCount.
            /// </summary>
            public readonly Dictionary<string, int> Items = new Dictionary<string, int>();
            /// <summary>
            /// While set, any exchange with outputs fails, but an input-only exchange (taking
            /// materials when a craft starts) still succeeds; the full-storage test relies on this.
            /// </summary>
            public bool Full;
            public int GetStoredCount(string itemId) => Items.TryGetValue(itemId, out int n) ? n : 0;

            public bool TryExchange(IReadOnlyList<ProductionAmount> inputs, IReadOnlyList<ProductionAmount> outputs, Action commit)
            {
                // The check runs before anything is removed, so a failed exchange leaves every
                // count untouched. Null lists count as empty.
                if ((Full && outputs?.Count > 0) || (inputs ?? Array.Empty<ProductionAmount>()).Any(i => GetStoredCount(i.itemId) < i.quantity)) return false;
                foreach (var i in inputs ?? Array.Empty<ProductionAmount>()) Items[i.itemId] -= i.quantity;
                foreach (var o in outputs ?? Array.Empty<ProductionAmount>()) Items[o.itemId] = GetStoredCount(o.itemId) + o.quantity;
                // commit runs only after both inputs and outputs are applied, so the queue's own
                // state changes in step with the store.
                commit?.Invoke();
                return true;
            }
        }

        private readonly Store store = new Store();
        private readonly ProductionQueue queue;

        public ProductionQueueTests()
        {
            // Each test starts with 10 wood and no other items.
            store.Items["wood"] = 10;
            queue = new ProductionQueue(new Recipes(), store);
        }

        [Fact]
        public void EnqueueRejectsBadOrders()
        {
            // Zero and MaxQuantity + 1 are out of range.
            Assert.False(queue.Enqueue("plank", 0));
            Assert.False(queue.Enqueue("plank", ProductionQueue.MaxQuantity + 1));
            Assert.False(queue.Enqueue("gold", 1));
            // Exactly MaxOrders orders fit; the next one is refused.
            for (int i = 0; i < ProductionQueue.MaxOrders; i++) Assert.True(queue.Enqueue("plank", 1));
            Assert.False(queue.Enqueue("plank", 1));
        }

        [Fact]
        public void ReservesAndStockDecideWhetherAnOrderCanStart()
        {
            queue.Enqueue("plank", 1);
            Assert.Equal(ProductionStatus.Queued, queue.EvaluateStatus());
            // The id is passed with spaces yet read back as "wood". Reserving 9 of 10 wood leaves
            // 1, fewer than the 2 a plank needs, so the order reports MaterialsReserved and
            // Advance does no work.
            queue.SetMaterialReserve(" wood ", 9);
            Assert.Equal((ProductionStatus.MaterialsReserved, 9), (queue.Status, queue.GetMaterialReserve("wood")));
            Assert.Equal(0, queue.Advance(ProductionProcessKind.ActiveWork, 30, WorkContributorKind.Villager));
            // With the reserve cleared but only 1 wood stored, the shortfall shows as
            // MissingMaterials.
            queue.SetMaterialReserve("wood", 0);
            store.Items["wood"] = 1;
            Assert.Equal(ProductionStatus.MissingMaterials, queue.EvaluateStatus());
        }

        [Fact]
        public void AdvanceTakesInputsOnceAndOnlyForTheRightWork()
        {
            queue.Enqueue("plank", 2);
            // Timed work and player-only work do not match a villager ActiveWork recipe, so wood
            // stays at 10.
            Assert.Equal(0, queue.Advance(ProductionProcessKind.Timed, 30, WorkContributorKind.Villager));
            Assert.Equal(0, queue.Advance(ProductionProcessKind.ActiveWork, 30, WorkContributorKind.Player));
            Assert.Equal(10, store.GetStoredCount("wood"));
            // A mask that includes Villager is accepted. The first matching Advance takes 2 wood;
            // the second adds 20 minutes without taking more, giving 50 minutes of progress and 8
            // wood.
            Assert.Equal(30, queue.Advance(ProductionProcessKind.ActiveWork, 30, WorkContributorKind.Villager | WorkContributorKind.Player));
            Assert.Equal(20, queue.Advance(ProductionProcessKind.ActiveWork, 20, WorkContributorKind.Villager));
            Assert.Equal((8, ProductionStatus.Working, 50.0), (store.GetStoredCount("wood"), queue.Status, queue.Head.batch.progressMinutes));
        }

        [Fact]
        public void CompletionStoresOutputAndCarriesMinutesToTheNextCraft()
        {
            var done = new List<string>();
            queue.BatchCompleted += (recipe, batch) => done.Add(recipe);
            queue.Enqueue("plank", 2);
            // 150 minutes on two 60-minute planks: the first finishes at 60 and the leftover 90
            // carries over. The second finishes at 120, and the last 30 go unused. Wood goes 10 →
            // 8 → 6 and BatchCompleted fires twice.
            Assert.Equal(120, queue.Advance(ProductionProcessKind.ActiveWork, 150, WorkContributorKind.Villager));
            Assert.Equal((2, 6, 2), (store.GetStoredCount("plank"), store.GetStoredCount("wood"), done.Count));
            Assert.Null(queue.Head);
        }

        [Fact]
        public void FullStorageKeepsTheFinishedBatchWaiting()
        {
            queue.Enqueue("charcoal", 1);
            store.Full = true;
            // Charcoal needs 30 of the 45 minutes. Its wood is taken at start (10 → 9), but the
            // output can't be stored, so the batch waits.
            Assert.Equal(30, queue.Advance(ProductionProcessKind.Timed, 45));
            Assert.Equal((ProductionStatus.WaitingForStorage, 9), (queue.Status, store.GetStoredCount("wood")));
            store.Full = false;
            // Once storage has room, CompleteHead stores the charcoal and removes the finished
            // order.
            Assert.True(queue.CompleteHead());
            Assert.Equal((1, 0), (store.GetStoredCount("charcoal"), queue.Orders.Count));
        }

        [Fact]
        public void PausedOrderOrQueueDoesNoWork()
        {
            queue.Enqueue("charcoal", 1);
            string id = queue.Head.orderId;
            // Pausing the head order alone makes the queue report Paused, and Advance returns 0.
            Assert.True(queue.SetPaused(id, true));
            Assert.Equal(ProductionStatus.Paused, queue.Status);
            Assert.Equal(0, queue.Advance(ProductionProcessKind.Timed, 10));
            queue.SetPaused(id, false);
            // The queue-wide flag also yields Paused with the order itself unpaused. An unknown id
            // returns false.
            queue.IsPaused = true;
            Assert.Equal(ProductionStatus.Paused, queue.EvaluateStatus());
            Assert.False(queue.SetPaused("missing", true));
        }

        [Fact]
        public void CancelRefundsStartedWorkButNotLegacyPayments()
        {
            queue.Enqueue("plank", 1);
            queue.Enqueue("charcoal", 1);
            // Ten minutes start the plank, taking 2 wood; cancelling it returns them. Cancelling
            // the unstarted charcoal then empties the queue.
            queue.Advance(ProductionProcessKind.ActiveWork, 10, WorkContributorKind.Villager);
            Assert.Equal(8, store.GetStoredCount("wood"));
            Assert.True(queue.Cancel(queue.Head.orderId));
            Assert.Equal(10, store.GetStoredCount("wood"));
            Assert.True(queue.Cancel(queue.Head.orderId));
            Assert.Empty(queue.Orders);
            // A restored order flagged unresolvedLegacyPayment cannot be cancelled.
            queue.Restore(new[] { new ProductionOrder { orderId = "old", recipeId = "plank", unresolvedLegacyPayment = true } });
            Assert.False(queue.Cancel("old"));
        }

        [Fact]
        public void FixedQuantityGrowsTheLatestOrderAndShrinksOnlyUnstartedCrafts()
        {
            // With no plank order yet, a fixed quantity of 3 creates one order of 3.
            Assert.True(queue.SetFixedQuantity("plank", 3));
            Assert.Equal((1, 3), (queue.Orders.Count, queue.PendingQuantity("plank")));
            queue.Advance(ProductionProcessKind.ActiveWork, 10, WorkContributorKind.Villager);
            // After one plank has started, asking for 0 leaves that started craft pending, and a
            // further -1 adjustment is refused.
            Assert.True(queue.SetFixedQuantity("plank", 0));
            Assert.Equal(1, queue.PendingQuantity("plank"));
            Assert.False(queue.AdjustFixedQuantity("plank", -1));
        }
    }
}
