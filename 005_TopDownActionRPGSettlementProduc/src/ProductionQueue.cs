/*
 * Keeps an ordered list of production orders per recipe id and runs them one at a time from the
 * head. The head receives a batch, its inputs are taken from inventory, and work minutes are added
 * until it is complete; its outputs are then deposited and the order is decremented, rotated or
 * removed. Recipe ids are checked by asking the recipe source for a batch. Every inventory change
 * goes through Exchange, whose flag makes the public mutators refuse while TryExchange runs.
 * EvaluateStatus also runs Schedule, so refreshing Status can reorder the list when
 * AutomaticScheduling is on. Capture, Restore and the two Migrate methods build order lists for
 * saving and loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopDownActionRPG.Settlement.Production
{
    public sealed class ProductionQueue
    {
        /// <summary>
        /// Enqueue and SetPolicy refuse to add an order once the list holds this many.
        /// </summary>
        public const int MaxOrders = 50;
        /// <summary>
        /// Enqueue rejects larger quantities, AdjustFixedQuantity stops raising at this pending
        /// total, and SetFixedQuantity clamps its target to it.
        /// </summary>
        public const int MaxQuantity = 100;
        private readonly IProductionRecipeSource recipes;
        private readonly IProductionInventory inventory;
        /// <summary>
        /// True only while Exchange is inside inventory.TryExchange. The public mutators return
        /// false while it is set, and the two Restore methods throw.
        /// </summary>
        private bool exchanging;

        public bool AutomaticScheduling { get; set; }
        /// <summary>
        /// When set and it returns false for the head's recipe, the status becomes
        /// WaitingForWorkers. When null, workers place no restriction.
        /// </summary>
        public Func<string, bool> CanStartRecipe { get; set; }
        /// <summary>
        /// Pauses the whole queue: status reads Paused, and Schedule and CompleteHead do nothing.
        /// </summary>
        public bool IsPaused { get; set; }

        public ProductionQueue(IProductionRecipeSource recipes, IProductionInventory inventory)
        {
            this.recipes = recipes;
            this.inventory = inventory;
        }
        /// <summary>
        /// Index 0 is the head, the only order that Prepare gives a new batch to.
        /// </summary>
        private readonly List<ProductionOrder> orders = new List<ProductionOrder>();
        /// <summary>
        /// Item id mapped to the stock that must still be left after a batch takes its inputs. Keys
        /// are trimmed when set and compared ordinally.
        /// </summary>
        private readonly Dictionary<string, int> materialReserves = new Dictionary<string, int>(StringComparer.Ordinal);
        public IReadOnlyList<ProductionOrder> Orders { get { return orders; } }
        public ProductionOrder Head { get { return orders.Count == 0 ? null : orders[0]; } }
        public ProductionStatus Status { get; private set; }
        public ProductionOrder FindPolicy(string recipeId) { return orders.FirstOrDefault(x => x.isPolicy && x.recipeId == recipeId); }
        /// <summary>
        /// Sums remaining over non-policy orders of any mode as long, then clamps to int. For
        /// example, orders with 3 and 5 remaining give 8.
        /// </summary>
        public int PendingQuantity(string recipeId) { return (int)Math.Min(int.MaxValue, orders.Where(o => o.recipeId == recipeId && !o.isPolicy).Sum(o => (long)o.remaining)); }
        public int PendingOutputQuantity(string recipeId) { return (int)Math.Min(int.MaxValue, orders.Where(o => o.recipeId == recipeId && !o.isPolicy).Sum(OutputQuantity)); }
        /// <summary>
        /// Adds remaining and, when a batch is attached, its first output quantity minus one. For
        /// example, remaining 3 with a batch yielding 4 gives 3 + 3 = 6. Without a batch the extra
        /// term is 1 - 1 = 0, and it is floored at 0.
        /// </summary>
        private static long OutputQuantity(ProductionOrder order)
        {
            long budget = order.remaining;
            int activeCompletion = 0;
            int activeYield = Math.Max(activeCompletion, (order.batch?.outputs?.FirstOrDefault()?.quantity ?? 1) - 1);
            return budget + activeYield;
        }
        /// <summary>
        /// Walks the pending total toward the clamped target one unit at a time through
        /// AdjustFixedQuantity. Lowering stops once CanReduceQuantity is false, so it can still
        /// return true above the target. Steps already made stay applied when a later step fails.
        /// </summary>
        public bool SetFixedQuantity(string recipeId, int quantity)
        {
            if (exchanging || quantity < 0 || recipes.CreateBatch(recipeId) == null) return false;
            int target = Math.Min(MaxQuantity, quantity);
            while (PendingQuantity(recipeId) > target && CanReduceQuantity(recipeId))
                if (!AdjustFixedQuantity(recipeId, -1)) return false;
            while (PendingQuantity(recipeId) < target)
                if (!AdjustFixedQuantity(recipeId, 1)) return false;
            return true;
        }

        /// <summary>
        /// An order holding a batch must keep at least 1, because that unit is in progress. Orders
        /// with an unresolved legacy payment are never reduced.
        /// </summary>
        public bool CanReduceQuantity(string recipeId)
        {
            return orders.Any(o => o.recipeId == recipeId && !o.isPolicy && !o.unresolvedLegacyPayment && o.remaining > (o.batch == null ? 0 : 1));
        }

        public bool AdjustFixedQuantity(string recipeId, int delta)
        {
            // Only single-unit steps are accepted.
            if (exchanging || (delta != 1 && delta != -1)) return false;
            if (delta > 0)
            {
                if (PendingQuantity(recipeId) >= MaxQuantity || recipes.CreateBatch(recipeId) == null) return false;
                // Extends the last unpaused, fixed-amount order for the recipe. If there is none,
                // a new order of 1 is appended through Enqueue, which can fail when the list is
                // full.
                ProductionOrder latest = orders.LastOrDefault(o => o.recipeId == recipeId && !o.isPolicy
                    && o.mode == ProductionOrderMode.FixedAmount && !o.paused && !o.unresolvedLegacyPayment);
                if (latest == null) return Enqueue(recipeId, 1, ProductionOrderMode.FixedAmount);
                latest.remaining++;
            }
            else
            {
                // Reducing is not limited to FixedAmount mode. Only an order without a batch can
                // reach 0 and be removed.
                ProductionOrder latest = orders.LastOrDefault(o => o.recipeId == recipeId && !o.isPolicy && o.remaining > (o.batch == null ? 0 : 1) && !o.unresolvedLegacyPayment);
                if (latest == null) return false;
                if (--latest.remaining == 0) orders.Remove(latest);
            }
            Status = EvaluateStatus();
            return true;
        }

        /// <summary>
        /// Turns every policy and every non-FixedAmount order into a plain fixed-amount order. A
        /// MaintainStock order gets ceil(max(0, target - stored - pending) / outputQty), where
        /// pending is the output of the other fixed orders. Example: target 20, stored 5, one fixed
        /// order of 2 yielding 3 each (pending 6) gives ceil(9 / 3) = 3. Repeat orders keep their
        /// count, and disabled policies drop to 0.
        /// </summary>
        public void MakeFinite()
        {
            // Iterates over a copy because orders are removed inside the loop.
            var snapshot = orders.ToArray();
            foreach (var order in snapshot)
            {
                if (!order.isPolicy && order.mode == ProductionOrderMode.FixedAmount) continue;
                var output = (order.batch ?? recipes.CreateBatch(order.recipeId))?.outputs?.FirstOrDefault(o => o != null && o.quantity > 0);
                // Counts against the live list, so orders already converted earlier in this loop
                // add to pending for later orders of the same recipe.
                long pending = output == null ? 0 : orders
                    .Where(o => !ReferenceEquals(o, order) && o.recipeId == order.recipeId && !o.isPolicy && o.mode == ProductionOrderMode.FixedAmount)
                    .Sum(o => (long)o.remaining * output.quantity);
                int remaining = order.mode == ProductionOrderMode.MaintainStock && output != null
                    ? (int)Math.Ceiling(Math.Max(0L, (long)order.targetStock - inventory.GetStoredCount(output.itemId) - pending) / (double)output.quantity)
                    : order.remaining;
                if (order.isPolicy && !order.policyEnabled) remaining = 0;
                // An order holding a batch or an unresolved payment is never dropped, since its
                // work or payment is already committed.
                if (order.batch != null || order.unresolvedLegacyPayment) remaining = Math.Max(1, remaining);
                if (remaining <= 0) orders.Remove(order);
                else { order.remaining = remaining; order.mode = ProductionOrderMode.FixedAmount; order.isPolicy = order.policyEnabled = false; order.targetStock = 0; }
            }
            Status = EvaluateStatus();
        }

        /// <summary>
        /// Converts saved orders on copies and leaves the live queue untouched. Fixed orders are
        /// rescaled by the recipe's old yield, counting an in-progress unit once: remaining 4 with
        /// a batch and yield 3 gives (4 - 1) × 3 + 1 = 10. Policy and other-mode orders then become
        /// fixed orders sized to the missing stock, minus the active batch's output, plus 1 while
        /// active.
        /// </summary>
        public List<ProductionOrder> MigrateSingleItems(IEnumerable<ProductionOrder> saved, Func<string, int> oldYield)
        {
            var migrated = (saved ?? Array.Empty<ProductionOrder>()).Where(o => o != null).Select(o => o.Copy()).ToList();
            // Placeholder batches are cleared first so they do not count as active work below.
            foreach (var order in migrated) if (IsEmptySerializedBatch(order.batch)) order.batch = null;
            foreach (var group in migrated.GroupBy(o => o.recipeId).ToArray())
            {
                // oldYield is called once per recipe, and a yield below 1 is treated as 1.
                int yield = Math.Max(1, oldYield(group.Key));
                foreach (var order in group.Where(o => !o.isPolicy && o.mode == ProductionOrderMode.FixedAmount))
                {
                    int activeBonus = order.batch == null && !order.unresolvedLegacyPayment ? 0 : 1;
                    order.remaining = (int)Math.Min(int.MaxValue, (long)Math.Max(0, order.remaining - activeBonus) * yield + activeBonus);
                }
                long fixedTotal = group.Where(o => !o.isPolicy && o.mode == ProductionOrderMode.FixedAmount).Sum(OutputQuantity);
                foreach (var policy in group.Where(o => o.isPolicy || o.mode != ProductionOrderMode.FixedAmount).ToArray())
                {
                    bool active = policy.batch != null || policy.unresolvedLegacyPayment;
                    var output = (policy.batch ?? recipes.CreateBatch(policy.recipeId))?.outputs?.FirstOrDefault();
                    long activeOutput = active ? Math.Max(1, output?.quantity ?? 1) : 0L;
                    // Example: target 20, stored 5, fixedTotal 6 gives desired 9. With an active
                    // batch yielding 4, remaining becomes max(0, 9 - 4) + 1 = 6.
                    long desired = policy.mode == ProductionOrderMode.MaintainStock && output != null ? Math.Max(0L, (long)policy.targetStock - inventory.GetStoredCount(output.itemId) - fixedTotal) : (long)Math.Max(1, policy.remaining) * yield;
                    if (policy.isPolicy && !policy.policyEnabled) desired = 0;
                    policy.remaining = (int)Math.Min(int.MaxValue, Math.Max(0L, desired - activeOutput) + (active ? 1 : 0));
                    policy.isPolicy = policy.policyEnabled = false; policy.mode = ProductionOrderMode.FixedAmount; policy.targetStock = 0;
                    // Each kept conversion adds its output to fixedTotal, so a later order in the
                    // same group only covers what is still missing.
                    if (policy.remaining == 0) migrated.Remove(policy);
                    else fixedTotal += OutputQuantity(policy);
                }
            }
            return migrated;
        }

        /// <summary>
        /// Creates the recipe's one policy order only if none exists; MaxOrders is checked only in
        /// that case. Then it sets the enabled flag and clamps the target to 1..9999.
        /// </summary>
        public bool SetPolicy(string recipeId, bool enabled, int target)
        {
            if (exchanging || recipes.CreateBatch(recipeId) == null) return false;
            ProductionOrder order = FindPolicy(recipeId);
            if (order == null)
            {
                if (orders.Count >= MaxOrders) return false;
                order = new ProductionOrder { orderId = Guid.NewGuid().ToString("N"), recipeId = recipeId, remaining = 1, mode = ProductionOrderMode.MaintainStock, isPolicy = true };
                orders.Add(order);
            }
            order.policyEnabled = enabled;
            order.targetStock = Math.Max(1, Math.Min(9999, target));
            Status = EvaluateStatus();
            return true;
        }

        /// <summary>
        /// Acts only when automatic scheduling is on, the queue is idle and the head holds no
        /// batch. It promotes, in this priority: the first unpaused order already holding a batch;
        /// else the first order that evaluates as Queued (inputs and reserves satisfied, workers
        /// allowed); else the first unpaused order that is not a disabled policy. Other orders keep
        /// their relative order.
        /// </summary>
        public void Schedule()
        {
            if (!AutomaticScheduling || exchanging || IsPaused || Head?.batch != null || orders.Count == 0) return;
            ProductionOrder promoted = orders.FirstOrDefault(
                        x => x.batch != null && !x.paused && !x.unresolvedLegacyPayment)
                    ?? orders.FirstOrDefault(
                        x => EvaluateOrder(x) == ProductionStatus.Queued)
                    ?? orders.FirstOrDefault(
                        x => !x.paused && (!x.isPolicy || x.policyEnabled));
            if (promoted == null || promoted == Head) return;
            orders.Remove(promoted);
            orders.Insert(0, promoted);
        }
        /// <summary>
        /// Replaces each recipe group that has a positive output with a single enabled-or-not
        /// policy order. Groups without such an output are copied unchanged. The target is the
        /// largest of the old MaintainStock targets, stored plus the fixed pipeline capped at 9999,
        /// and defaultTarget when any Repeat order exists. Example: output 2, fixed orders of 3 and
        /// 0 (counted as 1) give 8; with 10 stored that is 18.
        /// </summary>
        public List<ProductionOrder> MigrateLegacyPolicies(IEnumerable<ProductionOrder> saved, Func<string, int> defaultTarget)
        {
            var migrated = new List<ProductionOrder>();
            foreach (var group in (saved ?? Array.Empty<ProductionOrder>())
                .Where(x => x != null)
                .GroupBy(x => x.recipeId))
            {
                var output = (recipes.CreateBatch(group.Key)?.outputs)
                    ?.FirstOrDefault(x => x != null && x.quantity > 0);
                if (output == null)
                {
                    migrated.AddRange(group.Select(x => x.Copy()));
                    continue;
                }

                long fixedPipeline = group
                    .Where(x => x.mode == ProductionOrderMode.FixedAmount)
                    .Sum(x => (long)Math.Max(1, x.remaining) * output.quantity);
                int target = group
                    .Where(x => x.mode == ProductionOrderMode.MaintainStock)
                    .Select(x => x.targetStock).DefaultIfEmpty(0).Max();
                if (fixedPipeline > 0)
                    target = Math.Max(
                        target,
                        (int)Math.Min(
                            9999L,
                            (inventory?.GetStoredCount(output.itemId) ?? 0)
                            + fixedPipeline));
                if (group.Any(x => x.mode == ProductionOrderMode.Repeat))
                    target = Math.Max(target, defaultTarget(group.Key));

                // Only orders holding a batch or unresolved payment survive as separate one-unit
                // fixed orders. Other fixed orders are carried only through the target.
                foreach (var order in group.Where(
                    x => x.batch != null || x.unresolvedLegacyPayment))
                {
                    var copy = order.Copy();
                    copy.isPolicy = false; copy.mode = ProductionOrderMode.FixedAmount;
                    copy.remaining = 1; copy.paused = false;
                    migrated.Add(copy);
                }
                migrated.Add(new ProductionOrder
                {
                    orderId = Guid.NewGuid().ToString("N"),
                    recipeId = group.Key,
                    remaining = 1,
                    mode = ProductionOrderMode.MaintainStock,
                    isPolicy = true,
                    policyEnabled = group.Any(x => !x.paused),
                    targetStock = Math.Max(1, target)
                });
            }
            return migrated;
        }

        /// <summary>
        /// Rejects unknown recipes, undefined modes, quantities outside 1..MaxQuantity and a full
        /// list. It does not refresh Status.
        /// </summary>
        public bool Enqueue(string recipeId, int quantity, ProductionOrderMode mode = ProductionOrderMode.FixedAmount, int targetStock = 0)
        {
            if (exchanging || quantity < 1 || quantity > MaxQuantity || orders.Count >= MaxOrders || recipes.CreateBatch(recipeId) == null || !Enum.IsDefined(typeof(ProductionOrderMode), mode)) return false;
            orders.Add(new ProductionOrder { orderId = Guid.NewGuid().ToString("N"), recipeId = recipeId, remaining = quantity, mode = mode, targetStock = mode == ProductionOrderMode.MaintainStock ? Math.Max(1, targetStock) : 0 });
            return true;
        }

        public bool SetMode(string id, ProductionOrderMode mode)
        {
            if (exchanging || !Enum.IsDefined(typeof(ProductionOrderMode), mode)) return false;
            var order = orders.Find(x => x.orderId == id); if (order == null) return false;
            // Switching away from MaintainStock leaves the old targetStock in place.
            order.mode = mode; if (mode == ProductionOrderMode.MaintainStock) order.targetStock = Math.Max(1, order.targetStock);
            Status = EvaluateStatus(); return true;
        }
        public bool SetTargetStock(string id, int quantity)
        {
            if (exchanging) return false;
            var order = orders.Find(x => x.orderId == id); if (order == null) return false;
            // Clamped to 1..9999 whatever the order's mode.
            order.targetStock = Math.Max(1, Math.Min(9999, quantity));
            Status = EvaluateStatus(); return true;
        }
        public int GetMaterialReserve(string itemId)
        {
            int value;
            // Returns 0 for blank ids and for ids with no reserve. The lookup uses the id exactly
            // as given.
            return string.IsNullOrWhiteSpace(itemId) || !materialReserves.TryGetValue(itemId, out value)
                ? 0
                : value;
        }

        public bool SetMaterialReserve(string itemId, int quantity)
        {
            if (exchanging || string.IsNullOrWhiteSpace(itemId)) return false;
            string key = itemId.Trim();
            // Clamped to 0..9999, and 0 deletes the entry rather than storing it.
            int reserve = Math.Max(0, Math.Min(9999, quantity));
            if (reserve == 0) materialReserves.Remove(key);
            else materialReserves[key] = reserve;
            Status = EvaluateStatus();
            return true;
        }

        public List<ProductionMaterialReserve> CaptureMaterialReserves()
        {
            // Sorted ordinally so the captured list has the same order for the same reserves.
            return materialReserves
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new ProductionMaterialReserve(pair.Key, pair.Value))
                .ToList();
        }

        public void RestoreMaterialReserves(
            IEnumerable<ProductionMaterialReserve> saved)
        {
            if (exchanging)
                throw new InvalidOperationException(
                    "Cannot restore reserves during inventory commit.");
            // Replaces every reserve. Null, blank or non-positive entries are skipped, values are
            // capped at 9999, and when trimmed ids repeat the last one wins.
            materialReserves.Clear();
            foreach (var reserve in saved ?? Array.Empty<ProductionMaterialReserve>())
            {
                if (reserve == null || string.IsNullOrWhiteSpace(reserve.itemId)
                    || reserve.quantity <= 0) continue;
                materialReserves[reserve.itemId.Trim()] =
                    Math.Min(9999, reserve.quantity);
            }
            Status = EvaluateStatus();
        }

        public bool SetPaused(string id, bool paused)
        {
            if (exchanging) return false;
            var order = orders.Find(x => x.orderId == id); if (order == null) return false;
            order.paused = paused;
            Status = EvaluateStatus(); return true;
        }

        public bool Move(string id, int direction)
        {
            if (exchanging) return false;
            // Swaps with the neighbour in the sign of direction. Either order holding a batch
            // blocks the move, and Status is not refreshed.
            int i = orders.FindIndex(x => x.orderId == id); int j = i + Math.Sign(direction);
            if (i < 0 || j < 0 || j >= orders.Count || orders[i].batch != null || orders[j].batch != null) return false;
            var first = orders[i]; orders[i] = orders[j]; orders[j] = first; return true;
        }

        public bool Cancel(string id)
        {
            if (exchanging) return false;
            var order = orders.Find(x => x.orderId == id); if (order == null) return false;
            // Orders with an unresolved legacy payment cannot be cancelled.
            if (order.unresolvedLegacyPayment)
                return false;
            if (order.batch == null) { orders.Remove(order); Status = EvaluateStatus(); return true; }
            // A finished batch pays out its outputs; an unfinished one returns its inputs. The
            // order is removed only inside the commit, so it stays if the inventory refuses.
            var refund = IsComplete(order.batch) ? order.batch.outputs : order.batch.inputs;
            return Exchange(null, refund, () => orders.Remove(order));
        }

        /// <summary>
        /// Requires the head to evaluate as Queued, Working or WaitingForStorage. A head without a
        /// batch gets a new one whose inputs are taken from inventory. The batch is attached only
        /// in the commit, so a failed exchange leaves no batch and sets MissingMaterials.
        /// </summary>
        public bool Prepare()
        {
            Schedule();
            if (exchanging || Head == null) return false;
            Status = EvaluateStatus();
            if (Status != ProductionStatus.Queued && Status != ProductionStatus.Working
                && Status != ProductionStatus.WaitingForStorage) return false;
            if (Head.batch == null)
            {
                ProductionBatch batch = recipes.CreateBatch(Head.recipeId);
                if (batch == null) { Status = ProductionStatus.MissingDefinition; return false; }
                // The commit runs later, inside TryExchange, so it uses this captured order
                // instead of reading Head again.
                var head = Head;
                if (!Exchange(batch.inputs, null, () => head.batch = batch)) { Status = ProductionStatus.MissingMaterials; return false; }
            }
            Status = IsComplete(Head.batch) ? ProductionStatus.WaitingForStorage : ProductionStatus.Working;
            return true;
        }
        /// <summary>
        /// Raised after outputs are stored, with the recipe id and the finished batch.
        /// </summary>
        public event Action<string, ProductionBatch> BatchCompleted;
        public bool CompleteHead()
        {
            // Needs an unpaused queue and an unpaused head whose batch is complete.
            if (exchanging || IsPaused || Head?.paused == true || Head?.batch == null || !IsComplete(Head.batch)) return false;
            var order = Head; var contract = order.batch; string recipeId = order.recipeId;
            bool stored = Exchange(null, order.batch.outputs, () =>
            {
                order.batch = null;
                // RemoveAt(0) relies on the order still being at the front, which the exchanging
                // flag keeps true during the commit. Policies, and other orders under automatic
                // scheduling, go to the back so the rest get a turn. Repeat or MaintainStock
                // non-policy orders otherwise stay at the front.
                if (order.mode == ProductionOrderMode.FixedAmount && --order.remaining <= 0) orders.RemoveAt(0);
                else if (order.isPolicy || AutomaticScheduling) { orders.Remove(order); orders.Add(order); }
            });
            // When storage refuses the outputs, the batch stays attached and the status is
            // WaitingForStorage.
            Status = stored ? EvaluateStatus() : ProductionStatus.WaitingForStorage;
            if (stored) BatchCompleted?.Invoke(recipeId, contract); return stored;
        }

        public double Advance(ProductionProcessKind kind, double minutes, WorkContributorKind contributor = WorkContributorKind.None)
        {
            if (exchanging || double.IsNaN(minutes) || double.IsInfinity(minutes) || minutes <= 0) return 0;
            double remaining = minutes;
            // Spends the time across successive heads. Example: 30 minutes with the head needing
            // 10 more, and it completes; 20 minutes go to the next head. The loop stops on the
            // first step that does not complete, or after 5000 steps.
            for (int guard = 0; guard < 5000 && remaining > 0 && Head != null; guard++)
            {
                double applied = AdvanceHead(kind, remaining, contributor, true, out bool completed);
                remaining -= applied; if (!completed) break;
            }
            return minutes - remaining;
        }
        /// <summary>
        /// The Accepts check on the recipe's contract runs before Prepare, so a rejected kind or
        /// contributor returns 0 without taking inputs. Completion happens only when allowed.
        /// completed stays false if the outputs cannot be stored, and the return value is whatever
        /// job.Add reports.
        /// </summary>
        public double AdvanceHead(ProductionProcessKind kind, double minutes,
            WorkContributorKind contributor, bool allowCompletion,
            out bool completed)
        {
            completed = false;
            Schedule();
            if (exchanging || Head == null || double.IsNaN(minutes)
                || double.IsInfinity(minutes) || minutes <= 0)
                return 0;
            var contract = Head.batch ?? recipes.CreateBatch(Head.recipeId);
            if (contract == null)
            {
                Status = ProductionStatus.MissingDefinition;
                return 0;
            }
            if (!Enum.IsDefined(typeof(ProductionProcessKind), contract.processKind))
            {
                Status = ProductionStatus.MissingDefinition;
                return 0;
            }
            if (!ProductionJobFactory.Create(contract).Accepts(kind, contributor)
                || !Prepare()) return 0;
            // Rebuilt from the batch Prepare left on the head, which may be new, and checked again
            // before adding minutes.
            ProductionJob job = ProductionJobFactory.Create(Head.batch);
            if (!job.Accepts(kind, contributor)) return 0;
            double applied = job.Add(minutes);
            if (allowCompletion && IsComplete(Head.batch))
                completed = CompleteHead();
            return applied;
        }

        public List<ProductionOrder> Capture()
        {
            return orders.Select(x => x.Copy()).ToList();
        }
        public void Restore(IEnumerable<ProductionOrder> saved)
        {
            if (exchanging) throw new InvalidOperationException("Cannot restore during inventory commit.");
            // Rebuilds from copies. Placeholder batches are dropped, missing ids get a new GUID,
            // counts are floored at 1, unknown modes become FixedAmount, and a target is kept only
            // for MaintainStock.
            orders.Clear(); if (saved == null) { Status = EvaluateStatus(); return; }
            foreach (var source in saved)
            {
                if (source == null) continue;
                ProductionOrder order = source.Copy();
                if (IsEmptySerializedBatch(order.batch)) order.batch = null;
                if (string.IsNullOrEmpty(order.orderId)) order.orderId = Guid.NewGuid().ToString("N");
                order.remaining = Math.Max(1, order.remaining);
                if (!Enum.IsDefined(typeof(ProductionOrderMode), order.mode)) order.mode = ProductionOrderMode.FixedAmount;
                order.targetStock = order.mode == ProductionOrderMode.MaintainStock ? Math.Max(1, order.targetStock) : 0;
                if (order.isPolicy)
                {
                    // A duplicate policy for a recipe merges into the first one by OR of enabled
                    // and the larger target. If it holds a batch, it is kept as a one-unit fixed
                    // order; otherwise it is dropped.
                    var existing = FindPolicy(order.recipeId);
                    if (existing != null)
                    {
                        existing.policyEnabled |= order.policyEnabled;
                        existing.targetStock = Math.Max(existing.targetStock, order.targetStock);
                        if (order.batch != null)
                        {
                            order.isPolicy = false;
                            order.mode = ProductionOrderMode.FixedAmount;
                            order.remaining = 1;
                        }
                        else continue;
                    }
                }
                orders.Add(order);
            }
            Status = EvaluateStatus();
        }
        public ProductionStatus EvaluateStatus()
        {
            // Schedule runs first so the status describes the head after any reordering.
            Schedule();
            return IsPaused
                ? ProductionStatus.Paused
                : EvaluateOrder(Head);
        }

        /// <summary>
        /// Checks run in this order: no order is Queued, then legacy payment, order pause, attached
        /// batch, disabled policy, missing recipe, MaintainStock target reached, inputs, then
        /// workers. The first match wins.
        /// </summary>
        private ProductionStatus EvaluateOrder(ProductionOrder order)
        {
            if (order == null)
                return ProductionStatus.Queued;
            if (order.unresolvedLegacyPayment)
                return ProductionStatus.MissingDefinition;
            if (order.paused) return ProductionStatus.Paused;
            if (order.batch != null)
                return IsComplete(order.batch)
                    ? ProductionStatus.WaitingForStorage
                    : ProductionStatus.Working;
            if (order.isPolicy && !order.policyEnabled)
                return ProductionStatus.Paused;

            var contract = recipes.CreateBatch(order.recipeId);
            if (contract == null)
                return ProductionStatus.MissingDefinition;
            if (order.mode == ProductionOrderMode.MaintainStock
                && HasReachedTarget(order, contract))
                return ProductionStatus.TargetReached;

            ProductionStatus inputState = EvaluateInputs(contract.inputs);
            if (inputState != ProductionStatus.Queued)
                return inputState;
            return CanStartRecipe?.Invoke(order.recipeId) == false
                ? ProductionStatus.WaitingForWorkers
                : ProductionStatus.Queued;
        }

        private ProductionStatus EvaluateInputs(
            IReadOnlyList<ProductionAmount> inputs)
        {
            var quantities =
                new Dictionary<string, int>(StringComparer.Ordinal);
            // Duplicate item entries are summed before checking, so two entries of 3 require 6
            // stored. An invalid entry or an int overflow in the sum means MissingDefinition.
            foreach (var input in inputs ?? Array.Empty<ProductionAmount>())
            {
                if (input == null || input.quantity <= 0
                    || string.IsNullOrWhiteSpace(input.itemId))
                    return ProductionStatus.MissingDefinition;
                int current;
                quantities.TryGetValue(input.itemId, out current);
                if (input.quantity > int.MaxValue - current)
                    return ProductionStatus.MissingDefinition;
                quantities[input.itemId] = current + input.quantity;
            }

            foreach (var requirement in quantities)
            {
                int stored = inventory?.GetStoredCount(requirement.Key) ?? 0;
                if (stored < requirement.Value)
                    return ProductionStatus.MissingMaterials;
                // Example: need 6, stored 8, reserve 5; the 2 left is below 5, so
                // MaterialsReserved.
                if (stored - requirement.Value
                    < GetMaterialReserve(requirement.Key))
                    return ProductionStatus.MaterialsReserved;
            }
            return ProductionStatus.Queued;
        }

        private bool HasReachedTarget(
            ProductionOrder order,
            ProductionBatch contract)
        {
            var output = contract.outputs?.FirstOrDefault(
                candidate => candidate != null
                    && candidate.quantity > 0
                    && !string.IsNullOrWhiteSpace(candidate.itemId));
            // A recipe with no valid output counts as having reached its target. The target is
            // floored at 1.
            return output == null
                ? true
                : (inventory?.GetStoredCount(output.itemId) ?? 0)
                    >= Math.Max(1, order.targetStock);
        }
        private bool Exchange(IReadOnlyList<ProductionAmount> take, IReadOnlyList<ProductionAmount> give, Action commit)
        {
            // Refuses nested use or a missing inventory. The flag is cleared in finally even if
            // TryExchange throws.
            if (exchanging || inventory == null) return false;
            exchanging = true;
            try { return inventory.TryExchange(take, give, commit); }
            finally { exchanging = false; }
        }
        private static bool IsComplete(ProductionBatch batch) { return batch.progressMinutes >= batch.requiredMinutes; }
        private static bool IsEmptySerializedBatch(ProductionBatch batch)
        {
            // Matches a batch with no revision, progress, contributors, inputs or outputs and
            // requiredMinutes of at most 1. Callers treat such a batch as absent.
            return batch != null && batch.recipeRevision == 0 && batch.progressMinutes == 0
                && batch.contributors == 0 && batch.requiredMinutes <= 1
                && batch.inputs.Count == 0 && batch.outputs.Count == 0;
        }
    }
}
