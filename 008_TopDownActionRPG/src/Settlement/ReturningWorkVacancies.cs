/*
 * Claiming a vacancy clears the reserved return profession of one non-missing living resident
 * whose role and level match.
 */
using System.Linq;
using TopDownActionRPG.Campaign;

namespace TopDownActionRPG.Settlement
{
    internal static class ReturningWorkVacancies
    {
        public static void Claim(VillageLaborRole role, int grade)
        {
            // Ordinal ordering by resident id makes the choice deterministic. A resident without a
            // household member counts as level 1.
            VillageResidentState r = VillagePopulation.Living.Where(candidate => candidate.population.service != ResidentServiceState.Missing
                    && candidate.population.returnProfessionReserved
                    && candidate.population.returnProfession == role.ToString()
                    && (VillageHouseholds.FindMember(candidate.residentId)?.living.level ?? 1) == grade)
                .OrderBy(candidate => candidate.residentId, System.StringComparer.Ordinal)
                .FirstOrDefault();
            if (r != null)
            {
                r.population.returnProfessionReserved = false;
            }
        }
    }
}
