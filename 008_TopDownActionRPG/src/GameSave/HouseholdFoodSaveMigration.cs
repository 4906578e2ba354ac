/*
 * Recomputes each household's ration payment fields from its members, and marks every diet day as
 * counted in legacy food units with people set to the required count.
 */
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.GameSave
{
    internal static class HouseholdFoodSaveMigration
    {
        public static void Migrate(CampaignState campaign)
        {
            foreach (VillageHouseholdState home in campaign?.villagePopulation?.households ?? new System.Collections.Generic.List<VillageHouseholdState>())
            {
                if (home == null)
                    continue;
                home.supplies ??= new HouseholdSupplyState();
                HouseholdSupplyState s = home.supplies;
                // The payment for the served ration day uses the served count. The prepaid figure
                // is for the day after the last supply and uses the supplied member count.
                s.rationFoodPaid = PaidFor(s.rationDay, s.rationServed);
                s.prepaidRationDay = home.lastSupplyDay + 1;
                s.prepaidFoodPaid = PaidFor(s.prepaidRationDay, home.suppliedMembers);
                foreach (HouseholdDietDay d in home.living?.days ?? new System.Collections.Generic.List<HouseholdDietDay>())
                {
                    d.people = d.required;
                    d.legacyFoodUnits = true;
                }

                // Walks the first min(count, member count) members. A child costs 1 and anyone
                // else costs 2; a member with no resident record counts as 2. Example: count 3
                // with one child gives 1 + 2 + 2 = 5.
                int PaidFor(int day, int count)
                {
                    int paid = 0;
                    for (int i = 0; i < System.Math.Min(count, home.memberIds.Count); i++)
                    {
                        ResidentPopulationState p = campaign.villagePopulation.residents
                            ?.Find(r => r?.residentId == home.memberIds[i])?.population;
                        // A Child stage counts as a child only if no adulthood day is set, or the
                        // given day comes before it.
                        bool child = p != null && p.age == ResidentAgeStage.Child &&
                            (p.adultOnDay <= 0 || day < p.adultOnDay);
                        paid += child ? 1 : 2;
                    }
                    return paid;
                }
            }
        }
    }
}
