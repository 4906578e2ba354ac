/*
 * Defines per-resident and per-family population data, tunable settings, and the static rules that
 * age children, compute birth odds, and schedule and finish births. Each night, ObserveNight may
 * start a pregnancy. Each day, AdvanceFamily reports whether it is due. CommitBirth or
 * ClearPregnancy then ends it. The randomness comes from StableHash over strings built from the
 * family id and day, so the same state and day always give the same outcome.
 */
using System;

namespace TopDownActionRPG.Settlement
{
    public enum ResidentAgeStage { Adult, Child }
    public enum ResidentLifeState { Alive, Dead, Departed }
    public enum ResidentServiceState { Civilian, Militia, Regular, Missing }

    [Serializable]
    public sealed class ResidentPopulationState
    {
        public ResidentAgeStage age;
        public ResidentLifeState life;
        public ResidentServiceState service;
        public int adultOnDay;
        public bool militiaTrained;
        public int trainingMinutes;
        public int lastTrainingDay;
        public bool militiaReserve;
        public string reserveArchetype;
        public float trainingRemainingMinutes;
        public float trainingPlannedMinutes;
        public string returnProfession;
        public bool returnProfessionReserved;
        public bool arriving;
        public string alertShelterId;
        public float arrivalX, arrivalY;
        public int militaryExperience;
        public int appliedTrainingMinutes;
        /// <summary>
        /// A resident can work only while alive, adult, civilian and not still arriving; militia,
        /// regular and missing residents cannot.
        /// </summary>
        public bool IsAlive => life == ResidentLifeState.Alive;
        public bool IsAdult => IsAlive && age == ResidentAgeStage.Adult;
        public bool CanWork => IsAdult && service == ResidentServiceState.Civilian && !arriving;
    }

    [Serializable]
    public sealed class FamilyGrowthState
    {
        public int lastDay;
        public int stableDays;
        public int pendingBirthDay;
        public int lastBirthDay;
        public int bereavedUntilDay;
        public int isolatedSinceDay;
        public int version;
        public int lastNight;
        public int conceptionDay;
        public int confirmedDay;
        public string pregnantResidentId;
        public string blockedReason;
        public double lastChance;
        public double lastDraw;
        public bool nightBasicNeeds;
        /// <summary>
        /// Starts at 50, which is above the default minimumBirthMood of 40.
        /// </summary>
        public double adultMood = 50;
        /// <summary>
        /// A pending birth holds one bed from conception onward.
        /// </summary>
        public int ReservedBeds => pendingBirthDay > 0 ? 1 : 0;
    }

    [Serializable]
    public sealed class PopulationRuleSettings
    {
        /// <summary>
        /// With these defaults a birth comes 3 to 6 days after conception, and births must be at
        /// least 12 days apart.
        /// </summary>
        public int stableDaysRequired = 3, birthDelayMin = 3, birthDelayMax = 6;
        public int birthCooldownDays = 12, childhoodDays = 24;
        public int bereavementDays = 3, resettlementDays = 6;
        public int trainingIntervalDays = 4;
        public int trainingDurationMinutes = 120;
        public double firstBirthChance = .10, birthChanceStep = .02, maximumBirthChance = .30;
        public double minimumBirthMood = 40;
    }

    public readonly struct FamilyPopulationCounts
    {
        public readonly int Adults, Children, AvailableAdults, Members;
        public FamilyPopulationCounts(int adults, int children, int availableAdults)
        {
            // Negative inputs become zero and available adults are clamped to 0..Adults, so
            // Members is never negative.
            Adults = Math.Max(0, adults);
            Children = Math.Max(0, children);
            AvailableAdults = Math.Clamp(availableAdults, 0, Adults);
            Members = Adults + Children;
        }
        /// <summary>
        /// Recruiting leaves at least one available adult, and at least two people among available
        /// adults plus children; 3 available adults and no children give min(2, 1) = 1, while 3
        /// with 2 children give min(2, 3) = 2.
        /// </summary>
        public int Recruitable => Math.Max(0, Math.Min(AvailableAdults - 1, AvailableAdults + Children - 2));
        public bool IsIsolated => Adults == 1 && Children == 0;
        public bool NeedsCare => Adults == 0 && Children > 0;
    }

    public static class PopulationRules
    {
        public const int FounderAdults = 10;
        public const int FounderChildIndex = 10;
        public const int FounderPopulation = 11;
        /// <summary>
        /// These sizes sum to FounderPopulation (11).
        /// </summary>
        public static readonly int[] FounderFamilySizes = { 3, 2, 3, 3 };
        public const int AdultFoodPerDay = 2, ChildFoodPerDay = 1;

        public static uint StableHash(string text)
        {
            // This is 32-bit FNV-1a over UTF-16 code units, and a null string is hashed as if it
            // were empty.
            uint hash = 2166136261U;
            foreach (var unit in text ?? "") hash = (hash ^ unit) * 16777619U;
            return hash;
        }

        public static bool Mature(ResidentPopulationState person, int day)
        {
            // Dead residents, adults, and children with no scheduled day (adultOnDay <= 0) are
            // left unchanged; the method returns true only on the call that promotes the child.
            if (!person.IsAlive || person.age != ResidentAgeStage.Child || person.adultOnDay <= 0 || day < person.adultOnDay)
                return false;
            person.age = ResidentAgeStage.Adult;
            return true;
        }

