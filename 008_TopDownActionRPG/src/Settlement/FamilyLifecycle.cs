/*
 * Removes residents from the village and merges households. EndResident marks a living resident
 * dead or departed, clears their service and labor fields, removes them from their household and
 * from the roster and expedition squad, and drops a household left empty. Resettle pairs isolated
 * households in id order and merges the second of each pair into the first, preferring a housed
 * target. It then ends one member of each household isolated too long. TransferSupplies moves
 * stored and carried goods into the target and zeroes the source.
 */
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Settlement.Mood;

namespace TopDownActionRPG.Settlement
{
    public static class FamilyLifecycle
    {
        public static bool EndResident(string id, bool died, int day)
        {
            var state = VillagePopulation.Find(id);
            // Returns false for an unknown or non-living resident, so ending the same resident
            // twice changes nothing.
            if (state == null || !state.population.IsAlive) return false;

            var family = VillageHouseholds.FindMember(id);

            state.population.life = died ? ResidentLifeState.Dead : ResidentLifeState.Departed;
            state.population.service = ResidentServiceState.Civilian;
            state.laborRole = "";
            state.population.returnProfession = "";
            state.population.returnProfessionReserved = false;
            state.population.trainingRemainingMinutes = 0f;
            state.population.militiaReserve = false;

            if (family != null)
            {
                family.memberIds.Remove(id);
                // Clears the domestic role if the leaver held it, then records bereavement: with
                // day 10 and bereavementDays 3 the household gets bereavedUntilDay 13, and
                // Resettle skips it until day 14.
                if (family.domesticResidentId == id) family.domesticResidentId = null;
                (family.growth ??= new FamilyGrowthState()).bereavedUntilDay =
                    day + PopulationSettingsAsset.Rules.bereavementDays;
                if (family.growth.pregnantResidentId == id) PopulationRules.ClearPregnancy(family.growth);
                // Only a death gives the remaining members a -25 mood event keyed by the lost id;
                // a departure does not.
                if (died)
                {
                    foreach (string survivor in family.memberIds)
                        VillageMood.RecordEvent(survivor, MoodEventKind.Bereavement, "loss:" + id, -25,
                            family.living.level);
                }

                if (family.memberIds.Count == 0)
                    CampaignSession.State.villagePopulation.households.Remove(family);
            }
            // Unit ids are captured before the roster removal so the expedition squad can be
            // purged of those same units.
            string[] removedUnits = CampaignSession.State.roster
                .Where(u => u.residentId == id).Select(u => u.unitId).ToArray();
            CampaignSession.State.roster.RemoveAll(u => u.residentId == id);
            CampaignSession.State.expeditionSquadUnitIds.RemoveAll(unitId =>
                removedUnits.Contains(unitId));
            // Runs after every membership change so cached household data and the total population
            // are rebuilt.
            VillageHouseholds.Invalidate();
            CampaignSession.State.villagePopulation.totalPopulation = VillagePopulation.Total;
            CampaignSession.RecordPopulationChanged();
            return true;
        }

        public static bool Resettle(int day)
        {
            var ledger = CampaignSession.State.villagePopulation;
            var rules = PopulationSettingsAsset.Rules;
            // Candidates are isolated households with an available adult, no pending birth, a
            // recorded isolation start, and bereavement over; ordinal id order keeps the pairing
            // the same on every run.
            var candidates = ledger.households
                .Where(h =>
                    VillagePopulation.Counts(h).IsIsolated &&
                    VillagePopulation.Counts(h).AvailableAdults > 0 &&
                    h.growth.pendingBirthDay == 0 && h.growth.isolatedSinceDay > 0 &&
                    day > h.growth.bereavedUntilDay)
                .OrderBy(h => h.householdId, System.StringComparer.Ordinal)
                .ToArray();
            bool changed = false;

            // Pairs candidates (0,1), (2,3) and so on; with five candidates two merges happen and
            // the fifth is left unpaired.
            for (int i = 0; i + 1 < candidates.Length; i += 2)
            {
                var target = candidates[i];
                var source = candidates[i + 1];
                // If only the second household has a home, the two swap roles so the merged family
                // keeps a house.
                if (string.IsNullOrEmpty(target.homeBuildingInstanceId) &&
                    !string.IsNullOrEmpty(source.homeBuildingInstanceId))
                {
                    target = source;
                    source = candidates[i];
                }

                target.memberIds.AddRange(source.memberIds);
                source.memberIds.Clear();
                TransferSupplies(source, target);
                ledger.households.Remove(source);
                // The merged household restarts its isolation and stability counters and drops any
                // pending birth day.
                target.growth.isolatedSinceDay = 0;
                target.growth.stableDays = 0;
                target.growth.pendingBirthDay = 0;
                changed = true;
            }

            // Iterates a copy because EndResident can remove a household. Merged households now
            // have isolatedSinceDay 0 and are excluded; one isolated since day 5 with
            // resettlementDays 10 loses its first member as departed from day 15 on.
            foreach (var household in ledger.households.ToArray())
            {
                var counts = VillagePopulation.Counts(household);
                if (counts.IsIsolated &&
                    counts.AvailableAdults > 0 && household.growth.pendingBirthDay == 0 &&
                    household.growth.isolatedSinceDay > 0 &&
                    day - household.growth.isolatedSinceDay >= rules.resettlementDays &&
                    day > household.growth.bereavedUntilDay)
                    changed |= EndResident(household.memberIds[0], false, day);
            }

            VillageHouseholds.Invalidate();
            return changed;
        }

        /// <summary>
        /// Stored and carried amounts both land in the target's stored fields, so nothing stays
        /// carried after the move.
        /// </summary>
        public static void TransferSupplies(
            VillageHouseholdState source,
            VillageHouseholdState target)
        {
            var sourceSupplies = source.supplies;
            var targetSupplies = target.supplies;
            targetSupplies.food.AddRange(sourceSupplies.food);
            targetSupplies.food.AddRange(sourceSupplies.carriedFood);
            targetSupplies.garments.AddRange(sourceSupplies.garments);
            targetSupplies.garments.AddRange(sourceSupplies.carriedGarments);
            targetSupplies.water += sourceSupplies.water + sourceSupplies.carriedWater;
            targetSupplies.wood += sourceSupplies.wood + sourceSupplies.carriedWood;
            targetSupplies.clothes += sourceSupplies.clothes + sourceSupplies.carriedClothes;
            targetSupplies.furniture += sourceSupplies.furniture + sourceSupplies.carriedFurniture;
            targetSupplies.drinks += sourceSupplies.drinks + sourceSupplies.carriedDrinks;
            targetSupplies.books += sourceSupplies.books + sourceSupplies.carriedBooks;
            sourceSupplies.food.Clear();
            sourceSupplies.carriedFood.Clear();
            sourceSupplies.garments.Clear();
            sourceSupplies.carriedGarments.Clear();
            sourceSupplies.water = sourceSupplies.carriedWater = 0;
            sourceSupplies.wood = sourceSupplies.carriedWood = 0;
            sourceSupplies.clothes = sourceSupplies.carriedClothes = 0;
            sourceSupplies.furniture = sourceSupplies.carriedFurniture = 0;
            sourceSupplies.drinks = sourceSupplies.carriedDrinks = 0;
            sourceSupplies.books = sourceSupplies.carriedBooks = 0;
        }
    }
}
