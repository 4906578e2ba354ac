/*
 * Turns elapsed game time into labour minutes for a villager and answers workday questions for a
 * settlement clock. Time counts only on non-siege days and only where it overlaps the workday. The
 * workday's end may move with a lordship offset, and the shift may wrap past midnight. The counted
 * minutes are then scaled by role speed, a per-category technology bonus, mood, tools, profession
 * and research multipliers. Food-supply and housing multipliers are also exposed; housing is
 * looked up lazily and, during play, cached once per frame.
 */
using TopDownActionRPG.Campaign;
using UnityEngine;
using TopDownActionRPG.Settlement.Governance;
using TopDownActionRPG.Settlement.Production;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// The negative order makes Unity run this component's callbacks before default-order scripts
    /// and before the work board at -90.
    /// </summary>
    [DefaultExecutionOrder(-95)]
    [DisallowMultipleComponent]
    // Converts wall-clock progress into villager labor and reports the current
    // settlement efficiency. Elapsed time only counts where it overlaps the
    // workday.
    public sealed class VillageWorkEfficiencyService2D : MonoBehaviour
    {
        /// <summary>
        /// Each bonus is added to a 1x technology factor. The floor of -.9 keeps that factor at .1
        /// or more.
        /// </summary>
        [Header("Settlement Technology Bonuses")]
        [Min(-.9f)][SerializeField] private float farmingBonus;
        [Min(-.9f)][SerializeField] private float forestryBonus;
        [Min(-.9f)][SerializeField] private float miningBonus;
        [Min(-.9f)][SerializeField] private float productionBonus;
        [Header("Standard Work Shift")]
        [Range(0, 23)][SerializeField] private int workdayStartHour = 8;
        [Range(1, 24)][SerializeField] private int workdayEndHour = 18;
        [SerializeField] private VillageHousingManager2D housing;

        private float nextHousingLookupAt;
        public int WorkdayStartHour => Mathf.Clamp(workdayStartHour, 0, 23);
        /// <summary>
        /// Example: an end of 18 with a lordship offset of 2 gives 20. Any result above 24 is
        /// clamped to 24.
        /// </summary>
        public int WorkdayEndHour => Mathf.Clamp(workdayEndHour+(CampaignSession.IsInitialized?LordshipService.WorkEndOffset:0),1,24);
        /// <summary>
        /// Output is halved while a food shortage is active in an initialized campaign.
        /// </summary>
        public float FoodSupplyMultiplier => CampaignSession.IsInitialized
            && CampaignSession.Settlement.foodShortageActive ? .5f : 1f;
        private int housingMultiplierFrame=-1;private float housingMultiplier=1f;
        public float HousingMultiplier
        {
            get
            {
                // The cache is reused only in play mode outside debug estimation. Otherwise the
                // frame stamp becomes -1, so every read recomputes.
                bool cacheValid=Application.isPlaying&&!VillageDebugDayAdvance.IsEstimating;
                if(cacheValid&&housingMultiplierFrame==Time.frameCount)return housingMultiplier;
                // A missing housing manager is searched for at most once per unscaled second.
                // Without one the multiplier is 1.
                if (housing == null && Time.unscaledTime >= nextHousingLookupAt)
                {
                    housing = FindAnyObjectByType<VillageHousingManager2D>();
                    nextHousingLookupAt = Time.unscaledTime + 1f;
                }
                housingMultiplier = housing != null ? housing.WorkEfficiencyMultiplier : 1f;
                housingMultiplierFrame=cacheValid?Time.frameCount:-1;
                return housingMultiplier;
            }
        }

        // Service-tier staffing remains in the settlement metrics and inspector
        // vocabulary, but deliberately no longer decays villager labor value.
        public float SupplyMultiplier => 1f;

        /// <summary>
        /// Clamps to the inspector ranges. The lordship offset is not stored here; WorkdayEndHour
        /// applies it on each read.
        /// </summary>
        public void Configure(int startHour = 8, int endHour = 18)
        {
            workdayStartHour = Mathf.Clamp(startHour, 0, 23);
            workdayEndHour = Mathf.Clamp(endHour, 1, 24);
        }

        public bool IsWorkTime(SettlementClock2D clock)
        {
            // Siege-day labour stoppage overrides every standard, overtime and
            // night shift — its predicates each differ, but the stop is one.
            if (CampaignSession.IsSiegeDay(clock != null ? clock.CurrentDay : CampaignSession.Settlement.day)) return false;
            // Without a clock, every non-siege moment counts as work time.
            if (clock == null) return true;
            int startHour = WorkdayStartHour;
            int endHour = WorkdayEndHour;
            int hour = clock.Hour;
            // Example: a shift of 8 to 18 includes hour 17 but not 18. A wrapped shift of 22 to 6
            // includes hours 23 and 3 but not 12. Equal start and end also take the wrap branch,
            // which accepts every hour.
            if (startHour < endHour) return hour >= startHour && hour < endHour;
            // A shift may wrap past midnight.
            return hour >= startHour || hour < endHour;
        }

        public float CalculateLaborMinutes(VillagerBrain2D worker, VillageWorkType workType,
            SettlementClock2D clock, float elapsedGameMinutes)
        {
            // Non-positive spans and siege days earn nothing, before any clipping.
            if (elapsedGameMinutes <= 0f ||
                CampaignSession.IsSiegeDay(clock != null ? clock.CurrentDay : CampaignSession.Settlement.day)) return 0f;
            elapsedGameMinutes = ObservedWorkMinutes(clock, elapsedGameMinutes);
            return CalculateLaborMinutesForWorkSpan(worker, workType, elapsedGameMinutes);
        }

        public float ObservedWorkMinutes(SettlementClock2D clock, float elapsedGameMinutes)
        {
            if (clock != null)
            {
                // An observation interval may straddle the workday edges or
                // midnight. Earn only the overlap with the workday and wrap
                // the same way work allocation does, as production minutes only.
                float current=clock.MinuteOfDay, old=current-elapsedGameMinutes;
                // Overlap takes a start minute and a length in minutes.
                elapsedGameMinutes = (float)ProductionWorkWindow.Overlap(
                    Mathf.Max(0f,old),current-Mathf.Max(0f,old),WorkdayStartHour,WorkdayEndHour);
                if(old<0f) elapsedGameMinutes += (float)ProductionWorkWindow.Overlap(
                    1440f+old,-old,WorkdayStartHour,WorkdayEndHour);
            }
            return elapsedGameMinutes;
        }

        public float CalculateLaborMinutesForWorkSpan(VillagerBrain2D worker,
            VillageWorkType workType, float elapsedWorkMinutes)
        {
            // Non-positive work spans earn nothing.
            if (elapsedWorkMinutes <= 0f) return 0f;
            var role = worker?.Definition?.Role;
            // WorkDurationMultiplier is a duration multiplier. An output
            // efficiency therefore needs its reciprocal; otherwise
            // increasing a faster role's duration would raise its output.
            float efficiency = role != null ? 1f / role.WorkDurationMultiplier : 1f;
            float technology = 1f + GetTechnologyBonus(ResolveCategory(workType));
            // Example: 60 minutes with efficiency 1.25, a farming bonus of .2 and every other
            // factor at 1 gives 60 x 1.25 x 1.2 = 90 labour minutes. Efficiency is floored at .01
            // and the technology factor at .1.
            return elapsedWorkMinutes * Mathf.Max(.01f, efficiency) * Mathf.Max(.1f,technology)
                * VillageMood.WorkMultiplier(worker,workType,elapsedWorkMinutes)
                * CivilianToolDistributor2D.Multiplier(worker,workType)
                * ProfessionCapability.Efficiency(worker)
                * ResearchProgression.LaborMultiplier(workType);
        }

        public float GetRemainingWorkMinutes(SettlementClock2D clock)
        {
            // Without a clock the whole shift counts: 8 to 18 gives 600. An end at or before the
            // start gives 0.
            if (clock == null) return Mathf.Max(0f,(WorkdayEndHour-WorkdayStartHour)*60);
            float current=clock.MinuteOfDay,start=WorkdayStartHour*60f,end=WorkdayEndHour*60f;
            // Example for 8 to 18 at minute 840: 1080 - 840 = 240. Before 8 the result is the full
            // 600; after 18 it is 0.
            if(start<end) return Mathf.Max(0f,end-Mathf.Max(start,current));
            // Example for a wrapped shift of 22 to 6 at minute 120: 360 - 120 + (1440 - 1320) =
            // 360, the rest of the morning plus tonight's part.
            if(current<end)return end-current+(1440f-start);
            // At or after the start, only the minutes to midnight count. Between end and start,
            // tonight's whole part counts: 1440 - start.
            return current>=start?1440f-current:1440f-start;
        }

        public float GetTechnologyBonus(VillageWorkCategory category)
        {
            // Production, FoodProcessing and Logistics read the same bonus. Tending and any other
            // category get 0.
            return category switch
            {
                VillageWorkCategory.Farming => farmingBonus,
                VillageWorkCategory.Forestry => forestryBonus,
                VillageWorkCategory.Mining => miningBonus,
                VillageWorkCategory.Production => productionBonus,
                VillageWorkCategory.FoodProcessing => productionBonus,
                VillageWorkCategory.Logistics => productionBonus,
                _ => 0f
            };
        }

        // Distinct categories keep one cash upgrade from unexpectedly
        // accelerating unrelated village labor.
        public void SetTechnologyBonus(VillageWorkCategory category, float bonus)
        {
            // Same floor as the inspector. Production, FoodProcessing and Logistics all write
            // productionBonus, so setting one changes all three; categories without a case are
            // ignored.
            bonus = Mathf.Max(-.9f, bonus);
            switch (category)
            {
                case VillageWorkCategory.Farming: farmingBonus = bonus; break;
                case VillageWorkCategory.Forestry: forestryBonus = bonus; break;
                case VillageWorkCategory.Mining: miningBonus = bonus; break;
                case VillageWorkCategory.Production: productionBonus = bonus; break;
                case VillageWorkCategory.FoodProcessing: productionBonus = bonus; break;
                case VillageWorkCategory.Logistics: productionBonus = bonus; break;
            }
        }

        // Maps requests to the settlement's existing resource tiers. Food
        // processing, construction and general haulage use production labor;
        // farming-centred village services use farming labor.
        public static VillageWorkCategory ResolveCategory(VillageWorkType workType)
        {
            // Build and any unlisted type fall to Production. TendLivestock maps to Tending, which
            // GetTechnologyBonus scores at 0.
            switch (workType)
            {
                case VillageWorkType.TillSoil:
                case VillageWorkType.Water:
                case VillageWorkType.Plant:
                case VillageWorkType.Harvest:
                case VillageWorkType.CollectSeeds:
                    return VillageWorkCategory.Farming;
                case VillageWorkType.ChopWood:
                case VillageWorkType.PlantTree:
                    return VillageWorkCategory.Forestry;
                case VillageWorkType.MineStone:
                    return VillageWorkCategory.Mining;
                case VillageWorkType.Cook:
                    return VillageWorkCategory.FoodProcessing;
                case VillageWorkType.Haul:
                    return VillageWorkCategory.Logistics;
                case VillageWorkType.TendLivestock:
                    return VillageWorkCategory.Tending;
                case VillageWorkType.Build:
                    return VillageWorkCategory.Production;
                default:
                    return VillageWorkCategory.Production;
            }
        }
    }
}
