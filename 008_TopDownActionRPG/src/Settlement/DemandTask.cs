/*
 * Declares the contracts a village work provider can implement. IVillageWorkProvider has a method
 * for each step of a job: get an offer for a villager, reserve it, check the reservation against
 * the stockpile, complete it, and release the worker. The optional interfaces add continuous
 * labor, waiting for a companion, staged advance to a next offer, offer refresh, alternate work
 * poses, and labor progress kept with a target ID and an assigned resident. Resource designation
 * targets hold a work order that can be queried, tested for support and set.
 */
using System;
using TopDownActionRPG.Items;
using TopDownActionRPG.Prototypes.RigMotionLab;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public interface IContinuousVillageWorkProvider
    {
        bool TryAddLabor(VillagerBrain2D worker, VillageWorkOffer currentOffer, float laborMinutes, bool allowCompletion, out bool completed);
    }

    /// <summary>
    /// Four levels, from Low at 0 to Urgent at 3.
    /// </summary>
    public enum ConstructionWorkPriority { Low, Normal, High, Urgent }

    public interface ICompanionVillageWorkProvider
    {
        bool WaitForCompanion(VillagerBrain2D worker);
    }

    public interface IVillageWorkProgressSource
    {
        /// <summary>
        /// Nullable, so a source can report no work type.
        /// </summary>
        VillageWorkType? ProgressWorkType { get; }
        float AccumulatedLaborMinutes { get; }
        float RequiredLaborMinutes { get; }
    }

    /// <summary>
    /// Inherits the progress getters, so a persistent provider also reports its accumulated and
    /// required labor minutes next to its setters.
    /// </summary>
    public interface IPersistentVillageWorkProvider : IVillageWorkProgressSource
    {
        string WorkTargetId { get; }
        string AssignedResidentId { get; }
        void SetWorkProgress(VillageWorkType workType, float laborMinutes);
        void ClearWorkProgress();
        void RestoreWorkProgress(VillageWorkType workType, float laborMinutes);
    }

    public interface IResourceWorkDesignationTarget
    {
        UnityEngine.Object Owner { get; }
        string WorkDesignationId { get; }
        ResourceWorkOrder CurrentWorkOrder { get; }
        ResourceWorkOrder LegacyWorkOrder { get; }
        bool CanChangeWorkDesignation { get; }
        Bounds WorkDesignationBounds { get; }
        bool SupportsWorkOrder(ResourceWorkOrder order);
        void SetWorkOrder(ResourceWorkOrder order);
    }

    public interface IStagedVillageWorkProvider
    {
        bool TryAdvanceStage(VillagerBrain2D worker, VillageWorkOffer currentOffer, ItemInventory2D stockpile, out VillageWorkOffer nextOffer);
    }

    public interface ITrackingVillageWorkProvider
    {
        bool TryRefreshWorkOffer(VillagerBrain2D worker, VillageWorkOffer current, out VillageWorkOffer updated);
    }

    public interface IVariableVillageWorkPoseProvider
    {
        bool TryGetAlternateWorkPose(VillagerBrain2D worker, VillageWorkOffer currentOffer, Vector2 workerPosition, out Vector2 position, out Vector2 facingDirection);
    }

    public interface IVillageWorkProvider
    {
        UnityEngine.Object Owner { get; }
        /// <summary>
        /// The offer comes back through the out parameter, and the bool tells whether one was made.
        /// </summary>
        bool TryGetOffer(VillagerBrain2D worker, VillagerDefinition villager, ItemInventory2D stockpile, Vector2 workerPosition, out VillageWorkOffer offer);
        bool TryReserve(VillagerBrain2D worker, VillageWorkOffer offer);
        bool IsReservationValid(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stockpile);
        bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer, ItemInventory2D stockpile);
        void Release(VillagerBrain2D worker);
    }
}
