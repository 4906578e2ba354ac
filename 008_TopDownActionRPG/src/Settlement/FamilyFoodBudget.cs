/*
 * Computes daily food units: each resident counts 1 while still a child on the given day and 2
 * otherwise, summed over a slice of a household's members, a whole household, twice a household
 * for its pantry target, or all households.
 */
using System.Linq;
using TopDownActionRPG.Campaign;

namespace TopDownActionRPG.Settlement
{
    public static class FamilyFoodBudget
    {
        public static int ForResident(string id, int day)
        {
            VillageResidentState state = VillagePopulation.Find(id);
            // A resident counts as a child only if found and at the Child stage, and either has no
            // adult day set (zero or less) or the day is before it; an unknown id counts 2.
            bool child = state?.population is { age: ResidentAgeStage.Child } population &&
                         (population.adultOnDay <= 0 || day < population.adultOnDay);
            return child ? 1 : 2;
        }

        public static int ForMembers(
            VillageHouseholdState family,
            int day,
            int count,
            int offset = 0)
        {
            return family.memberIds.Skip(System.Math.Max(0, offset))
                .Take(System.Math.Max(0, count))
                .Sum(id => ForResident(id, day));
        }

        public static int Required(VillageHouseholdState family, int day) =>
            ForMembers(family, day, family.memberIds.Count);

        public static int PantryTarget(VillageHouseholdState family, int day) =>
            Required(family, day) * 2;

        public static int VillageRequired(int day) => VillageHouseholds.All.Sum(h => Required(h, day));
    }
}
