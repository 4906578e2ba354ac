/*
 * Tracks item counts for one object in a dictionary keyed by ItemDefinition, seeded from the
 * serialized initial stacks on first access. Adds, removes and consumes all go through
 * TryExchangeTransaction. It totals the inputs and outputs, checks each affected item against
 * current counts and the storage cap, and applies the new counts. It then runs the optional
 * Accounting object and commit callback, and rolls everything back if either fails. Changed fires
 * per affected item only after a successful exchange or a ReplaceContents call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Items
{
    [DisallowMultipleComponent]
    public sealed class ItemInventory2D : MonoBehaviour
    {
        [SerializeField] private InitialItemStack[] initialItems = Array.Empty<InitialItemStack>();
        /// <summary>
        /// Holds only positive counts: SetQuantityWithoutNotification removes an entry instead of
        /// storing zero or less.
        /// </summary>
        private readonly Dictionary<ItemDefinition, int> quantities = new Dictionary<ItemDefinition, int>();
        /// <summary>
        /// False until EnsureInitialized runs; ConfigureInitialItems clears it so the next access
        /// reseeds from the new stacks.
        /// </summary>
        private bool initialized;

        public event Action<ItemDefinition, int> Changed;
        public IInventoryAccounting Accounting { get; set; }
        public bool IgnoreStorageLimits { get; set; }
        public IReadOnlyList<InitialItemStack> InitialItems => initialItems;
        public int TotalQuantity
        {
            get
            {
                EnsureInitialized();
                int total = 0;
                foreach (int quantity in quantities.Values)
                {
                    total += Mathf.Max(0, quantity);
                }

                return total;
            }
        }

        private void Awake()
        {
            EnsureInitialized();
        }

        public int GetCount(ItemDefinition item)
        {
            if (item == null)
            {
                return 0;
            }

            EnsureInitialized();
            return quantities.TryGetValue(item, out int quantity) ? quantity : 0;
        }

        public bool CanAdd(ItemDefinition item, int quantity)
        {
            if (item == null || quantity <= 0)
            {
                return false;
            }

            int current = GetCount(item);
            // Normal containers are bounded by the stored quantity limit
            // rather than the item's stack size.
            int capacity = IgnoreStorageLimits ? int.MaxValue : item.MaximumStoredQuantity;
            // Written as a subtraction so the check cannot overflow: with 9990 held and the 9999
            // cap, adding 9 passes and adding 10 fails.
            return quantity <= capacity - current;
        }

        public bool TryAdd(ItemDefinition item, int quantity)
        {
            if (!CanAdd(item, quantity))
            {
                return false;
            }

            // Routing through the exchange applies accounting, commit rollback and Changed
            // notification the same way as for trades.
            return TryExchange(null, new[] { new ItemAmount(item, quantity) });
        }

        public bool TryRemove(ItemDefinition item, int quantity)
        {
            if (item == null || quantity <= 0)
            {
                return false;
            }

            int current = GetCount(item);
            if (current < quantity)
            {
                return false;
            }

            return TryExchange(new[] { new ItemAmount(item, quantity) }, null);
        }

        public bool CanConsume(IReadOnlyList<ItemAmount> amounts)
        {
            EnsureInitialized();
            // Totals are aggregated first, so two entries of the same item needing 3 each require
            // 6 held.
            if (!TryAggregate(amounts, out Dictionary<ItemDefinition, int> required))
            {
                return false;
            }

            foreach (KeyValuePair<ItemDefinition, int> pair in required)
            {
                if (GetCount(pair.Key) < pair.Value)
                {
                    return false;
                }
            }

            return true;
        }

        public bool TryConsume(IReadOnlyList<ItemAmount> amounts)
        {
            return TryExchange(amounts, null);
        }

        public bool TryExchange(
            IReadOnlyList<ItemAmount> inputs,
            IReadOnlyList<ItemAmount> outputs,
            Action commit = null)
        {
            // Wraps the void callback as one that always succeeds; the exchange can still be
            // undone if Accounting.Exchange or the callback throws.
            return TryExchangeTransaction(
                inputs,
                outputs,
                () =>
                {
                    commit?.Invoke();
                    return true;
                });
        }

        public bool TryExchangeTransaction(
            IReadOnlyList<ItemAmount> inputs,
            IReadOnlyList<ItemAmount> outputs,
            Func<bool> commit)
        {
            EnsureInitialized();
            if (!TryAggregate(inputs, out Dictionary<ItemDefinition, int> required)
                || !TryAggregate(outputs, out Dictionary<ItemDefinition, int> produced))
            {
                return false;
            }

            // All involved totals are validated before mutating either side, so
            // failure leaves the inventory untouched.
            HashSet<ItemDefinition> affected = new HashSet<ItemDefinition>(required.Keys);
            affected.UnionWith(produced.Keys);
            Dictionary<ItemDefinition, int> planned = new Dictionary<ItemDefinition, int>();
            foreach (ItemDefinition item in affected)
            {
                required.TryGetValue(item, out int requiredQuantity);
                produced.TryGetValue(item, out int producedQuantity);
                int current = GetCount(item);
                // Computed as long so current plus produced cannot wrap; e.g. 9995 held, 3
                // required and 10 produced projects 10002, which is over the 9999 cap and fails.
                long projected = (long)current - requiredQuantity + producedQuantity;
                if (current < requiredQuantity || projected < 0 || projected > int.MaxValue
                    || (!IgnoreStorageLimits && projected > item.MaximumStoredQuantity && projected > current))
                {
                    return false;
                }

                planned[item] = (int)projected;
            }

            // Counts are applied before Accounting and commit run, so both see the new totals;
            // previous records what to restore.
            Dictionary<ItemDefinition, int> previous = new Dictionary<ItemDefinition, int>();
            foreach (KeyValuePair<ItemDefinition, int> pair in planned)
            {
                previous[pair.Key] = GetCount(pair.Key);
                SetQuantityWithoutNotification(pair.Key, pair.Value);
            }

            // The snapshot is taken after the counts change and is restored only on failure,
            // together with the old counts.
            object accountingSnapshot = Accounting?.Capture();
            bool committed = false;
            try
            {
                Accounting?.Exchange(inputs, outputs);
                // A null commit counts as success; a commit that returns false or throws leaves
                // committed false, and the finally block rolls back.
                committed = commit == null || commit();
            }
            finally
            {
                if (!committed)
                {
                    foreach (KeyValuePair<ItemDefinition, int> pair in previous)
                    {
                        SetQuantityWithoutNotification(pair.Key, pair.Value);
                    }

                    Accounting?.Restore(accountingSnapshot);
                }
            }

            if (!committed)
            {
                return false;
            }

            // Notifications wait until the transaction is final so listeners never see a
            // rolled-back state.
            foreach (ItemDefinition item in affected)
            {
                Changed?.Invoke(item, GetCount(item));
            }

            return true;
        }

        /// <summary>
        /// Discards current counts without raising Changed; the next access rebuilds them from the
        /// stacks, and null becomes an empty list.
        /// </summary>
        public void ConfigureInitialItems(InitialItemStack[] stacks)
        {
            initialItems = stacks ?? Array.Empty<InitialItemStack>();
            initialized = false;
            quantities.Clear();
        }

        public void ReplaceContents(IReadOnlyList<ItemAmount> amounts)
        {
            EnsureInitialized();
            HashSet<ItemDefinition> affected = new HashSet<ItemDefinition>(quantities.Keys);
            quantities.Clear();
            // If aggregation overflows, the inventory ends up empty, because quantities was
            // already cleared.
            if (TryAggregate(amounts, out Dictionary<ItemDefinition, int> replacement))
            {
                foreach (KeyValuePair<ItemDefinition, int> pair in replacement)
                {
                    quantities[pair.Key] = pair.Value;
                    affected.Add(pair.Key);
                }
            }

            // Accounting.Reconcile runs once the new counts are in place; Changed then fires for
            // every item held before or after, so removed items report 0.
            Accounting?.Reconcile();
            foreach (ItemDefinition item in affected)
            {
                Changed?.Invoke(item, GetCount(item));
            }
        }

        private void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            quantities.Clear();
            foreach (InitialItemStack stack in initialItems)
            {
                if (stack.item == null || stack.quantity <= 0)
                {
                    continue;
                }

                int current = quantities.TryGetValue(stack.item, out int quantity) ? quantity : 0;
                // Duplicate stacks of one item are summed and capped at the storage limit
                // regardless of IgnoreStorageLimits, e.g. 6000 and 5000 seed as 9999.
                quantities[stack.item] = Mathf.Min(
                    stack.item.MaximumStoredQuantity,
                    current + stack.quantity);
            }
        }

        private void SetQuantityWithoutNotification(ItemDefinition item, int quantity)
        {
            if (quantity > 0)
            {
                quantities[item] = quantity;
            }
            else
            {
                quantities.Remove(item);
            }
        }

        /// <summary>
        /// Merges entries per item, skipping null items and non-positive quantities; null input
        /// yields empty totals and success, while a sum past int.MaxValue clears the totals and
        /// fails the whole call.
        /// </summary>
        private static bool TryAggregate(
            IReadOnlyList<ItemAmount> amounts,
            out Dictionary<ItemDefinition, int> totals)
        {
            totals = new Dictionary<ItemDefinition, int>();
            if (amounts == null)
            {
                return true;
            }

            for (int index = 0; index < amounts.Count; index++)
            {
                ItemAmount amount = amounts[index];
                if (amount.item == null || amount.quantity <= 0)
                {
                    continue;
                }

                int current = totals.TryGetValue(amount.item, out int quantity) ? quantity : 0;
                if (amount.quantity > int.MaxValue - current)
                {
                    totals.Clear();
                    return false;
                }

                totals[amount.item] = current + amount.quantity;
            }

            return true;
        }
    }
}
