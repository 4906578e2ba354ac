/*
 * Holds the configured orc camps and the battle scene name, decides whether an expedition may
 * leave, and loads the battle scene when one starts. A departure request is first checked by
 * CanStartCamp. It then goes either to a departure sequence found in the scene or straight to
 * TryStartCamp. The reservation methods let a caller hold a validated departure and start it later
 * through TryStartReservedCamp. Starting records a pending expedition in CampaignSession, fills
 * ExpeditionRunContext and loads the scene asynchronously. On Start, an expedition still marked
 * InProgress is resumed by loading the battle scene again.
 */
using System;
using System.Collections;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Loot;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Expedition
{
    [DisallowMultipleComponent]
    public sealed class ExpeditionService : MonoBehaviour
    {
        /// <summary>
        /// The serialized array can still be null, so this reports 0 in that case rather than
        /// throwing.
        /// </summary>
        public int CampCount => orcCamps == null ? 0 : orcCamps.Length;

        private void Start()
        {
            // Runs when this component starts, so entering a scene with an unfinished expedition
            // sends the squad back into battle.
            ResumePendingExpeditionIfNeeded();
        }

        public void Configure(OrcCampDefinition[] camps, string expeditionBattleScene)
        {
            // A null argument becomes an empty array, because Array.Find in
            // ResumePendingExpeditionIfNeeded throws on a null array. A blank scene name falls
            // back to the same default as the field.
            orcCamps = camps ?? Array.Empty<OrcCampDefinition>();
            battleSceneName = string.IsNullOrWhiteSpace(expeditionBattleScene)
                ? "TeamCombatSandbox"
                : expeditionBattleScene;
        }

        public OrcCampDefinition GetCamp(int index)
        {
            // Out-of-range indices return null instead of throwing; with 3 camps, index 3 or -1
            // gives null, and callers treat null as "no camp configured".
            if (orcCamps == null || index < 0 || index >= orcCamps.Length)
            {
                return null;
            }

            return orcCamps[index];
        }

        public CampProgressStatus GetCampStatus(int index)
        {
            // An out-of-range index passes null on to CampaignSession.GetCampStatus.
            return CampaignSession.GetCampStatus(GetCamp(index));
        }

        public bool TryRequestCampDeparture(
            int index,
            ExpeditionCommandTable2D preferredTable = null)
        {
            // Validation comes before any departure sequence, so a blocked departure only logs the
            // reason and changes no state.
            if (!CanStartCamp(index, out string prerequisiteReason))
            {
                Debug.LogWarning(prerequisiteReason, this);
                return false;
            }
            // With no departure sequence in the scene the expedition starts at once, and
            // TryStartCamp checks the same conditions again. Otherwise the sequence's TryBegin
            // decides the result.
            VillageExpeditionDepartureSequence2D sequence =
                FindAnyObjectByType<VillageExpeditionDepartureSequence2D>();
            return sequence == null
                ? TryStartCamp(index)
                : sequence.TryBegin(index, preferredTable);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure supplies the reason: camp exists, no
        /// housing shortage, no siege, camp unlocked, squad not empty, scene loadable, no pending
        /// expedition, no reservation held. The reason is empty only on success.
        /// </summary>
        public bool CanStartCamp(int index, out string reason)
        {
            OrcCampDefinition camp = GetCamp(index);
            if (camp == null)
            {
                reason = $"No orc camp is configured at index {index}.";
                return false;
            }

            VillageHousingManager2D housing = FindAnyObjectByType<VillageHousingManager2D>();
            if (housing != null && housing.HasHousingShortage)
            {
                reason = GameLocalization.Get("expedition.blocked_housing");
                return false;
            }

            // A null siege fails the property pattern and does not block. Otherwise, while the
            // demo is unfinished, it blocks during a siege or once a scheduled attack is due: with
            // nextSiegeDay 5, day 5 blocks and day 4 is allowed.
            SiegeCampaignState siege = CampaignSession.State.siege;
            if (siege is { demoCompleted: false } &&
                (siege.inProgress ||
                 (siege.HasScheduledAttack
                  && CampaignSession.Settlement.day >= siege.nextSiegeDay)))
            {
                reason = GameLocalization.Get("expedition.blocked_siege");
                return false;
            }

            if (CampaignSession.GetCampStatus(camp) == CampProgressStatus.Locked)
            {
                reason = GameLocalization.Get("expedition.target_locked");
                return false;
            }

            if (CampaignSession.GetExpeditionSquad().Count == 0)
            {
                reason = GameLocalization.Get("expedition.blocked_squad");
                return false;
            }

            // The scene must be in the build settings, or the later async load would fail.
            if (!Application.CanStreamedLevelBeLoaded(battleSceneName))
            {
                reason = GameLocalization.Format("expedition.blocked_scene", battleSceneName);
                return false;
            }

            if (CampaignSession.State.pendingExpedition != null)
            {
                reason = GameLocalization.Get("expedition.blocked_active");
                return false;
            }

            // Any held reservation blocks, including one for the same index. For that reason
            // TryStartReservedCamp does not call this method, since it would fail on its own
            // reservation.
            if (reservedCampIndex >= 0)
            {
                reason = GameLocalization.Get("expedition.blocked_rally");
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Reserves the camp departure without starting the expedition, so the battle scene
        /// is only loaded once the reserved departure is started.
        /// </summary>
        public bool TryReserveCampDeparture(int index, out string reason)
        {
            // A reservation is stored only after every CanStartCamp check has passed.
            if (!CanStartCamp(index, out reason))
            {
                return false;
            }

            reservedCampIndex = index;
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// A negative index clears any reservation, and a matching index clears it too. A different
        /// index leaves it alone: with 2 reserved, Cancel(1) does nothing and Cancel(-1) clears it.
        /// </summary>
        public void CancelReservedCampDeparture(int index)
        {
            if (index < 0 || reservedCampIndex == index)
            {
                reservedCampIndex = -1;
            }
        }

        public bool TryStartReservedCamp(int index)
        {
            // Fails when the reservation was cancelled or replaced, or was made for another camp.
            if (reservedCampIndex != index)
            {
                Debug.LogWarning(
                    "The assembled expedition no longer has a valid departure reservation.",
                    this);
                return false;
            }

            // The reservation is cleared before the start attempt, so no reservation remains even
            // if TryStartCampCore fails.
            reservedCampIndex = -1;
            // Housing, siege and squad are not checked again here. TryStartCampCore rechecks only
            // the camp, the pending expedition and the scene.
            return TryStartCampCore(index);
        }

        public bool TryStartCamp(int index)
        {
            if (!CanStartCamp(index, out string reason))
            {
                Debug.LogWarning(reason, this);
                return false;
            }
            return TryStartCampCore(index);
        }

        private bool TryStartCampCore(int index)
        {
            OrcCampDefinition camp = GetCamp(index);
            // These conditions can change between a reservation and the actual start, so they are
            // tested again right before loading.
            if (camp == null ||
                CampaignSession.State.pendingExpedition != null ||
                !Application.CanStreamedLevelBeLoaded(battleSceneName))
            {
                Debug.LogWarning(
                    "The expedition could not enter the battle scene after assembling.",
                    this);
                return false;
            }
            // Settlement state is captured before the scene is left, when a coordinator exists.
            FindAnyObjectByType<SettlementStateCoordinator>()?.Capture();
            // The seed XORs the camp's terrain seed with the tick count and a fresh GUID hash, so
            // repeated runs of the same camp get different seeds.
            PendingExpeditionState pending = CampaignSession.BeginPendingExpedition(
                camp.CampId,
                SceneManager.GetActiveScene().name,
                camp.DurationDays,
                camp.TerrainSeed ^ Environment.TickCount ^ Guid.NewGuid().GetHashCode());

            // A null result means CampaignSession refused to begin a new pending expedition.
            if (pending == null)
            {
                Debug.LogWarning("A different expedition is already in progress.");
                return false;
            }

            // The seed stored in the pending state is used here, so a resumed run can reuse the
            // same value.
            ExpeditionRunContext.Begin(
                camp,
                SceneManager.GetActiveScene().name,
                pending.randomSeed);
            // The routine handle is kept so that ResumePendingExpeditionIfNeeded does not start a
            // second load.
            battleSceneLoadRoutine = StartCoroutine(LoadBattleSceneAsync());
            return true;
        }

        private IEnumerator LoadBattleSceneAsync()
        {
            // Waits one frame before loading, so the caller's current frame finishes first.
            yield return null;

            AsyncOperation loadOperation = SceneManager.LoadSceneAsync(
                battleSceneName,
                LoadSceneMode.Single);
            // When the load cannot begin, both the run context and the pending expedition are
            // rolled back. Otherwise a later Start would try to resume an expedition that never
            // entered battle.
            if (loadOperation == null)
            {
                Debug.LogError(
                    $"Could not begin loading expedition scene '{battleSceneName}'.",
                    this);
                ExpeditionRunContext.Clear();
                CampaignSession.CancelPendingExpedition();
                battleSceneLoadRoutine = null;
                yield break;
            }
            // The handle stays set until the load finishes and is cleared only afterwards.
            while (!loadOperation.isDone)
            {
                yield return null;
            }

            battleSceneLoadRoutine = null;
        }

        private void ResumePendingExpeditionIfNeeded()
        {
            PendingExpeditionState pending = CampaignSession.State.pendingExpedition;
            // Pending states that BanditClearingRules claims are left to that code and are never
            // resumed here.
            if (BanditClearingRules.IsPending(pending))
            {
                return;
            }

            if (pending == null
                || pending.status != PendingExpeditionStatus.InProgress
                || ExpeditionRunContext.ActiveCamp != null)
            {
                return;
            }

            // The camp is found by id rather than by index, so reordering the camp array does not
            // break a saved expedition.
            OrcCampDefinition camp = Array.Find(
                orcCamps,
                candidate => candidate != null && candidate.CampId == pending.campId);
            if (camp == null)
            {
                Debug.LogError(
                    $"Cannot resume expedition '{pending.expeditionId}': " +
                    $"camp '{pending.campId}' is not configured.");
                return;
            }

            if (!Application.CanStreamedLevelBeLoaded(battleSceneName))
            {
                Debug.LogError(
                    $"Cannot resume expedition because scene '{battleSceneName}' is not in build settings.");
                return;
            }

            // Uses the saved return scene, or the current scene if none was saved, together with
            // the saved seed from when the expedition began.
            ExpeditionRunContext.Begin(
                camp,
                string.IsNullOrWhiteSpace(pending.returnSceneName)
                    ? SceneManager.GetActiveScene().name
                    : pending.returnSceneName,
                pending.randomSeed);

            // Avoids a second load if one is already running on this component.
            if (battleSceneLoadRoutine == null)
            {
                battleSceneLoadRoutine = StartCoroutine(LoadBattleSceneAsync());
            }
        }

        /// <summary>
        /// Configure overwrites both fields at runtime.
        /// </summary>
        [SerializeField] private OrcCampDefinition[] orcCamps = Array.Empty<OrcCampDefinition>();
        [SerializeField] private string battleSceneName = "TeamCombatSandbox";
        private Coroutine battleSceneLoadRoutine;
        /// <summary>
        /// -1 means no camp is reserved; any other value blocks CanStartCamp.
        /// </summary>
        private int reservedCampIndex = -1;
    }
}
