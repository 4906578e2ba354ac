using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    // Earned work is useful only when the carrier is physically at the work.
    // If interruption pushes someone slightly away from an offer, the offer is
    // released and that person must walk back; they never contribute from across it.
    public static class VillageWorkEligibility
    {
        public static bool CanContribute(VillagerBrain2D worker, Vector2 position)
        {
            // Estimation skips every position and state check.
            if (VillageDebugDayAdvance.IsEstimating) return true;
            // A worker who is still travelling to post commits no labour and
            // waits. Fast-forwarded labour may use wall-clock time without
            // physically acting, so estimation retains its bulk contribution.
            if (worker != null && worker.IsCommittingEarnedLabor) return true;
            // One owns labour from board acceptance until the stockpile ledger is credited.
            // Their earlier active transit may never retroactively become work time.
            return worker != null && (worker.IsLaborAssigned || worker.IsDoingPublicWork)
                && !worker.IsOnMealBreak && worker.State == VillagerActivityState.Working && worker.IsAtWorkPosition(position);
        }
    }
}
