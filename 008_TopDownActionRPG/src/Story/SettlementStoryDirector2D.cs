/*
 * Installs and runs the settlement's story dialogue. After each scene load, a static hook checks
 * for an ExpeditionService. If one exists and no director is present, it builds seven in-memory
 * sequences and a catalog, then adds a StoryDialogueController2D and this director to that
 * service's object. Start reads CampaignSession.Story and picks a path: commander mode skips the
 * opening, a new game runs the prologue with the envoy walk-up, and other sessions play whatever
 * is queued. Before a queued sequence plays, PrepareStoryScene may spawn a frozen orc actor as its
 * speaker. HandleSequenceCompleted removes that actor and chains the next queued sequence.
 */
using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Combat.UI;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Siege;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Expedition;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Story
{
    [DisallowMultipleComponent]
    public sealed class SettlementStoryDirector2D : MonoBehaviour
    {
        /// <summary>
        /// These ids are compared ordinally against the campaign queue and story state. They must
        /// match the ids given to the runtime sequences built in EnsureSettlementStoryRuntime.
        /// </summary>
        public const string OpeningSequenceId = "opening_orc_tribute";
        public const string OpeningVillageResponseSequenceId = "opening_village_response";

        [SerializeField] private StoryDialogueController2D dialogue;
        /// <summary>
        /// Holds at most one spawned speaker, because PrepareStoryScene will not spawn while this
        /// is set. ClearTemporaryStoryOrc destroys it and nulls the field.
        /// </summary>
        private GameObject temporaryStoryOrc;
        /// <summary>
        /// Remembered so that RestoreGatheredSpeakers can re-enable Brandt's brain and cancel the
        /// militia rally after the gathering.
        /// </summary>
        private VillagerBrain2D gatheredBrandtBrain;
        private VillageSoldierProxy2D gatheredMilitia;
        private bool envoyInteracted;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when the controller is playing, or
        /// when the campaign queue has a non-blank id at its front even with no controller.
        /// </summary>
        public bool HasPendingOrActiveStory => dialogue != null && dialogue.IsPlaying || !string.IsNullOrWhiteSpace(CampaignSession.PeekStorySequence());

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterSceneLoadHook()
        {
            // Removing the handler before adding it keeps a single subscription if this method
            // runs more than once in a process.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }
        /// <summary>
        /// Both this and the sceneLoaded handler can reach EnsureSettlementStoryRuntime for the
        /// same scene. The existing-director check there stops a second install.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallForInitialScene() => EnsureSettlementStoryRuntime();
        private static void HandleSceneLoaded(Scene _, LoadSceneMode __) => EnsureSettlementStoryRuntime();
        private static void EnsureSettlementStoryRuntime()
        {
            ExpeditionService expeditions = FindAnyObjectByType<ExpeditionService>();
            // Only scenes that contain an ExpeditionService get the story runtime.
            if (expeditions == null) return;
            if (FindAnyObjectByType<SettlementStoryDirector2D>() != null) return;

            GameObject host = expeditions.gameObject;
            // HideAndDontSave keeps these runtime assets out of the hierarchy and out of saved
            // scenes.
            DialogueSequenceDefinition opening = ScriptableObject.CreateInstance<DialogueSequenceDefinition>();
            opening.hideFlags = HideFlags.HideAndDontSave;
            opening.Configure(OpeningSequenceId, new[] {
                new DialogueLineDefinition("orc_envoy", "story.opening.envoy_01") });
            DialogueSequenceDefinition openingVillageResponse = CreateRuntimeSequence(
                OpeningVillageResponseSequenceId,
                new DialogueLineDefinition("brandt", "story.opening.brandt_01"),
                new DialogueLineDefinition("founder_militia", "story.opening.militia_01"),
                new DialogueLineDefinition("brandt", "story.opening.brandt_02"));
            DialogueSequenceDefinition defiance = CreateRuntimeSequence(
                "first_camp_defiance",
                new DialogueLineDefinition("brandt", "story.defiance.brandt_01"),
                new DialogueLineDefinition("founder_militia", "story.defiance.militia_01"));
            DialogueSequenceDefinition outpostInterrogation = CreateRuntimeSequence(
                "outpost_interrogation",
                new DialogueLineDefinition("armored_orc", "story.outpost.orc_01"),
                new DialogueLineDefinition("founder_militia", "story.outpost.militia_01"),
                new DialogueLineDefinition("armored_orc", "story.outpost.orc_02"));
            DialogueSequenceDefinition ashenCampIntel = CreateRuntimeSequence(
                "ashen_camp_intel",
                new DialogueLineDefinition("founder_militia", "story.ashen.militia_01"),
                new DialogueLineDefinition("brandt", "story.ashen.brandt_01"));
            DialogueSequenceDefinition warlordEscape = CreateRuntimeSequence(
                "warlord_escape",
                new DialogueLineDefinition("orc_warlord", "story.warlord.orc_01"),
                new DialogueLineDefinition("founder_militia", "story.warlord.militia_01"),
                new DialogueLineDefinition("brandt", "story.warlord.brandt_01"));
            DialogueSequenceDefinition siegeDemand = CreateRuntimeSequence(
                "siege_demand",
                new DialogueLineDefinition("orc_envoy", "story.siege.envoy_01"),
                new DialogueLineDefinition("brandt", "story.siege.brandt_01"),
                new DialogueLineDefinition("founder_militia", "story.siege.militia_01"));
            DialogueSequenceCatalog catalog = ScriptableObject.CreateInstance<DialogueSequenceCatalog>();
            catalog.hideFlags = HideFlags.HideAndDontSave;
            // All seven ids are distinct, so the catalog's first-match lookup resolves each one to
            // its own sequence.
            catalog.Configure(new[] { opening, openingVillageResponse, defiance, outpostInterrogation, ashenCampIntel, warlordEscape, siegeDemand });
            StoryDialogueController2D controller = host.AddComponent<StoryDialogueController2D>();
            // Collaborators are looked up once, here. The command book and table searches include
            // inactive objects, so they are found even while hidden.
            controller.Configure(catalog, TMPro.TMP_Settings.defaultFontAsset,
                FindAnyObjectByType<FarmDayCycle2D>(), FindAnyObjectByType<SettlementPlayerInput2D>(),
                FindAnyObjectByType<BuildingPlacementController2D>(), FindAnyObjectByType<SettlementCommandBookUI>(FindObjectsInactive.Include),
                FindAnyObjectByType<SettlementCommandTableUI>(FindObjectsInactive.Include));
            // AddComponent runs OnEnable before Configure, while dialogue is still null. The
            // subscription is made in Configure.
            SettlementStoryDirector2D director = host.AddComponent<SettlementStoryDirector2D>();
            director.Configure(controller);
        }
        private static DialogueSequenceDefinition CreateRuntimeSequence(string sequenceId, params DialogueLineDefinition[] lines)
        {
            DialogueSequenceDefinition sequence = ScriptableObject.CreateInstance<DialogueSequenceDefinition>();
            sequence.hideFlags = HideFlags.HideAndDontSave;
            sequence.Configure(sequenceId, lines);
            return sequence;
        }

        /// <summary>
        /// Unsubscribes from the previous controller before switching, so a reconfigure never
        /// leaves a handler on the old one.
        /// </summary>
        public void Configure(StoryDialogueController2D controller)
        {
            if (dialogue != null) dialogue.SequenceCompleted -= HandleSequenceCompleted;
            dialogue = controller;
            if (dialogue != null) dialogue.SequenceCompleted += HandleSequenceCompleted;
        }
        private void OnEnable()
        {
            // Remove-then-add makes repeated enables leave exactly one subscription.
            if (dialogue != null) { dialogue.SequenceCompleted -= HandleSequenceCompleted; dialogue.SequenceCompleted += HandleSequenceCompleted; }
        }
        private void OnDisable()
        {
            if (dialogue != null) dialogue.SequenceCompleted -= HandleSequenceCompleted;
            // Disabling also hands Brandt and the militia back to their own behaviour and destroys
            // any spawned story actor.
            RestoreGatheredSpeakers();
            ClearTemporaryStoryOrc();
        }
        private System.Collections.IEnumerator Start()
        {
            CampaignStoryState story = CampaignSession.Story;
            // In commander mode the opening never plays. After two frames, the prologue flag is
            // cleared and both opening ids are dropped from the pending list and the active slot.
            // Any other queued sequence then plays.
            if (CommanderMode.Enabled)
            {
                yield return null;
                yield return null;
                BindBrandt(story);
                story.prologueRequested = false;
                story.pendingSequenceIds.RemoveAll(id =>
                    id == OpeningSequenceId ||
                    id == OpeningVillageResponseSequenceId);
                if (story.activeSequenceId == OpeningSequenceId ||
                    story.activeSequenceId == OpeningVillageResponseSequenceId)
                    story.activeSequenceId = string.Empty;
                TryPlayNext();
                yield break;
            }
            // The full prologue runs only in a non-test session that requested it, has not
            // completed the opening, and has nothing active. The prologue queues and plays the
            // opening itself.
            if (!GameSave.CampaignSaveController.IsAutomatedTestSession &&
                story.prologueRequested &&
                !story.HasCompleted(OpeningSequenceId) &&
                string.IsNullOrWhiteSpace(story.activeSequenceId))
            {
                yield return RunOpeningPrologue();
                yield break;
            }
            // Let spawned staff, Brandt, soldiers, and HUD initialize before speech appears.
            yield return null;
            yield return null;
            BindBrandt(story);
            // Covers a session that completed the opening but not the village response, with
            // nothing active: the response is queued so the code below plays it.
            if (story.prologueRequested &&
                story.HasCompleted(OpeningSequenceId) &&
                !story.HasCompleted(OpeningVillageResponseSequenceId) &&
                string.IsNullOrWhiteSpace(story.activeSequenceId))
                CampaignSession.QueueStorySequence(OpeningVillageResponseSequenceId);

            // Automated test sessions play the opening and the village response directly.
            if (GameSave.CampaignSaveController.IsAutomatedTestSession &&
                !story.HasCompleted(OpeningVillageResponseSequenceId))
            {
                // Test sessions skip the prologue and envoy walk-up. They queue the opening if it
                // is unfinished, otherwise the response. HandleSequenceCompleted then queues the
                // response after the opening.
                if (!story.prologueRequested)
                    CampaignSession.RequestNewGamePrologue();
                CampaignSession.QueueStorySequence(
                    story.HasCompleted(OpeningSequenceId)
                        ? OpeningVillageResponseSequenceId : OpeningSequenceId);
                TryPlayNext();
                yield break;
            }

            // If the opening is already marked active, the envoy is spawned beside the player
            // again before playback resumes.
            if (string.Equals(story.activeSequenceId, OpeningSequenceId, StringComparison.Ordinal))
            {
                StageOpeningSpeakersNearPlayer();
                TryPlayNext();
                yield break;
            }
            // The village response waits until Brandt and the militia have walked beside the lord,
            // up to 7 seconds.
            if (string.Equals(CampaignSession.PeekStorySequence(), OpeningVillageResponseSequenceId, StringComparison.Ordinal))
            {
                Transform lord = FindAnyObjectByType<SettlementPlayerInput2D>()?.transform;
                if (lord != null) yield return GatherOpeningSpeakers(lord);
            }
            // Spawns whatever orc speaker the next sequence needs. The call inside TryPlayNext
            // then does nothing, because an actor already exists or the sequence needs none.
            PrepareStoryScene(CampaignSession.PeekStorySequence());
            TryPlayNext();
        }
        private void HandleSequenceCompleted(string sequenceId)
        {
            // After the opening, the response is queued. Test sessions drop the envoy and play on
            // the next frame. Other sessions first walk the envoy out and gather the council.
            if (string.Equals(sequenceId, OpeningSequenceId, StringComparison.Ordinal))
            {
                CampaignSession.QueueStorySequence(OpeningVillageResponseSequenceId);
                if (GameSave.CampaignSaveController.IsAutomatedTestSession)
                {
                    ClearTemporaryStoryOrc();
                    StartCoroutine(PlayNextAfterFrame());
                }
                else StartCoroutine(LeaveThenGatherAndPlayResponse());
                return;
            }
            // Any other completion returns gathered speakers (after the response), removes the
            // story actor, and chains the next queued sequence.
            if (string.Equals(sequenceId, OpeningVillageResponseSequenceId, StringComparison.Ordinal))
                RestoreGatheredSpeakers();
            ClearTemporaryStoryOrc();
            StartCoroutine(PlayNextAfterFrame());
        }
        private System.Collections.IEnumerator PlayNextAfterFrame()
        {
            // Waiting one frame means Play is not called from inside the controller's
            // SequenceCompleted event.
            yield return null;
            TryPlayNext();
        }
        private System.Collections.IEnumerator LeaveThenGatherAndPlayResponse()
        {
            // Let the envoy complete its exit before the council speaks.
            if (temporaryStoryOrc != null)
            {
                // The envoy walks to a marker 5.5 units to its left, stopping within 0.5. The loop
                // ends on arrival, when the envoy is destroyed, or after 3.5 seconds.
                GameObject exitMarker = new GameObject("Story Envoy Exit");
                exitMarker.transform.position = temporaryStoryOrc.transform.position + Vector3.left * 5.5f;
                StoryApproachActor2D approach = temporaryStoryOrc.GetComponent<StoryApproachActor2D>();
                if (approach == null) approach = temporaryStoryOrc.AddComponent<StoryApproachActor2D>();
                approach.Configure(exitMarker.transform, 0.5f);
                // Unscaled time keeps the deadline moving even when Time.timeScale is 0.
                float exitDeadline = Time.unscaledTime + 3.5f;
                while (temporaryStoryOrc != null && !approach.HasArrived && Time.unscaledTime < exitDeadline)
                    yield return null;
                Destroy(exitMarker);
            }
            // The envoy is removed whether or not it reached the exit.
            ClearTemporaryStoryOrc();
            Transform lord = FindAnyObjectByType<SettlementPlayerInput2D>()?.transform;
            if (lord != null) yield return GatherOpeningSpeakers(lord);
            TryPlayNext();
        }
        private void TryPlayNext()
        {
            // Does nothing on an empty queue. The Play result is not checked here.
            string sequenceId = CampaignSession.PeekStorySequence();
            if (!string.IsNullOrWhiteSpace(sequenceId)) { PrepareStoryScene(sequenceId); dialogue?.Play(sequenceId); }
        }

        /// <summary>
        /// Public entry point. Returns false when there is no controller, the controller is already
        /// playing, or the queue is empty. Otherwise it returns Play's result.
        /// </summary>
        public bool TryPlayPending()
        {
            if (dialogue == null || dialogue.IsPlaying) return false;
            string sequenceId = CampaignSession.PeekStorySequence();
            if (string.IsNullOrWhiteSpace(sequenceId)) return false;
            PrepareStoryScene(sequenceId);
            return dialogue.Play(sequenceId);
        }

        private System.Collections.IEnumerator RunOpeningPrologue()
        {
            // Three prologue cards and the controls tutorial run to completion before any actor
            // appears.
            yield return dialogue.PlayPrologueCards(
                new[] { "story.prologue.01", "story.prologue.02", "story.prologue.03" }, 0.4f);
            yield return dialogue.PlayBasicControlsTutorial();
            // Give the scene one frame after the controls tutorial closes before the envoy appears.
            yield return null;
            BindBrandt(CampaignSession.Story);
            Transform player = FindAnyObjectByType<SettlementPlayerInput2D>()?.transform;
            // Without a player, or without an envoy prefab, the opening is queued and played at
            // once, skipping the walk-up and interaction.
            if (player == null) { CampaignSession.QueueStorySequence(OpeningSequenceId); TryPlayNext(); yield break; }
            SettlementSiegeController2D siege = FindAnyObjectByType<SettlementSiegeController2D>();
            // The envoy starts at x = 2, with y clamped to the range 28–52. For a player at y =
            // 60, it spawns at (2, 52).
            temporaryStoryOrc = SpawnStoryOrc(siege != null ? siege.NormalEnemyPrefab : null,
                new Vector2(2f, Mathf.Clamp(player.position.y, 28f, 52f)), "orc_envoy");
            if (temporaryStoryOrc == null) { CampaignSession.QueueStorySequence(OpeningSequenceId); TryPlayNext(); yield break; }
            StoryApproachActor2D approach = temporaryStoryOrc.AddComponent<StoryApproachActor2D>();
            approach.Configure(player, 0.9f);
            // The approach gets 35 unscaled seconds. If the envoy has not arrived by then, it is
            // placed at the player's position plus (-0.85, 0.15).
            float approachDeadline = Time.unscaledTime + 35f;
            while (!approach.HasArrived && Time.unscaledTime < approachDeadline) yield return null;
            if (!approach.HasArrived) temporaryStoryOrc.transform.position = player.position + new Vector3(-0.85f, 0.15f, 0f);
            // The opening is queued only after the player interacts with the envoy.
            StoryEnvoyInteraction2D interaction = temporaryStoryOrc.AddComponent<StoryEnvoyInteraction2D>();
            interaction.Interacted += HandleEnvoyInteracted;
            interaction.SetAvailable(true);
            while (!envoyInteracted) yield return null;
            interaction.Interacted -= HandleEnvoyInteracted;
            CampaignSession.QueueStorySequence(OpeningSequenceId);
            TryPlayNext();
        }

        private void HandleEnvoyInteracted() => envoyInteracted = true;
        private System.Collections.IEnumerator GatherOpeningSpeakers(Transform player)
        {
            // Any earlier gathering is undone first, so only one pair of speakers is held at a
            // time.
            RestoreGatheredSpeakers();
            Transform brandt = StorySpeakerRegistry.Resolve("brandt");
            Transform militia = StorySpeakerRegistry.Resolve("founder_militia");
            VillagerNavigationAgent2D brandtNavigation = brandt != null
                ? brandt.GetComponent<VillagerNavigationAgent2D>() : null;
            gatheredBrandtBrain = brandt != null ? brandt.GetComponent<VillagerBrain2D>() : null;
            gatheredMilitia = militia != null ? militia.GetComponent<VillageSoldierProxy2D>() : null;
            // Brandt's VillagerBrain2D stays off until RestoreGatheredSpeakers turns it back on.
            if (gatheredBrandtBrain != null) gatheredBrandtBrain.enabled = false;
            Vector2 brandtPosition, militiaPosition;
            float deadline = Time.unscaledTime + 7f;
            // A missing Brandt counts as arrived, so only the militia is waited for.
            bool brandtArrived = brandt == null;
            // Gather beside the lord until both arrive or the deadline passes.
            while (Time.unscaledTime < deadline)
            {
                // Targets are recomputed every frame so they follow a moving lord. With the lord
                // at (10, 20), Brandt aims for (8.75, 21.1) and the militia for (11.25, 21.1).
                Vector2 lordPosition = player.position;
                brandtPosition = lordPosition + new Vector2(-1.25f, 1.1f);
                militiaPosition = lordPosition + new Vector2(1.25f, 1.1f);
                if (brandtNavigation != null) brandtArrived = brandtNavigation.TickDestination(brandtPosition);
                else if (brandt != null)
                    brandtArrived = Vector2.Distance(brandt.position, brandtPosition) <= 0.35f;
                gatheredMilitia?.UpdateRallyDestination(militiaPosition);
                bool militiaArrived = gatheredMilitia == null || gatheredMilitia.HasReachedRallyPoint;
                if (brandtArrived && militiaArrived) break;
                yield return null;
            }
            // After the 7-second deadline, stragglers are snapped to slots taken from the lord's
            // final position. The militia is snapped only if it has a navigation agent.
            Vector2 finalLordPosition = player.position;
            brandtPosition = finalLordPosition + new Vector2(-1.25f, 1.1f);
            militiaPosition = finalLordPosition + new Vector2(1.25f, 1.1f);
            if (!brandtArrived)
            {
                if (brandtNavigation != null) brandtNavigation.AlignAt(brandtPosition);
                else if (brandt != null) brandt.position = brandtPosition;
            }
            if (gatheredMilitia != null && !gatheredMilitia.HasReachedRallyPoint)
                gatheredMilitia.GetComponent<VillagerNavigationAgent2D>()?.AlignAt(militiaPosition);
        }
        /// <summary>
        /// Does nothing without a player. Otherwise it spawns the envoy at the player's position
        /// plus (-1.5, 0.2).
        /// </summary>
        private void StageOpeningSpeakersNearPlayer()
        {
            Transform spawn = FindAnyObjectByType<SettlementPlayerInput2D>()?.transform;
            if (spawn == null) return;
            PrepareStoryScene(OpeningSequenceId);
        }
        private void PrepareStoryScene(string sequenceId)
        {
            // Nothing spawns for a blank id or while a story actor already exists.
            if (string.IsNullOrWhiteSpace(sequenceId) || temporaryStoryOrc != null) return;
            SettlementSiegeController2D siege = FindAnyObjectByType<SettlementSiegeController2D>();
            // Positions are anchored on the player, then on Brandt, and fall back to (50, 45).
            Transform anchor = FindAnyObjectByType<SettlementPlayerInput2D>()?.transform
                               ?? StorySpeakerRegistry.Resolve("brandt");
            Vector2 basePosition = anchor != null ? (Vector2)anchor.position : new Vector2(50f, 45f);
            // Only four sequences get a spawned speaker, each from its own siege prefab and
            // offset. With no siege controller the prefab is null, so nothing spawns.
            if (string.Equals(sequenceId, OpeningSequenceId, StringComparison.Ordinal))
                temporaryStoryOrc = SpawnStoryOrc(siege != null ? siege.NormalEnemyPrefab : null,
                    basePosition + new Vector2(-1.5f, 0.2f), "orc_envoy");
            else if (string.Equals(sequenceId, "outpost_interrogation", StringComparison.Ordinal))
                temporaryStoryOrc = SpawnStoryOrc(siege != null ? siege.EliteEnemyPrefab : null,
                    basePosition + new Vector2(2f, 0.5f), "armored_orc");
            else if (string.Equals(sequenceId, "warlord_escape", StringComparison.Ordinal))
                temporaryStoryOrc = SpawnStoryOrc(siege != null ? siege.WarlordPrefab : null,
                    basePosition + new Vector2(2.5f, 0.5f), "orc_warlord");
            else if (string.Equals(sequenceId, "siege_demand", StringComparison.Ordinal))
                temporaryStoryOrc = SpawnStoryOrc(siege != null ? siege.NormalEnemyPrefab : null,
                    basePosition + new Vector2(2.25f, 0.25f), "orc_envoy");
        }
        /// <summary>
        /// Returns null for a null prefab. The clone keeps only its motor, facing, sprite animator
        /// and sorter enabled; every other script on it or its children is switched off, including
        /// those on inactive children. It is then registered under the given speaker id.
        /// </summary>
        private static GameObject SpawnStoryOrc(GameObject prefab, Vector2 position, string speakerId)
        {
            if (prefab == null) return null;
            GameObject actor = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            actor.name = $"Story Actor - {speakerId}";
            foreach (MonoBehaviour behaviour in actor.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour is not UnitMotor2D && behaviour is not UnitFacing2D
                    && behaviour is not CombatSpriteAnimator2D && behaviour is not TopDownSpriteSorter)
                    behaviour.enabled = false;
            // Story actors hide their health bars.
            foreach (WorldUnitHealthBar2D healthBar in actor.GetComponentsInChildren<WorldUnitHealthBar2D>(true))
            {
                healthBar.SetPresentationVisible(false);
                healthBar.enabled = false;
            }
            StorySpeakerRegistry.Register(speakerId, actor.transform);
            return actor;
        }
        private void ClearTemporaryStoryOrc()
        {
            if (temporaryStoryOrc == null) return;
            // The actor's speaker id is not stored, so it is unregistered under all three orc ids.
            StorySpeakerRegistry.Unregister("orc_envoy", temporaryStoryOrc.transform);
            StorySpeakerRegistry.Unregister("armored_orc", temporaryStoryOrc.transform);
            StorySpeakerRegistry.Unregister("orc_warlord", temporaryStoryOrc.transform);
            Destroy(temporaryStoryOrc);
            temporaryStoryOrc = null;
        }
        private void RestoreGatheredSpeakers()
        {
            // Both fields are cleared, so a second call does nothing.
            if (gatheredBrandtBrain != null) { gatheredBrandtBrain.enabled = true; gatheredBrandtBrain = null; }
            gatheredMilitia?.CancelRally();
            gatheredMilitia = null;
        }

        private static void BindBrandt(CampaignStoryState story)
        {
            VillagePopulationState population = CampaignSession.State.villagePopulation;
            // With no Brandt id yet, the first resident in the population is bound as Brandt.
            if (string.IsNullOrWhiteSpace(story.brandtResidentId) && population?.residents is { Count: > 0 })
                CampaignSession.BindBrandtResident(population.residents[0]?.residentId);
            // Name Brandt's actor and refresh housing once his household has other members.
            foreach (VillageResident2D resident in FindObjectsByType<VillageResident2D>())
            {
                // Only the first actor with Brandt's id is handled. Housing is refreshed only if a
                // household with him as domestic resident has more than one member.
                if (resident == null || !string.Equals(resident.ResidentId, story.brandtResidentId, StringComparison.Ordinal))
                    continue;
                resident.gameObject.name = "Brandt";
                if (!VillageHouseholds.All.Any(h => h.domesticResidentId == resident.ResidentId && h.memberIds.Count > 1))
                    break;
                FindAnyObjectByType<VillageHousingLifecycle2D>()?.RefreshHousing();
                return;
            }
        }
    }
}
