/*
 * Holds static state for the current expedition run: the active camp, the scene to return to, kill
 * counters, experience and a tally of items dropped by defeated enemies. Begin starts a run and
 * can seed Unity's random generator. PrepareBattleAttempt resets the counters for a retry, and
 * RecordEnemyDefeat adds to them for each kill. CompleteBattle freezes everything into one
 * ExpeditionResult and adds the camp's victory loot on a win. Once a result exists, defeats are
 * ignored and CompleteBattle returns that same object until a reset; CommitResult passes it to the
 * campaign, and Clear ends the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using TopDownActionRPG.Loot;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Expedition
{
    public static class ExpeditionRunContext
    {
        /// <summary>
        /// Live spoils from enemy drops, summed per item; victory loot is never added here.
        /// </summary>
        private static readonly Dictionary<ItemDefinition, int> spoils = new Dictionary<ItemDefinition, int>();
        /// <summary>
        /// Reused scratch list for rolls, cleared before each use.
        /// </summary>
        private static readonly List<LootRoll> rollBuffer = new List<LootRoll>();
        private static OrcCampDefinition activeCamp;
        private static string returnSceneName = string.Empty;
        private static ExpeditionResult result;

        public static event Action SpoilsChanged;
        public static event Action<ExpeditionResult> ResultCreated;

        public static OrcCampDefinition ActiveCamp => activeCamp;
        public static string ReturnSceneName => returnSceneName;
        public static ExpeditionResult Result => result;
        public static int DefeatedEnemies { get; private set; }
        public static int EarnedExperience { get; private set; }

        private static string encounterId;
        private static int defeatedRegularEnemies;
        private static int defeatedEliteEnemies;
        private static int defeatedWarlords;

        public static void Begin(OrcCampDefinition camp, string settlementSceneName, int? randomSeed = null)
        {
            activeCamp = camp;
            // Null when the campaign has no pending expedition; it is passed into the result
            // unchanged.
            encounterId = CampaignSession.State.pendingExpedition?.expeditionId;
            returnSceneName = settlementSceneName ?? string.Empty;
            if (randomSeed.HasValue)
            {
                // Seeding here makes the later drop and victory rolls repeat for the same seed.
                UnityEngine.Random.InitState(randomSeed.Value);
            }

            ResetAttempt();
        }

        public static void PrepareBattleAttempt()
        {
            if (activeCamp != null)
            {
                ResetAttempt();
            }
        }

        public static LootRoll[] RecordEnemyDefeat(SimpleMeleeBrain2D unit)
        {
            // Defeats after a result exists are ignored, so late kills cannot change a finished
            // battle.
            if (activeCamp == null || result != null)
            {
                return Array.Empty<LootRoll>();
            }

            DefeatedEnemies++;
            rollBuffer.Clear();
            // With no reward, the kill still counts toward DefeatedEnemies but not toward
            // experience or any tier counter, so the tier counts can sum to less.
            EnemyCombatReward2D reward = EnemyCombatReward2D.Resolve(unit);
            if (reward != null)
            {
                EarnedExperience += reward.ExperienceValue;
                switch (reward.Tier)
                {
                    case EnemyCombatRewardTier.Elite:
                        defeatedEliteEnemies++;
                        break;
                    case EnemyCombatRewardTier.Warlord:
                        defeatedWarlords++;
                        break;
                    default:
                        defeatedRegularEnemies++;
                        break;
                }

                // The carrot seed drop roll is made only when the camp's enemy loot table contains
                // that item.
                ItemDefinition carrotSeed = activeCamp.EnemyLootTable?.FindItem("seed_carrot");
                if (carrotSeed != null && UnityEngine.Random.value <= reward.CarrotSeedDropChance)
                {
                    rollBuffer.Add(new LootRoll(carrotSeed, 1));
                }
            }
            foreach (LootRoll roll in rollBuffer)
            {
                AddSpoils(roll.Item, roll.Quantity);
            }

            // Copied to an array, because the buffer is cleared and reused by the next call.
            LootRoll[] enemyLoot = rollBuffer.ToArray();
            SpoilsChanged?.Invoke();
            return enemyLoot;
        }

        public static IReadOnlyList<ExpeditionRewardStack> GetLiveSpoils()
        {
            return BuildRewardList(spoils);
        }

        public static ExpeditionResult CompleteBattle(TeamBattleOutcome outcome, int survivingAllies, int totalAllies, float duration, List<ExpeditionUnitReport> unitReports = null)
        {
            if (activeCamp == null)
            {
                return null;
            }

            if (result != null)
            {
                return result;
            }

            // Works on a copy, so the live spoils stay without the victory loot added just below.
            var rewards = new Dictionary<ItemDefinition, int>(spoils);
            if (outcome == TeamBattleOutcome.AlliesWon)
            {
                rollBuffer.Clear();
                activeCamp.VictoryRewardTable?.RollInto(rollBuffer);
                foreach (LootRoll roll in rollBuffer)
                {
                    AddTo(rewards, roll.Item, roll.Quantity);
                }
            }

            // Negative counts and durations are clamped to zero.
            result = new ExpeditionResult(
                activeCamp,
                outcome,
                DefeatedEnemies,
                defeatedRegularEnemies,
                defeatedEliteEnemies,
                defeatedWarlords,
                EarnedExperience,
                Mathf.Max(0, survivingAllies),
                Mathf.Max(0, totalAllies),
                Mathf.Max(0f, duration),
                BuildRewardList(rewards),
                unitReports,
                encounterId);
            // The award seed is the camp's terrain seed XORed with the kill count, for example
            // 12345 ^ 6, so the same camp and kill count give the same preview.
            result.SetExperienceAwards(CampaignSession.PreviewExperienceAwards(result.UnitReports, result.ExperienceReward,
                activeCamp.TerrainSeed ^ DefeatedEnemies));
            ResultCreated?.Invoke(result);
            return result;
        }

        public static bool CommitResult()
        {
            // Returns false without calling the campaign when no result has been created yet.
            return result != null && CampaignSession.CommitExpedition(result);
        }

        public static void Clear()
        {
            activeCamp = null;
            encounterId = null;
            returnSceneName = string.Empty;
            ResetAttempt();
        }

        private static void ResetAttempt()
        {
            spoils.Clear();
            rollBuffer.Clear();
            DefeatedEnemies = 0;
            defeatedRegularEnemies = 0;
            defeatedEliteEnemies = 0;
            defeatedWarlords = 0;
            EarnedExperience = 0;
            // Clearing result lets RecordEnemyDefeat and CompleteBattle work again for the next
            // attempt.
            result = null;
            SpoilsChanged?.Invoke();
        }

        private static void AddSpoils(ItemDefinition item, int quantity)
        {
            AddTo(spoils, item, quantity);
        }

        /// <summary>
        /// Null items and non-positive quantities are skipped, so no entry is created or reduced.
        /// </summary>
        private static void AddTo(Dictionary<ItemDefinition, int> target, ItemDefinition item, int quantity)
        {
            if (item == null || quantity <= 0)
            {
                return;
            }

            target[item] = (target.TryGetValue(item, out int current) ? current : 0) + quantity;
        }

        /// <summary>
        /// Drops empty entries and sorts by ordinal display name, so the list order does not depend
        /// on dictionary order.
        /// </summary>
        private static List<ExpeditionRewardStack> BuildRewardList(Dictionary<ItemDefinition, int> source)
        {
            return source
                .Where(pair => pair.Key != null && pair.Value > 0)
                .OrderBy(pair => pair.Key.DisplayName, StringComparer.Ordinal)
                .Select(pair => new ExpeditionRewardStack(pair.Key, pair.Value))
                .ToList();
        }
    }
}
