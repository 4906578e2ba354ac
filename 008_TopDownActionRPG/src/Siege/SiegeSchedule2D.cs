/*
 * Attaches itself to the settlement scene's day-cycle object at startup and on every scene load,
 * then checks the campaign's siege state each frame. When the scheduled attack day has arrived and
 * the settlement is restored, or when the day cycle raises DayAdvanced, it asks the campaign
 * session to begin the siege. It then freezes day advance and the clock and hands over to a
 * coroutine. The coroutine waits a frame, captures settlement state, may play the tribute-demand
 * story and then starts the siege controller's preparation. If no controller exists, it undoes the
 * freeze instead.
 */
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Siege
{
    [DisallowMultipleComponent]
    public sealed class SiegeSchedule2D : MonoBehaviour
    {
        private const string SettlementScene = "SettlementSandbox";

        [SerializeField] private FarmDayCycle2D dayCycle;
        private bool transitionPending;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void RegisterSceneInstaller()
        {
            // Removing before adding leaves a single handler even if registration runs more than
            // once.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallForActiveSettlement()
        {
            // Handles the scene that is active at startup. The existing-instance check stops a
            // second component if sceneLoaded also reports that scene.
            InstallForSettlement(SceneManager.GetActiveScene());
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            InstallForSettlement(scene);
        }

        private static void InstallForSettlement(Scene scene)
        {
            // At most one schedule is added. Other scenes and scenes that already have one are
            // skipped, and nothing is added when no FarmDayCycle2D is found.
            if (scene.name != SettlementScene ||
                FindAnyObjectByType<SiegeSchedule2D>() != null)
            {
                return;
            }

            FarmDayCycle2D cycle = FindAnyObjectByType<FarmDayCycle2D>();
            if (cycle != null)
            {
                cycle.gameObject.AddComponent<SiegeSchedule2D>();
            }
        }

        private void Awake()
        {
            if (dayCycle == null)
            {
                dayCycle = GetComponent<FarmDayCycle2D>();
            }
        }

        private void OnEnable()
        {
            Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void Update()
        {
            SiegeCampaignState state = CampaignSession.State.siege;
            var worldMapState = CampaignSession.State.worldMap;
            // World-map travel is synchronised every frame, before the early return, even when no
            // siege is due.
            worldMapState?.EnsureInitialized(CampaignSession.State.campaignId);
            TopDownActionRPG.WorldMap.WorldArmyTravel.Synchronize(worldMapState, state);

            // For nextSiegeDay 5, day 4 returns and day 5 proceeds, provided no transition,
            // running siege or pending expedition is in the way.
            if (transitionPending || state == null || !state.HasScheduledAttack ||
                state.inProgress ||
                CampaignSession.State.pendingExpedition != null ||
                dayCycle == null || dayCycle.CurrentDay < state.nextSiegeDay)
            {
                return;
            }

            SettlementStateCoordinator coordinator =
                FindAnyObjectByType<SettlementStateCoordinator>();
            // With no coordinator, or before it reports a restored settlement, Update never starts
            // the siege.
            if (coordinator != null && coordinator.HasRestored)
            {
                HandleDayAdvanced(dayCycle.CurrentDay);
            }
        }

        private void HandleDayAdvanced(int day)
        {
            // BeginSiege decides whether the siege starts. On a false return, day advance and the
            // clock stay untouched.
            if (transitionPending || !CampaignSession.BeginSiege(day))
            {
                return;
            }

            dayCycle?.SetAdvanceBlocked(true);
            GetComponent<SettlementClock2D>()?.SetTimeScale(0f);
            // Stays true for the whole coroutine, so neither Update nor DayAdvanced can start a
            // second siege meanwhile.
            transitionPending = true;
            StartCoroutine(EnterSiegeAfterDaySettlement());
        }

        private System.Collections.IEnumerator EnterSiegeAfterDaySettlement()
        {
            // Give the day controller one frame to write the settled settlement
            // state to the campaign before preserving the transition snapshot.
            yield return null;
            SettlementStateCoordinator coordinator =
                FindAnyObjectByType<SettlementStateCoordinator>();
            // Runs after the one-frame wait, so the snapshot holds the settled day.
            coordinator?.Capture();

            SettlementSiegeController2D controller =
                FindAnyObjectByType<SettlementSiegeController2D>();
            if (controller == null)
            {
                // Without a controller, the pending siege is cancelled and the freeze undone, so
                // the settlement carries on as normal.
                CampaignSession.CancelPendingSiege();
                dayCycle?.SetAdvanceBlocked(false);
                GetComponent<SettlementClock2D>()?.SetTimeScale(1f);
                transitionPending = false;
                Debug.LogError("The settlement siege controller is missing.", this);
                yield break;
            }

            // Automated test sessions skip the story step and go straight to preparation.
            if (!TopDownActionRPG.GameSave.CampaignSaveController.IsAutomatedTestSession)
            {
                // The demand story is queued only when this is not the final siege and the tribute
                // can be paid.
                if (CampaignSession.State.siege?.finalSiegePending != true &&
                    CampaignSession.CanPaySiegeTribute)
                {
                    CampaignSession.QueueRepeatableStorySequence("siege_demand");
                }

                var storyDirector = FindAnyObjectByType<
                    TopDownActionRPG.Story.SettlementStoryDirector2D>();
                if (storyDirector != null)
                {
                    storyDirector.TryPlayPending();
                    // Polls once per frame, so preparation begins only after the story has
                    // finished.
                    while (storyDirector.HasPendingOrActiveStory)
                    {
                        yield return null;
                    }
                }
            }

            controller.BeginPreparation();
            transitionPending = false;
        }

        private void Subscribe()
        {
            if (dayCycle == null)
            {
                dayCycle = GetComponent<FarmDayCycle2D>();
            }

            if (dayCycle == null)
            {
                return;
            }

            // Removing first avoids a duplicate handler when OnEnable runs again.
            dayCycle.DayAdvanced -= HandleDayAdvanced;
            dayCycle.DayAdvanced += HandleDayAdvanced;
        }

        private void Unsubscribe()
        {
            if (dayCycle != null)
            {
                dayCycle.DayAdvanced -= HandleDayAdvanced;
            }
        }
    }
}
