/*
 * Runs a settlement siege day as a phase machine that moves from Idle to Preparation, then to
 * Battle or straight to Result, and back to Idle when the result is closed. On entry it saves and
 * turns off the settlement's interaction components, hides the player, stops the clock and
 * switches the main camera to a tactical view. A modal OnGUI window then offers a food tribute or
 * a defence. The defence hands an enemy wave list to the scene's melee controller and waits for
 * its Resolved event. CloseResult undoes each of these steps from the saved state, and OnDisable
 * undoes part of them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using UnityEngine;
using TopDownActionRPG.World.Simulation;

namespace TopDownActionRPG.Siege
{
    /// <summary>
    /// Idle means no siege is running. Any other value makes IsActive true, and in Preparation or
    /// Result it makes OnGUI draw the modal.
    /// </summary>
    public enum SettlementSiegeControllerPhase { Idle, Preparation, Battle, Result }

    /// <summary>
    /// Coordinates the settlement's siege: preparation, tribute, defence and
    /// result, with injectable prefabs and unit catalogue.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(-25)]
    [DisallowMultipleComponent]
    public sealed class SettlementSiegeController2D : MonoBehaviour
    {
        /// <summary>
        /// The least food that makes tribute allowed. The tribute itself takes all food in stock,
        /// not just this amount.
        /// </summary>
        private const int TributeFood = 10;

        [Header("Combat Content")]
        [SerializeField] private GameObject normalEnemyPrefab;
        [SerializeField] private GameObject eliteEnemyPrefab;
        [SerializeField] private GameObject warlordPrefab;
        [SerializeField] private CampaignUnitCatalog unitCatalog;

        [Header("Settlement Services")]
        [SerializeField] private ItemDefinition foodItem;
        [SerializeField] private ItemInventory2D inventory;
        [SerializeField] private SettlementClock2D clock;
        [SerializeField] private FarmDayCycle2D dayCycle;
        [SerializeField] private DynamicNavigationGrid2D navigation;

        /// <summary>
        /// Holds each player renderer's and collider's enabled state from before hiding, so
        /// restoring gives back per-component state rather than turning everything on.
        /// </summary>
        private readonly Dictionary<Renderer, bool> playerRendererStates = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Collider2D, bool> playerColliderStates = new Dictionary<Collider2D, bool>();
        private SettlementMeleeController2D localMelee;
        private SettlementPlayerInput2D playerInput;
        private VillageSoldierPresentationController2D soldierPresentation;
        private TopDownCameraFollow cameraFollow;
        private CombatTacticalCamera2D tacticalCamera;
        private VillageHousingLifecycle2D housingLifecycle;
        private SettlementSandboxOverlay sandboxOverlay;
        private SettlementCommandBookUI commandBook;
        private SettlementCommandTableUI commandTable;
        private BuildingPlacementController2D buildingPlacement;
        private TopDownActionRPG.Interaction.PlayerInteractor2D playerInteractor;
        /// <summary>
        /// The *WasEnabled flags are written only once per suspension, thanks to
        /// settlementInteractionSuspended. A second suspend cannot overwrite them with the
        /// already-disabled values.
        /// </summary>
        private bool overlayWasEnabled;
        private bool commandBookWasEnabled;
        private bool commandTableWasEnabled;
        private bool buildingPlacementWasEnabled;
        private bool playerInteractorWasEnabled;
        private bool settlementInteractionSuspended;
        private Rigidbody2D playerBody;
        private bool playerBodyWasSimulated;
        private bool playerHiddenForSiege;
        /// <summary>
        /// resultVictory and resultWasFinal pick the result button label. Tribute and the no-homes
        /// outcome set both to false.
        /// </summary>
        private bool resultVictory;
        private bool resultWasFinal;
        /// <summary>
        /// Set only when this component itself called GameTime.Pause, so ResumeWorldAfterDecision
        /// releases only a pause it owns.
        /// </summary>
        private bool worldPausedForDecision;
        private string statusMessage = string.Empty;
        private GUIStyle modalTitleStyle;
        private GUIStyle modalBodyStyle;
        private GUIStyle modalButtonStyle;
        /// <summary>
        /// OnGUI stores the panel size here because the window callback receives only an id and
        /// lays out its controls from these values.
        /// </summary>
        private float decisionPanelWidth;
        private float decisionPanelHeight;

        public SettlementSiegeControllerPhase Phase { get; private set; }
        public bool IsActive => Phase != SettlementSiegeControllerPhase.Idle;
        /// <summary>
        /// Static, so every instance shares it: whichever controller paused or resumed last decides
        /// its value.
        /// </summary>
        public static bool IsBlockingDecision { get; private set; }
        public GameObject NormalEnemyPrefab => normalEnemyPrefab;
        public GameObject EliteEnemyPrefab => eliteEnemyPrefab;
        public GameObject WarlordPrefab => warlordPrefab;

        /// <summary>
        /// Replaces the serialized prefabs, catalogue and food item, so code can supply content
        /// before the siege starts. ResolveReferences does not touch these fields.
        /// </summary>
        public void Configure(GameObject normalEnemy, GameObject eliteEnemy, GameObject warlordEnemy,
            CampaignUnitCatalog catalog, ItemDefinition tributeFood)
        {
            normalEnemyPrefab = normalEnemy;
            eliteEnemyPrefab = eliteEnemy;
            warlordPrefab = warlordEnemy;
            unitCatalog = catalog;
            foodItem = tributeFood;
        }

        private IEnumerator Start()
        {
            // Waits one frame so other scene objects can finish their own setup before the lookups
            // below.
            yield return null;
            ResolveReferences();
            var melee = CampaignSession.State.settlementMelee;
            // Handles a scene reloaded in the middle of a siege battle. It goes straight to
            // Battle, skipping preparation, tribute and the world pause.
            if (melee != null && melee.active && melee.fromSiege)
            {
                localMelee = Object.FindAnyObjectByType<SettlementMeleeController2D>();
                // Polls once per frame until a melee controller exists and reports IsReady. The
                // loop has no timeout.
                while (localMelee == null || !localMelee.IsReady)
                {
                    yield return null;
                    localMelee = Object.FindAnyObjectByType<SettlementMeleeController2D>();
                }
                SuspendSettlementInteraction();
                HidePlayerForSiege();
                BeginTacticalCamera();
                housingLifecycle?.EnterSiegeShelter();
                localMelee.Resolved += HandleLocalMeleeResolved;
                clock?.SetTimeScale(1f);
                Phase = SettlementSiegeControllerPhase.Battle;
                yield break;
            }
            var siege = CampaignSession.State.siege;
            // Leaves the controller Idle unless a siege is stored as in progress and today is a
            // siege day.
            if (siege?.inProgress != true || !CampaignSession.IsSiegeDay(CampaignSession.Settlement.day)) yield break;
            // Pending stories play before the siege is prepared,
            // except in automated test sessions.
            if (!TopDownActionRPG.GameSave.CampaignSaveController.IsAutomatedTestSession)
            {
                var story = Object.FindAnyObjectByType<TopDownActionRPG.Story.SettlementStoryDirector2D>();
                story?.TryPlayPending();
                while (story != null && story.HasPendingOrActiveStory) yield return null;
            }
            // Reached only after any pending or active story has finished, or at once in automated
            // test sessions.
            BeginPreparation();
        }

        public void BeginPreparation()
        {
            // Runs only from Idle, so a second call during a siege does nothing.
            if (Phase != SettlementSiegeControllerPhase.Idle) return;
            ResolveReferences();
            // The world map is closed before the settlement's interaction is isolated.
            Object.FindAnyObjectByType<TopDownActionRPG.WorldMap.WorldMapController2D>()?.CloseForBattle();
            SuspendSettlementInteraction();
            HidePlayerForSiege();
            Phase = SettlementSiegeControllerPhase.Preparation;
            // Stops the clock and day advance, then pauses the world. The modal decision therefore
            // holds all time until the player chooses.
            clock?.SetTimeScale(0f);
            dayCycle?.SetAdvanceBlocked(true);
            PauseWorldForDecision();
            if (playerInput != null) playerInput.enabled = false;
            BeginTacticalCamera();
            housingLifecycle?.EnterSiegeShelter();
            statusMessage = BuildThreatDescription();
        }

        /// <summary>
        /// Returns false with a localized reason, and leaves the phase in Preparation, when it is
        /// not Preparation, tribute is not allowed, or there is less than TributeFood food. On
        /// success it moves to Result, with the world still paused from preparation.
        /// </summary>
        public bool TryPayTribute(out string reason)
        {
            ResolveReferences();
            if (Phase != SettlementSiegeControllerPhase.Preparation)
            {
                reason = GameLocalization.Get("siege.tribute_unavailable");
                return false;
            }
            if (!CampaignSession.CanPaySiegeTribute)
            {
                reason = GameLocalization.Get("siege.tribute_refused");
                return false;
            }
            // The whole stock is consumed, not only TributeFood. For example, with 23 food the
            // check passes (23 ≥ 10), all 23 are taken and the result message shows 23.
            int available = FoodInventoryService.GetTotalFood(inventory, foodItem);
            if (available < TributeFood)
            {
                reason = GameLocalization.Format("siege.tribute_need_food", TributeFood);
                return false;
            }
            // Consuming and recording the tribute form one unit: if the
            // recording fails, exactly the consumed units are refunded.
            if (!FoodInventoryService.TryConsume(inventory, available, foodItem,
                    out ItemAmount[] consumedFood))
            {
                // Reached when the stock changed between counting and consuming, so nothing was
                // taken.
                reason = GameLocalization.Get("siege.tribute_stock_changed");
                return false;
            }
            if (!CampaignSession.CommitSiegeTribute())
            {
                FoodInventoryService.TryRefund(inventory, consumedFood);
                reason = GameLocalization.Get("siege.tribute_failed");
                return false;
            }
            // Tribute counts as a non-final outcome, so the result button reads as a return to the
            // village.
            resultVictory = false;
            resultWasFinal = false;
            statusMessage = GameLocalization.Format("siege.tribute_result", available);
            Phase = SettlementSiegeControllerPhase.Result;
            reason = statusMessage;
            return true;
        }

        public void BeginBattle()
        {
            // Only valid from Preparation. If the melee fails to start, the phase stays
            // Preparation and the modal remains for another try.
            if (Phase != SettlementSiegeControllerPhase.Preparation) return;
            ResolveReferences();
            // Releases the preparation pause first. Each branch below then decides whether time
            // runs or pauses again.
            ResumeWorldAfterDecision();
            // The list is used only to check whether any habitable home still stands.
            var targets = FindHousingTargets();
            if (targets.Count == 0)
            {
                // With no standing homes there is no defence: the siege is recorded as a
                // defeat with no desertions or casualties.
                CampaignSession.CommitSiegeResult(false, 0, 0,
                    System.Array.Empty<ExpeditionUnitReport>(), 0);
                resultVictory = false; resultWasFinal = false;
                statusMessage = GameLocalization.Get("siege.no_habitable_homes");
                Phase = SettlementSiegeControllerPhase.Result;
                PauseWorldForDecision();
                return;
            }
            localMelee = Object.FindAnyObjectByType<SettlementMeleeController2D>();
            CampaignSession.ConfigureUnitCatalog(unitCatalog);
            // Deploys expedition squad unit ids first, then reserve squad ids, in one array.
            var deployed = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Concat(CampaignSession.GetSiegeExpeditionSquad(), CampaignSession.GetSiegeReserveSquad()),
                unit => unit.unitId));
            var navigationGrid = Object.FindAnyObjectByType<DynamicNavigationGrid2D>();
            var logistics = Object.FindAnyObjectByType<VillageLogisticsService2D>();
            // The rally point lies one unit inside the left edge of the navigation bounds, at the
            // height of the logistics delivery position.
            Vector2 rallyPoint = new Vector2(navigationGrid.WorldBounds.xMin + 1f, logistics.DeliveryPosition.y);
            // Stays "melee.busy" when no melee controller is found, because the short-circuit then
            // skips BeginDefense and its out value.
            string failureKey = "melee.busy";
            if (localMelee != null && localMelee.BeginDefense(deployed, 5, rallyPoint, out failureKey,
                true, BuildMeleeDeployment()))
            {
                localMelee.Resolved += HandleLocalMeleeResolved;
                clock?.SetTimeScale(1f);
                dayCycle?.SetAdvanceBlocked(false);
                // Puts back only the command book, using the state saved at suspension. The other
                // interaction components stay disabled through the battle.
                AllowCommandBookDuringBattle();
                Phase = SettlementSiegeControllerPhase.Battle;
                return;
            }
            statusMessage = GameLocalization.Get(failureKey);
            // While the troops equip, the world keeps running; any
            // other failure keeps the decision paused.
            if (failureKey == "troop.equipping") { clock?.SetTimeScale(1f); ResumeWorldAfterDecision(); }
            else PauseWorldForDecision();
        }

        /// <summary>Local manifest of enemies per wave, by the level of the
        /// stored siege.</summary>
        private List<SettlementEnemyDeployment> BuildMeleeDeployment()
        {
            var siege = CampaignSession.State.siege;
            var deployment = new List<SettlementEnemyDeployment>();
            // The wave count is deepestClearedTier + 2, clamped to 1..4. A tier of -1 gives 1
            // wave, 0 gives 2, and 2 or more gives 4.
            int tiers = Mathf.Clamp(siege.deepestClearedTier + 2, 1, 4);
            int enemyResource = Mathf.Clamp(siege.enemyResourceLevel, 0, 3);
            for (int wave = 0; wave < tiers; wave++)
            {
                // Each wave has 5, 6, 4 and 4 basic enemies, plus enemyResourceLevel clamped to
                // 0..3.
                int basic = (wave == 0 ? 5 : wave == 1 ? 6 : 4) + enemyResource;
                // Waves 2 and 3 get 2 elites each. Wave 1 gets 1 elite only when at least tier 0
                // has been cleared. Wave 0 gets none.
                int elites = wave >= 2 ? 2 : wave == 1 && siege.deepestClearedTier >= 0 ? 1 : 0;
                for (int i = 0; i < basic; i++)
                    deployment.Add(new SettlementEnemyDeployment { Wave = wave, Source = normalEnemyPrefab,
                        Style = i % 3 == 2 ? RigidWeaponStyle.Spear : RigidWeaponStyle.SwordShield });
                for (int i = 0; i < elites; i++)
                    deployment.Add(new SettlementEnemyDeployment { Wave = wave, Source = eliteEnemyPrefab != null ? eliteEnemyPrefab : normalEnemyPrefab,
                        Style = RigidWeaponStyle.SwordShield, Experience = 15 });
                // The single warlord takes the manifest's last wave.
                if (wave == 3)
                    deployment.Add(new SettlementEnemyDeployment { Wave = wave, Source = warlordPrefab != null ? warlordPrefab : eliteEnemyPrefab,
                        Style = RigidWeaponStyle.TwoHandSword, Experience = 30 });
            }
            return deployment;
        }

        /// <summary>
        /// A victory is final only when the stored siege marks the demo as completed. A defeat is
        /// never final.
        /// </summary>
        private void HandleLocalMeleeResolved(bool victory) =>
            HandleBattleResolved(victory, CampaignSession.State.siege.demoCompleted && victory);

        public void CloseResult()
        {
            // Only valid from Result. The steps below roughly undo preparation: first the battle
            // hooks and time, then the camera, soldiers, shelter, player, and last the interaction
            // components.
            if (Phase != SettlementSiegeControllerPhase.Result) return;
            CleanupBattle();
            clock?.SetTimeScale(1f); dayCycle?.SetAdvanceBlocked(false); ResumeWorldAfterDecision();
            if (playerInput != null) playerInput.enabled = true; EndTacticalCamera(); RestoreVillageSoldiers();
            housingLifecycle?.ExitSiegeShelter(); RestorePlayerAfterSiege();
            RestoreSettlementInteraction(); Phase = SettlementSiegeControllerPhase.Idle;
        }

        /// <summary>
        /// Counts registered buildings with housing capacity, including inactive objects, that also
        /// have a DefenseStructure2D not yet destroyed. Buildings without that component are left
        /// out.
        /// </summary>
        private List<DefenseStructure2D> FindHousingTargets() =>
            FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Include)
            .Where(building => building != null && building.IsRegistered && building.Definition != null
                && building.Definition.HousingCapacity > 0)
            .Select(building => building.GetComponent<DefenseStructure2D>())
            .Where(structure => structure != null && !structure.IsDestroyed)
            .ToList();

        private void HandleBattleResolved(bool victory, bool finalVictory)
        {
            // Blocks the command book again and pauses the world, so the result modal holds time
            // until CloseResult.
            resultVictory = victory; resultWasFinal = finalVictory;
            statusMessage = GameLocalization.Get(finalVictory ? "siege.result_final_victory"
                : victory ? "siege.result_victory_persistent" : "siege.result_defeat");
            Phase = SettlementSiegeControllerPhase.Result; BlockCommandBookForDecision(); PauseWorldForDecision();
        }

        private void RestoreVillageSoldiers()
        {
            if (soldierPresentation == null) return;
            // Turns the soldier presentation on and syncs it at once, so soldiers show up right
            // when the siege view ends.
            soldierPresentation.enabled = true; soldierPresentation.SynchronizeNow();
        }

        private void CleanupBattle()
        {
            // Unsubscribing here keeps a later Resolved event from the same melee controller from
            // reopening a result.
            if (localMelee != null) localMelee.Resolved -= HandleLocalMeleeResolved;
            SettlementMeleeHud2D.CloseResolved();
        }

        private string BuildThreatDescription()
        {
            var campaign = CampaignSession.State;
            // Creates an empty siege state if none is stored, so the threat text can still be
            // built.
            var siege = campaign.siege ?? (campaign.siege = new SiegeCampaignState());
            int tiers = Mathf.Clamp(siege.deepestClearedTier + 2, 1, 4);
            // A tier of 0 warns of an outpost, 1 of elites, 2 or more of a warlord, and anything
            // below 0 of raiders.
            string threat = siege.deepestClearedTier switch
            { 0 => "siege.threat_outpost", 1 => "siege.threat_elites", >= 2 => "siege.threat_warlord",
                _ => "siege.threat_raiders" };
            return GameLocalization.Format("siege.threat_summary", tiers, GameLocalization.Get(threat));
        }

        /// <summary>
        /// Fills only missing references. Values set in the inspector or by earlier lookups are
        /// kept. It is called again at each entry point because objects may appear later.
        /// </summary>
        private void ResolveReferences()
        {
            if (inventory == null) inventory = Object.FindAnyObjectByType<ItemInventory2D>();
            if (clock == null) clock = Object.FindAnyObjectByType<SettlementClock2D>();
            if (dayCycle == null) dayCycle = Object.FindAnyObjectByType<FarmDayCycle2D>();
            if (navigation == null) navigation = Object.FindAnyObjectByType<DynamicNavigationGrid2D>();
            playerInput ??= Object.FindAnyObjectByType<SettlementPlayerInput2D>();
            soldierPresentation ??= Object.FindAnyObjectByType<VillageSoldierPresentationController2D>();
            housingLifecycle ??= Object.FindAnyObjectByType<VillageHousingLifecycle2D>();
            sandboxOverlay ??= Object.FindAnyObjectByType<SettlementSandboxOverlay>();
            commandBook ??= Object.FindAnyObjectByType<SettlementCommandBookUI>();
            commandTable ??= Object.FindAnyObjectByType<SettlementCommandTableUI>();
            buildingPlacement ??= Object.FindAnyObjectByType<BuildingPlacementController2D>();
            playerInteractor ??= Object.FindAnyObjectByType<TopDownActionRPG.Interaction.PlayerInteractor2D>();
        }

        private void BeginTacticalCamera()
        {
            Camera camera = Camera.main; if (camera == null) return;
            cameraFollow ??= camera.GetComponent<TopDownCameraFollow>();
            if (cameraFollow != null) cameraFollow.enabled = false;
            if (tacticalCamera == null) tacticalCamera = camera.GetComponent<CombatTacticalCamera2D>();
            // Reuses a tactical camera already on the main camera, or adds one. EndTacticalCamera
            // destroys it either way.
            if (tacticalCamera == null) tacticalCamera = camera.gameObject.AddComponent<CombatTacticalCamera2D>();
            tacticalCamera.enabled = true;
            // Without a navigation grid, bounds of 80 × 80 units starting at (-0.5, -0.5) are
            // used.
            tacticalCamera.Configure(navigation != null ? navigation.WorldBounds : new Rect(-0.5f, -0.5f, 80f, 80f),
                new Vector2(40f, 42f));
        }

        private void EndTacticalCamera()
        {
            if (tacticalCamera != null) { Destroy(tacticalCamera); tacticalCamera = null; }
            // Snapping stops the follow camera from gliding back from the tactical view.
            if (cameraFollow != null) { cameraFollow.enabled = true; cameraFollow.SnapToTarget(); }
        }

        private void SuspendSettlementInteraction()
        {
            if (settlementInteractionSuspended) return;
            // Open menus and build mode are closed before their enabled states are saved and the
            // components disabled.
            commandBook?.CloseForSiege(); commandTable?.Close(); buildingPlacement?.ExitBuildMode();
            overlayWasEnabled = sandboxOverlay != null && sandboxOverlay.enabled;
            commandBookWasEnabled = commandBook != null && commandBook.enabled;
            commandTableWasEnabled = commandTable != null && commandTable.enabled;
            buildingPlacementWasEnabled = buildingPlacement != null && buildingPlacement.enabled;
            playerInteractorWasEnabled = playerInteractor != null && playerInteractor.enabled;
            if (sandboxOverlay != null) sandboxOverlay.enabled = false;
            if (commandBook != null) commandBook.enabled = false;
            if (commandTable != null) commandTable.enabled = false;
            if (buildingPlacement != null) buildingPlacement.enabled = false;
            if (playerInteractor != null) playerInteractor.enabled = false;
            settlementInteractionSuspended = true;
        }

        private void RestoreSettlementInteraction()
        {
            if (!settlementInteractionSuspended) return;
            if (sandboxOverlay != null) sandboxOverlay.enabled = overlayWasEnabled;
            if (commandBook != null) commandBook.enabled = commandBookWasEnabled;
            if (commandTable != null) commandTable.enabled = commandTableWasEnabled;
            if (buildingPlacement != null) buildingPlacement.enabled = buildingPlacementWasEnabled;
            if (playerInteractor != null) playerInteractor.enabled = playerInteractorWasEnabled;
            settlementInteractionSuspended = false;
        }

        private void AllowCommandBookDuringBattle()
        {
            // Restores the state saved at suspension, so a command book that was off before the
            // siege stays off.
            if (commandBook != null) commandBook.enabled = commandBookWasEnabled;
        }

        private void BlockCommandBookForDecision()
        {
            if (commandBook == null) return;
            commandBook.CloseForSiege(); commandBook.enabled = false;
        }

        private void HidePlayerForSiege()
        {
            // Does nothing without player input, since the player object is found through it. The
            // flag stops a second call from saving already-hidden states.
            if (playerHiddenForSiege || playerInput == null) return;
            var player = playerInput.gameObject;
            playerRendererStates.Clear(); playerColliderStates.Clear();
            // Includes inactive children, so components that were already off are recorded as off
            // and stay off on restore.
            foreach (var renderer in player.GetComponentsInChildren<Renderer>(true))
            { playerRendererStates[renderer] = renderer.enabled; renderer.enabled = false; }
            foreach (var collider in player.GetComponentsInChildren<Collider2D>(true))
            { playerColliderStates[collider] = collider.enabled; collider.enabled = false; }
            playerBody = player.GetComponent<Rigidbody2D>();
            if (playerBody != null)
            { playerBodyWasSimulated = playerBody.simulated; playerBody.linearVelocity = Vector2.zero; playerBody.simulated = false; }
            playerHiddenForSiege = true;
        }

        private void RestorePlayerAfterSiege()
        {
            if (!playerHiddenForSiege) return;
            // Skips components destroyed during the siege.
            foreach (var entry in playerRendererStates) if (entry.Key != null) entry.Key.enabled = entry.Value;
            foreach (var entry in playerColliderStates) if (entry.Key != null) entry.Key.enabled = entry.Value;
            if (playerBody != null) playerBody.simulated = playerBodyWasSimulated;
            playerRendererStates.Clear(); playerColliderStates.Clear(); playerBody = null;
            playerHiddenForSiege = false;
        }

        /// <summary>
        /// Every call asks GameTime to pause for this component and marks the decision as blocking.
        /// The release happens only in ResumeWorldAfterDecision.
        /// </summary>
        private void PauseWorldForDecision() { worldPausedForDecision = true; GameTime.Pause(this); IsBlockingDecision = true; }
        private void ResumeWorldAfterDecision()
        { if (worldPausedForDecision) { GameTime.Release(this); worldPausedForDecision = false; } IsBlockingDecision = false; }
        /// <summary>
        /// Releases the pause, day blocking, hidden player and suspended interaction if the
        /// component is turned off mid-siege. Phase, camera and the melee subscription are left as
        /// they are.
        /// </summary>
        private void OnDisable() { dayCycle?.SetAdvanceBlocked(false); ResumeWorldAfterDecision(); RestorePlayerAfterSiege(); RestoreSettlementInteraction(); }

        // Draws the modal decision above other OnGUI interfaces, but
        // below the pause menu; it closes only through its explicit button.
        private void OnGUI()
        {
            // Steps aside while the pause menu takes input, so the modal never covers it.
            if (TopDownActionRPG.GameSave.CampaignPauseMenu.BlocksInput) return;
            if (Phase == SettlementSiegeControllerPhase.Idle) return;
            GUI.depth = -1000; EnsureGuiStyles();
            // Sets the GUI depth in Battle too, but draws nothing there, so the battle keeps its
            // own HUD.
            if (Phase == SettlementSiegeControllerPhase.Battle) return;
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.72f);
            // Dims the whole screen with 72% opaque black behind the modal.
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = old;
            Rect safeArea = Screen.safeArea;
            // The panel is at most 700 pixels wide and keeps 16 pixels on each side of the safe
            // area on narrow screens. Preparation is taller, to fit the tribute text.
            float panelWidth = Mathf.Min(700f, safeArea.width - 32f);
            float panelHeight = Phase == SettlementSiegeControllerPhase.Preparation ? 340f : 270f;
            Rect panel = new Rect(safeArea.center.x - panelWidth * 0.5f,
                Screen.height - safeArea.center.y - panelHeight * 0.5f, panelWidth, panelHeight);
            decisionPanelWidth = panelWidth; decisionPanelHeight = panelHeight;
            GUI.ModalWindow(5458247, panel, DrawDecisionWindow, string.Empty);
        }

        private void DrawDecisionWindow(int windowId)
        {
            // Control positions are relative to the window. Preparation shows a title with the
            // settlement's day number, and Result shows a fixed result title.
            GUI.Label(new Rect(28f, 22f, decisionPanelWidth - 56f, 48f),
                Phase == SettlementSiegeControllerPhase.Result ? GameLocalization.Get("siege.result_title") : GameLocalization.Format("siege.preparation_title", CampaignSession.Settlement.day),
                modalTitleStyle);
            GUI.Label(new Rect(38f, 76f, decisionPanelWidth - 76f, 82f), statusMessage, modalBodyStyle);
            if (Phase == SettlementSiegeControllerPhase.Preparation)
            {
                // Food is counted again each GUI pass, so the button state follows the stock live.
                int available = FoodInventoryService.GetTotalFood(inventory, foodItem);
                bool canPay = CampaignSession.CanPaySiegeTribute;
                GUI.Label(new Rect(38f, 164f, decisionPanelWidth - 76f, 64f),
                    canPay ? GameLocalization.Format("siege.tribute_explanation", available, TributeFood)
                    : GameLocalization.Get("siege.tribute_refused"), modalBodyStyle);
                float buttonY = decisionPanelHeight - 78f;
                // If the tribute is not accepted, only the defence button remains.
                if (!canPay)
                {
                    if (GUI.Button(new Rect(54f, buttonY, decisionPanelWidth - 108f, 52f), GameLocalization.Get("siege.begin_defense"), modalButtonStyle)) BeginBattle();
                    return;
                }
                // Two equal buttons with a 36-pixel gap. At width 700 each is 305 wide, at x = 27
                // and x = 368.
                float half = (decisionPanelWidth - 90f) * 0.5f;
                if (GUI.Button(new Rect(27f, buttonY, half, 52f), GameLocalization.Get("siege.begin_defense"), modalButtonStyle)) BeginBattle();
                // The pay button is drawn but greyed out below TributeFood. GUI.enabled is reset
                // afterwards so later controls are not disabled.
                GUI.enabled = available >= TributeFood;
                // The failure reason is dropped. On failure the phase stays Preparation and the
                // modal stays open.
                if (GUI.Button(new Rect(63f + half, buttonY, half, 52f), GameLocalization.Get("siege.pay_all_food"), modalButtonStyle)) TryPayTribute(out _);
                GUI.enabled = true;
            }
            else
            {
                // Only a final victory gets the "view village" label. Every other result uses the
                // return label.
                string label = resultWasFinal && resultVictory ? GameLocalization.Get("siege.view_village") : GameLocalization.Get("siege.return_village");
                if (GUI.Button(new Rect(54f, decisionPanelHeight - 78f, decisionPanelWidth - 108f, 52f), label, modalButtonStyle)) CloseResult();
            }
        }

        /// <summary>
        /// Styles are built on first use inside OnGUI, because Unity's GUI.skin can only be read
        /// during OnGUI.
        /// </summary>
        private void EnsureGuiStyles()
        {
            if (modalTitleStyle == null) modalTitleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 25, fontStyle = FontStyle.Bold, wordWrap = true };
            if (modalBodyStyle == null) modalBodyStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 17, wordWrap = true };
            if (modalButtonStyle == null) modalButtonStyle = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold };
        }
    }
}
