/*
 * Models the stream of immigrant groups that arrive at the village. The state holds counters and
 * at most one pending group. Advance, called with the current day, either expires an overdue
 * group, spawns the tutorial group until it is accepted, or spawns regular groups once they are
 * unlocked. Resolve accepts or rejects the pending group and sets when the next one comes.
 * SettlementLivingConditions snapshots beds, food and cold to judge whether the village draws
 * settlers and whether taking a given group is risky.
 */
using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    // Durable representation of a group still at the village gates. Undecided groups
    // leave after two more days.
    [Serializable]
    public sealed class ImmigrantGroupState
    {
        public string id;
        public ImmigrantGroupKind kind;
        public int count;
        public int children;
        public int food;
        public int seeds;
        public int arrivalDay;
        public int lastWaitingDay;
        public bool tutorial;
        public int Adults => count - children;
    }

    [Serializable]
    public sealed class SettlementImmigrationState
    {
        public int sequence;
        public int nextArrivalDay;
        public int lastDay;
        public int acceptedResidents;
        public int rejectedGroups;
        public int departedGroups;
        public bool tutorialAccepted;
        public ImmigrantGroupState pending;
    }

    public readonly struct SettlementLivingConditions
    {
        public readonly int people, beds, food, dailyFood, reservedBeds;
        public readonly bool cold;
        public SettlementLivingConditions(int people, int beds, int food, int dailyFood, bool cold,
            int reservedBeds = 0)
        { this.people = people; this.beds = beds; this.food = food; this.dailyFood = dailyFood; this.cold = cold;
            this.reservedBeds = Math.Max(0, reservedBeds); }
        /// <summary>
        /// Needs a spare bed beyond people and reserved beds, at least three days of food, and no
        /// cold. Food is compared in long arithmetic, with dailyFood floored at 1: 10 people, 2
        /// reserved and 13 beds pass the bed test, and a dailyFood of 12 needs at least 36 food.
        /// </summary>
        public bool Attractive => beds > people + reservedBeds && food >= Math.Max(1, dailyFood) * 3L && !cold;
        public int FoodAfter(ImmigrantGroupState group) => food + (group != null ? group.food : 0);
        public int DailyFoodAfter(ImmigrantGroupState group) => dailyFood +
            (group == null ? 0 : Math.Max(0, group.count - group.children) * 2 + group.children);
        public int UnhousedAfter(ImmigrantGroupState group) =>
            Math.Max(0, people + reservedBeds + (group != null ? group.count : 0) - beds);
        public float DaysAfter(ImmigrantGroupState group) =>
            (float)FoodAfter(group) / Math.Max(1, DailyFoodAfter(group));
        /// <summary>
        /// Risky when anyone would be left without a bed, under three days of food would remain, or
        /// it is cold.
        /// </summary>
        public bool Risky(ImmigrantGroupState group) => UnhousedAfter(group) > 0 || DaysAfter(group) < 3f || cold;
    }

    public static class SettlementImmigration
    {
        public static SettlementImmigrationState State =>
            CampaignSession.IsInitialized ? CampaignSession.State.immigration : null;
        public static void Normalize(SettlementImmigrationState state)
        {
            state.sequence = Math.Max(0, state.sequence);
            state.nextArrivalDay = Math.Max(0, state.nextArrivalDay);
            ImmigrantGroupState p = state.pending;
            // A pending group with no id, or with a size outside 1–6, is discarded.
            if (p == null || string.IsNullOrEmpty(p.id) || p.count < 1 || p.count > 6) { state.pending = null; return; }
            // Children are capped at count minus two, so groups of two or more keep at least two
            // adults: 5 people with 4 children becomes 3 children.
            p.children = Mathf.Clamp(p.children, 0, Mathf.Max(0, p.count - 2));
            p.food = Mathf.Clamp(p.food, 0, 20); p.seeds = Mathf.Clamp(p.seeds, 0, 10);
        }
        public static void Advance(SettlementImmigrationState state, int day, bool tutorialNeeded,
            bool regularUnlocked, bool attractive, bool foundingFamilies = false)
        {
            // Ignores a day earlier than the last one seen; repeated calls for the same day still
            // run.
            if (state == null || day < state.lastDay) return;
            state.lastDay = day;
            // Tutorial groups never expire here. A regular group expires the day after
            // lastWaitingDay, and the next arrival is then set 6 days out if the village is
            // attractive, 10 otherwise.
            if (state.pending != null && !state.pending.tutorial && day > state.pending.lastWaitingDay)
            {
                state.departedGroups++; state.pending = null;
                state.nextArrivalDay = day + (attractive ? 6 : 10);
            }
            if (state.pending != null) return;
            // Until the tutorial group is accepted, no regular groups arrive, even when they are
            // unlocked.
            if (tutorialNeeded && !state.tutorialAccepted)
            { if (day >= state.nextArrivalDay) state.pending = Create(state, day, true); return; }
            if (!regularUnlocked) return;
            // A nextArrivalDay of 0 means nothing is scheduled, so the first regular group comes
            // two days after unlocking.
            if (state.nextArrivalDay == 0) state.nextArrivalDay = day + 2;
            if (day >= state.nextArrivalDay) state.pending = Create(state, day, false, foundingFamilies);
        }
        private static ImmigrantGroupState Create(SettlementImmigrationState state, int day,
            bool tutorial, bool foundingFamilies = false)
        {
            int index = ++state.sequence;
            // Regular kinds cycle through the first three enum values by sequence index.
            ImmigrantGroupKind kind = tutorial ? ImmigrantGroupKind.ReformedBandits :
                (ImmigrantGroupKind)((index - 1) % 3);
            // Founding-family size comes from a stable hash of the index: rolls 0–49 give 4, 50–84
            // give 5 and 85–99 give 6.
            uint roll = PopulationRules.StableHash("arrival:" + index) % 100;
            int adults = roll < 50 ? 4 : roll < 85 ? 5 : 6;
            return new ImmigrantGroupState
            {
                id = "immigrants_" + index, kind = kind,
                count = foundingFamilies ? adults : tutorial ? 3 : day > 16 && index % 3 == 0 ? 3 : 2 + (index - 1) % 4,
                children = foundingFamilies ? adults == 4 ? 1 : 2 :
                    tutorial || day <= 16 || index % 3 != 0 ? 0 : 1, food = kind == ImmigrantGroupKind.Farmers ? 8 : 0,
                seeds = kind == ImmigrantGroupKind.Farmers ? 4 : 0, arrivalDay = day,
                lastWaitingDay = day + 2, tutorial = tutorial
            };
        }
        public static bool Resolve(SettlementImmigrationState state, string groupId, int day, bool accept, bool attractive)
        {
            ImmigrantGroupState p = state?.pending;
            // A mismatched id or an expired regular group returns false and leaves the state
            // unchanged.
            if (p == null || p.id != groupId || (!p.tutorial && day > p.lastWaitingDay)) return false;
            state.pending = null;
            if (accept) { state.acceptedResidents += p.count; state.tutorialAccepted |= p.tutorial; }
            else state.rejectedGroups++;
            // Accepting the tutorial group sets 0, so Advance schedules the first regular group
            // two days later. Declining it brings it back the next day, and regular groups are
            // followed after 6 or 10 days depending on attractiveness.
            state.nextArrivalDay = p.tutorial && accept ? 0 : day + (p.tutorial ? 1 : attractive ? 6 : 10);
            return true;
        }
    }
}
