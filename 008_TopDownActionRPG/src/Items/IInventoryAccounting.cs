/*
 * Declares snapshot-based accounting: Capture returns an opaque object to pass back to Restore.
 */
using System.Collections.Generic;

namespace TopDownActionRPG.Items
{
    public interface IInventoryAccounting
    {
        object Capture();
        void Exchange(IReadOnlyList<ItemAmount> inputs, IReadOnlyList<ItemAmount> outputs);
        void Restore(object snapshot);
        void Reconcile();
    }
}
