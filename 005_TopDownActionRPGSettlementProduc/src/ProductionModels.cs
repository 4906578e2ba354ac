/*
 * Declares enums for a production order's status, mode, process kind and contributors, and
 * interfaces for reading and exchanging stored items and building batches from recipe ids.
 */
using System;
using System.Collections.Generic;

namespace TopDownActionRPG.Settlement.Production
{
    public enum ProductionStatus
    {
        Queued,
        Working,
        Paused,
        MissingMaterials,
        MaterialsReserved,
        TargetReached,
        WaitingForStorage,
        MissingDefinition,
        WaitingForWorkers
    }

    public enum ProductionOrderMode
    {
        FixedAmount,
        Repeat,
        MaintainStock
    }

    public enum ProductionProcessKind
    {
        ActiveWork,
        Timed
    }

    /// <summary>
    /// Flags values combine as bit masks: Villager | Player is 3, None is 0.
    /// </summary>
    [Flags]
    public enum WorkContributorKind
    {
        None = 0,
        Villager = 1,
        Player = 2
    }

    public interface IProductionInventory
    {
        int GetStoredCount(string itemId);

        bool TryExchange(
            IReadOnlyList<ProductionAmount> inputs,
            IReadOnlyList<ProductionAmount> outputs,
            Action? commit);
    }

    public interface IProductionRecipeSource
    {
        /// <summary>
        /// The nullable return lets an implementation yield no batch.
        /// </summary>
        ProductionBatch? CreateBatch(string recipeId);
    }
}
