/*
 * Runs daily family settlement and nightly growth checks from the settlement clock. Start waits
 * until the state coordinator has restored, finds the population manager, clock and housing,
 * subscribes to clock ticks and settles the current day. Each tick, throttled to once per 0.25 s
 * of real time, calls SettleDay, dispatches militia training and, after the sleep hour, calls
 * ObserveNight. SettleDay works at most once per day through the ledger's lastLifecycleDay: it
 * matures residents, confirms pregnancies with a timed notice, adds births, resettles households
 * and rehomes children. ObserveNight passes each household's night state to the population rules.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement.Mood;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    public sealed class FamilyPopulationService2D : MonoBehaviour
    {
        public string Notice { get; private set; } = "";
        public int LastBirths { get; private set; }
        public double LastSettlementMilliseconds { get; private set; }
        public string NoticeHouseholdId { get; private set; }
        /// <summary>
        /// The notice shows only while real time is before noticeUntil, which is set NoticeSeconds
        /// after the notice text.
        /// </summary>
        public bool HasNotice => !string.IsNullOrEmpty(Notice) && Time.unscaledTime < noticeUntil;
        private const float NoticeSeconds = 30f;
        private VillagePopulationManager2D population;
        private SettlementClock2D clock;
        private VillageHousingLifecycle2D housing;
        private float nextCheck;
        private float noticeUntil;

        private IEnumerator Start()
        {
            SettlementStateCoordinator coordinator =
                FindAnyObjectByType<SettlementStateCoordinator>();
            while (coordinator != null && !coordinator.HasRestored) yield return null;
            yield return null;
            population = FindAnyObjectByType<VillagePopulationManager2D>();
            clock = FindAnyObjectByType<SettlementClock2D>();
            housing = FindAnyObjectByType<VillageHousingLifecycle2D>();
            if (clock != null) clock.TimeChanged += OnTime;
            SettleDay(CampaignSession.Settlement.day);
        }
        private void OnDestroy()
        {
            if (clock != null) clock.TimeChanged -= OnTime;
        }
        private void OnTime(SettlementClock2D _)
        {
            // Uses unscaled time, so the throttle holds whatever the game speed.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.25f;
            SettleDay(clock.CurrentDay);
            MilitiaTrainingService.Dispatch(clock);
            // Night observation needs the hour at or past the sleep hour (21 when there is no
            // housing component), clock time advancing this frame, and no debug day estimation
            // running.
            if (clock.Hour >= (housing != null ? housing.SleepHour : 21) &&
                clock.DeltaGameMinutesThisFrame > 0f &&
                !VillageDebugDayAdvance.IsEstimating) ObserveNight(clock.CurrentDay);
        }

        public void ObserveNight(int day)
        {
            foreach (var household in VillageHouseholds.All)
            {
                var growth = household.growth ?? (household.growth = new FamilyGrowthState());
                // Skips households whose lastNight is already at or past this day.
                if (growth.lastNight >= day) continue;
                // Counts only found, adult, non-arriving civilian members, in ordinal id order.
                var adults = household.memberIds.Select(VillagePopulation.Find)
                    .Where(p => p != null && p.population.IsAdult &&
                        !p.population.arriving && p.population.service == ResidentServiceState.Civilian)
                    .Select(p => p.residentId).OrderBy(id => id, StringComparer.Ordinal).ToArray();
                bool awake = adults.Any(id => SettlementSceneIndex.FindResident(id)?.GetComponent<VillagerBrain2D>()?.IsInsideHome == true ||
                    SettlementSceneIndex.FindResident(id)?.IsSheltered == true);
                // If no counted adult is home or sheltered, the household is not observed until
                // minute 1410 (23:30), after which it is observed anyway with fed false.
                if (!awake && clock != null && clock.MinuteOfDay < 23.5f * 60f) continue;
                var home = SettlementSceneIndex.FindBuilding(household.homeBuildingInstanceId);
                // Housed means an operational home that is not flagged destroyed; a home with no
                // defense component counts as not destroyed.
                bool housed = home != null && home.IsOperational &&
                    !(home.GetComponent<DefenseStructure2D>()?.IsDestroyed ?? false);
                HouseholdLiving.Observe(household, day, housed);
                var dietDay = household.living.days.FirstOrDefault(item => item.day == day);
                var supplies = household.supplies;
                // Fed needs an adult at home, a diet record for today, satisfied needs, and
                // rations served today to at least as many as there are members.
                bool fed = awake && dietDay != null &&
                    HouseholdLivingRules.NeedsSatisfied(household.living, day) &&
                    supplies.rationDay == day && supplies.rationServed >= household.memberIds.Count;
                // Capacity is passed as zero when the household is not housed; the key string
                // joins campaign and household ids.
                PopulationRules.ObserveNight(growth, VillagePopulation.Counts(household),
                    housed ? home.HousingCapacity : 0, fed, VillageMood.Average(adults), day,
                    CampaignSession.State.campaignId + ":" + household.householdId, adults, PopulationSettingsAsset.Rules,
                    Governance.LordshipService.BirthBonus(household.householdId, day));
            }
        }

        public void SettleDay(int day)
        {
            var ledger = CampaignSession.State.villagePopulation;
            // lastLifecycleDay is set before any work, so each day is settled once even when ticks
            // arrive repeatedly.
            if (population == null || !ledger.lifecycleInitialized || day <= ledger.lastLifecycleDay)
                return;
            var stopwatch = Stopwatch.StartNew();
            ledger.lastLifecycleDay = day;
            LastBirths = 0;
            var rules = PopulationSettingsAsset.Rules;
            bool changed = false;
            foreach (var resident in ledger.residents)
                if (PopulationRules.Mature(resident.population, day)) changed = true;
            // Maps instance ids to operational buildings with housing capacity; ToDictionary
            // throws if two buildings share an id.
            var homes = SettlementSceneIndex.Buildings.Where(b => b.IsOperational && b.HousingCapacity > 0).ToDictionary(b => b.InstanceId);
            foreach (var household in ledger.households.ToArray())
            {
                household.growth ??= new FamilyGrowthState();
                var counts = VillagePopulation.Counts(household);
                // A pending birth is confirmed on the first settled day after conception, and the
                // pregnancy notice for that household is shown for 30 s.
                if (household.growth.pendingBirthDay > 0 && household.growth.confirmedDay == 0 &&
                    day > household.growth.conceptionDay)
                {
                    household.growth.confirmedDay = day;
                    Notice = GameLocalization.Format("population.pregnancy_notice",
                        PopulationText.ResidentName(household.growth.pregnantResidentId),
                        household.growth.pendingBirthDay);
                    NoticeHouseholdId = household.householdId;
                    noticeUntil = Time.unscaledTime + NoticeSeconds;
                }
                // A birth counts only if the rules say it is due and the manager adds the child;
                // each member then gets a +12 mood event keyed by household and day.
                if (PopulationRules.AdvanceFamily(household.growth, counts, day) &&
                    population.TryAddChild(household, day, rules.childhoodDays))
                {
                    PopulationRules.CommitBirth(household.growth, day);
                    LastBirths++;
                    changed = true;
                    foreach (var id in household.memberIds)
                        VillageMood.RecordEvent(id, MoodEventKind.NewFamilyMember,
                            "birth:" + household.householdId + ":" + day, 12,
                            household.living.level);
                }
            }
            changed |= FamilyLifecycle.Resettle(day);
            changed |= SettleUnaccompaniedChildren(day, homes);
            // Actors are resynchronized only when maturation, births, resettlement or rehoming
            // changed something.
            if (changed)
            {
                population.SynchronizeActors();
            }
            // Training settlement and population-change recording run on every settled day,
            // whether or not anything changed.
            VillageMilitaryService.SettleTraining(day);
            CampaignSession.RecordPopulationChanged();
            stopwatch.Stop();
            LastSettlementMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Moves each household that needs care into the smallest other household with an available
        /// adult whose home has beds for both, ties broken by ordinal id; a home of capacity 5
        /// whose household needs 3 beds accepts a household needing 2 but not 3.
        /// </summary>
        private static bool SettleUnaccompaniedChildren(int day,
            System.Collections.Generic.Dictionary<string, PlacedBuilding2D> homes)
        {
            bool changed = false;
            var orphans = VillageHouseholds.All
                .Where(h => VillagePopulation.Counts(h).NeedsCare).ToArray();
            for (int i = 0; i < orphans.Length; i++)
            {
                var orphaned = orphans[i];
                var target = VillageHouseholds.All
                    .Where(h => h != orphaned && VillagePopulation.Counts(h).AvailableAdults > 0)
                    .Where(h => homes.TryGetValue(h.homeBuildingInstanceId ?? "", out var home) &&
                        home.HousingCapacity >=
                            VillageHouseholds.BedDemand(h) + VillageHouseholds.BedDemand(orphaned))
                    .OrderBy(h => h.memberIds.Count).ThenBy(h => h.householdId, StringComparer.Ordinal)
                    .FirstOrDefault();
                // When no household fits, the one needing care stays as it is until a later day.
                if (target != null)
                {
                    target.memberIds.AddRange(orphaned.memberIds);
                    FamilyLifecycle.TransferSupplies(orphaned, target);
                    CampaignSession.State.villagePopulation.households.Remove(orphaned);
                    changed = true;
                }
            }
            if (changed) VillageHouseholds.Invalidate();
            return changed;
        }
    }
}
