/*
 * Brings older campaign state in line with the battle ledger. It ensures the battle list exists,
 * gives a pending expedition and an in-progress siege an id when they lack one, and opens a ledger
 * record for each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;

namespace TopDownActionRPG.GameSave
{
    internal static class BattleLedgerSaveMigration
    {
        public static void Apply(CampaignState state)
        {
            if (state.battles == null)
                state.battles = new List<CampaignBattleRecord>();
            PendingExpeditionState pending = state.pendingExpedition;
            if (pending != null)
            {
                if (string.IsNullOrEmpty(pending.expeditionId))
                    pending.expeditionId = state.AllocateRuntimeId("expedition");
                // `|=` keeps the record committed if it already was, and marks it committed if the
                // expedition result was.
                CampaignBattleLedger.Begin(state, pending.expeditionId, pending.squadUnitIds, null,
                    "expedition:" + pending.campId).committed |= pending.resultCommitted;
            }
            SiegeCampaignState siege = state.siege;
            if (siege != null && siege.inProgress)
            {
                if (string.IsNullOrEmpty(siege.encounterId))
                    siege.encounterId = state.AllocateRuntimeId("siege");
                // The siege squad is every deployable roster unit, except units still in an
                // expedition whose result is uncommitted.
                CampaignBattleLedger.Begin(state, siege.encounterId,
                    state.roster.Where(u => u != null && u.CanDeploy &&
                            (pending == null || pending.resultCommitted || !pending.squadUnitIds.Contains(u.unitId)))
                        .Select(u => u.unitId),
                    null, "siege");
            }
        }
    }
}
