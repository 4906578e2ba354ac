/*
 * Runs a squad trip that marches to the bandit camp, fights its defenders and comes back. Journey
 * builds both legs along the camp's approach route. Advance changes the marching phases as
 * campaign minutes pass. Resolve reads a finished melee to apply losses, clear the camp and take
 * unspoiled raider cargo as recovered food. Normalize checks a loaded trip against the camp, the
 * pending expedition and the current melee, and throws instead of keeping inconsistent state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Food;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.WorldMap
{
    /// <summary>
    /// Saved state of one clearing trip, held in the camp's clearing field; the trip counts as
    /// active until its phase is Completed.
    /// </summary>
    [Serializable]
    public sealed class BanditClearingState
    {
        public string id;
        public BanditClearingPhase phase;
        public WorldArmyJourney journey;
        public WorldArmyJourney returnJourney;
        public Vector2 entrance;
        public bool victory;
        public int defenders;
        public int casualties;
        public int recoveredQuantity;
        public int survivors;
        public List<FoodLot> recovered = new List<FoodLot>();
    }

    public static class BanditClearingRules
    {
        public const string SceneName = "BanditCamp";

        public static bool Active(BanditCampState camp) => camp?.clearing != null
            && camp.clearing.phase != BanditClearingPhase.Completed;
        /// <summary>
        /// Matches the "bandit_camp:" prefix that Ensure builds camp ids with, so an expedition
        /// aimed at any bandit camp qualifies, whatever its seed.
        /// </summary>
        public static bool IsPending(PendingExpeditionState pending) => pending?.campId
            ?.StartsWith("bandit_camp:", StringComparison.Ordinal) == true;

        public static WorldArmyJourney Journey(string id, BanditCampState camp,
            double now, bool returning)
        {
            // Reuses the outbound leg's recorded duration, so the return takes as long as the
            // march out. Without a positive recorded value it uses the configured travel time, at
            // least 60 minutes.
            double travel = camp.clearing?.journey?.travelMinutes is double recorded && recorded > 0
                ? recorded : Mathf.Max(60, BanditThreatSettingsAsset.Rules.travelMinutes);
            // The outbound leg walks the approach list reversed and the return walks it as stored,
            // so approach [3, 7, 9] goes out along [9, 7, 3]. Normalize's Route demands exactly
            // these orders.
            return new WorldArmyJourney {
                id = id, seed = camp.seed, departureMinute = now,
                arrivalMinute = now + travel, travelMinutes = travel,
                route = (returning ? camp.approach : camp.approach.AsEnumerable().Reverse()).ToList()
            };
        }

        /// <summary>
        /// Moves Outbound to Arrived and Returning to Unloading once that leg's arrival minute is
        /// reached, and returns true only on such a change; any other phase is left as it is.
        /// </summary>
        public static bool Advance(BanditCampState camp, double now)
        {
            if (camp?.clearing is not BanditClearingState trip) return false;
            if (trip.phase == BanditClearingPhase.Outbound && now >= trip.journey.arrivalMinute) {
                trip.phase = BanditClearingPhase.Arrived;
            } else if (trip.phase == BanditClearingPhase.Returning
                && now >= trip.returnJourney.arrivalMinute) {
                trip.phase = BanditClearingPhase.Unloading;
            } else return false;
            return true;
        }

        public static bool Resolve(Campaign.CampaignState state, double now)
        {
            var camp = state.worldMap.banditCamp;
            // Applies a melee at most once: the trip must still be Fighting, the melee must be
            // resolved and tagged with the trip id, the ledger entry must be committed, and the
            // raider-team count must equal the recorded defenders.
            if (camp?.clearing is not BanditClearingState trip
                || trip.phase != BanditClearingPhase.Fighting
                || state.settlementMelee is not SettlementMeleeState battle
                || !battle.resolved || battle.encounterId != trip.id
                || CampaignBattleLedger.Find(state, trip.id)?.committed != true
                || battle.participants.Count(p => p.team == SettlementMeleeTeam.Raider)
                    != trip.defenders)
                return false;
            trip.casualties = battle.participants.Count(p =>
                p.team == SettlementMeleeTeam.Raider && p.combat.health <= 0f);
            // Survivors are the living garrison-team fighters when the melee had any. Otherwise
            // they are the pending expedition's squad units that still exist, or zero with no
            // pending expedition.
            trip.survivors = battle.participants.Any(p =>
                p.team == SettlementMeleeTeam.Garrison) ? battle.participants.Count(p =>
                    p.team == SettlementMeleeTeam.Garrison && p.combat.health > 0f)
                : state.pendingExpedition?.squadUnitIds.Count(id => state.FindUnit(id) != null)
                  ?? 0;
            camp.garrison -= trip.casualties;
            camp.clearingCasualties += trip.casualties;
            // Victory needs an empty garrison: a garrison of 3 that loses 2 keeps 1 defender, and
            // the trip heads home without clearing the camp.
            trip.victory = camp.garrison == 0;
            if (trip.victory) {
                camp.cleared = true;
                camp.clearedMinute = now;
                if (trip.survivors > 0 && camp.raid?.returnedMembers > 0) {
                    foreach (var looter in camp.raid.raiders)
                        for (int i = looter.cargo.Count - 1; i >= 0; i--) {
                            var lot = looter.cargo[i];
                            if (!FoodStorage.Expired(lot.expiresOnDay)) {
                                trip.recovered.Add(lot);
                                trip.recoveredQuantity += lot.quantity;
                            }
                            looter.cargo.RemoveAt(i);
                        }
                }
            }
            // Built even with no survivors, because Normalize checks the return journey for
            // Unloading trips too; with no one to march home, the village unloads and completes
            // the expedition at once.
            trip.returnJourney = Journey(trip.id + ":return", camp, now, true);
            trip.phase = trip.survivors > 0 ? BanditClearingPhase.Returning
                : BanditClearingPhase.Unloading;
            return true;
        }
        public static void Normalize(Campaign.CampaignState state)
        {
            var camp = state.worldMap?.banditCamp; var trip = camp?.clearing;
            // A trip with neither id nor route is treated as never started and removed, not
            // rejected.
            if (trip != null && string.IsNullOrEmpty(trip.id)
                && trip.journey?.route?.Count is null or 0) camp.clearing = trip = null;
            if (camp == null) return;
            bool valid = camp.clearingCasualties >= 0 && double.IsFinite(camp.clearedMinute)
                && (!camp.cleared || camp.garrison == 0); if (trip != null) {
                trip.recovered ??= new List<FoodLot>();
                valid &= !string.IsNullOrEmpty(trip.id)
                    && Enum.IsDefined(typeof(BanditClearingPhase), trip.phase)
                    && trip.defenders >= 0 && trip.casualties >= 0
                    && trip.casualties <= trip.defenders && trip.recoveredQuantity >= 0
                    && trip.survivors >= 0 && trip.survivors <= 128
                    && float.IsFinite(trip.entrance.x) && float.IsFinite(trip.entrance.y)
                    && trip.recovered.All(l => l != null && !string.IsNullOrEmpty(l.itemId)
                        && l.quantity > 0 && l.expiresOnDay >= 0);
                // Each phase after Departing needs a valid outbound leg, and the return leg is
                // checked from Returning on, since Resolve builds it for Unloading too.
                if (trip.phase != BanditClearingPhase.Departing) valid &= Route(trip.journey, false);
                if (trip.phase is BanditClearingPhase.Returning
                    or BanditClearingPhase.Unloading or BanditClearingPhase.Completed)
                    valid &= Route(trip.returnJourney, true);
                if (Active(camp)) valid &= state.pendingExpedition?.expeditionId == trip.id
                    && state.pendingExpedition.campId == camp.id;
                if (trip.phase == BanditClearingPhase.Fighting) valid &= state.settlementMelee?.encounterId == trip.id;
                if (trip.phase == BanditClearingPhase.Returning) valid &= trip.survivors > 0;
            }
            // Accepts a leg only with the camp seed, the trip id (plus ":return" going back),
            // finite times whose difference matches travelMinutes within .01, and Journey's route
            // order; any failed check throws.
            bool Route(WorldArmyJourney j, bool back) => j != null && j.seed == camp.seed
                && j.id == trip.id + (back ? ":return" : "") && double.IsFinite(j.departureMinute)
                && double.IsFinite(j.arrivalMinute) && double.IsFinite(j.travelMinutes)
                && j.travelMinutes > 0 && Math.Abs(j.arrivalMinute - j.departureMinute - j.travelMinutes) < .01
                && j.route != null && j.route.SequenceEqual(back ? camp.approach : camp.approach.AsEnumerable().Reverse()); if (!valid) throw new System.IO.InvalidDataException("Invalid saved camp expedition; refusing to duplicate troops or recovered goods."); }
    }
}