        public static double BirthChance(int nights, PopulationRuleSettings settings)
        {
            // The chance is zero until enough stable nights pass, then rises by one step per extra
            // night up to the cap; the defaults give .10 at 3 nights, .14 at 5, and .30 from 13
            // on.
            if (nights < settings.stableDaysRequired) return 0;
            return Math.Clamp(settings.firstBirthChance + settings.birthChanceStep * (nights - settings.stableDaysRequired),
                0, settings.maximumBirthChance);
        }

        public static bool ObserveNight(FamilyGrowthState state, FamilyPopulationCounts counts, int capacity,
            bool basicNeeds, double adultMood, int day, string familyId, string[] adults, PopulationRuleSettings settings,
            double chanceBonus = 0)
        {
            // Each night is processed once, and a day at or before the last observed night changes
            // nothing.
            if (day <= state.lastNight) return false;
            state.version = 1;
            int previousNight = state.lastNight;
            state.lastNight = day;
            state.nightBasicNeeds = basicNeeds;
            state.adultMood = adultMood;
            // The reasons are tested in this order and the first match wins, while an empty string
            // means nothing blocks a birth. The adults.Length test also ensures the parent pick
            // below has at least two candidates.
            state.blockedReason = state.pendingBirthDay > 0 ? "pregnant" :
                counts.Adults < 2 || adults.Length < 2 ? "adults" : counts.AvailableAdults < 1 ? "care" :
                capacity <= counts.Members ? "full" : day <= state.bereavedUntilDay ? "bereaved" :
                state.lastBirthDay > 0 && day - state.lastBirthDay < settings.birthCooldownDays ? "cooldown" :
                !basicNeeds ? "needs" : adultMood < settings.minimumBirthMood ? "mood" : "";
            state.lastChance = 0;
            // Any block breaks the run of stable nights.
            if (state.blockedReason.Length > 0) { state.stableDays = 0; return false; }
            // The run grows only when this night directly follows the previous one; a skipped
            // night restarts it at 1.
            state.stableDays = day == previousNight + 1 ? state.stableDays + 1 : 1;
            // The bonus is added after BirthChance, and the total is still capped at
            // maximumBirthChance.
            state.lastChance = state.stableDays < settings.stableDaysRequired ? 0 :
                Math.Clamp(BirthChance(state.stableDays, settings) + chanceBonus, 0, settings.maximumBirthChance);
            // Dividing by 2^32 gives a roll in [0, 1), and including lastBirthDay changes the roll
            // after each birth. When lastChance is 0, no roll is below it, so no pregnancy starts.
            double roll = StableHash(familyId + ":night:" + day + ":birth:" + state.lastBirthDay) / 4294967296.0;
            state.lastDraw = roll;
            if (roll >= state.lastChance) return false;
            // The parent comes from a second hash keyed by family and day, reduced modulo the
            // number of adults.
            state.pregnantResidentId = adults[StableHash(familyId + ":parent:" + day) % (uint)adults.Length];
            state.conceptionDay = day; state.confirmedDay = 0;
            // With the default min 3 and max 6 the span is 4, so the due day falls 3 to 6 days
            // after conception; a max below min still gives a span of 1.
            int span = Math.Max(1, settings.birthDelayMax - settings.birthDelayMin + 1);
            state.pendingBirthDay = day + Math.Max(1, settings.birthDelayMin) + (int)(StableHash(familyId + ":due:" + day) % (uint)span);
            // The run resets so a new run starts after this pregnancy.
            state.stableDays = 0;
            return true;
        }

        public static bool AdvanceFamily(FamilyGrowthState state, FamilyPopulationCounts counts, int day)
        {
            // Runs once per day, tracked by its own lastDay, separate from ObserveNight's
            // lastNight.
            if (day <= state.lastDay) return false;
            state.lastDay = day;
            // Records the first day the family became a lone adult, and clears it once that no
            // longer holds.
            if (counts.IsIsolated) { if (state.isolatedSinceDay == 0) state.isolatedSinceDay = day; }
            else state.isolatedSinceDay = 0;
            // This stays true on each later day until the birth is committed or cleared, not only
            // on the due day.
            return state.pendingBirthDay > 0 && day >= state.pendingBirthDay;
        }

        public static void CommitBirth(FamilyGrowthState state, int day)
        {
            state.lastBirthDay = day;
            // ClearPregnancy blanks blockedReason, so "cooldown" has to be set after it.
            ClearPregnancy(state);
            state.stableDays = 0; state.blockedReason = "cooldown";
        }

        public static void ClearPregnancy(FamilyGrowthState state)
        {
            state.pendingBirthDay = 0; state.pregnantResidentId = null;
            state.conceptionDay = state.confirmedDay = 0;
            state.blockedReason = ""; state.lastChance = 0;
        }

        public static int DailyFood(ResidentAgeStage age) =>
            age == ResidentAgeStage.Child ? ChildFoodPerDay : AdultFoodPerDay;
    }
}
