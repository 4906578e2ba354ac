/*
 * Keeps each resident's mood record inside the campaign state and moves it forward over game time.
 * The static VillageMood class binds to the current campaign, indexes residents by id, creates a
 * record on first lookup, and offers mood values, work multipliers, event recording and a cached
 * village summary, all measured in absolute game minutes taken from Now. VillageMoodService2D runs
 * late in each frame: it observes residents present in the scene on staggered timers, settles all
 * the others every five game minutes, and copies household averages into each household's
 * happiness. Observe rebuilds a resident's conditions from household supplies and notices when
 * sleep ends so it can record a sleep event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Settlement.Mood;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public static class VillageMood
    {
        /// <summary>
        /// owner, data, index and indexedCount cache the binding to one campaign's mood list, and
        /// Bind rebuilds them whenever any of them falls out of date.
        /// </summary>
        static CampaignState owner;
        static VillageMoodState data;
        static readonly Dictionary<string, ResidentMoodState> index = new Dictionary<string, ResidentMoodState>();
        static int indexedCount;
        static readonly MoodSettings defaults = new MoodSettings();
        static MoodSettingsAsset configuration;
        /// <summary>
        /// summaryOwner, summaryMinute, summaryRevision and summaryPopulation are the cache key for
        /// VillageAverage and LowCount; clearing summaryOwner forces a recount.
        /// </summary>
        static CampaignState summaryOwner;
        static int lowCount;
        static int summaryPopulation;

        public static MoodSettings Settings
        {
            get
            {
                // The asset is loaded only once it is found and is then cached; if no asset
                // exists, the built-in defaults are returned instead.
                var asset = configuration ?? (configuration = Presentation.ArtResources.Load<MoodSettingsAsset>("Settlement/MoodSettings"));
                return asset?.rules ?? defaults;
            }
        }

        public static double Now
        {
            get
            {
                if (clock == null) clock = UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>();
                // Absolute minutes since the start of day 1, so day 3 at 08:30 gives 2 * 1440 +
                // 510 = 3390. The scene clock is used when one exists, and otherwise the saved
                // settlement time is used with the day clamped to at least 1.
                if (clock != null) return (clock.CurrentDay - 1) * 1440d + clock.MinuteOfDay;
                var settlement = CampaignSession.Settlement;
                return (Math.Max(1, settlement.day) - 1) * 1440d + settlement.hour * 60 + settlement.minute + settlement.minuteFraction;
            }
        }

        static SettlementClock2D clock;

        /// <summary>
        /// Runs before a play session starts so that no static cache carries over a campaign, clock
        /// or settings asset from the previous session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            owner = null; data = null; index.Clear(); indexedCount = 0; clock = null; configuration = null;
        }

        static void Bind()
        {
            var campaign = CampaignSession.State;
            if (campaign.mood == null) campaign.mood = new VillageMoodState();
            if (campaign.mood.residents == null) campaign.mood.residents = new List<ResidentMoodState>();
            // Re-indexing is skipped only when the campaign object, its mood object and the
            // resident count are all unchanged. A count change catches records added to the list
            // without going through Get.
            if (ReferenceEquals(campaign, owner) && ReferenceEquals(campaign.mood, data) && indexedCount == data.residents.Count) return;
            owner = campaign;
            data = campaign.mood;
            if (data.residents == null) data.residents = new List<ResidentMoodState>();
            index.Clear();
            foreach (var resident in data.residents)
                if (resident != null && !string.IsNullOrEmpty(resident.residentId)) index[resident.residentId] = resident;
            indexedCount = data.residents.Count;
        }

        public static ResidentMoodState Get(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            Bind();
            if (!index.TryGetValue(id, out var state))
            {
                // A new resident starts at the baseline value, with both settling and observation
                // timed to the present, so no time before first contact is applied.
                state = new ResidentMoodState
                {
                    residentId = id, value = MoodRules.Baseline(Settings), lastSettledMinute = Now, nextObservationMinute = Now
                };
                data.residents.Add(state);
                index.Add(id, state);
                indexedCount = data.residents.Count;
            }
            return state;
        }

        public static double Value(string id)
        {
            // An empty id gives the neutral value 50; for any other id the stored value is
            // projected forward to Now by MoodRules.Predict.
            return string.IsNullOrEmpty(id) ? 50 : MoodRules.Predict(Get(id), Now, Settings);
        }

        public static float Multiplier(VillagerBrain2D worker)
        {
            // A worker without a resident component gets a null id, so its efficiency is taken at
            // the neutral value 50.
            return (float)MoodRules.Efficiency(Value(worker?.GetComponent<VillageResident2D>()?.ResidentId), Settings);
        }

        public static MoodWork WorkKind(VillageWorkType type)
        {
            switch (type)
            {
                case VillageWorkType.MakeFurniture:
                case VillageWorkType.Cook:
                case VillageWorkType.Bonding:
                case VillageWorkType.BellRing: return MoodWork.Social;
                case VillageWorkType.Research: return MoodWork.Learning;
                case VillageWorkType.Sanctuary: return MoodWork.Spiritual;
                default: return MoodWork.Ordinary;
            }
        }

        public static float WorkMultiplier(VillagerBrain2D worker, VillageWorkType type, float minutes)
        {
            string id = worker?.GetComponent<VillageResident2D>()?.ResidentId;
            if (string.IsNullOrEmpty(id) || minutes <= 0f) return 1f;
            var state = Get(id);
            double now = Now;
            // Only the part of the work window after the last settlement is counted. For example,
            // with now 1000, lastSettled 995 and minutes 10, the window start is max(995, 990) =
            // 995, so elapsed is 5.
            double elapsed = Math.Max(0, now - Math.Max(state.lastSettledMinute, now - minutes));
            // When nothing is left to settle, dividing would be meaningless, so the current
            // efficiency is used instead.
            if (elapsed <= 1e-7) return Multiplier(worker);
            // With commit false the result of MoodRules.Work is only computed, not stored;
            // dividing it by elapsed minutes turns it into an average multiplier for the window.
            return (float)(MoodRules.Work(state, now, minutes, WorkKind(type), Settings, false) / elapsed);
        }

        public static void RecordWork(VillagerBrain2D worker, VillageWorkType type, float minutes)
        {
            RecordWork(worker?.GetComponent<VillageResident2D>()?.ResidentId, WorkKind(type), minutes);
        }

        public static void RecordWork(string id, MoodWork kind, double minutes)
        {
            if (!string.IsNullOrEmpty(id) && minutes > 0)
                MoodRules.Work(Get(id), Now, minutes, kind, Settings, true);
        }

        public static bool RecordEvent(string id, MoodEventKind kind, string eventId, double delta, int level = 1, string context = null)
        {
            var state = Get(id);
            bool recorded = state != null && MoodRules.Event(state, kind, eventId, Now, delta, level, context, Settings);
            // Any recorded event can change the village average, so the summary cache is dropped.
            if (recorded) summaryOwner = null;
            return recorded;
        }

        public static float Average(IEnumerable<string> ids)
        {
            double total = 0; int count = 0;
            foreach (var id in ids)
                if (!string.IsNullOrEmpty(id)) { total += Value(id); count++; }
            // Empty ids are skipped, and a household with no valid members reports the neutral
            // value 50.
            return count > 0 ? (float)(total / count) : 50f;
        }

        static void RefreshSummary()
        {
            var campaign = CampaignSession.State;
            double minute = Math.Floor(Now);
            var residents = campaign.villagePopulation.residents;
            // The summary is recomputed at most once per whole game minute, unless the campaign
            // object, its revision or its resident count changes.
            if (ReferenceEquals(summaryOwner, campaign) && summaryMinute == minute
                && summaryRevision == campaign.revision && summaryPopulation == residents.Count)
                return;
            summaryOwner = campaign;
            summaryMinute = minute;
            summaryRevision = campaign.revision;
            summaryPopulation = residents.Count;
            double total = 0; lowCount = 0; int living = 0;
            foreach (var resident in residents)
            {
                // Only living residents count toward the average, and a value below 40 counts as
                // low.
                if (!VillagePopulation.IsLiving(resident)) continue;
                living++;
                double value = Value(resident.residentId);
                total += value;
                if (value < 40) lowCount++;
            }
            villageAverage = living > 0 ? (float)(total / living) : 50f;
        }

        static double summaryMinute = -1;
        static long summaryRevision = -1;
        static float villageAverage = 50f;

        public static float VillageAverage { get { RefreshSummary(); return villageAverage; } }
        public static int LowCount { get { RefreshSummary(); return lowCount; } }

        public static string Icon(string id)
        {
            switch (MoodRules.Band(Value(id)))
            {
                case MoodBand.Miserable: return "angry";
                case MoodBand.Low: return "sad";
                case MoodBand.Good:
                case MoodBand.Excellent: return "happy";
                default: return "neutral";
            }
        }

        public static void RecordMeal(VillageHouseholdState home, HouseholdLunchState meal, string id)
        {
            var state = Get(id);
            if (state == null) return;
            // The receipt key ties the meal to one household, day and resident, so the same lunch
            // is never counted twice for a resident.
            string receipt = $"meal:{home.householdId}:{meal.day}:{id}";
            if (state.receipts.Any(r => r.id == receipt)) return;
            var detail = meal.foodReceipts?.FirstOrDefault(r => r.residentId == id);
            int level = home.living.level;
            // A meal whose food is unknown gives a flat 8; a known meal is scored from its quality
            // and the household's living level.
            double delta = detail != null && detail.known ? MoodRules.MealDelta(detail.quality, level) : 8;
            if (detail != null && detail.known)
            {
                // The streak grows only when the same food family was eaten on the day just
                // before. From the third day in a row, positive gains are halved and other values
                // drop by 2 more (6 becomes 3, -1 becomes -3).
                if (state.lastFoodDay == meal.day - 1 && state.lastFoodFamily == detail.family) state.repeatedFoodDays++;
                else state.repeatedFoodDays = 1;
                state.lastFoodFamily = detail.family;
                if (state.repeatedFoodDays >= 3) delta = delta > 0 ? delta * .5 : delta - 2;
            }
            // The recipe id is preferred over the item id as the context, and it is what
            // EventDescription later turns into a name.
            if (!RecordEvent(id, MoodEventKind.Meal, receipt, delta, level, detail?.recipeId ?? detail?.itemId)) return;
            state.lastFoodDay = meal.day;
            // A recorded meal removes hunger and thirst right away rather than waiting for the
            // next observation, and the condition rate is recomputed to match.
            state.conditions &= ~(MoodCondition.Hungry | MoodCondition.Thirsty);
            state.conditionRate = MoodRules.ConditionRate(state.conditions, Settings);
        }

        public static void Achievement(string id, string batchId, string recipeId, int level)
        {
            // Achievements below level 2 give no mood.
            if (level < 2 || string.IsNullOrEmpty(id)) return;
            var state = Get(id);
            bool first = !state.achievements.Contains(recipeId);
            // The first batch of a given recipe is worth 14 and later ones are worth 6; the batch
            // id keeps one batch from counting twice, and the recipe is remembered only once the
            // event has been recorded.
            if (RecordEvent(id, MoodEventKind.Achievement, "production:" + batchId, first ? 14 : 6, level, recipeId) && first)
                state.achievements.Add(recipeId);
        }
    }

    /// <summary>
    /// Execution order 600 places this update after components with lower order values, so it reads
    /// their state for the current frame.
    /// </summary>
    [DefaultExecutionOrder(600)]
    [DisallowMultipleComponent]
    public sealed class VillageMoodService2D : MonoBehaviour
    {
        double nextSweep;
        SettlementClock2D clock;

        public static VillageMoodService2D Active { get; private set; }

        void Awake() { Active = this; clock = GetComponent<SettlementClock2D>(); }
        void OnDestroy() { if (Active == this) Active = null; }

        void LateUpdate()
        {
            if (!CampaignSession.IsInitialized) return;
            double now = VillageMood.Now;
            // Residents in the scene are observed directly; unobserved records are settled at a coarse cadence.
            foreach (var resident in SettlementSceneIndex.Residents)
            {
                var state = VillageMood.Get(resident.ResidentId);
                if (state == null || now < state.nextObservationMinute) continue;
                Observe(resident, now);
                // Each resident gets its next observation 5 to about 5.94 minutes later, shifted
                // by its id hash ((hash % 17) / 17), which spreads observations across frames.
                state.nextObservationMinute = now + 5 + StableHash(resident.ResidentId) % 17 / 17d;
            }
            // The sweep runs once every five game minutes and covers only residents with no object
            // in the scene.
            if (now < nextSweep) return;
            nextSweep = now + 5;
            var stationed = new HashSet<string>(SettlementSceneIndex.Residents.Select(r => r.ResidentId));
            foreach (var resident in CampaignSession.State.villagePopulation.residents)
            {
                var state = VillageMood.Get(resident.residentId);
                if (!stationed.Contains(resident.residentId)) SettleUnobserved(state, now);
            }
            foreach (var home in VillageHouseholds.All)
                home.living.happiness = Mathf.RoundToInt(VillageMood.Average(home.memberIds));
        }

        /// <summary>
        /// FNV-1a over the string's characters gives the same value on every run, unlike
        /// string.GetHashCode; a null id hashes like an empty one.
        /// </summary>
        public static uint StableHash(string id)
        {
            uint hash = 2166136261;
            foreach (char c in id ?? "") hash = (hash ^ c) * 16777619;
            return hash;
        }

        static void SettleUnobserved(ResidentMoodState p, double now)
        {
            // After a gap of more than an hour, the old activity and sleep tracking are out of
            // date, so they are reset before Advance runs and stale sleep is not carried forward.
            if (now - p.lastSettledMinute > 60)
            {
                p.activity = MoodActivity.Ordinary; p.sleepStartedMinute = -1; p.observedSleepMinutes = 0;
            }
            MoodRules.Advance(p, now, VillageMood.Settings);
        }

        public static void Observe(VillageResident2D resident, double now)
        {
            var p = VillageMood.Get(resident.ResidentId);
            var rules = VillageMood.Settings;
            // The record is settled up to now before its conditions change, so the time already
            // passed uses the previous conditions.
            SettleUnobserved(p, now);
            var home = VillageHouseholds.FindMember(resident.ResidentId);
            var agent = resident.GetComponent<VillagerBrain2D>();
            int day = CampaignSession.Settlement.day;
            // This is the hour of the day as a fraction, so 3390 minutes gives 510 / 60 = 8.5;
            // hunger starts only from hour 15.
            double minute = now % 1440 / 60;
            MoodCondition conditions = MoodCondition.None;

            bool sheltered = home != null && !string.IsNullOrEmpty(home.homeBuildingInstanceId)
                && SettlementSceneIndex.FindBuilding(home.homeBuildingInstanceId)?.IsOperational == true;
            if (!sheltered && !SettlementFoundingCamp.ShelterGrace) conditions |= MoodCondition.Homeless;
            if (home != null)
            {
                var supplies = home.supplies;
                var todayMeal = supplies.lunch;
                // A resident counts as fed if a meal has already been logged for today or if they
                // ate today's household lunch.
                bool mealFed = p.lastFoodDay >= day || todayMeal != null && todayMeal.day == day && todayMeal.eaten.Contains(resident.ResidentId);
                if (mealFed) p.lastFoodDay = Math.Max(p.lastFoodDay, day);
                // Dining protects against thirst: either rations were served today to every
                // member, or this resident was given a portion of today's lunch.
                bool dined = supplies.rationDay == day
                    && (supplies.rationServed >= home.memberIds.Count || todayMeal != null && todayMeal.day == day && todayMeal.portions.Contains(resident.ResidentId));
                if (minute >= 15 && !mealFed) conditions |= MoodCondition.Hungry;
                if (day >= supplies.startsOnDay && supplies.water <= 0 && !dined) conditions |= MoodCondition.Thirsty;
                bool clothed = supplies.garments.Any(g => g.residentId == resident.ResidentId && HouseholdClothing.Remaining(g, supplies, day) > 0);
                if (home.living.level >= 2 && !clothed) conditions |= MoodCondition.Unclothed;
                if (supplies.fuelDay == day && supplies.fuelRequired > supplies.fuelPaid && day >= supplies.startsOnDay) conditions |= MoodCondition.Cold;
                var diet = home.living.days.FirstOrDefault(d => d.day == day);
                // One drink is needed for every three members, rounded up, so four members need 2.
                int people = (home.memberIds.Count + 2) / 3;
                bool hydrated = (diet?.drinks ?? 0) + supplies.drinks >= people;
                // Culture is met by any books on hand, or by a culture day within the last three
                // days.
                bool culture = supplies.books > 0 || supplies.lastCultureDay > 0 && day - supplies.lastCultureDay < 4;
                if (home.living.level >= 3 && supplies.furniture < HouseholdLiving.FurnitureRequired(home)
                    || home.living.level >= 4 && (!hydrated || !culture))
                    conditions |= MoodCondition.MissingComfort;
            }
            else if (minute >= 15) conditions |= MoodCondition.Hungry;

            // Conditions are rebuilt from scratch on every observation, so any condition that no
            // longer holds is cleared.
            p.conditions = conditions;
            p.conditionRate = MoodRules.ConditionRate(conditions, rules);
            var schedule = Active != null ? Active.clock : UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>();
            MoodActivity activity = resident.IsSheltered || agent?.IsInsideHome == true && VillageDailyRoutine.IsSleepingTime(schedule, resident)
                ? MoodActivity.Sleeping : agent?.IsAtGatheringPoint == true || agent?.IsAtLeisureStop == true ? MoodActivity.Resting : MoodActivity.Ordinary;
            if (p.activity == MoodActivity.Sleeping && activity != MoodActivity.Sleeping && p.sleepStartedMinute >= 0)
            {
                double slept = p.observedSleepMinutes;
                // Only sleep lasting at least 300 minutes is rewarded, and only sleep lasting 60
                // to under 180 minutes is penalized; other lengths record nothing.
                if (slept >= 300 || (slept >= 60 && slept < 180))
                    VillageMood.RecordEvent(p.residentId, slept >= 300 ? MoodEventKind.Sleep : MoodEventKind.InterruptedSleep,
                        "sleep:" + p.sleepStartedMinute.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        slept >= 300 ? rules.sleepReward : rules.interruptedSleepPenalty, home != null ? home.living.level : 1);
                p.sleepStartedMinute = -1; p.observedSleepMinutes = 0;
            }
            // A change into sleep records the start time and resets the observed length.
            if (activity == MoodActivity.Sleeping && p.activity != MoodActivity.Sleeping) { p.sleepStartedMinute = now; p.observedSleepMinutes = 0; }
            p.activity = activity;
        }

        /// <summary>
        /// Observes every resident in the scene at once, without waiting for their staggered
        /// timers.
        /// </summary>
        public void Synchronize()
        {
            double now = VillageMood.Now;
            foreach (var resident in SettlementSceneIndex.Residents) Observe(resident, now);
        }
    }
}
