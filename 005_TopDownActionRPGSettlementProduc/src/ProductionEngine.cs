/*
 * Holds the saved state of settlement production (orders, their in-progress batches, item amounts
 * with perishability lots, and material reserves) and the job objects that advance a batch.
 * ProductionJobFactory picks a job class from the batch's process kind, and the job keeps a
 * reference to that same batch, so its Add changes the saved progress directly. Accepts decides
 * whether a process kind and contributor may feed work into the job, and Add caps progress at the
 * batch's required minutes. ProductionWorkWindow separately measures how much of a time span falls
 * inside a daily hour window. The Copy methods build new objects and lists rather than sharing the
 * originals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.Settlement.Production
{
    /// <summary>Pure authoritative time-overlap helper for local hour windows.</summary>
    public static class ProductionWorkWindow
    {
        /// <summary>
        /// Times are minutes from midnight and hours are turned into minutes by multiplying by 60;
        /// for an 8 to 17 window, from 420 with duration 120 gives the span 420 to 540, which
        /// overlaps 480 to 540 for 60 minutes.
        /// </summary>
        public static double Overlap(double from, double duration, int startHour, int endHour)
        {
            // A negative duration is treated as zero, so the span is empty and the result is 0.
            var to = from + Math.Max(0, duration);
            double Intersection(double start, double end) =>
                Math.Max(0, Math.Min(to, end) - Math.Max(from, start));
            if (startHour < endHour) return Intersection(startHour * 60, endHour * 60);
            // The window wraps past midnight and is split into two pieces; with startHour 22 and
            // endHour 6, from 1380 with duration 30 overlaps the piece 1320 to 1440 for 30
            // minutes. Equal start and end hours fall here and cover the whole day, for example 0
            // to 480 plus 480 to 1440.
            return Intersection(0, endHour * 60) + Intersection(startHour * 60, 24 * 60);
        }
    }

    /// <summary>One perishability lot. Fungible materials normally have one lot with no expiry.</summary>
    [Serializable]
    public sealed class ProductionLot
    {
        public int quantity;
        public int expiresOnDay;

        public ProductionLot Copy() => new ProductionLot { quantity = quantity, expiresOnDay = expiresOnDay };
    }

    /// <summary>Quantity of an item expressed in base units.</summary>
    [Serializable]
    public sealed class ProductionAmount
    {
        public string itemId;
        public int quantity;
        /// <summary>
        /// May be null, and Copy keeps it null instead of creating an empty list.
        /// </summary>
        public List<ProductionLot> lots;

        public ProductionAmount() { }
        public ProductionAmount(string id, int count)
        {
            itemId = id;
            quantity = count;
        }

        public ProductionAmount Copy() => new ProductionAmount(itemId, quantity)
        {
            lots = lots?.Select(x => x.Copy()).ToList()
        };
    }

    /// <summary>Saved accumulation of work towards one batch.</summary>
    [Serializable]
    public sealed class ProductionBatch
    {
        public string batchId;
        public int recipeRevision;
        public ProductionProcessKind processKind;
        public WorkContributorKind contributors;
        /// <summary>
        /// Minutes of work credited to each resident.
        /// </summary>
        public List<ProductionContribution> laborContributors = new List<ProductionContribution>();
        public double requiredMinutes;
        /// <summary>
        /// Advanced only through ProductionJob.Add, which never takes it past requiredMinutes.
        /// </summary>
        public double progressMinutes;

        public List<ProductionAmount> inputs = new List<ProductionAmount>();
        public List<ProductionAmount> outputs = new List<ProductionAmount>();

        /// <summary>
        /// Null contributor entries are dropped and null lists become empty lists, but null entries
        /// inside inputs and outputs stay null.
        /// </summary>
        public ProductionBatch Copy() => new ProductionBatch
        {
            batchId = batchId,
            laborContributors = laborContributors?
                .Where(x => x != null)
                .Select(x => new ProductionContribution { residentId = x.residentId, minutes = x.minutes })
                .ToList() ?? new List<ProductionContribution>(),
            recipeRevision = recipeRevision,
            processKind = processKind,
            contributors = contributors,
            requiredMinutes = requiredMinutes,
            progressMinutes = progressMinutes,
            inputs = inputs?.Select(x => x?.Copy()).ToList() ?? new List<ProductionAmount>(),
            outputs = outputs?.Select(x => x?.Copy()).ToList() ?? new List<ProductionAmount>()
        };
    }

    [Serializable]
    public sealed class ProductionContribution
    {
        public string residentId;
        public double minutes;
    }

    /// <summary>A user or shortage-driven production intent, with its in-progress batch.</summary>
    [Serializable]
    public sealed class ProductionOrder
    {
        public string orderId;
        public string recipeId;
        public int remaining;
        public bool paused;
        public ProductionOrderMode mode;
        public int targetStock;
        public bool isPolicy;
        public bool policyEnabled;
        public bool unresolvedLegacyPayment;
        public double legacyProgressMinutes;
        public ProductionBatch batch;

        /// <summary>
        /// The batch is copied through ProductionBatch.Copy, so the copy does not share progress
        /// with the original; a null batch stays null.
        /// </summary>
        public ProductionOrder Copy() => new ProductionOrder
        {
            orderId = orderId, recipeId = recipeId, remaining = remaining, mode = mode, targetStock = targetStock,
            paused = paused, isPolicy = isPolicy, policyEnabled = policyEnabled,
            batch = batch?.Copy(), unresolvedLegacyPayment = unresolvedLegacyPayment,
            legacyProgressMinutes = legacyProgressMinutes
        };
    }

    /// <summary>Settlement-owned guaranteed use of a material; ordinary households cannot spend it.</summary>
    [Serializable]
    public sealed class ProductionMaterialReserve
    {
        public string itemId;
        public int quantity;
        public ProductionMaterialReserve() { }
        public ProductionMaterialReserve(string id, int count)
        {
            itemId = id;
            quantity = count;
        }
    }

    /// <summary>Base-class contract for a concrete production job.</summary>
    public abstract class ProductionJob
    {
        /// <summary>
        /// This is the caller's batch object, not a copy, so progress added here appears in the
        /// saved order.
        /// </summary>
        protected readonly ProductionBatch batch;

        protected ProductionJob(ProductionBatch state)
        {
            batch = state;
        }

        public abstract bool Accepts(ProductionProcessKind kind, WorkContributorKind contributor);

        /// <summary>Apply only the amount needed to reach the recipe-specific completion threshold.</summary>
        public double Add(double minutes)
        {
            // NaN, infinite, zero or negative work is ignored and reported as 0 applied.
            if (double.IsNaN(minutes) || double.IsInfinity(minutes) || minutes <= 0) return 0;
            // With requiredMinutes 60, progressMinutes 50 and 25 offered, 10 minutes are applied
            // and returned. If progress already meets or exceeds the requirement, the outer Max
            // gives 0.
            var applied = Math.Min(minutes, Math.Max(0, batch.requiredMinutes - batch.progressMinutes));
            batch.progressMinutes += applied;
            return applied;
        }
    }

    /// <summary>Resident work: progress is accepted only from allowed contributors.</summary>
    public sealed class ActiveProductionJob : ProductionJob
    {
        public ActiveProductionJob(ProductionBatch batch) : base(batch) { }

        /// <summary>
        /// The contributor kinds are combined as bit flags, so work is accepted when any bit of the
        /// contributor is among the batch's allowed contributors.
        /// </summary>
        public override bool Accepts(ProductionProcessKind kind, WorkContributorKind contributor) =>
            kind == ProductionProcessKind.ActiveWork && (batch.contributors & contributor) != 0;
    }

    /// <summary>External clock-time: progress accumulates independently of who, if anyone, is nearby.</summary>
    public sealed class TimedProductionJob : ProductionJob
    {
        public TimedProductionJob(ProductionBatch batch) : base(batch) { }

        /// <summary>
        /// The contributor is ignored, so any caller reporting Timed progress is accepted.
        /// </summary>
        public override bool Accepts(ProductionProcessKind kind, WorkContributorKind contributor) =>
            kind == ProductionProcessKind.Timed;
    }

    /// <summary>Constructs the concrete job selected by a recipe.</summary>
    public static class ProductionJobFactory
    {
        public static ProductionJob Create(ProductionBatch state)
        {
            switch (state.processKind)
            {
                case ProductionProcessKind.ActiveWork:
                    return new ActiveProductionJob(state);
                case ProductionProcessKind.Timed:
                    return new TimedProductionJob(state);
                default:
                    // Any process kind other than ActiveWork or Timed has no job class and throws.
                    throw new ArgumentOutOfRangeException(nameof(state.processKind));
            }
        }
    }
}
