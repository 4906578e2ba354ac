/*
 * Clears campaign state left by retired tutorial and quest flows. It drops the active task, fills
 * in a missing season start, settles the tutorial flag on pending immigrants and strips retired
 * story sequences.
 */
using System;
using TopDownActionRPG.Campaign;

namespace TopDownActionRPG.GameSave
{
    public static class RetiredQuestMigration
    {
        public static void Apply(CampaignState state)
        {
            if (state == null)
                return;
            state.activeTaskId = string.Empty;
            var settlement = state.settlement;
            // A season start of 0 or less becomes the current day, and at least 1.
            if (settlement != null && settlement.seasonStartDay <= 0)
                settlement.seasonStartDay = Math.Max(1, settlement.day);

            var pending = state.immigration?.pending;
            // Only the founding family in a version-1 founding camp keeps tutorial status, and
            // int.MaxValue stops it from ever timing out. Any other tutorial arrival loses the
            // flag and waits at least two days past today: on day 5 it waits until at least day 7.
            if (state.foundingCamp?.version == 1 && pending?.id == "founding_family")
            {
                pending.tutorial = true;
                pending.lastWaitingDay = int.MaxValue;
            }
            else if (pending != null && pending.tutorial)
            {
                pending.tutorial = false;
                pending.lastWaitingDay = Math.Max(pending.lastWaitingDay,
                    (settlement?.day ?? 1) + 2);
            }

            CampaignStoryState story = state.story;
            if (story == null)
                return;
            story.commanderTutorialRequested = false;
            story.pendingSequenceIds?.RemoveAll(IsRetiredSequence);
            if (IsRetiredSequence(story.activeSequenceId))
            {
                story.activeSequenceId = string.Empty;
                story.activeLineIndex = 0;
            }
        }

        /// <summary>
        /// Ordinal prefix match on three tutorial families. A null or empty id is never retired.
        /// </summary>
        public static bool IsRetiredSequence(string id)
        {
            return !string.IsNullOrEmpty(id) && (id.StartsWith("tutorial_brandt_", StringComparison.Ordinal) ||
                id.StartsWith("tutorial_military_", StringComparison.Ordinal) ||
                id.StartsWith("tutorial_household_", StringComparison.Ordinal));
        }
    }
}
