/*
 * Data types that describe a finished expedition battle: reward stacks, survival reports for each
 * unit, experience awards for each unit, and the result that gathers them together with the
 * outcome, kill counts and ally counts. The result's core values are fixed when it is constructed.
 * After that, only the encounter id (once), the committed flag and the experience award list can
 * change.
 */
using System.Collections.Generic;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
namespace TopDownActionRPG.Expedition
{
    public readonly struct ExpeditionRewardStack
    {
        public ExpeditionRewardStack(ItemDefinition item, int quantity) { Item = item; Quantity = quantity; }
        public ItemDefinition Item { get; }
        public int Quantity { get; }
    }

    public readonly struct ExpeditionUnitReport
    {
        public ExpeditionUnitReport(string unitId, bool survived, float healthNormalized)
        {
            // A null id becomes an empty string, so consumers can compare ids without null checks.
            UnitId = unitId ?? string.Empty;
            Survived = survived;
            HealthNormalized = healthNormalized;
        }

        public string UnitId { get; }
        public bool Survived { get; }
        public float HealthNormalized { get; }
    }

    public sealed class ExpeditionResult
    {
        private readonly List<ExpeditionRewardStack> rewards;
        private readonly List<ExpeditionUnitReport> unitReports;
        private readonly List<ExpeditionExperienceAward> experienceAwards = new List<ExpeditionExperienceAward>();

        public ExpeditionResult(
            OrcCampDefinition camp,
            TeamBattleOutcome outcome,
            int defeatedEnemies,
            int defeatedRegularEnemies,
            int defeatedEliteEnemies,
            int defeatedWarlords,
            int experienceReward,
            int survivingAllies,
            int totalAllies,
            float duration,
            List<ExpeditionRewardStack> rewardStacks,
            List<ExpeditionUnitReport> battleUnitReports = null,
            string encounterId = null)
        {
            EncounterId = encounterId ?? string.Empty;
            Camp = camp;
            Outcome = outcome;
            DefeatedEnemies = defeatedEnemies;
            DefeatedRegularEnemies = defeatedRegularEnemies;
            DefeatedEliteEnemies = defeatedEliteEnemies;
            DefeatedWarlords = defeatedWarlords;
            ExperienceReward = experienceReward;
            SurvivingAllies = survivingAllies;
            TotalAllies = totalAllies;
            Duration = duration;
            // Null lists become empty lists, so Rewards and UnitReports are never null. Lists that
            // are passed in are kept as given, not copied, so later changes made by the caller
            // show through.
            rewards = rewardStacks ?? new List<ExpeditionRewardStack>();
            unitReports = battleUnitReports ?? new List<ExpeditionUnitReport>();
        }

        public OrcCampDefinition Camp { get; }
        public TeamBattleOutcome Outcome { get; }
        public int DefeatedEnemies { get; }
        public int DefeatedRegularEnemies { get; }
        public int DefeatedEliteEnemies { get; }
        public int DefeatedWarlords { get; }
        public int SurvivingAllies { get; }
        public int TotalAllies { get; }
        public float Duration { get; }
        public IReadOnlyList<ExpeditionRewardStack> Rewards => rewards;
        public IReadOnlyList<ExpeditionUnitReport> UnitReports => unitReports;
        public IReadOnlyList<ExpeditionExperienceAward> ExperienceAwards => experienceAwards;
        public int ExperienceReward { get; }
        /// <summary>
        /// Only AlliesWon counts as a victory, and a retreat is recorded as EnemiesWon.
        /// </summary>
        public bool WasVictory => Outcome == TeamBattleOutcome.AlliesWon;
        public bool IsCommitted { get; private set; }
        public string EncounterId { get; private set; }

        internal void BindEncounter(string id)
        {
            // Sets the id only when none exists yet, so an id from the constructor or from the
            // first binding is kept over later calls.
            if (string.IsNullOrEmpty(EncounterId)) EncounterId = id;
        }

        public void MarkCommitted()
        {
            // This is a one-way flag; nothing in this type clears it.
            IsCommitted = true;
        }

        public void SetExperienceAwards(System.Collections.Generic.IEnumerable<ExpeditionExperienceAward> awards)
        {
            // Replaces the whole list, and null leaves it empty.
            experienceAwards.Clear();
            if (awards != null) experienceAwards.AddRange(awards);
        }
    }

    public readonly struct ExpeditionExperienceAward
    {
        public ExpeditionExperienceAward(string unitId, int quantity)
        {
            UnitId = unitId ?? string.Empty;
            Quantity = quantity;
        }

        public string UnitId { get; }
        public int Quantity { get; }
    }
}
