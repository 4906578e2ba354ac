/*
 * Holds the one live campaign state that production, expeditions, sieges, recruitment, story and
 * village code all read and change. Most public mutators first make sure the session is
 * initialized, then change the state, then call NotifyChanged. NotifyChanged raises the revision
 * and fires Changed, or holds the event back while a BeginChangeBatch/EndChangeBatch pair is open,
 * so multi-step commits raise a single event. Battles go through CampaignBattleLedger: a record is
 * opened by BeginPendingExpedition or BeginSiege (or on the fly for an unbound expedition result),
 * checked with CanCommit, and marked committed before rewards, experience and injuries are
 * applied. Unit definitions load lazily from the configured CampaignUnitCatalog.
 * EnsureDefaultRoster seeds and migrates the roster on demand, and EnsureInitialized,
 * InstallLoadedState and Reset each swap in a whole new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Items;
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Campaign
{
    /// <summary>
    /// Process-local campaign state. It is intentionally scene-independent so
    /// production, expeditions, and the command book observe one source of truth.
    /// </summary>
    public static class CampaignSession
    {
        /// <summary>
        /// Upper bound that ToggleExpeditionSelection enforces when adding units.
        /// EnsureDefaultRoster also uses it to pick how many founders form the first squad.
        /// </summary>
        public const int MaximumExpeditionSquadSize = 4;
        public const int SiegeIntervalDays = 10;
        public const int MinimumFoodTribute = 10;

        /// <summary>
        /// Item definitions keyed by ItemId with ordinal, case-sensitive matching. Only definitions
        /// live here; quantities stay in the state's stockpile. BuildInventorySnapshot uses this
        /// table to turn stored ids back into items.
        /// </summary>
        private static readonly Dictionary<string, ItemDefinition> itemDefinitions =
            new Dictionary<string, ItemDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of catalog archetypes keyed by ArchetypeId. An empty cache is how
        /// EnsureUnitDefinitionsLoaded decides it still has to load, so clearing it forces a reload
        /// from unitCatalog.
        /// </summary>
        private static readonly Dictionary<string, CampaignUnitArchetypeDefinition> unitDefinitions =
            new Dictionary<string, CampaignUnitArchetypeDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// Ordered names handed out by AllocateUniqueCallsign. The first unused entry wins, and
        /// once every entry is taken the same list is reused with numeric suffixes starting at 2.
        /// </summary>
        private static readonly string[] UnitCallsignPool =
        {
            "Alden", "Rowan", "Gareth", "Hilda", "Oswin", "Freya",
            "Cedric", "Ingrid", "Merek", "Sigrid", "Ansel", "Mira",
            "Edric", "Brynn", "Rolf", "Tilda", "Alaric", "Linnea",
            "Torsten", "Elric", "Odo", "Astrid", "Godric", "Taran"
        };

        /// <summary>
        /// The live campaign state. The first run of EnsureInitialized, InstallLoadedState and
        /// Reset each replace the whole object, so callers should not hold on to it across those
        /// calls.
        /// </summary>
        private static CampaignState state = new CampaignState();
        /// <summary>
        /// Set only through ConfigureUnitCatalog. When it is null, definition lookups return
        /// nothing, and catalog tunables fall back to fixed defaults: 0.5 health and 0.5 injury
        /// threshold, 1 light and 2 severe recovery days.
        /// </summary>
        private static CampaignUnitCatalog unitCatalog;
        private static bool initialized;
        /// <summary>
        /// Records that starting stock has been written once. After that, repeated
        /// EnsureInitialized calls only re-register item definitions and never overwrite stock
        /// again.
        /// </summary>
        private static bool startingStockApplied;
        /// <summary>
        /// Limits the missing-catalog warning to one log until ConfigureUnitCatalog or Reset
        /// re-arms it.
        /// </summary>
        private static bool missingUnitCatalogWarningLogged;
        /// <summary>
        /// Nesting counter and pending flag for change batching. While the depth is above zero,
        /// NotifyChanged only sets the flag, and the outermost EndChangeBatch raises Changed once.
        /// </summary>
        private static int changeBatchDepth;
        private static bool changeBatchPending;

        /// <summary>
        /// Fired after committed mutations. It can fire from inside EndChangeBatch, which the
        /// commit methods call in their finally blocks.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Applies an expedition outcome once. It checks the result against the pending expedition
        /// and the battle ledger, then, inside one change batch, grants rewards, updates siege
        /// progress and the story queue, and applies per-unit experience and condition. Any failed
        /// check returns false before anything is changed.
        /// </summary>
        public static bool CommitExpedition(ExpeditionResult result)
        {
            // Null or already committed results are rejected, so rewards cannot be granted twice
            // from the same result object.
            if (result == null || result.IsCommitted)
            {
                return false;
            }

            // Initializes lazily with no starting stock, so a result can be committed even before
            // any scene has set up the session.
            if (!initialized)
            {
                EnsureInitialized(Array.Empty<InitialItemStack>());
            }

            PendingExpeditionState pending = state.pendingExpedition;
            // While an expedition is pending, only a result for the same camp may commit.
            // BeginPendingExpedition never stores a blank camp id, so a result without a camp
            // fails here.
            if (pending != null && result.Camp?.CampId != pending.campId)
            {
                return false;
            }
            // A result without an encounter id is bound to the pending expedition's id, whose
            // ledger record already exists. Otherwise it gets a fresh "battle" id and a ledger
            // record is opened now, with the reported units and the same "expedition:" source tag
            // the check below expects.
            if (string.IsNullOrEmpty(result.EncounterId))
            {
                if (pending != null)
                {
                    result.BindEncounter(pending.expeditionId);
                }
                else
                {
                    result.BindEncounter(state.AllocateRuntimeId("battle"));
                    CampaignBattleLedger.Begin(
                        state,
                        result.EncounterId,
                        result.UnitReports.Select(report => report.UnitId),
                        null,
                        "expedition:" + result.Camp?.CampId);
                }
            }
            // Rejects a second commit against the pending expedition and any result bound to a
            // different encounter.
            if (pending != null && (pending.resultCommitted || pending.expeditionId != result.EncounterId))
            {
                return false;
            }
            // The ledger record must exist and carry this camp's source tag. When Find returns
            // null the sourceId is null, which never equals the concatenated tag, so unknown
            // encounter ids fail here.
            if (CampaignBattleLedger.Find(state, result.EncounterId)?.sourceId
                != "expedition:" + result.Camp?.CampId)
            {
                return false;
            }
            // Participant validation is left to CampaignBattleLedger.CanCommit. A rejection here
            // still leaves the state untouched, because nothing has been written yet.
            if (!CampaignBattleLedger.CanCommit(
                state,
                result.EncounterId,
                result.UnitReports))
            {
                return false;
            }
            // The batch makes the many writes below raise Changed once. EndChangeBatch runs in the
            // finally block, so the batch closes even if a step throws.
            BeginChangeBatch();
            try
            {
                // The ledger record is marked committed before any reward is applied. Find was
                // already shown to return a record for this id above.
                CampaignBattleLedger.Find(state, result.EncounterId).committed = true;
                // River outpost runs are counted whether the expedition won or lost.
                if (result.Camp != null && result.Camp.Tier == OrcCampTier.RiverOutpost)
                {
                    Story.outpostExpeditionsResolved++;
                }
                // Each reward is added to the stock and capped at the item's
                // MaximumStoredQuantity. For example, 95 stored plus a reward of 10 with a cap of
                // 100 stores 100, and the other 5 are lost. Null items and non-positive quantities
                // are skipped, and registering the item lets later snapshots resolve its id.
                foreach (ExpeditionRewardStack reward in result.Rewards)
                {
                    if (reward.Item == null || reward.Quantity <= 0)
                    {
                        continue;
                    }

                    RegisterItem(reward.Item);
                    int current = state.GetItemCount(reward.Item.ItemId);
                    state.SetItemCount(
                        reward.Item.ItemId,
                        Mathf.Min(
                            reward.Item.MaximumStoredQuantity,
                            current + reward.Quantity));
                }

                if (result.WasVictory)
                {
                    // Evaluated before the camp is marked cleared, because
                    // WillCampVictoryTriggerSiege returns false for a camp already cleared this
                    // cycle.
                    bool triggersSiege = WillCampVictoryTriggerSiege(result.Camp);
                    // Missing lists and siege state are created on demand before they are written
                    // to.
                    state.clearedCampIds ??= new List<string>();
                    state.MarkCampCleared(result.Camp.CampId);
                    state.siege ??= new SiegeCampaignState();
                    state.siege.currentCycleClearedCampIds ??= new List<string>();
                    // The list of camps cleared this cycle keeps each camp id only once, even if
                    // the same camp is won again.
                    if (!state.siege.currentCycleClearedCampIds.Contains(result.Camp.CampId))
                    {
                        state.siege.currentCycleClearedCampIds.Add(result.Camp.CampId);
                    }
                    // Keeps the highest tier cleared this cycle. Tiers are compared by their enum
                    // values cast to int.
                    state.siege.deepestClearedTier = Mathf.Max(
                        state.siege.deepestClearedTier,
                        (int)result.Camp.Tier);
                    if (triggersSiege)
                    {
                        // Records which tier the retaliation comes from. A WarlordHold victory
                        // also flags the final siege, which CanPaySiegeTribute refuses to let the
                        // player buy off.
                        state.siege.pendingRetaliationTier = (int)result.Camp.Tier;
                        state.siege.finalSiegePending = result.Camp.Tier == OrcCampTier.WarlordHold;
                        PendingExpeditionState expeditionForDuration = state.pendingExpedition;
                        // The siege is scheduled one expedition length after today. The length is
                        // the pending expedition's duration when it targets this camp, otherwise
                        // the camp's default. For example, day 7 with a duration of 3 gives
                        // nextSiegeDay 10; a day of 0 is treated as 1 and a negative duration as
                        // 0.
                        int durationDays = expeditionForDuration != null
                            && expeditionForDuration.campId == result.Camp.CampId
                            ? expeditionForDuration.durationDays
                            : result.Camp.DurationDays;
                        state.siege.nextSiegeDay = Mathf.Max(1, state.settlement.day)
                            + Mathf.Max(0, durationDays);
                    }
                    // Queues the tier's story and the one-time defiance story. QueueStoryIfNew
                    // skips any id that is already completed, pending or active.
                    QueueCampVictoryStory(result.Camp.Tier);
                    QueueStoryIfNew("first_camp_defiance");
                    state.expeditionVictories++;
                }
                else
                {
                    state.expeditionDefeats++;
                }

                // Runs after the camp bookkeeping. It awards experience, sets injury condition,
                // and removes fallen resident-backed units from the roster and squad.
                ApplyUnitReports(result);
                // Marks the pending expedition as ResultReady and committed.
                // CompletePendingExpedition later clears it only when resultCommitted is set.
                if (state.pendingExpedition != null
                    && result.Camp != null
                    && string.Equals(
                        state.pendingExpedition.campId,
                        result.Camp.CampId,
                        StringComparison.Ordinal))
                {
                    state.pendingExpedition.status =
                        PendingExpeditionStatus.ResultReady;
                    state.pendingExpedition.resultCommitted = true;
                }
                // The committed flag on the result makes the first check reject any further call
                // with this object.
                result.MarkCommitted();
                // Inside the batch this only bumps the revision and sets the pending flag; the
                // event fires in EndChangeBatch.
                NotifyChanged();
                return true;
            }
            finally
            {
                EndChangeBatch();
            }
        }

        /// <summary>
        /// Maps a camp tier to its victory story id. Any other tier maps to an empty id, and
        /// nothing is queued.
        /// </summary>
        private static void QueueCampVictoryStory(OrcCampTier tier)
        {
            string sequenceId = tier switch
            {
                OrcCampTier.RiverOutpost => "outpost_interrogation",
                OrcCampTier.AshenCamp => "ashen_camp_intel",
                OrcCampTier.WarlordHold => "warlord_escape",
                _ => string.Empty
            };
            if (string.IsNullOrEmpty(sequenceId))
            {
                return;
            }

            QueueStoryIfNew(sequenceId);
        }

        /// <summary>
        /// Queues a story once without raising Changed itself; the commit batch it runs inside
        /// raises the event. It creates missing story containers directly on state instead of going
        /// through the Story getter.
        /// </summary>
        private static void QueueStoryIfNew(string sequenceId)
        {
            if (string.IsNullOrWhiteSpace(sequenceId))
            {
                return;
            }

            CampaignStoryState story = state.story ??= new CampaignStoryState();
            story.pendingSequenceIds ??= new List<string>();
            story.completedEventIds ??= new List<string>();
            // Duplicates are ignored whether the id is completed, already waiting in the queue, or
            // currently playing.
            if (story.HasCompleted(sequenceId)
                || story.pendingSequenceIds.Contains(sequenceId)
                || string.Equals(story.activeSequenceId, sequenceId, StringComparison.Ordinal))
            {
                return;
            }

            story.pendingSequenceIds.Add(sequenceId);
        }

        /// <summary>
        /// Opens a new expedition, or returns null when the camp id is blank, another expedition is
        /// pending, or a siege is running. Only one expedition can exist at a time, and it stays
        /// until CompletePendingExpedition or CancelPendingExpedition clears it.
        /// </summary>
        public static PendingExpeditionState BeginPendingExpedition(
            string campId,
            string returnSceneName,
            int durationDays,
            int randomSeed,
            IEnumerable<string> squad = null)
        {
            EnsureSessionInitialized();
            if (string.IsNullOrWhiteSpace(campId)
                || state.pendingExpedition != null
                || (state.siege?.inProgress ?? false))
            {
                return null;
            }
            // The start day uses the settlement day, floored at 1, and a missing settlement counts
            // as day 1. A negative duration becomes 0. The squad defaults to the current
            // selection, with blank and duplicate ids removed.
            state.pendingExpedition = new PendingExpeditionState
            {
                expeditionId = state.AllocateRuntimeId("expedition"),
                campId = campId,
                returnSceneName = returnSceneName ?? string.Empty,
                status = PendingExpeditionStatus.InProgress,
                startDay = Mathf.Max(1, state.settlement?.day ?? 1),
                durationDays = Mathf.Max(0, durationDays),
                randomSeed = randomSeed,
                squadUnitIds = (squad ?? state.expeditionSquadUnitIds)
                    .Where(unitId => !string.IsNullOrWhiteSpace(unitId))
                    .Distinct(StringComparer.Ordinal)
                    .ToList()
            };
            // Opens the ledger record under the expedition id with an "expedition:" plus camp id
            // tag, then seals its participants. CommitExpedition later requires this exact tag and
            // passes the reports through CanCommit against this record.
            CampaignBattleLedger.Begin(
                state,
                state.pendingExpedition.expeditionId,
                state.pendingExpedition.squadUnitIds,
                null,
                "expedition:" + campId);
            CampaignBattleLedger.SealParticipants(
                state,
                state.pendingExpedition.expeditionId,
                state.pendingExpedition.squadUnitIds);
            NotifyChanged();
            return state.pendingExpedition;
        }

        /// <summary>
        /// Exposes runtime id allocation. Passing false for notifyChange skips NotifyChanged, so
        /// this method then raises neither the revision nor Changed.
        /// </summary>
        public static string AllocateRuntimeId(string prefix, bool notifyChange = true)
        {
            EnsureSessionInitialized();
            string runtimeId = state.AllocateRuntimeId(prefix);
            if (notifyChange)
            {
                NotifyChanged();
            }
            return runtimeId;
        }

        /// <summary>
        /// Clears the pending expedition only after its result has been committed. A still-running
        /// expedition stays in place and the call returns false.
        /// </summary>
        public static bool CompletePendingExpedition()
        {
            PendingExpeditionState pending = state.pendingExpedition;
            if (pending == null || !pending.resultCommitted)
            {
                return false;
            }

            state.pendingExpedition = null;
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Abandons the pending expedition whatever its status, and marks its ledger record
        /// cancelled when one exists. Does nothing when no expedition is pending.
        /// </summary>
        public static void CancelPendingExpedition()
        {
            if (state.pendingExpedition == null)
            {
                return;
            }
            CampaignBattleRecord record = CampaignBattleLedger.Find(
                state,
                state.pendingExpedition.expeditionId);
            if (record != null)
            {
                record.cancelled = true;
            }
            state.pendingExpedition = null;
            NotifyChanged();
        }

        /// <summary>
        /// Commits a settlement melee. It requires ledger acceptance and an active live melee with
        /// the same encounter id, and the number of reports must equal the number of team-0
        /// participants. Experience is seeded from a stable hash of the encounter id, so the same
        /// encounter always splits the pool the same way.
        /// </summary>
        public static bool CommitLocalMeleeResult(
            string encounterId,
            IReadOnlyList<ExpeditionUnitReport> reports,
            bool victory,
            int experience = 0)
        {
            EnsureSessionInitialized();
            if (!CampaignBattleLedger.CanCommit(state, encounterId, reports))
            {
                return false;
            }
            var melee = state.settlementMelee;
            // Only counts are compared here. Which units the reports cover is left to CanCommit
            // above.
            if (melee == null || !melee.active || melee.encounterId != encounterId
                || reports.Count != melee.participants.FindAll(p => p.team == 0).Count)
            {
                return false;
            }
            BeginChangeBatch();
            try
            {
                // The ledger record is marked committed before CloseLiveMelee ends the melee and
                // frees every participant from local combat, whatever their team.
                CampaignBattleLedger.Find(state, encounterId).committed = true;
                CloseLiveMelee(encounterId, victory);
                // Awards are computed before any unit gains experience, so caps are judged on
                // pre-battle totals.
                var awards = PreviewExperienceAwards(
                    reports,
                    experience,
                    (int)TopDownActionRPG.Settlement.PopulationRules.StableHash(encounterId));
                foreach (var report in reports)
                {
                    var member = state.FindUnit(report.UnitId);
                    member.inLocalCombat = false;
                    foreach (var award in awards.Where(a => a.UnitId == member.unitId))
                    {
                        AddUnitExperience(member, award.Quantity);
                    }
                    ApplyBattleCondition(member, report);
                    // Away melees count as expeditions for the unit, and home melees count as
                    // defenses.
                    if (melee.awayBattle) member.expeditions++; else member.defenses++;
                    if (victory) member.victories++;
                }
                NotifyChanged();
                return true;
            }
            finally { EndChangeBatch(); }
        }

        /// <summary>
        /// Ends the live melee only when it is the active one for this encounter. It records the
        /// outcome and frees every roster unit listed among its participants. Both the melee and
        /// the siege commit use it; a non-matching call does nothing.
        /// </summary>
        private static void CloseLiveMelee(string encounterId, bool victory)
        {
            var melee = state.settlementMelee;
            if (melee == null || !melee.active || melee.encounterId != encounterId)
            {
                return;
            }
            melee.active = false;
            melee.resolved = true;
            melee.victory = victory;
            foreach (var unit in state.roster)
            {
                if (melee.participants.Exists(p => p.unitId == unit.unitId))
                {
                    unit.inLocalCombat = false;
                }
            }
        }

        /// <summary>
        /// Loads the cache if needed. Blank or unknown archetype ids return null.
        /// </summary>
        public static CampaignUnitArchetypeDefinition GetUnitDefinition(string archetypeId)
        {
            EnsureUnitDefinitionsLoaded();
            return string.IsNullOrWhiteSpace(archetypeId)
                || !unitDefinitions.TryGetValue(archetypeId, out CampaignUnitArchetypeDefinition definition)
                ? null
                : definition;
        }

        /// <summary>
        /// The catalog's default recruit is looked up again by id through the cache. The result is
        /// null when there is no catalog, no default, or the default is missing from the catalog's
        /// Units.
        /// </summary>
        public static CampaignUnitArchetypeDefinition GetDefaultRecruitDefinition()
        {
            EnsureUnitDefinitionsLoaded();
            CampaignUnitArchetypeDefinition configured = unitCatalog != null
                ? unitCatalog.DefaultRecruit
                : null;
            return configured == null ? null : GetUnitDefinition(configured.ArchetypeId);
        }

        /// <summary>
        /// Returns recruit options in catalog order. Entries that don't resolve by id are dropped
        /// and duplicates are removed. Without a catalog the list is empty.
        /// </summary>
        public static IReadOnlyList<CampaignUnitArchetypeDefinition> GetRecruitDefinitions()
        {
            EnsureUnitDefinitionsLoaded();
            var result = new List<CampaignUnitArchetypeDefinition>();
            if (unitCatalog == null)
            {
                return result;
            }
            foreach (var configured in unitCatalog.RecruitOptions)
            {
                var definition = configured != null
                    ? GetUnitDefinition(configured.ArchetypeId)
                    : null;
                if (definition != null && !result.Contains(definition))
                {
                    result.Add(definition);
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves the requested archetype, or the default recruit when none is given, and fails
        /// only when neither resolves. The new unit starts at level 1 with the level-1 experience
        /// threshold, gets its recruitment equipment with no extra items, and is appended to the
        /// roster.
        /// </summary>
        public static bool TryRecruitUnit(
            CampaignUnitArchetypeDefinition requestedDefinition,
            out CampaignUnitState recruited)
        {
            recruited = null;
            EnsureSessionInitialized();
            EnsureUnitDefinitionsLoaded();
            EnsureDefaultRoster();
            CampaignUnitArchetypeDefinition definition = requestedDefinition != null
                ? GetUnitDefinition(requestedDefinition.ArchetypeId)
                : GetDefaultRecruitDefinition();
            if (definition == null)
            {
                return false;
            }
            string unitId;
            // The id is a fresh "recruit" runtime id plus the archetype, for example
            // "<id>_ally_soldier". It is regenerated until no roster unit already uses it.
            do
            {
                unitId = state.AllocateRuntimeId("recruit") + "_" + definition.ArchetypeId;
            }
            while (state.FindUnit(unitId) != null);
            string callsign = AllocateUniqueCallsign();
            recruited = new CampaignUnitState(
                unitId,
                definition.ArchetypeId,
                callsign,
                1,
                definition.GetExperienceThresholdForLevel(1));
            CampaignEquipmentService.ApplyRecruitmentEquipment(
                recruited,
                Array.Empty<TopDownActionRPG.Items.ItemAmount>());
            state.roster.Add(recruited);
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Normally returns the selected squad. While an active melee with an external result owner
        /// exists, the squad is that melee's team-0 participants instead. Units the melee owns are
        /// kept even when they can't deploy, and units whose archetype doesn't resolve are always
        /// left out.
        /// </summary>
        public static List<CampaignUnitState> GetExpeditionSquad()
        {
            EnsureUnitDefinitionsLoaded();
            EnsureDefaultRoster();
            var result = new List<CampaignUnitState>();
            var liveMelee = state.settlementMelee;
            var ownedMelee = liveMelee != null && liveMelee.active && liveMelee.externalResultOwner
                ? liveMelee : null;
            IEnumerable<string> unitIds = ownedMelee == null
                ? state.expeditionSquadUnitIds
                : ownedMelee.participants.Where(p => p.team == 0).Select(p => p.unitId);
            foreach (string unitId in unitIds)
            {
                CampaignUnitState unit = state.FindUnit(unitId);
                bool committedLocal = unit != null && (ownedMelee?.Owns(unitId) ?? false);
                if (unit != null
                    && (unit.CanDeploy || committedLocal)
                    && GetUnitDefinition(unit.archetypeId) != null)
                {
                    result.Add(unit);
                }
            }
            return result;
        }

        /// <summary>
        /// Siege defenders split into two groups: this list holds the eligible units from the
        /// selected expedition squad, in roster order.
        /// </summary>
        public static List<CampaignUnitState> GetSiegeExpeditionSquad()
        {
            EnsureUnitDefinitionsLoaded();
            EnsureDefaultRoster();
            var expeditionIds = new HashSet<string>(
                state.expeditionSquadUnitIds,
                StringComparer.Ordinal);
            return state.roster
                .Where(unit => IsEligibleSiegeDefender(unit)
                    && expeditionIds.Contains(unit.unitId))
                .ToList();
        }

        /// <summary>
        /// The other group: every eligible defender not in the selected squad. Together with
        /// GetSiegeExpeditionSquad it covers each eligible unit exactly once.
        /// </summary>
        public static List<CampaignUnitState> GetSiegeReserveSquad()
        {
            EnsureUnitDefinitionsLoaded();
            EnsureDefaultRoster();
            var expeditionIds = new HashSet<string>(
                state.expeditionSquadUnitIds,
                StringComparer.Ordinal);
            return state.roster
                .Where(unit => IsEligibleSiegeDefender(unit)
                    && !expeditionIds.Contains(unit.unitId))
                .ToList();
        }

        /// <summary>
        /// A defender must pass the melee controller's CanJoinDefense, must not be away with an
        /// uncommitted pending expedition, and must have a resolvable archetype. Once the
        /// expedition result is committed, its squad can defend even before
        /// CompletePendingExpedition runs.
        /// </summary>
        private static bool IsEligibleSiegeDefender(CampaignUnitState unit)
        {
            if (unit == null || !SettlementMeleeController2D.CanJoinDefense(unit))
            {
                return false;
            }
            PendingExpeditionState pending = state.pendingExpedition;
            return (pending == null || pending.resultCommitted
                    || !pending.squadUnitIds.Contains(unit.unitId))
                && GetUnitDefinition(unit.archetypeId) != null;
        }

        /// <summary>
        /// Checks membership only; a selected unit can still be unable to deploy.
        /// </summary>
        public static bool IsInExpeditionSquad(string unitId)
        {
            EnsureDefaultRoster();
            return !string.IsNullOrWhiteSpace(unitId)
                && state.expeditionSquadUnitIds.Contains(unitId);
        }

        /// <summary>
        /// Removing a unit is always allowed. Adding one requires that it can deploy and that fewer
        /// than four are selected. With four selected, adding a fifth returns false while removing
        /// any of them succeeds; an unknown unit id also returns false.
        /// </summary>
        public static bool ToggleExpeditionSelection(string unitId)
        {
            EnsureDefaultRoster();
            CampaignUnitState unit = state.FindUnit(unitId);
            if (unit == null)
            {
                return false;
            }

            List<string> squad = state.expeditionSquadUnitIds;
            int existingIndex = squad.IndexOf(unitId);
            if (existingIndex >= 0)
            {
                squad.RemoveAt(existingIndex);
            }
            else
            {
                if (!unit.CanDeploy || squad.Count
                    >= MaximumExpeditionSquadSize)
                {
                    return false;
                }
                squad.Add(unitId);
            }
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Returns an empty list when the unit is unknown, its archetype doesn't resolve, or it is
        /// busy in an active depot or local combat. Each candidate id is kept only if it resolves
        /// and the current archetype allows promotion to it at the unit's level.
        /// </summary>
        public static IReadOnlyList<CampaignUnitArchetypeDefinition> GetPromotionTargets(
            string unitId)
        {
            EnsureUnitDefinitionsLoaded();
            EnsureDefaultRoster();
            CampaignUnitState unit = state.FindUnit(unitId);
            CampaignUnitArchetypeDefinition current = unit != null
                ? GetUnitDefinition(unit.archetypeId)
                : null;
            var targets = new List<CampaignUnitArchetypeDefinition>();
            if (unit == null || current == null || (unit.depot?.Active ?? false)
                || unit.inLocalCombat)
            {
                return targets;
            }
            foreach (string candidateId in current.PromotionTargetArchetypeIds)
            {
                CampaignUnitArchetypeDefinition candidate = GetUnitDefinition(candidateId);
                if (candidate != null && current.CanPromoteTo(unit.level, candidateId))
                {
                    targets.Add(candidate);
                }
            }
            return targets;
        }

        /// <summary>
        /// Uses the same checks as GetPromotionTargets for one target. A promotion restarts the
        /// unit at level 1 with 0 experience; equipment is not touched here.
        /// </summary>
        public static bool TryPromoteUnit(string unitId, string targetArchetypeId)
        {
            EnsureUnitDefinitionsLoaded();
            EnsureDefaultRoster();
            CampaignUnitState unit = state.FindUnit(unitId);
            CampaignUnitArchetypeDefinition current = unit != null
                ? GetUnitDefinition(unit.archetypeId)
                : null;
            CampaignUnitArchetypeDefinition target = GetUnitDefinition(targetArchetypeId);
            if (unit == null || current == null || target == null
                || (unit.depot?.Active ?? false) || unit.inLocalCombat
                || !current.CanPromoteTo(unit.level, targetArchetypeId))
            {
                return false;
            }
            unit.archetypeId = target.ArchetypeId;
            unit.level = 1;
            unit.experience = 0;
            NotifyChanged();
            return true;
        }

        /// <summary>Returns the live-combat fraction of maximum health for one deployed unit.</summary>
        public static float GetDeploymentHealth(CampaignUnitState member)
        {
            // Units that can't deploy report 0. Only a light injury lowers the fraction, to the
            // catalog value or 0.5 without a catalog; every other condition reports full health.
            if (member == null || !member.CanDeploy)
            {
                return 0f;
            }
            if (member.condition != CampaignUnitCondition.LightInjury)
            {
                return 1f;
            }
            return unitCatalog != null ? unitCatalog.LightInjuryDeploymentHealth : 0.5f;
        }

        /// <summary>Advances persisted injury clocks by completed settlement dawns.</summary>
        public static int AdvanceInjuryRecovery(int elapsedDays = 1)
        {
            // Each elapsed day lowers every injured unit's clock by one. At zero, a severe injury
            // becomes light with the light recovery days, and a light injury becomes normal, which
            // ends that unit's loop. Example: severe with 2 days, light days 1, and elapsedDays 3
            // gives 1, then light with 1, then normal. The return counts units whose clock ticked
            // at all, not only full recoveries, and elapsedDays of 0 changes nothing.
            EnsureDefaultRoster();
            int days = Mathf.Max(0, elapsedDays);
            int recovered = 0;
            foreach (CampaignUnitState member in state.roster)
            {
                if (member == null || member.condition == CampaignUnitCondition.Normal)
                {
                    continue;
                }
                bool changed = false;
                for (int i = 0; i < days; i++)
                {
                    member.recoveryDaysRemaining = Mathf.Max(
                        0,
                        member.recoveryDaysRemaining - 1);
                    changed = true;
                    if (member.recoveryDaysRemaining > 0)
                    {
                        continue;
                    }
                    if (member.condition == CampaignUnitCondition.SevereInjury)
                    {
                        member.condition = CampaignUnitCondition.LightInjury;
                        member.healthNormalized = unitCatalog != null
                            ? unitCatalog.LightInjuryDeploymentHealth
                            : 0.5f;
                        member.recoveryDaysRemaining = unitCatalog != null
                            ? unitCatalog.LightInjuryRecoveryDays
                            : 1;
                        continue;
                    }
                    member.condition = CampaignUnitCondition.Normal;
                    member.healthNormalized = 1f;
                    member.recoveryDaysRemaining = 0;
                    break;
                }
                if (changed)
                {
                    recovered++;
                }
            }
            if (recovered > 0)
            {
                NotifyChanged();
            }
            return recovered;
        }

        /// <summary>
        /// Applies each report to its roster unit: experience, condition, an expedition count, and
        /// a victory on a win. Reports for unknown units are skipped.
        /// </summary>
        private static void ApplyUnitReports(ExpeditionResult result)
        {
            if (result?.UnitReports == null)
            {
                return;
            }

            IReadOnlyList<ExpeditionExperienceAward> awards = result.ExperienceAwards;
            // When the result has no explicit awards but a positive experience reward, the split
            // is computed once and stored on the result, so the result reports exactly what the
            // units received. The seed is the camp's terrain seed XOR the number of defeated
            // enemies.
            if (awards.Count == 0 && result.ExperienceReward > 0)
            {
                result.SetExperienceAwards(PreviewExperienceAwards(
                    result.UnitReports,
                    result.ExperienceReward,
                    (result.Camp?.TerrainSeed ?? 0) ^ result.DefeatedEnemies));
                awards = result.ExperienceAwards;
            }
            // PreviewExperienceAwards yields one award per unit id, so the keys are unique when
            // the awards come from it.
            var awardedByUnitId = awards.ToDictionary(
                award => award.UnitId,
                award => award.Quantity,
                StringComparer.Ordinal);
            foreach (ExpeditionUnitReport report in result.UnitReports)
            {
                CampaignUnitState member = state.FindUnit(report.UnitId);
                if (member == null)
                {
                    continue;
                }
                if (awardedByUnitId.TryGetValue(member.unitId, out int earned))
                {
                    AddUnitExperience(member, earned);
                }
                ApplyBattleCondition(member, report);
                member.expeditions++;
                if (result.WasVictory)
                {
                    member.victories++;
                }
            }
        }

        /// <summary>
        /// Distributes a bounded XP pool in deterministic, equal round-robin steps.
        /// Units at their experience cap absorb no XP; surplus remains unspent.
        /// </summary>
        public static List<ExpeditionExperienceAward> PreviewExperienceAwards(
            IReadOnlyList<ExpeditionUnitReport> unitReports,
            int experiencePool,
            int distributionSeed = 0)
        {
            // Returns no awards for null reports or a non-positive pool.
            var awards = new List<ExpeditionExperienceAward>();
            if (unitReports == null || experiencePool <= 0)
            {
                return awards;
            }
            EnsureUnitDefinitionsLoaded();
            // Collects the eligible members: a known unit with a resolvable archetype, counted
            // once even if reported twice, and still below its maximum-level threshold.
            var members = new List<CampaignUnitState>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ExpeditionUnitReport report in unitReports)
            {
                CampaignUnitState member = state.FindUnit(report.UnitId);
                CampaignUnitArchetypeDefinition definition = member != null
                    ? GetUnitDefinition(member.archetypeId)
                    : null;
                if (member != null && definition != null && seen.Add(member.unitId)
                    && member.experience
                    < definition.GetExperienceThresholdForLevel(
                        definition.MaximumLevel))
                {
                    members.Add(member);
                }
            }
            // Sorting by ordinal unit id makes the split independent of report order. The seed
            // only picks where the round-robin starts.
            members.Sort((left, right) => string.CompareOrdinal(left.unitId, right.unitId));
            if (members.Count == 0)
            {
                return awards;
            }
            var finalExperience = members.ToDictionary(
                member => member.unitId,
                member => Mathf.Max(0, member.experience),
                StringComparer.Ordinal);
            var earned = members.ToDictionary(
                member => member.unitId,
                _ => 0,
                StringComparer.Ordinal);
            int remaining = Mathf.Max(0, experiencePool);
            // Masking off the sign bit keeps negative seeds, such as XOR or hash results, valid.
            // For example, -7 becomes 2147483641, which mod 3 members starts at index 1.
            int index = (distributionSeed & int.MaxValue) % members.Count;
            // Hands out one point per step, walking the members from the start index and wrapping
            // around. A member at its cap is removed without advancing, because removal shifts the
            // next member into this index. The loop ends when the pool is spent or every member is
            // capped, and any leftover is discarded. Example: pool 5, members A, B, C, start 1
            // gives B, C, A, B, C, so A gets 1, B 2, C 2.
            while (remaining > 0 && members.Count > 0)
            {
                index %= members.Count;
                CampaignUnitState member = members[index];
                CampaignUnitArchetypeDefinition definition = GetUnitDefinition(member.archetypeId);
                // If the archetype doesn't resolve, the cap falls back to the member's current
                // total, so that member is removed on the next check.
                int cap = definition != null ? definition.GetExperienceThresholdForLevel(definition.MaximumLevel)
                    : finalExperience[member.unitId];
                if (finalExperience[member.unitId] >= cap)
                {
                    members.RemoveAt(index);
                    continue;
                }
                finalExperience[member.unitId]++;
                earned[member.unitId]++;
                remaining--;
                index++;
            }
            // Only members who gained something get an award, listed in ordinal id order.
            foreach (var pair in earned.Where(pair => pair.Value > 0)
                .OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                awards.Add(new ExpeditionExperienceAward(pair.Key, pair.Value));
            }
            return awards;
        }

        /// <summary>
        /// Clamps the total to the maximum-level threshold, or leaves it unbounded when the
        /// archetype doesn't resolve. The level is then derived again from experience by
        /// ResolveLevel, so one award can raise several levels; with an unknown archetype the level
        /// just stays at least 1.
        /// </summary>
        private static void AddUnitExperience(CampaignUnitState member, int earnedExperience)
        {
            if (member == null || earnedExperience <= 0)
            {
                return;
            }

            CampaignUnitArchetypeDefinition definition = GetUnitDefinition(member.archetypeId);
            int maximumExperience = definition != null
                ? definition.GetExperienceThresholdForLevel(definition.MaximumLevel)
                : int.MaxValue;
            member.experience = Mathf.Clamp(member.experience + earnedExperience, 0, maximumExperience);
            member.level = definition != null
                ? definition.ResolveLevel(member.experience)
                : Mathf.Max(1, member.level);
        }

        /// <summary>
        /// A fallen unit tied to a village resident ends that resident, loses its equipment slots,
        /// and leaves the roster and squad. Every other unit takes the condition from
        /// ClassifyBattleReport. A fallen unit without a resident id is classified as severely
        /// injured and stays on the roster.
        /// </summary>
        private static void ApplyBattleCondition(
            CampaignUnitState member,
            ExpeditionUnitReport report)
        {
            if (!report.Survived && !string.IsNullOrEmpty(member.residentId))
            {
                TopDownActionRPG.Settlement.FamilyLifecycle.EndResident(
                    member.residentId,
                    true,
                    state.settlement.day);
                member.equipment?.slots?.Clear();
                state.roster.Remove(member);
                state.expeditionSquadUnitIds.Remove(member.unitId);
                return;
            }
            CampaignUnitCondition condition = ClassifyBattleReport(report);
            // A severe injury zeroes health, sets the severe recovery clock (2 days without a
            // catalog) and drops the unit from the selected squad.
            if (condition == CampaignUnitCondition.SevereInjury)
            {
                member.condition = CampaignUnitCondition.SevereInjury;
                member.healthNormalized = 0f;
                member.recoveryDaysRemaining = unitCatalog != null
                    ? unitCatalog.SevereInjuryRecoveryDays : 2;
                state.expeditionSquadUnitIds.Remove(member.unitId);
            }
            else if (condition == CampaignUnitCondition.LightInjury)
            {
                // A light injury keeps the unit in the squad, at reduced health with a shorter
                // recovery clock.
                member.condition = CampaignUnitCondition.LightInjury;
                member.healthNormalized = unitCatalog != null
                    ? unitCatalog.LightInjuryDeploymentHealth : 0.5f;
                member.recoveryDaysRemaining = unitCatalog != null
                    ? unitCatalog.LightInjuryRecoveryDays : 1;
            }
            else
            {
                member.condition = CampaignUnitCondition.Normal;
                member.healthNormalized = 1f;
                member.recoveryDaysRemaining = 0;
            }
        }

        /// <summary>Classifies one battle report into the unit's post-battle condition.</summary>
        public static CampaignUnitCondition ClassifyBattleReport(ExpeditionUnitReport report)
        {
            // A fallen unit is always classified as severely injured.
            if (!report.Survived)
            {
                return CampaignUnitCondition.SevereInjury;
            }
            // Health is clamped to 0..1 and compared inclusively. With a threshold of 0.5, a unit
            // at 0.5 is lightly injured and one at 0.51 is normal, and negative health clamps to
            // 0, which is a light injury.
            float threshold = unitCatalog != null
                ? unitCatalog.LightInjuryHealthThreshold
                : 0.5f;
            return Mathf.Clamp01(report.HealthNormalized) <= threshold
                ? CampaignUnitCondition.LightInjury
                : CampaignUnitCondition.Normal;
        }

        /// <summary>
        /// Brings the roster into shape and is safe to call repeatedly; most roster readers call it
        /// first. On the first call for a state, seeds founders if the roster and village lifecycle
        /// are empty. Then it migrates callsigns, renamed archetypes, levels and equipment, prunes
        /// the squad, and fills the squad when founders were just created.
        /// </summary>
        private static void EnsureDefaultRoster()
        {
            state.roster ??= new List<CampaignUnitState>();
            state.expeditionSquadUnitIds ??= new List<string>();

            bool createdDefaults = false;
            bool initializeFoundingRoster = !state.initialRosterInitialized;
            // The flag is set before the check, so the founding step runs only on the first call
            // for a given state object.
            state.initialRosterInitialized = true;
            if (initializeFoundingRoster && state.roster.Count == 0
                && !state.villagePopulation.lifecycleInitialized)
            {
                // Founders come from archetypes that declare starting levels, ordered by
                // StartingOrder and then by ArchetypeId. Each listed level yields one unit.
                CampaignUnitArchetypeDefinition[] catalogOrder = unitDefinitions.Values
                    .Where(definition => definition != null
                        && definition.GetStartingRosterLevels().Length > 0)
                    .OrderBy(definition => definition.StartingOrder)
                    .ThenBy(definition => definition.ArchetypeId, StringComparer.Ordinal)
                    .ToArray();
                int defaultUnitIndex = 0;
                foreach (CampaignUnitArchetypeDefinition definition in catalogOrder)
                {
                    foreach (int level in definition.GetStartingRosterLevels())
                    {
                        defaultUnitIndex++;
                        string callsign = AllocateUniqueCallsign();
                        // Ids number the founders across all archetypes; the third founder becomes
                        // "founder_03_" plus its archetype id.
                        state.roster.Add(new CampaignUnitState(
                            string.Format("founder_{0:00}_", defaultUnitIndex) + definition.ArchetypeId,
                            definition.ArchetypeId,
                            callsign,
                            level,
                            definition.GetExperienceThresholdForLevel(level)));
                        // Refers to the unit just appended to the roster.
                        CampaignEquipmentService.EnsureUnitEquipment(
                            state.roster[^1],
                            grantLegacyLoadout: true);
                        createdDefaults = true;
                    }
                }
            }

            MigrateLegacyCallsigns();
            foreach (CampaignUnitState member in state.roster)
            {
                if (member != null)
                {
                    // Renamed archetype ids are rewritten to their current ids before the
                    // definition lookup below.
                    if (member.archetypeId == "ally_swordsman")
                    {
                        member.archetypeId = "ally_soldier";
                    }
                    else if (member.archetypeId == "ally_knight_templar")
                    {
                        member.archetypeId = "ally_knight";
                    }
                }
                // Negative experience is floored at 0, and the level is derived from experience
                // again, so levels follow any change to the catalog's thresholds.
                if (member != null && unitDefinitions.TryGetValue(
                    member.archetypeId,
                    out CampaignUnitArchetypeDefinition changedDefinition)
                    && changedDefinition != null)
                {
                    member.experience = Mathf.Max(0, member.experience);
                    member.level = changedDefinition.ResolveLevel(member.experience);
                }
            }
            // The equipment migration receives true while the state's equipment persistence
            // version is below 2.
            CampaignEquipmentService.MigrateLegacyCampaign(
                state,
                state.equipmentPersistenceVersion < 2);
            // Drops squad ids whose unit is gone or can't deploy, such as units that were injured
            // or removed.
            state.expeditionSquadUnitIds.RemoveAll(unitId =>
            {
                CampaignUnitState unit = state.FindUnit(unitId);
                return unit == null || !unit.CanDeploy;
            });
            // Only a newly founded roster with an empty squad gets the first four founders, in
            // roster order, auto-selected.
            if (createdDefaults && state.expeditionSquadUnitIds.Count == 0)
            {
                foreach (CampaignUnitState member in state.roster.Take(MaximumExpeditionSquadSize))
                {
                    state.expeditionSquadUnitIds.Add(member.unitId);
                }
            }
        }

        /// <summary>
        /// Gives each unit with a blank or recruit-style callsign a new name from the pool.
        /// </summary>
        private static void MigrateLegacyCallsigns()
        {
            if (state.roster == null)
            {
                return;
            }

            foreach (CampaignUnitState member in state.roster)
            {
                if (member == null || !IsLegacyRecruitCallsign(member.callsign))
                {
                    continue;
                }

                // AllocateUniqueCallsign rebuilds its used set from the roster on each call, so
                // names assigned earlier in this loop are already counted as taken.
                member.callsign = AllocateUniqueCallsign();
            }
        }

        /// <summary>
        /// Gathers the roster's trimmed, non-blank, non-legacy callsigns, compared
        /// case-insensitively. It returns the first unused pool name, then tries "Name 2" for every
        /// pool entry, then "Name 3", and so on. With all 24 names and "Alden 2" taken, it returns
        /// "Rowan 2". The roster is finite, so a free name is always found.
        /// </summary>
        private static string AllocateUniqueCallsign()
        {
            HashSet<string> usedCallsigns = new((state.roster ?? new List<CampaignUnitState>())
                .Where(unit => unit != null
                    && !string.IsNullOrWhiteSpace(unit.callsign)
                    && !IsLegacyRecruitCallsign(unit.callsign))
                .Select(unit => unit.callsign.Trim()),
                StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in UnitCallsignPool)
            {
                if (!usedCallsigns.Contains(candidate))
                {
                    return candidate;
                }
            }
            for (int suffix = 2; ; suffix++)
            {
                foreach (string baseName in UnitCallsignPool)
                {
                    string candidate = string.Format("{0} {1}", baseName, suffix);
                    if (!usedCallsigns.Contains(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }


        /// <summary>
        /// Starts a scheduled siege on the given day, clamped to at least 1. It fails when no
        /// attack is scheduled, an active bandit threat is on the world map, a siege is already
        /// running, or the day is before nextSiegeDay. The ledger record lists the currently
        /// eligible defenders, plus any civilian participants, under the "siege" source tag.
        /// </summary>
        public static bool BeginSiege(
            int day,
            IReadOnlyList<string> civilianParticipants = null)
        {
            EnsureSessionInitialized();
            state.siege ??= new SiegeCampaignState();
            int triggerDay = Mathf.Max(1, day);
            if (!state.siege.HasScheduledAttack || TopDownActionRPG.WorldMap.BanditThreatRules.Active(
                    state.worldMap?.banditCamp)
                || state.siege.inProgress || triggerDay < state.siege.nextSiegeDay)
            {
                return false;
            }

            state.siege.inProgress = true;
            state.siege.activeSiegeDay = triggerDay;
            state.siege.tributePaid = false;
            state.siege.encounterId = state.AllocateRuntimeId("siege");
            CampaignBattleLedger.Begin(
                state,
                state.siege.encounterId,
                state.roster.Where(IsEligibleSiegeDefender).Select(u => u.unitId),
                civilianParticipants,
                "siege");
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Commits the running siege. An encounter id is optional; when one is given it must match
        /// the current siege. The ledger checks both the unit reports and the civilian casualties,
        /// and every later step runs in one change batch.
        /// </summary>
        public static bool CommitSiegeResult(
            bool victory,
            int breachedEnemies,
            int villagersLost,
            IReadOnlyList<ExpeditionUnitReport> unitReports,
            int experienceReward = 0,
            string encounterId = null,
            IReadOnlyList<string> civilianCasualties = null)
        {
            EnsureSessionInitialized();
            state.siege ??= new SiegeCampaignState();
            if (!state.siege.inProgress
                || (!string.IsNullOrEmpty(encounterId) && encounterId != state.siege.encounterId))
            {
                return false;
            }

            string expectedEncounterId = state.siege.encounterId;
            if (!CampaignBattleLedger.CanCommit(
                state,
                expectedEncounterId,
                unitReports,
                civilianCasualties))
            {
                return false;
            }
            BeginChangeBatch();
            try
            {
                CampaignBattleLedger.Find(state, expectedEncounterId).committed = true;
                CloseLiveMelee(expectedEncounterId, victory);
                // The day the siege ran is kept as lastSiegeDay, which BeginNextSiegeCycle uses to
                // start the next cycle.
                int completedDay = Mathf.Max(1, state.siege.activeSiegeDay);
                state.siege.inProgress = false;
                state.siege.activeSiegeDay = 0;
                state.siege.lastSiegeDay = completedDay;
                // Read before finalSiegePending is cleared two lines below.
                bool finalSiege = victory && state.siege.finalSiegePending;
                state.siege.nextSiegeDay = 0;
                state.siege.pendingRetaliationTier = -1;
                state.siege.finalSiegePending = false;
                state.siege.totalBreaches += Mathf.Max(0, breachedEnemies);
                // Villager losses are counted from the length of the casualty list.
                state.siege.totalVillagersLost += civilianCasualties != null
                    ? civilianCasualties.Count : 0;
                if (victory)
                {
                    state.siege.victories++;
                }
                // Winning the final siege completes the demo and is counted only as a victory.
                // Every loss adds a defeat.
                if (finalSiege)
                {
                    state.siege.demoCompleted = true;
                }
                else if (!victory)
                {
                    state.siege.defeats++;
                }

                VillagePopulationState village = EnsureVillagePopulation(0);
                village.residents ??= new List<VillageResidentState>();
                // Each listed casualty ends that resident on the settlement's current day.
                foreach (string residentId in civilianCasualties ?? Array.Empty<string>())
                {
                    TopDownActionRPG.Settlement.FamilyLifecycle.EndResident(
                        residentId, true, state.settlement.day);
                }
                // The total is counted again from the living residents, so ClampVillageJobs trims
                // job counts to fit the survivors.
                village.totalPopulation = village.residents.Count(
                    TopDownActionRPG.Settlement.VillagePopulation.IsLiving);
                ClampVillageJobs(village);
                // The experience seed is the completed day XOR the cycle index, so the same siege
                // splits its pool the same way each time.
                Dictionary<string, int> awardByUnitId = PreviewExperienceAwards(
                    unitReports,
                    experienceReward,
                    completedDay ^ state.siege.cycleIndex)
                    .ToDictionary(award => award.UnitId, award => award.Quantity, StringComparer.Ordinal);
                if (unitReports != null)
                {
                    foreach (ExpeditionUnitReport report in unitReports)
                    {
                        CampaignUnitState member = state.FindUnit(report.UnitId);
                        if (member != null)
                        {
                            if (awardByUnitId.TryGetValue(member.unitId, out int earned))
                            {
                                AddUnitExperience(member, earned);
                            }
                            ApplyBattleCondition(member, report);
                            // Every reported unit counts one defense, whether the siege was won or
                            // lost.
                            member.defenses++;
                            if (victory)
                            {
                                member.victories++;
                            }
                        }
                    }
                }
                // A defeat resets camp progress. Winning the final siege does not raise enemy
                // resources, and BeginNextSiegeCycle does nothing once the demo is complete.
                BeginNextSiegeCycle(
                    increaseEnemyResources: !finalSiege,
                    resetCampProgress: !victory);
                NotifyChanged();
                return true;
            }
            finally { EndChangeBatch(); }
        }

        /// <summary>
        /// Buys off the running siege. This is allowed only while a siege runs, the demo isn't
        /// complete, and CanPaySiegeTribute allows it, which excludes the final siege. The siege
        /// ends without a battle and the next cycle begins with more enemy resources and reset camp
        /// progress.
        /// </summary>
        public static bool CommitSiegeTribute()
        {
            EnsureSessionInitialized();
            state.siege ??= new SiegeCampaignState();
            if (!state.siege.inProgress || state.siege.demoCompleted || !CanPaySiegeTribute)
            {
                return false;
            }

            // Tribute absorbs the attack and resets the current clear cycle.
            int completedDay = Mathf.Max(1, state.siege.activeSiegeDay);
            state.siege.inProgress = false;
            state.siege.activeSiegeDay = 0;
            state.siege.lastSiegeDay = completedDay;
            state.siege.nextSiegeDay = 0;
            state.siege.tributePaid = true;
            // The ledger record is marked committed, so the bought-off encounter is closed just
            // like a fought one.
            CampaignBattleRecord record = CampaignBattleLedger.Find(state, state.siege.encounterId);
            if (record != null)
            {
                record.committed = true;
            }
            BeginNextSiegeCycle(increaseEnemyResources: true, resetCampProgress: true);
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Does nothing once the demo is complete. Enemy resources rise by one, capped at 3, and
        /// the cycle index advances to at least 1. The new cycle starts the day after the last
        /// siege: lastSiegeDay 12 gives cycleStartDay 13.
        /// </summary>
        private static void BeginNextSiegeCycle(
            bool increaseEnemyResources,
            bool resetCampProgress)
        {
            state.siege ??= new SiegeCampaignState();
            SiegeCampaignState siege = state.siege;
            if (siege.demoCompleted)
            {
                return;
            }

            if (increaseEnemyResources)
            {
                siege.enemyResourceLevel = Mathf.Min(3, siege.enemyResourceLevel + 1);
            }
            siege.cycleIndex = Mathf.Max(1, siege.cycleIndex + 1);
            siege.cycleStartDay = Mathf.Max(1, siege.lastSiegeDay + 1);
            // A reset clears the camps cleared this cycle, sets the deepest tier to -1 (below any
            // tier), and drops the final-siege flag, so camps have to be cleared again.
            if (resetCampProgress)
            {
                siege.currentCycleClearedCampIds ??= new List<string>();
                siege.currentCycleClearedCampIds.Clear();
                siege.deepestClearedTier = -1;
                siege.finalSiegePending = false;
            }
        }

        /// <summary>
        /// Stops the running siege and marks its ledger record cancelled. nextSiegeDay and the
        /// encounter id are left as they were, and no cycle is advanced.
        /// </summary>
        public static void CancelPendingSiege()
        {
            EnsureSessionInitialized();
            state.siege ??= new SiegeCampaignState();
            if (!state.siege.inProgress)
            {
                return;
            }

            state.siege.inProgress = false;
            state.siege.activeSiegeDay = 0;
            CampaignBattleRecord record = CampaignBattleLedger.Find(
                state,
                state.siege.encounterId);
            if (record != null)
            {
                record.cancelled = true;
            }
            NotifyChanged();
        }

        /// <summary>
        /// Re-fits jobs to the current total in priority order: farmers first, then lumberjacks,
        /// then miners. A total of 5 with 3 farmers, 4 lumberjacks and 2 miners gives 3, 2 and 0.
        /// Other roles are left as they are.
        /// </summary>
        private static void ClampVillageJobs(VillagePopulationState village)
        {
            int remainingPopulation = Mathf.Max(0, village.totalPopulation);
            village.farmers = Mathf.Clamp(village.farmers, 0, remainingPopulation);
            remainingPopulation -= village.farmers;
            village.lumberjacks = Mathf.Clamp(village.lumberjacks, 0, remainingPopulation);
            remainingPopulation -= village.lumberjacks;
            village.miners = Mathf.Clamp(village.miners, 0, remainingPopulation);
        }

        /// <summary>
        /// Trims the id, then refuses one that is completed, active or already queued. Unlike
        /// QueueStoryIfNew it raises Changed when it queues, and it returns whether it did.
        /// </summary>
        public static bool QueueStorySequence(string sequenceId)
        {
            if (string.IsNullOrWhiteSpace(sequenceId))
            {
                return false;
            }

            string normalizedId = sequenceId.Trim();
            CampaignStoryState story = Story;
            if (story.HasCompleted(normalizedId)
                || string.Equals(
                    story.activeSequenceId,
                    normalizedId,
                    StringComparison.Ordinal)
                || story.pendingSequenceIds.Contains(normalizedId))
            {
                return false;
            }

            story.pendingSequenceIds.Add(normalizedId);
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Ignores completion history, so a finished sequence can play again. It only stops the id
        /// from being queued twice or while it is playing.
        /// </summary>
        public static bool QueueRepeatableStorySequence(string sequenceId)
        {
            if (string.IsNullOrWhiteSpace(sequenceId))
            {
                return false;
            }

            CampaignStoryState story = Story;
            string normalizedId = sequenceId.Trim();
            if (string.Equals(story.activeSequenceId, normalizedId, StringComparison.Ordinal)
                || story.pendingSequenceIds.Contains(normalizedId))
            {
                return false;
            }

            story.pendingSequenceIds.Add(normalizedId);
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Puts the founding camp and village guide back to new-campaign values, requests the
        /// prologue and camera tutorial, and clears camera progress and the active sequence. It
        /// removes both opening sequences from the pending and completed lists so they can play
        /// again, but does not queue them itself.
        /// </summary>
        public static void RequestNewGamePrologue()
        {
            CampaignStoryState story = Story;
            state.foundingCamp = FoundingCampRules.NewCampaign();
            state.villageGuide.founding = true;
            story.prologueRequested = true;
            story.commanderTutorialRequested = true;
            story.commanderCameraMoved = false;
            story.commanderCameraZoomed = false;
            story.activeSequenceId = string.Empty;
            story.activeLineIndex = 0;
            story.pendingSequenceIds.Remove("opening_orc_tribute");
            story.pendingSequenceIds.Remove("opening_village_response");
            story.completedEventIds.Remove("opening_orc_tribute");
            story.completedEventIds.Remove("opening_village_response");
            NotifyChanged();
        }

        /// <summary>
        /// Records only the first camera move; later calls raise no event.
        /// </summary>
        public static void RecordCommanderCameraMoved()
        {
            CampaignStoryState story = Story;
            if (story.commanderCameraMoved)
            {
                return;
            }

            story.commanderCameraMoved = true;
            NotifyChanged();
        }

        /// <summary>
        /// Records only the first camera zoom; later calls raise no event.
        /// </summary>
        public static void RecordCommanderCameraZoomed()
        {
            CampaignStoryState story = Story;
            if (story.commanderCameraZoomed)
            {
                return;
            }

            story.commanderCameraZoomed = true;
            NotifyChanged();
        }

        /// <summary>
        /// Finishing the camera tutorial also marks the basic controls as completed. The call does
        /// nothing unless the tutorial was requested.
        /// </summary>
        public static void CompleteCommanderCameraTutorial()
        {
            CampaignStoryState story = Story;
            if (!story.commanderTutorialRequested)
            {
                return;
            }

            story.commanderTutorialRequested = false;
            story.basicControlsCompleted = true;
            NotifyChanged();
        }

        /// <summary>
        /// The active sequence takes priority; otherwise this returns the oldest pending id, since
        /// ids are appended to the end of the queue. It returns an empty id when there is nothing
        /// to play.
        /// </summary>
        public static string PeekStorySequence()
        {
            CampaignStoryState story = Story;
            if (!string.IsNullOrWhiteSpace(story.activeSequenceId))
            {
                return story.activeSequenceId;
            }

            return story.pendingSequenceIds.Count > 0
                ? story.pendingSequenceIds[0]
                : string.Empty;
        }

        /// <summary>
        /// Moves the id from the queue to active. The line index is not reset here, only floored at
        /// 0; CompleteStorySequence and RequestNewGamePrologue set it back to 0.
        /// </summary>
        public static void BeginStorySequence(string sequenceId)
        {
            if (string.IsNullOrWhiteSpace(sequenceId))
            {
                return;
            }

            CampaignStoryState story = Story;
            string normalizedId = sequenceId.Trim();
            story.pendingSequenceIds.Remove(normalizedId);
            story.activeSequenceId = normalizedId;
            story.activeLineIndex = Mathf.Max(0, story.activeLineIndex);
            NotifyChanged();
        }

        /// <summary>
        /// Negative indexes become 0, and an unchanged index raises no event.
        /// </summary>
        public static void SetStoryLineIndex(int lineIndex)
        {
            CampaignStoryState story = Story;
            int clampedLineIndex = Mathf.Max(0, lineIndex);
            if (story.activeLineIndex == clampedLineIndex)
            {
                return;
            }

            story.activeLineIndex = clampedLineIndex;
            NotifyChanged();
        }

        /// <summary>
        /// Removes the id from the queue, records it as completed once, and clears the active slot
        /// only if it holds this id. Completing opening_village_response also ends the prologue
        /// request. Changed is raised even when nothing changed.
        /// </summary>
        public static void CompleteStorySequence(string sequenceId)
        {
            if (string.IsNullOrWhiteSpace(sequenceId))
            {
                return;
            }

            CampaignStoryState story = Story;
            string normalizedId = sequenceId.Trim();
            story.pendingSequenceIds.Remove(normalizedId);
            if (!story.completedEventIds.Contains(normalizedId))
            {
                story.completedEventIds.Add(normalizedId);
            }
            if (string.Equals(
                story.activeSequenceId,
                normalizedId,
                StringComparison.Ordinal))
            {
                story.activeSequenceId = string.Empty;
                story.activeLineIndex = 0;
            }

            if (string.Equals(
                normalizedId,
                "opening_village_response",
                StringComparison.Ordinal))
            {
                story.prologueRequested = false;
            }

            NotifyChanged();
        }

        /// <summary>
        /// Stores the trimmed resident id; blank input or an unchanged id does nothing.
        /// </summary>
        public static void BindBrandtResident(string residentId)
        {
            if (string.IsNullOrWhiteSpace(residentId))
            {
                return;
            }

            CampaignStoryState story = Story;
            string normalizedId = residentId.Trim();
            if (string.Equals(
                story.brandtResidentId,
                normalizedId,
                StringComparison.Ordinal))
            {
                return;
            }

            story.brandtResidentId = normalizedId;
            NotifyChanged();
        }

        /// <summary>
        /// Loads definitions and normalizes the roster before returning the live list, so the first
        /// read can seed founders.
        /// </summary>
        public static IReadOnlyList<CampaignUnitState> Roster
        {
            get
            {
                EnsureUnitDefinitionsLoaded();
                EnsureDefaultRoster();
                return state.roster;
            }
        }

        /// <summary>
        /// Sets the flag only once; a repeated call raises no event.
        /// </summary>
        public static void CompleteBasicControlsTutorial()
        {
            CampaignStoryState story = Story;
            if (story.basicControlsCompleted)
            {
                return;
            }

            story.basicControlsCompleted = true;
            NotifyChanged();
        }

        /// <summary>
        /// Negative stages become 0, and an unchanged stage raises no event.
        /// SetMilitaryTutorialStage below works the same way.
        /// </summary>
        public static void SetVillageTutorialStage(int stage)
        {
            CampaignStoryState story = Story;
            int clampedStage = Mathf.Max(0, stage);
            if (story.villageTutorialStage == clampedStage)
            {
                return;
            }

            story.villageTutorialStage = clampedStage;
            NotifyChanged();
        }

        public static void SetMilitaryTutorialStage(int stage)
        {
            CampaignStoryState story = Story;
            int clampedStage = Mathf.Max(0, stage);
            if (story.militaryTutorialStage == clampedStage)
            {
                return;
            }

            story.militaryTutorialStage = clampedStage;
            NotifyChanged();
        }

        /// <summary>
        /// One-time flag; a repeated call raises no event.
        /// </summary>
        public static void CompleteOutpostSquadBriefing()
        {
            if (Story.outpostSquadBriefingCompleted)
            {
                return;
            }

            Story.outpostSquadBriefingCompleted = true;
            NotifyChanged();
        }

        public static void CompleteCombatCommandTutorial()
        {
            if (Story.combatCommandTutorialCompleted)
            {
                return;
            }

            Story.combatCommandTutorialCompleted = true;
            NotifyChanged();
        }

        /// <summary>
        /// Zeroes the four village-basics counters and always raises Changed.
        /// </summary>
        public static void ResetVillageBasicsActionProgress()
        {
            CampaignStoryState story = Story;
            story.playerTreesFelled = 0;
            story.playerStoneMined = 0;
            story.playerFarmPlotsPlanted = 0;
            story.playerFarmPlotsWatered = 0;
            NotifyChanged();
        }

        /// <summary>
        /// Each recorded action adds one to its counter without a limit and raises Changed.
        /// </summary>
        public static void RecordPlayerTreeFelled()
        {
            Story.playerTreesFelled++;
            NotifyChanged();
        }

        public static void RecordPlayerStoneMined()
        {
            Story.playerStoneMined++;
            NotifyChanged();
        }

        public static void RecordPlayerFarmPlotPlanted()
        {
            Story.playerFarmPlotsPlanted++;
            NotifyChanged();
        }

        public static void RecordPlayerFarmPlotWatered()
        {
            Story.playerFarmPlotsWatered++;
            NotifyChanged();
        }

        /// <summary>
        /// Clears the flag and raises an event only when it was set.
        /// </summary>
        public static void ResetCommandBookTutorialProgress()
        {
            CampaignStoryState story = Story;
            if (!story.commandBookOpenedForTutorial)
            {
                return;
            }

            story.commandBookOpenedForTutorial = false;
            NotifyChanged();
        }

        public static void RecordCommandBookOpened()
        {
            CampaignStoryState story = Story;
            if (story.commandBookOpenedForTutorial)
            {
                return;
            }

            story.commandBookOpenedForTutorial = true;
            NotifyChanged();
        }

        /// <summary>
        /// Batches can nest. Each call must be matched by EndChangeBatch, and callers here put that
        /// call in a finally block.
        /// </summary>
        internal static void BeginChangeBatch()
        {
            changeBatchDepth++;
        }

        /// <summary>
        /// Extra calls at depth 0 are ignored. Only the outermost close with a pending change
        /// raises Changed, once. Two NotifyChanged calls inside a depth-2 batch give one event
        /// after the second close, while the revision still rises by two.
        /// </summary>
        internal static void EndChangeBatch()
        {
            if (changeBatchDepth <= 0)
            {
                return;
            }

            changeBatchDepth--;
            if (changeBatchDepth > 0 || !changeBatchPending)
            {
                return;
            }

            changeBatchPending = false;
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns the raw state without initializing anything, unlike most members here.
        /// </summary>
        public static CampaignState State => state;
        /// <summary>
        /// Initializes the session if needed and creates a missing settlement, so callers always
        /// get a non-null settlement.
        /// </summary>
        public static SettlementState Settlement
        {
            get
            {
                EnsureSessionInitialized();
                state.settlement ??= new SettlementState();
                return state.settlement;
            }
        }
        public static bool IsInitialized => initialized;

        /// <summary>
        /// Becomes true in InstallLoadedState and false again only in Reset.
        /// </summary>
        public static bool HasLoadedState { get; private set; }

        /// <summary>Returns the session's in-memory mutation revision.</summary>
        public static long Revision => state?.revision ?? 0;

        /// <summary>
        /// Guarantees a story object and both of its lists, so the story methods above can use them
        /// without null checks.
        /// </summary>
        public static CampaignStoryState Story
        {
            get
            {
                EnsureSessionInitialized();
                state.story ??= new CampaignStoryState();
                state.story.pendingSequenceIds ??= new List<string>();
                state.story.completedEventIds ??= new List<string>();
                return state.story;
            }
        }

        /// <summary>
        /// True while a siege runs, or once the day reaches nextSiegeDay, but only when an attack
        /// is scheduled. With nextSiegeDay 10, day 9 is false and days 10 and 11 are true.
        /// </summary>
        public static bool IsSiegeDay(int day)
        {
            EnsureSessionInitialized();
            state.siege ??= new SiegeCampaignState();
            var siege = state.siege;
            return siege.HasScheduledAttack
                && (siege.inProgress || day >= siege.nextSiegeDay);
        }

        /// <summary>
        /// Reads the all-time cleared list, which siege cycle resets don't touch.
        /// </summary>
        public static bool HasClearedAnyOrcCamp
        {
            get
            {
                EnsureSessionInitialized();
                state.clearedCampIds ??= new List<string>();
                return state.clearedCampIds.Count > 0;
            }
        }

        public static bool CanPaySiegeTribute
        {
            get
            {
                EnsureSessionInitialized();
                SiegeCampaignState siege = state.siege;
                // A running assault can be bought off with tribute, except the final one: the
                // warlord takes none.
                return siege != null && siege.inProgress && !siege.demoCompleted && !siege.finalSiegePending;
            }
        }

        /// <summary>
        /// Only AshenCamp and WarlordHold victories can trigger a siege, and only on their first
        /// clear in the current cycle and before the demo is complete. River outposts never trigger
        /// one.
        /// </summary>
        public static bool WillCampVictoryTriggerSiege(OrcCampDefinition camp)
        {
            EnsureSessionInitialized();
            state.siege ??= new SiegeCampaignState();
            return camp != null
                && !state.siege.demoCompleted
                && !state.siege.IsCampClearedThisCycle(camp.CampId)
                && camp.Tier is OrcCampTier.AshenCamp or OrcCampTier.WarlordHold;
        }

        /// <summary>Ensures the shared save exists and configures first-run production stock.</summary>
        public static void EnsureInitialized(IReadOnlyList<InitialItemStack> startingStock)
        {
            // Repeated calls register the definitions every time, keep retrying starting stock
            // until one attempt reports a change, and normalize the roster when a catalog is
            // configured.
            if (initialized)
            {
                RegisterStartingDefinitions(startingStock);
                if (!startingStockApplied)
                {
                    startingStockApplied = ApplyStartingStock(startingStock);
                }
                if (unitCatalog != null)
                {
                    EnsureUnitDefinitionsLoaded();
                    EnsureDefaultRoster();
                }

                return;
            }

            // The first call builds a fresh state. It keeps the current state object's founding
            // camp, or creates one when there is none.
            state = new CampaignState
            {
                foundingCamp = state?.foundingCamp ?? new FoundingCampState(),
                villageGuide = TopDownActionRPG.Settlement.Guidance.VillageGuideState.NewCampaign(),
                campaignId = Guid.NewGuid().ToString("N"),
                equipmentPersistenceVersion = 2,
                settlement = new SettlementState
                {
                    seasonStartDay = 1,
                    mapCoordinateVersion = 5
                }
            };
            initialized = true;
            // With a catalog already configured, the roster is seeded now; otherwise
            // ConfigureUnitCatalog seeds it later.
            startingStockApplied = ApplyStartingStock(startingStock);
            if (unitCatalog != null)
            {
                EnsureUnitDefinitionsLoaded();
                EnsureDefaultRoster();
            }
        }

        /// <summary>Registers a production item definition without changing any stored quantity.</summary>
        public static void RegisterItem(ItemDefinition item)
        {
            // Null items and blank ids are ignored. A later registration with the same id replaces
            // the earlier one.
            if (item == null || string.IsNullOrWhiteSpace(item.ItemId))
            {
                return;
            }

            itemDefinitions[item.ItemId] = item;
        }

        /// <summary>Registers already-loaded definitions without changing any campaign state.</summary>
        public static void RegisterItems(IReadOnlyList<ItemDefinition> items)
        {
            // Registers each item in order; a null list does nothing.
            if (items == null)
            {
                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                RegisterItem(items[i]);
            }
        }

        public static ItemDefinition FindItemDefinition(string itemId)
        {
            // Returns null for blank ids and for ids that were never registered.
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return null;
            }

            return itemDefinitions.TryGetValue(itemId, out ItemDefinition item)
                ? item
                : null;
        }

        /// <summary>
        /// Passing the same catalog while definitions are loaded does nothing. Any other call
        /// replaces the catalog, clears the cache, re-arms the warning and loads again. If the
        /// session is initialized it also normalizes the roster, which may seed founders; passing
        /// null leaves no definitions.
        /// </summary>
        public static void ConfigureUnitCatalog(CampaignUnitCatalog catalog)
        {
            if (unitCatalog == catalog && unitDefinitions.Count > 0)
            {
                return;
            }

            unitCatalog = catalog;
            unitDefinitions.Clear();
            missingUnitCatalogWarningLogged = false;
            EnsureUnitDefinitionsLoaded();
            if (initialized)
            {
                EnsureDefaultRoster();
            }
        }

        public static int GetItemCount(ItemDefinition item)
        {
            // Reads from the stockpile by id; a null item counts as zero.
            return item == null ? 0 : state.GetItemCount(item.ItemId);
        }

        /// <summary>Sets persisted production stock without adding a second mutable ledger.</summary>
        public static void SetItemCount(ItemDefinition item, int quantity)
        {
            // Negative quantities are stored as 0. Unlike expedition rewards and starting stock,
            // the value is not capped at MaximumStoredQuantity.
            if (item == null)
            {
                return;
            }

            RegisterItem(item);
            state.SetItemCount(item.ItemId, Mathf.Max(0, quantity));
            NotifyChanged();
        }

        /// <summary>Creates a detached menu snapshot; legacy production counters remain the single data owner.</summary>
        public static System.Collections.Generic.List<ItemAmount> BuildInventorySnapshot()
        {
            // Includes only positive quantities whose item id is registered; other entries are
            // skipped. Items must therefore be registered before a snapshot can show them.
            System.Collections.Generic.List<ItemAmount> entries = new();
            foreach (CampaignItemState entry in state.stockpile)
            {
                if (entry.quantity <= 0
                    || !itemDefinitions.TryGetValue(entry.itemId, out ItemDefinition item)
                    || item == null)
                {
                    continue;
                }
                entries.Add(new ItemAmount(item, entry.quantity));
            }
            return entries;
        }

        /// <summary>Returns the persisted progression state for one optional orc camp.</summary>
        public static TopDownActionRPG.Expedition.CampProgressStatus GetCampStatus(
            TopDownActionRPG.Expedition.OrcCampDefinition camp)
        {
            // Checks run in order: a null camp is locked; a camp cleared this cycle is cleared; a
            // camp whose prerequisite isn't cleared this cycle is locked; anything else is
            // available. Because defeats and tribute reset cycle progress, cleared camps can
            // become available or locked again.
            if (camp == null)
            {
                return TopDownActionRPG.Expedition.CampProgressStatus.Locked;
            }

            EnsureSessionInitialized();
            state.siege ??= new SiegeCampaignState();
            if (state.siege.IsCampClearedThisCycle(camp.CampId))
            {
                return TopDownActionRPG.Expedition.CampProgressStatus.Cleared;
            }

            if (!string.IsNullOrWhiteSpace(camp.PrerequisiteCampId)
                && !state.siege.IsCampClearedThisCycle(camp.PrerequisiteCampId))
            {
                return TopDownActionRPG.Expedition.CampProgressStatus.Locked;
            }

            return TopDownActionRPG.Expedition.CampProgressStatus.Available;
        }

        public static bool IsWorldPickupCollected(string pickupId)
        {
            return state.IsWorldPickupCollected(pickupId);
        }

        /// <summary>Creates the scene-independent village population the first time it is needed.</summary>
        public static VillagePopulationState EnsureVillagePopulation(int startingPopulation)
        {
            // The starting population is used only the first time; once the village is
            // initialized, the argument is ignored.
            EnsureSessionInitialized();
            state.villagePopulation ??= new VillagePopulationState();
            if (!state.villagePopulation.initialized)
            {
                state.villagePopulation.initialized = true;
                state.villagePopulation.totalPopulation = Mathf.Max(0, startingPopulation);
            }

            return state.villagePopulation;
        }

        /// <summary>Persists the current settlement-scene village population and division of labour.</summary>
        public static void SetVillagePopulation(
            int totalPopulation,
            int farmers,
            int lumberjacks,
            int miners,
            System.Collections.Generic.IReadOnlyList<VillageResidentState> residentStates = null,
            int haulers = 0,
            int blacksmiths = 0,
            int builders = 0,
            int scholars = 0)
        {
            // Jobs share the total in priority order: farmers, lumberjacks, miners, haulers,
            // blacksmiths, builders, scholars. Each takes at most what remains. With a total of
            // 10, farmers 6, lumberjacks 3 and miners 4 become 6, 3 and 1, and every later role
            // gets 0.
            VillagePopulationState village = EnsureVillagePopulation(totalPopulation);
            int clampedTotal = Mathf.Max(0, totalPopulation);
            int remainingAssignable = clampedTotal;
            int clampedFarmers = Mathf.Clamp(farmers, 0, remainingAssignable);
            remainingAssignable -= clampedFarmers;
            int clampedLumberjacks = Mathf.Clamp(lumberjacks, 0, remainingAssignable);
            remainingAssignable -= clampedLumberjacks;
            int clampedMiners = Mathf.Clamp(miners, 0, remainingAssignable);
            remainingAssignable -= clampedMiners;
            int clampedHaulers = Mathf.Clamp(haulers, 0, remainingAssignable);
            remainingAssignable -= clampedHaulers;
            int clampedBlacksmiths = Mathf.Clamp(blacksmiths, 0, remainingAssignable);
            remainingAssignable -= clampedBlacksmiths;
            int clampedBuilders = Mathf.Clamp(builders, 0, remainingAssignable);
            remainingAssignable -= clampedBuilders;
            int clampedScholars = Mathf.Clamp(scholars, 0, remainingAssignable);

            // A persistence version below 3 forces a write, which stamps version 3 even when the
            // counts already match.
            bool changed = village.persistenceVersion < 3
                || village.totalPopulation != clampedTotal
                || village.farmers != clampedFarmers
                || village.lumberjacks != clampedLumberjacks
                || village.miners != clampedMiners
                || village.haulers != clampedHaulers
                || village.blacksmiths != clampedBlacksmiths
                || village.builders != clampedBuilders
                || village.scholars != clampedScholars;
            // Residents are compared only when supplied. A null argument keeps the stored list as
            // it is.
            bool residentChanged = residentStates != null
                && !ResidentStatesMatch(village.residents, residentStates);
            if (!changed && !residentChanged)
            {
                return;
            }

            village.totalPopulation = clampedTotal;
            village.persistenceVersion = 3;
            village.farmers = clampedFarmers;
            village.lumberjacks = clampedLumberjacks;
            village.miners = clampedMiners;
            village.haulers = clampedHaulers;
            village.blacksmiths = clampedBlacksmiths;
            village.builders = clampedBuilders;
            village.scholars = clampedScholars;
            if (residentStates != null)
            {
                // Stores a new list of new resident objects, skipping nulls. ResidentStatesMatch
                // compares population with ReferenceEquals and the other fields by value.
                village.residents = residentStates
                    .Where(resident => resident != null)
                    .Select(resident => new VillageResidentState
                    {
                        population = resident.population ?? new ResidentPopulationState(),
                        residentId = resident.residentId,
                        profileId = resident.profileId,
                        laborRole = resident.laborRole,
                        homeBuildingInstanceId = resident.homeBuildingInstanceId,
                        x = resident.x,
                        y = resident.y
                    })
                    .ToList();
            }

            NotifyChanged();
        }

        /// <summary>
        /// A missing saved list counts as different. Matching depends on order, and positions use
        /// Mathf.Approximately, so tiny float drift doesn't force a write.
        /// </summary>
        private static bool ResidentStatesMatch(
            IReadOnlyList<VillageResidentState> saved,
            IReadOnlyList<VillageResidentState> current)
        {
            if (saved == null || saved.Count != current.Count)
            {
                return false;
            }
            for (int i = 0; i < current.Count; i++)
            {
                VillageResidentState savedResident = saved[i];
                VillageResidentState currentResident = current[i];
                if (savedResident == null || currentResident == null
                    || !ReferenceEquals(savedResident.population, currentResident.population)
                    || savedResident.residentId != currentResident.residentId
                    || savedResident.profileId != currentResident.profileId
                    || savedResident.laborRole != currentResident.laborRole
                    || savedResident.homeBuildingInstanceId
                        != currentResident.homeBuildingInstanceId
                    || !Mathf.Approximately(savedResident.x, currentResident.x)
                    || !Mathf.Approximately(savedResident.y, currentResident.y))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Initializes the session if needed and never returns null.
        /// </summary>
        public static IReadOnlyList<PlacedBuildingState> PlacedBuildings
        {
            get
            {
                EnsureSessionInitialized();
                state.placedBuildings ??= new List<PlacedBuildingState>();
                return state.placedBuildings;
            }
        }

        public static bool PlacedBuildingsInitialized
        {
            get
            {
                EnsureSessionInitialized();
                return state.placedBuildingsInitialized;
            }
        }

        /// <summary>
        /// Stores new building objects built from each non-null entry with a non-blank building id,
        /// including new entries for the paid improvement costs. Null input clears the list. The
        /// list is then marked initialized either way.
        /// </summary>
        public static void ReplacePlacedBuildings(IReadOnlyList<PlacedBuildingState> buildings)
        {
            EnsureSessionInitialized();
            state.placedBuildings = buildings == null
                ? new List<PlacedBuildingState>()
                : buildings.Where(building => building != null
                        && !string.IsNullOrWhiteSpace(building.buildingId))
                    .Select(building => new PlacedBuildingState(
                        building.instanceId,
                        building.buildingId,
                        building.x,
                        building.y,
                        building.rotation)
                    {
                        healthNormalized = building.healthNormalized,
                        constructionProgress = building.constructionProgress,
                        constructionPaused = building.constructionPaused,
                        improved = building.improved,
                        improvementLevel = building.improvementLevel,
                        upgrading = building.upgrading,
                        improvementPaidCosts = building.improvementPaidCosts?
                            .Select(x => new CampaignItemState(x.itemId, x.quantity)).ToList(),
                        constructionPriority = building.constructionPriority
                    })
                    .ToList();
            state.placedBuildingsInitialized = true;
            NotifyChanged();
        }

        /// <summary>
        /// A null snapshot becomes an empty settlement. An initialized settlement without a
        /// coordinate version is stamped with 5, the version new sessions start with.
        /// </summary>
        public static void ReplaceSettlementState(SettlementState snapshot)
        {
            EnsureSessionInitialized();
            state.settlement = snapshot ?? new SettlementState();
            if (state.settlement.initialized
                && state.settlement.mapCoordinateVersion <= 0)
            {
                state.settlement.mapCoordinateVersion = 5;
            }
            NotifyChanged();
        }

        public static bool MarkWorldPickupCollected(string pickupId)
        {
            // Initializes lazily, and raises Changed only when the pickup was newly marked.
            if (!initialized)
            {
                EnsureInitialized(Array.Empty<InitialItemStack>());
            }

            if (!state.MarkWorldPickupCollected(pickupId))
            {
                return false;
            }

            NotifyChanged();
            return true;
        }

        /// <summary>
        /// The settlement day never moves backwards and is at least 1. Food consumed is clamped to
        /// what was required, so a requirement of 8 with 10 consumed records 8.
        /// </summary>
        public static void RecordDailyUpkeep(
            int day,
            int foodRequired,
            int foodConsumed,
            bool foodShortage)
        {
            EnsureSessionInitialized();
            SettlementState settlement = Settlement;
            settlement.day = Mathf.Max(settlement.day, Mathf.Max(1, day));
            settlement.lastUpkeepDay = Mathf.Max(0, day);
            settlement.lastFoodRequired = Mathf.Max(0, foodRequired);
            settlement.lastFoodConsumed = Mathf.Clamp(
                foodConsumed,
                0,
                settlement.lastFoodRequired);
            settlement.foodShortageActive = foodShortage;
            NotifyChanged();
        }

        /// <summary>
        /// Only moves forward: a day at or before the last settled day is ignored. Days are clamped
        /// to at least 1.
        /// </summary>
        public static void MarkDaySettled(int day)
        {
            EnsureSessionInitialized();
            int settledDay = Mathf.Max(1, day);
            if (state.lastSettledDay >= settledDay)
            {
                return;
            }

            state.lastSettledDay = settledDay;
            NotifyChanged();
        }

        /// <summary>Replaces the live session with a save snapshot and raises one atomic change event.</summary>
        public static void InstallLoadedState(CampaignState loadedState)
        {
            HasLoadedState = true;
            state = loadedState ?? new CampaignState();
            // The save migrations run before the session is marked initialized and the roster is
            // normalized, so that step sees migrated data.
            GameSave.RetiredQuestMigration.Apply(state);
            GameSave.BattleLedgerSaveMigration.Apply(state);
            initialized = true;
            // Marking stock as applied stops a later EnsureInitialized from writing starting stock
            // over the loaded stockpile.
            startingStockApplied = true;
            if (unitCatalog != null)
            {
                EnsureUnitDefinitionsLoaded();
                EnsureDefaultRoster();
            }

            // Fires Changed directly instead of through NotifyChanged, so the revision is not
            // raised and an open batch doesn't hold the event back.
            Changed?.Invoke();
        }

        /// <summary>Clears the session between scene runs.</summary>
        public static void Reset()
        {
            // Clears state and the cached definitions but keeps unitCatalog, so the next
            // definition lookup reloads from the same catalog. The next session call runs
            // EnsureInitialized's first-run branch again.
            HasLoadedState = false;
            state = new CampaignState { villageGuide = TopDownActionRPG.Settlement.Guidance.VillageGuideState.NewCampaign(), campaignId = Guid.NewGuid().ToString("N"), equipmentPersistenceVersion = 2, settlement = new SettlementState { seasonStartDay = 1, mapCoordinateVersion = 5 } };
            itemDefinitions.Clear();
            unitDefinitions.Clear();
            initialized = false;
            startingStockApplied = false;
            missingUnitCatalogWarningLogged = false;
            NotifyChanged();
        }

        /// <summary>Notifies party and village observers after population membership changes.</summary>
        public static void RecordPopulationChanged()
        {
            // Only raises the revision and Changed; the population change itself was stored
            // elsewhere.
            NotifyChanged();
        }

        /// <summary>Marks a gear mutation for session observers; item instances own equipment data.</summary>
        public static void RecordEquipmentChanged()
        {
            // Initializes the session if needed before raising the event.
            EnsureSessionInitialized();
            NotifyChanged();
        }

        /// <summary>
        /// Every call raises the revision by one, even inside a batch, and a negative revision
        /// counts as 0, so 41 becomes 42. Outside a batch, Changed fires right away.
        /// </summary>
        private static void NotifyChanged()
        {
            if (state == null)
            {
                state = new CampaignState();
            }
            state.revision = Math.Max(0L, state.revision) + 1L;
            if (changeBatchDepth > 0)
            {
                changeBatchPending = true;
                return;
            }

            Changed?.Invoke();
        }

        private static void EnsureSessionInitialized()
        {
            // Lazy entry used by most members. It runs the first-run setup with no starting stock.
            if (!initialized)
            {
                EnsureInitialized(Array.Empty<InitialItemStack>());
            }
        }

        private static void RegisterStartingDefinitions(IReadOnlyList<InitialItemStack> startingStock)
        {
            // Registers the item definitions without touching quantities; a null list does
            // nothing.
            if (startingStock == null)
            {
                return;
            }

            for (int i = 0; i < startingStock.Count; i++)
            {
                RegisterItem(startingStock[i].item);
            }
        }

        private static bool ApplyStartingStock(IReadOnlyList<InitialItemStack> startingStock)
        {
            // A null list returns false, so EnsureInitialized tries again later.
            if (startingStock == null)
            {
                return false;
            }

            bool stockChanged = false;
            // For a fresh founding camp (version 1, supplies not yet issued), the stockpile is
            // emptied instead of seeded, basic farming is marked researched with starter seeds
            // granted, and the upkeep day is reset. This case always reports success.
            bool pristineFoundingState =
                state.foundingCamp?.version == 1
                && !state.foundingCamp.suppliesIssued;
            if (pristineFoundingState)
            {
                RegisterStartingDefinitions(startingStock);
                state.stockpile.Clear();
                state.research.completed.Add("basic_farming");
                state.research.starterSeedsGranted = true;
                state.settlement.lastUpkeepDay = 0;
                return true;
            }
            // Otherwise each positive entry sets its count, overwriting rather than adding, capped
            // at MaximumStoredQuantity. An empty or all-invalid list returns false and is retried
            // on the next call.
            for (int i = 0; i < startingStock.Count; i++)
            {
                InitialItemStack entry = startingStock[i];
                if (entry.item == null || entry.quantity <= 0)
                {
                    continue;
                }

                RegisterItem(entry.item);
                state.SetItemCount(
                    entry.item.ItemId,
                    Mathf.Min(entry.item.MaximumStoredQuantity, entry.quantity));
                stockChanged = true;
            }

            return stockChanged;
        }

        /// <summary>
        /// Does nothing once the cache has entries. Without a catalog it logs the warning once and
        /// leaves the cache empty. A catalog with no valid units is read again on every call, and
        /// later duplicate ids overwrite earlier ones.
        /// </summary>
        private static void EnsureUnitDefinitionsLoaded()
        {
            if (unitDefinitions.Count > 0)
            {
                return;
            }
            if (unitCatalog == null)
            {
                if (!missingUnitCatalogWarningLogged)
                {
                    Debug.LogWarning(
                        "CampaignSession has no CampaignUnitCatalog. Add a CampaignUnitCatalogProvider to the scene.");
                    missingUnitCatalogWarningLogged = true;
                }
                return;
            }

            foreach (CampaignUnitArchetypeDefinition definition in unitCatalog.Units)
            {
                if (definition != null && !string.IsNullOrWhiteSpace(definition.ArchetypeId))
                {
                    unitDefinitions[definition.ArchetypeId] = definition;
                }
            }
        }

        /// <summary>
        /// Blank names count as legacy. A name also counts when it equals one of the known
        /// prefixes, or is such a prefix followed by an integer, ignoring case. "Recruit 7" and
        /// "recruit12" count, while "Recruiter" does not, because "er" doesn't parse as an integer.
        /// </summary>
        private static bool IsLegacyRecruitCallsign(string callsign)
        {
            string value = callsign?.Trim() ?? string.Empty;
            if (value.Length == 0)
            {
                return true;
            }
            string[] knownPrefixes =
            {
                "Recruit", "新兵", "신병"
            };
            foreach (string known in knownPrefixes)
            {
                if (string.Equals(value, known, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (value.StartsWith(known, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(value[known.Length..].Trim(), out _))
                {
                    return true;
                }
            }
            return false;
        }

    }
}
