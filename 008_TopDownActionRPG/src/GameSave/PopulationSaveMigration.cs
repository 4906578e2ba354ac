/*
 * Repairs village population and militia training state in a loaded campaign. It drops null
 * residents, replaces blank or duplicate resident ids, resets non-finite arrival points and clears
 * Hauler and Gatherer roles. It then drops inactive training records and sends invalid or
 * double-booked trainees back. Finally it upgrades household growth state from version 0 to 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.GameSave
{
    internal static class PopulationSaveMigration
    {
        public static void Normalize(CampaignState campaign)
        {
            if (campaign?.villagePopulation == null)
                return;
            VillagePopulationState population = campaign.villagePopulation;
            population.residents ??= new List<VillageResidentState>();
            population.residents.RemoveAll(r => r == null);
            HashSet<string> ids = new HashSet<string>();
            foreach (VillageResidentState resident in population.residents)
            {
                // The first resident keeps a repeated id and later ones get new ids. New ids join
                // the set so they cannot collide either.
                if (string.IsNullOrWhiteSpace(resident.residentId) || !ids.Add(resident.residentId))
                {
                    resident.residentId = campaign.AllocateRuntimeId("resident");
                    ids.Add(resident.residentId);
                }

                resident.population ??= new ResidentPopulationState();
                // A NaN or infinite arrival point cancels the arrival and zeroes the coordinates.
                if (!float.IsFinite(resident.population.arrivalX) || !float.IsFinite(resident.population.arrivalY))
                {
                    resident.population.arriving = false;
                    resident.population.arrivalX = resident.population.arrivalY = 0f;
                }
                if (resident.population.returnProfession is "Hauler" or "Gatherer")
                {
                    resident.population.returnProfession = "";
                    resident.population.returnProfessionReserved = false;
                }
                if (resident.laborRole is "Hauler" or "Gatherer")
                    resident.laborRole = "";
            }

            // The hauler count is zeroed outright.
            population.haulers = 0;
            HashSet<string> assigned = new HashSet<string>();
            foreach (CampaignUnitState unit in campaign.roster ?? new List<CampaignUnitState>())
            {
                MilitiaTrainingState t = unit.training;
                // Inactive training records are removed, not kept.
                if (t == null || !t.active)
                {
                    unit.training = null;
                    continue;
                }

                // No trainee starts at its station, and a non-finite position is replaced by the
                // depot position, or 0 without a depot.
                t.atStation = false;
                if (!float.IsFinite(t.x) || !float.IsFinite(t.y))
                {
                    t.x = unit.depot?.x ?? 0f;
                    t.y = unit.depot?.y ?? 0f;
                    t.returning = true;
                }
                // A trainee is sent back when the slot is outside 0..3, the ground or resident id
                // is missing, or an earlier trainee already holds the same ground:slot key. `&&`
                // binds tighter than `||`, so only trainees that are not returning claim a key.
                if (t.slot < 0 || t.slot >= 4 || string.IsNullOrEmpty(t.groundId) ||
                    string.IsNullOrEmpty(unit.residentId) ||
                    !t.returning && !assigned.Add(t.groundId + ":" + t.slot))
                    t.returning = true;
            }

            foreach (VillageHouseholdState household in population.households ?? new List<VillageHouseholdState>())
            {
                if (household == null)
                    continue;
                FamilyGrowthState g = household.growth ??= new FamilyGrowthState();
                // The version stamp makes this upgrade run once per household.
                if (g.version != 0)
                    continue;
                if (g.pendingBirthDay > 0)
                {
                    // A pending birth is assigned to the adult member with the lowest ordinal id.
                    // Conception is set to the previous day, but never before day 1.
                    g.pregnantResidentId = population.residents
                        .Where(p => household.memberIds.Contains(p.residentId) && p.population.IsAdult)
                        .OrderBy(p => p.residentId, StringComparer.Ordinal).FirstOrDefault()?.residentId;
                    g.conceptionDay = Math.Max(1, campaign.settlement.day - 1);
                    g.confirmedDay = campaign.settlement.day;
                }
                else
                    g.stableDays = 0;
                g.version = 1;
            }
        }
    }
}
