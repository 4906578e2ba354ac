using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat.Commands;
using TopDownActionRPG.Combat.UI;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Expedition.Generation;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.World;
using UnityEngine;
using UnityEngine.Serialization;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Runtime assembler for the team-versus-team combat sandbox.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    public sealed class TeamCombatSandboxBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Lazily created by GetWallSprite and kept in a static field, so every wall, gate and
        /// danger visual in every instance shares one sprite.
        /// </summary>
        static Sprite runtimeWallSprite;
        /// <summary>
        /// Sandbox map size in one-unit cells. SpawnTeam and the SpawnCampaignTeam fallback centre
        /// their rows on MapHeight even though expeditions use the larger map.
        /// </summary>
        const int MapWidth = 28;
        const int MapHeight = 18;
        const int ExpeditionMapWidth = 80;
        const int ExpeditionMapHeight = 56;
        /// <summary>
        /// Both values are handed to ProceduralCampEnvironment2D.ConfigureMap before the camp is
        /// built.
        /// </summary>
        const int CampMargin = 12;
        const int PlayerAssemblyDistance = 9;
        /// <summary>
        /// X of the first spawn column. Ally columns step toward smaller x and enemy columns toward
        /// larger x, so each team grows away from the middle of the map.
        /// </summary>
        const float AllySpawnX = 7.5f;
        const float EnemySpawnX = 19.5f;
        /// <summary>
        /// Spawn grid layout: units fill two columns per row, 1.35 units apart in both directions.
        /// </summary>
        const int SpawnColumns = 2;
        const float SpawnColumnSpacing = 1.35f;
        const float SpawnRowSpacing = 1.35f;

        /// <summary>
        /// ValidateRoster requires exactly four non-null entries in each array, in both sandbox and
        /// expedition runs.
        /// </summary>
        [SerializeField] GameObject[] allyPrefabs = Array.Empty<GameObject>();
        [SerializeField] GameObject[] enemyPrefabs = Array.Empty<GameObject>();
        [SerializeField] TerrainVisualPalette terrainVisualPalette;
        [SerializeField] Font uiFont;
        [Header("Presentation")]
        [SerializeField] bool presentationMode;
        /// <summary>
        /// Used only in presentation mode, where it is passed to the camera's
        /// PixelPerfectPresentationCamera.
        /// </summary>
        [SerializeField, Min(1)] int presentationCameraPixelsPerUnit = 40;

        [Header("Expedition Camp Assets")]
        [SerializeField] Sprite largeCampTent;
        [SerializeField] Sprite smallCampTent;
        [SerializeField] GameObject regularCampEnemyPrefab;
        [SerializeField] GameObject guardCampEnemyPrefab;
        [SerializeField] GameObject bossCampEnemyPrefab;

        /// <summary>
        /// Copies of each roster prefab in the sandbox. Expedition runs overwrite both values in
        /// Awake.
        /// </summary>
        [SerializeField, Min(1)] int allyCopiesPerPrefab = 2;
        /// <summary>
        /// Keeps values that were serialized under the previous field name.
        /// </summary>
        [FormerlySerializedAs("copiesPerPrefab")]
        [SerializeField, Min(1)] int enemyCopiesPerPrefab = 3;

        [Header("Team AI")]
        [SerializeField, Min(1.0f)] float teamAwarenessDistance = 30.0f;
        [SerializeField, Min(1.0f)] float expeditionAllyAwarenessDistance = 8.0f;
        [SerializeField, Min(1.0f)] float expeditionEnemyAwarenessDistance = 8.0f;
        [SerializeField, Min(0.05f)] float attackVerticalTolerance = 0.65f;
        /// <summary>
        /// These six values go unchanged to TeamCombatDirector2D.Configure.
        /// </summary>
        [SerializeField, Min(0.05f)] float targetReassignmentInterval = 0.18f;
        [SerializeField, Min(0.0f)] float targetStickiness = 2.25f;
        [SerializeField, Min(0.0f)] float attackerPressurePenalty = 5.0f;
        [SerializeField, Min(1)] int preferredMaximumAttackers = 2;
        [SerializeField, Min(0.1f)] float separationRadius = 0.9f;
        [SerializeField, Min(0.0f)] float separationWeight = 0.85f;

        [Header("Engagement Space")]
        [SerializeField, Min(0.5f)] float spatialCellSize = 2.5f;
        [SerializeField, Range(0.5f, 1.0f)] float slotRangeMultiplier = 0.82f;
        [SerializeField, Min(0.25f)] float minimumSlotDistance = 0.55f;
        [SerializeField, Min(0.1f)] float slotVerticalSpacing = 0.42f;
        [SerializeField, Min(0.1f)] float slotOccupancyCaptureRadius = 0.40f;

        [Header("Dynamic Navigation")]
        [SerializeField, Min(0.2f)] float navigationCellSize = 0.5f;
        [SerializeField, Min(0.0f)] float navigationAgentClearance = 0.32f;
        [SerializeField, Range(1, 8)] int pathsPerFrame = 3;
        [SerializeField, Min(0.05f)] float dynamicCostRefreshInterval = 0.20f;
        [SerializeField, Min(0.0f)] float enemyControlRadius = 1.4f;
        [SerializeField, Min(0.0f)] float enemyControlWeight = 1.2f;
        [SerializeField, Min(0.0f)] float navigationCrowdRadius = 0.85f;
        [SerializeField, Min(0.0f)] float navigationCrowdWeight = 0.7f;

        [Header("Flow Field Test Area")]
        [SerializeField] Vector2 dangerAreaPosition = new Vector2(15.75f, 8.5f);
        [SerializeField] Vector2 dangerAreaSize = new Vector2(3.5f, 3.5f);
        [SerializeField, Min(0.0f)] float dangerTraversalCost = 7.0f;

        /// <summary>
        /// Makes the whole scene build run at most once for this component.
        /// </summary>
        bool initialized;

        public int AllyPrefabCount => allyPrefabs?.Length ?? 0;
        public int EnemyPrefabCount => enemyPrefabs?.Length ?? 0;

        /// <summary>
        /// Matches the number of units SpawnTeam creates in the sandbox. For example, 4 prefabs
        /// with 3 copies gives 12. The Max mirrors the clamp that SpawnTeam applies.
        /// </summary>
        public int ExpectedAllyUnitCount => AllyPrefabCount *
            Mathf.Max(1, allyCopiesPerPrefab);

        public int ExpectedEnemyUnitCount => EnemyPrefabCount *
            Mathf.Max(1, enemyCopiesPerPrefab);

        public TerrainVisualPalette TerrainPalette => terrainVisualPalette;
        public bool PresentationMode => presentationMode;

        /// <summary>
        /// Null arrays become empty arrays rather than staying null. ValidateRoster will then
        /// reject them in Awake because their length is not four.
        /// </summary>
        public void Configure(GameObject[] allies, GameObject[] enemies,
                              TerrainVisualPalette terrainPalette,
                              Font font = null)
        {
            allyPrefabs = allies ?? Array.Empty<GameObject>();
            enemyPrefabs = enemies ?? Array.Empty<GameObject>();
            terrainVisualPalette = terrainPalette;
            uiFont = font;
        }

        /// <summary>
        /// Stores references only. They are read when the expedition camp is built and when camp
        /// enemy prefabs are chosen.
        /// </summary>
        public void ConfigureExpeditionCampAssets(
            Sprite largeTent, Sprite smallTent, GameObject regularEnemy,
            GameObject guardEnemy, GameObject bossEnemy)
        {
            largeCampTent = largeTent;
            smallCampTent = smallTent;
            regularCampEnemyPrefab = regularEnemy;
            guardCampEnemyPrefab = guardEnemy;
            bossCampEnemyPrefab = bossEnemy;
        }

        /// <summary>
        /// Each count is clamped to at least 1, so zero or negative input still spawns one copy of
        /// each prefab.
        /// </summary>
        public void ConfigurePresentationMode(
            bool enabled,
            int allyCopies = 1,
            int enemyCopies = 1,
            int cameraPixelsPerUnit = 40)
        {
            presentationMode = enabled;
            allyCopiesPerPrefab = Mathf.Max(1, allyCopies);
            enemyCopiesPerPrefab = Mathf.Max(1, enemyCopies);
            presentationCameraPixelsPerUnit = Mathf.Max(1, cameraPixelsPerUnit);
        }

        /// <summary>
        /// DefaultExecutionOrder(-100) schedules this ahead of scripts at the default order. The
        /// build order below matters: terrain, services, environment, units, director, camera, then
        /// controls and UI.
        /// </summary>
        void Awake()
        {
            if (initialized) return;
            initialized = true;

            // Presentation mode ignores any active expedition camp and always builds the sandbox.
            OrcCampDefinition activeCamp = presentationMode
                ? null
                : ExpeditionRunContext.ActiveCamp;
            int mapWidth = activeCamp != null ? ExpeditionMapWidth : MapWidth;
            int mapHeight = activeCamp != null ? ExpeditionMapHeight : MapHeight;
            if (activeCamp != null)
            {
                // Called before any expedition objects are created. The sandbox ally copy count is
                // forced to 1 and the enemy copy count is taken from the camp definition.
                ExpeditionRunContext.PrepareBattleAttempt();
                allyCopiesPerPrefab = 1;
                enemyCopiesPerPrefab = activeCamp.EnemyCopiesPerPrefab;
            }

            // Runs in both modes, so even an expedition needs four valid prefabs of each faction
            // in the sandbox rosters.
            ValidateRoster();

            var world = new GameObject("World");
            // The sandbox uses a fixed seed so its terrain is the same on every run. An expedition
            // uses the camp's TerrainSeed.
            CreateTerrain(world.transform,
                          activeCamp != null ? activeCamp.TerrainSeed : 241107,
                          mapWidth, mapHeight);
            CreateBoundaryColliders(world.transform, mapWidth, mapHeight);

            var gameplay = new GameObject("Gameplay");
            var registry = gameplay.AddComponent<CombatUnitRegistry2D>();
            registry.Configure(spatialCellSize);

            var navigationGrid = gameplay.AddComponent<DynamicNavigationGrid2D>();
            // The rect starts at -0.5 so cells centred on integer coordinates 0..width-1 fall
            // inside it, which matches the terrain's 1.0 spacing.
            navigationGrid.Configure(new Rect(-0.5f, -0.5f, mapWidth, mapHeight),
                                     navigationCellSize,
                                     navigationAgentClearance);

            var flowField = gameplay.AddComponent<FlowField2D>();
            // The flow field is built for the player faction on the same navigation grid.
            flowField.Configure(navigationGrid, CombatFaction.Player);

            var pathRequests = gameplay.AddComponent<PathRequestManager2D>();
            // Path requests need the registry as well as the grid, so both must already exist
            // here.
            pathRequests.Configure(navigationGrid, registry, pathsPerFrame);
            pathRequests.ConfigureDynamicCosts(
                dynamicCostRefreshInterval,
                enemyControlRadius,
                enemyControlWeight,
                navigationCrowdRadius,
                navigationCrowdWeight);

            var slotSystem = gameplay.AddComponent<EngagementSlotSystem2D>();
            slotSystem.Configure(slotRangeMultiplier, minimumSlotDistance,
                                 slotVerticalSpacing, slotOccupancyCaptureRadius);

            // Objects that don't apply to the chosen mode stay null and are passed to the overlay
            // as null.
            NavigationObstacle2D dynamicGate = null;
            NavigationCostArea2D dangerArea = null;
            ProceduralCampEnvironment2D campEnvironment = null;
            CampLayout campLayout = null;

            if (activeCamp == null)
            {
                if (!presentationMode)
                {
                    // Sandbox-only test geometry: a wall with a gate across the middle of the map
                    // and a high-cost danger area.
                    dynamicGate = CreateNavigationWalls(world.transform, navigationGrid);
                    dangerArea = CreateDangerArea(world.transform, navigationGrid,
                                                  dangerAreaPosition, dangerAreaSize,
                                                  dangerTraversalCost);
                }
            }
            else
            {
                var environment = new GameObject("Orc Camp Environment");
                environment.transform.SetParent(world.transform, false);
                campEnvironment = environment.AddComponent<ProceduralCampEnvironment2D>();
                // terrainVisualPalette is guaranteed non-null here because CreateTerrain throws
                // otherwise. The generation seed can differ from the terrain seed; see
                // ResolveExpeditionGenerationSeed.
                campEnvironment.Configure(
                    ResolveCampArchetype(activeCamp),
                    ResolveExpeditionGenerationSeed(activeCamp),
                    activeCamp.OuterBarrierPrefab,
                    navigationGrid, terrainVisualPalette.DirtGround,
                    ResolveCampfireFrames(activeCamp),
                    ResolveSupplySprite(activeCamp),
                    largeCampTent, smallCampTent,
                    regularCampEnemyPrefab, guardCampEnemyPrefab,
                    bossCampEnemyPrefab);
                // The map must be configured before Build. Enemy preview spawning is turned off
                // because SpawnCampEnemies creates the real enemies from the layout that is read
                // after Build.
                campEnvironment.ConfigureMap(mapWidth, mapHeight,
                    CampMargin, PlayerAssemblyDistance);
                campEnvironment.SetSpawnEnemyPreview(false);
                campEnvironment.Build();
                campLayout = campEnvironment.CurrentLayout;
            }

            var actors = new GameObject("Actors");
            actors.transform.SetParent(gameplay.transform, false);
            var allyRoot = new GameObject("Allies");
            allyRoot.transform.SetParent(actors.transform, false);
            var enemyRoot = new GameObject("Enemies");
            enemyRoot.transform.SetParent(actors.transform, false);
            if (activeCamp != null)
            {
                // Expedition allies come from the campaign squad, not from allyPrefabs.
                SpawnCampaignTeam(CampaignSession.GetExpeditionSquad(), allyRoot.transform,
                                  registry, pathRequests, campEnvironment, campLayout);
            }
            else
            {
                SpawnTeam(allyPrefabs, allyRoot.transform, AllySpawnX,
                          CombatFaction.Player, "Ally", teamAwarenessDistance,
                          attackVerticalTolerance, allyCopiesPerPrefab,
                          registry, pathRequests);
            }
            if (activeCamp != null)
            {
                SpawnCampEnemies(enemyRoot.transform, registry, pathRequests,
                                 campEnvironment, campLayout);
            }
            else
            {
                SpawnTeam(enemyPrefabs, enemyRoot.transform, EnemySpawnX,
                          CombatFaction.Enemy, "Enemy", teamAwarenessDistance,
                          attackVerticalTolerance, enemyCopiesPerPrefab,
                          registry, pathRequests);
            }
            // Runs after both teams are registered, so every unit gets presentation defence
            // settings and a hidden health bar.
            if (presentationMode) ConfigurePresentationUnits(registry);

            // The director is created after all units are registered. ForceRefresh runs its first
            // target assignment immediately instead of waiting for the reassignment interval.
            var director = gameplay.AddComponent<TeamCombatDirector2D>();
            director.ConfigureServices(registry, slotSystem, pathRequests);
            director.Configure(targetReassignmentInterval,
                               targetStickiness, attackerPressurePenalty,
                               preferredMaximumAttackers,
                               separationRadius, separationWeight);
            director.ForceRefresh();

            var metrics = gameplay.AddComponent<TeamCombatMetrics2D>();
            metrics.Configure(registry, director);

            // Starts the camera on the camp's player assembly point when there is one. Otherwise
            // it uses the map centre, which is (13.5, 8.5) on the 28x18 sandbox.
            Vector2 cameraStart = campEnvironment != null &&
                campEnvironment.TryGetPlayerAssemblyPosition(out Vector2 assembly)
                ? assembly
                : new Vector2(mapWidth * 0.5f - 0.5f, mapHeight * 0.5f - 0.5f);
            // Tactical camera controls are added only outside presentation mode.
            Camera mainCamera = CreateCamera(cameraStart, mapWidth, mapHeight,
                                             enableTacticalControls: !presentationMode);
            if (presentationMode)
            {
                mainCamera.GetComponent<PixelPerfectPresentationCamera>()?
                    .ConfigurePixelsPerUnit(presentationCameraPixelsPerUnit);
            }
            // Presentation builds end here, with no squad commands, overlay, loot, battle flow or
            // retreat.
            if (presentationMode) return;
            CombatSquadCommandController2D commandController =
                gameplay.AddComponent<CombatSquadCommandController2D>();
            commandController.Configure(registry, director, navigationGrid,
                                        mainCamera);

            // The overlay sits on its own root object, outside the World and Gameplay hierarchies.
            var overlayObject = new GameObject("Team Combat Sandbox Overlay");
            var overlay = overlayObject.AddComponent<TeamCombatSandboxOverlay>();
            overlay.Configure(director, metrics, dynamicGate, flowField,
                              dangerArea, uiFont, commandController);
            // Expedition-only systems. The result presenter shares the overlay's object, and the
            // battle flow reports to that presenter.
            if (activeCamp != null)
            {
                overlay.ConfigureExpedition(activeCamp.DisplayName);
                var resultPresenter = overlayObject.AddComponent<ExpeditionResultPresenter2D>();
                resultPresenter.Configure(activeCamp, uiFont);
                gameplay.AddComponent<ExpeditionLootCollector2D>().Configure(registry, mainCamera);
                var expeditionBattleFlow = gameplay.AddComponent<ExpeditionBattleFlow2D>();
                expeditionBattleFlow.Configure(director, resultPresenter);
                ExpeditionCombatTutorial2D combatTutorial = null;
                // The command tutorial is added only for a River Outpost camp while the story flag
                // shows it unfinished. Otherwise the retreat controller receives null.
                if (activeCamp.Tier == OrcCampTier.RiverOutpost &&
                    !CampaignSession.Story.combatCommandTutorialCompleted)
                {
                    combatTutorial = gameplay.AddComponent<ExpeditionCombatTutorial2D>();
                    combatTutorial.Configure(commandController, uiFont);
                }
                // The retreat controller uses the same map rect as the navigation grid and
                // tactical camera.
                gameplay.AddComponent<ExpeditionRetreatController2D>()
                    .Configure(registry, expeditionBattleFlow,
                               new Rect(-0.5f, -0.5f, mapWidth, mapHeight),
                               uiFont, combatTutorial);
            }
        }

        void ValidateRoster()
        {
            // The length check runs before per-slot validation, so a wrong count is reported
            // before any empty or wrong-faction slot.
            if (allyPrefabs.Length != 4)
            {
                throw new InvalidOperationException(
                    "TeamCombatSandbox requires exactly four ally prefabs.");
            }
            if (enemyPrefabs.Length != 4)
            {
                throw new InvalidOperationException(
                    "TeamCombatSandbox requires exactly four enemy prefabs.");
            }
            ValidatePrefabArray(allyPrefabs, CombatFaction.Player, "ally");
            ValidatePrefabArray(enemyPrefabs, CombatFaction.Enemy, "enemy");
        }

        static void ConfigurePresentationUnits(CombatUnitRegistry2D registry)
        {
            // Units without a defence component are skipped. The health bar search includes
            // inactive children, so bars that start disabled are hidden too.
            foreach (SimpleMeleeBrain2D unit in registry.Units)
            {
                if (unit == null || unit.Defense == null) continue;
                unit.Defense.ConfigurePresentationMode(true);
                unit.GetComponentInChildren<WorldUnitHealthBar2D>(true)?
                    .SetVisible(false);
            }
        }

        static void ValidatePrefabArray(GameObject[] prefabs,
                                        CombatFaction expectedFaction,
                                        string label)
        {
            // Checks run in slot order and stop at the first failure: an empty slot, then a broken
            // reference, then missing components, then the wrong faction.
            for (int i = 0; i < prefabs.Length; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab == null)
                {
                    throw new InvalidOperationException(
                        $"TeamCombatSandbox {label} slot {i} is empty.");
                }
                UnitDefense2D defense;
                SimpleMeleeBrain2D brain;
                // GetComponent on a prefab with a broken sub-object reference raises
                // MissingReferenceException. It is wrapped so the error names the roster and slot.
                try
                {
                    defense = prefab.GetComponent<UnitDefense2D>();
                    brain = prefab.GetComponent<SimpleMeleeBrain2D>();
                }
                catch (MissingReferenceException exception)
                {
                    throw new InvalidOperationException(
                        $"TeamCombatSandbox {label} slot {i} contains " +
                        "a broken prefab sub-object reference. Rebuild the " +
                        "scene with TeamCombatSandboxBuilder.", exception);
                }
                if (defense == null || brain == null)
                {
                    throw new InvalidOperationException(
                        $"{prefab.name} must contain UnitDefense2D and " +
                        "SimpleMeleeBrain2D.");
                }
                if (defense.Faction != expectedFaction)
                {
                    throw new InvalidOperationException(
                        $"{prefab.name} has faction {defense.Faction}; " +
                        $"expected {expectedFaction}.");
                }
            }
        }

        static void SpawnTeam(GameObject[] prefabs, Transform parent,
                              float spawnX,
                              CombatFaction expectedFaction,
                              string namePrefix, float awarenessDistance,
                              float verticalTolerance,
                              int copiesPerPrefab,
                              CombatUnitRegistry2D registry,
                              PathRequestManager2D pathRequestManager)
        {
            // Units are laid out in index order, and each prefab's copies take consecutive
            // indices. With 4 prefabs and 3 copies, unitCount is 12, rowCount is 6, and startY =
            // 18*0.5 - 0.5 - 5*1.35*0.5 = 5.125, which centres the block vertically.
            int copies = Mathf.Max(1, copiesPerPrefab);
            int unitCount = prefabs.Length * copies;
            int rowCount = Mathf.CeilToInt(unitCount / (float)SpawnColumns);
            float startY = MapHeight * 0.5f - 0.5f -
                           (rowCount - 1) * SpawnRowSpacing * 0.5f;
            // Players step toward smaller x and enemies toward larger x, so the second column lies
            // behind the first relative to the opposing team.
            float xDirection = expectedFaction == CombatFaction.Player
                ? -1.0f : 1.0f;
            for (int index = 0; index < unitCount; index++)
            {
                // Worked example with 3 copies: index 5 uses prefab 5/3 = 1, column 1 and row 2.
                // For allies that places it at x = 7.5 - 1.35 = 6.15 and y = 5.125 + 2.7 = 7.825.
                int prefabIndex = index / copies;
                int column = index % SpawnColumns;
                int row = index / SpawnColumns;
                Vector3 position = new Vector3(
                    spawnX + xDirection * column * SpawnColumnSpacing,
                    startY + row * SpawnRowSpacing,
                    0.0f);
                GameObject instance = Instantiate(prefabs[prefabIndex],
                                                  position,
                                                  Quaternion.identity,
                                                  parent);
                instance.name = $"{namePrefix} {index + 1} - " +
                    prefabs[prefabIndex].name;
                UnitDefense2D defense = instance.GetComponent<UnitDefense2D>();
                SimpleMeleeBrain2D brain =
                    instance.GetComponent<SimpleMeleeBrain2D>();
                // Faction is checked again on each instance, not only on the prefab during
                // ValidateRoster.
                if (defense.Faction != expectedFaction)
                {
                    throw new InvalidOperationException(
                        $"{instance.name} spawned with the wrong faction.");
                }
                // The target is cleared so the director does the first assignment. Awareness,
                // navigation and registration then make the unit visible to the shared combat
                // services.
                brain.SetTarget(null);
                brain.ConfigureTeamBehavior(awarenessDistance,
                                            verticalTolerance);
                brain.ConfigureNavigation(pathRequestManager);
                registry.Register(brain);
            }
        }

        void SpawnCampaignTeam(IReadOnlyList<CampaignUnitState> squad,
                               Transform parent,
                               CombatUnitRegistry2D registry,
                               PathRequestManager2D pathRequestManager,
                               ProceduralCampEnvironment2D campEnvironment,
                               CampLayout layout)
        {
            if (squad == null || squad.Count == 0)
            {
                throw new InvalidOperationException(
                    "An expedition requires at least one selected company member.");
            }

            // At most four squad members are spawned. Members past index 3 are not created.
            int unitCount = Mathf.Min(4, squad.Count);
            int rowCount = Mathf.CeilToInt(unitCount / (float)SpawnColumns);
            Vector2 assembly = campEnvironment != null &&
                campEnvironment.TryGetPlayerAssemblyPosition(out Vector2 campAssembly)
                ? campAssembly
                : new Vector2(AllySpawnX, MapHeight * 0.5f - 0.5f);
            // -Vector2.left is (1, 0), so columns step toward larger x when the camp is approached
            // from the right. Otherwise they step toward smaller x.
            Vector2 returnDirection = layout != null &&
                                      layout.Approach == ApproachSide.Right
                ? -Vector2.left
                : -Vector2.right;
            // Centres the rows on the assembly point. With 3 members, rowCount is 2 and rowOffset
            // is 0.675: member 0 goes to assembly + (0, -0.675), member 1 one column over at the
            // same height, and member 2 to assembly + (0, 0.675).
            float rowOffset = (rowCount - 1) * SpawnRowSpacing * 0.5f;
            for (int index = 0; index < unitCount; index++)
            {
                CampaignUnitState state = squad[index];
                CampaignUnitArchetypeDefinition archetype =
                    CampaignSession.GetUnitDefinition(state.archetypeId);
                // Each member's archetype is looked up by id, and a missing archetype or prefab
                // stops the whole build.
                if (archetype == null || archetype.CombatPrefab == null)
                {
                    throw new InvalidOperationException(
                        $"Campaign member '{state.unitId}' has no valid combat archetype prefab.");
                }

                int column = index % SpawnColumns;
                int row = index / SpawnColumns;
                Vector2 localPosition = assembly +
                    returnDirection * (column * SpawnColumnSpacing) +
                    Vector2.up * (row * SpawnRowSpacing - rowOffset);
                GameObject instance = Instantiate(archetype.CombatPrefab, localPosition,
                                                  Quaternion.identity, parent);
                UnitDefense2D defense = instance.GetComponent<UnitDefense2D>();
                SimpleMeleeBrain2D brain = instance.GetComponent<SimpleMeleeBrain2D>();
                if (defense == null || brain == null ||
                    defense.Faction != CombatFaction.Player)
                {
                    throw new InvalidOperationException(
                        $"Campaign archetype '{archetype.name}' must use a player-faction melee prefab.");
                }

                // Links the campaign state to the spawned unit before the brain is configured and
                // registered.
                instance.AddComponent<CampaignBattleUnit2D>().Configure(state, archetype);
                brain.SetTarget(null);
                brain.ConfigureTeamBehavior(expeditionAllyAwarenessDistance,
                                            attackVerticalTolerance);
                brain.ConfigureNavigation(pathRequestManager);
                registry.Register(brain);
            }
        }

        void SpawnCampEnemies(Transform parent,
                              CombatUnitRegistry2D registry,
                              PathRequestManager2D pathRequestManager,
                              ProceduralCampEnvironment2D campEnvironment,
                              CampLayout layout)
        {
            // Requires the camp environment to have been built first, since both marker positions
            // and patrol axes come from it.
            if (campEnvironment == null || layout == null)
            {
                throw new InvalidOperationException(
                    "The expedition camp layout was not generated before enemy deployment.");
            }

            // Only these five marker kinds spawn enemies. Ordering by kind, then Y, then X fixes
            // each marker's index, and that index sets the instance name and the
            // every-third-marker choice in SelectCampEnemyPrefab.
            CampMarker[] markers = layout.Markers
                .Where(marker => marker.Kind == MarkerKind.Guard ||
                                 marker.Kind == MarkerKind.Patrol ||
                                 marker.Kind == MarkerKind.Idle ||
                                 marker.Kind == MarkerKind.Leader ||
                                 marker.Kind == MarkerKind.LeaderRetainer)
                .OrderBy(marker => marker.Kind)
                .ThenBy(marker => marker.Position.Y)
                .ThenBy(marker => marker.Position.X)
                .ToArray();

            for (int index = 0; index < markers.Length; index++)
            {
                CampMarker marker = markers[index];
                // Idle markers fall through to the default arm and become CampActivity.
                CampEnemyRole role = marker.Kind switch
                {
                    MarkerKind.Guard => CampEnemyRole.Guard,
                    MarkerKind.Patrol => CampEnemyRole.Patrol,
                    MarkerKind.Leader => CampEnemyRole.Boss,
                    MarkerKind.LeaderRetainer => CampEnemyRole.LeaderRetainer,
                    _ => CampEnemyRole.CampActivity
                };
                GameObject prefab = SelectCampEnemyPrefab(role, index);
                if (prefab == null)
                {
                    throw new InvalidOperationException(
                        $"No combat prefab is available for camp role {role}.");
                }

                // Marker positions are grid cells and are converted to world space before
                // instantiation.
                Vector2 position = campEnvironment.CellToWorldPosition(marker.Position);
                GameObject instance = Instantiate(prefab, position, Quaternion.identity, parent);
                instance.name = $"Camp {role} {index + 1} - {prefab.name}";
                UnitDefense2D defense = instance.GetComponent<UnitDefense2D>();
                SimpleMeleeBrain2D brain = instance.GetComponent<SimpleMeleeBrain2D>();
                if (defense == null || brain == null ||
                    defense.Faction != CombatFaction.Enemy)
                {
                    throw new InvalidOperationException(
                        $"Camp enemy prefab '{prefab.name}' must be a complete enemy-faction combat unit.");
                }
                // The reward tier is chosen by which configured prefab was used, not by the marker
                // role.
                EnemyCombatReward2D.Configure(instance, ResolveEnemyRewardTier(prefab));

                brain.SetTarget(null);
                brain.ConfigureTeamBehavior(expeditionEnemyAwarenessDistance,
                                            attackVerticalTolerance);
                brain.ConfigureNavigation(pathRequestManager);
                registry.Register(brain);

                // Each role gets a pair of points 1.5 units on either side of its spawn. Patrols
                // use the environment's axis, and other roles use a horizontal pair, so a unit at
                // (10, 5) gets (8.5, 5) and (11.5, 5).
                Vector2 patrolAxis = role == CampEnemyRole.Patrol
                    ? campEnvironment.GetPatrolAxis(marker.Position)
                    : Vector2.right;
                CampEnemyRole2D roleMarker = instance.GetComponent<CampEnemyRole2D>();
                // Reuses a role component that is already on the prefab, and adds one only when
                // none exists.
                if (roleMarker == null) roleMarker = instance.AddComponent<CampEnemyRole2D>();
                roleMarker.Configure(role, position - patrolAxis * 1.5f,
                                     position + patrolAxis * 1.5f);
            }
        }

        GameObject SelectCampEnemyPrefab(CampEnemyRole role, int index)
        {
            // ?: binds more loosely than ??, so an unassigned guard prefab falls back to the last
            // usable roster prefab and then to the regular prefab.
            GameObject regularPrefab = regularCampEnemyPrefab != null ? regularCampEnemyPrefab :
                enemyPrefabs?.FirstOrDefault(prefab => prefab != null);
            GameObject guardPrefab = guardCampEnemyPrefab != null ? guardCampEnemyPrefab :
                enemyPrefabs?.LastOrDefault(prefab => prefab != null) ??
                regularPrefab;
            // At a River Outpost the leader uses the guard prefab even when a boss prefab is
            // assigned. Other tiers use the boss prefab when it is set.
            if (role == CampEnemyRole.Boss)
            {
                bool riverOutpost = ExpeditionRunContext.ActiveCamp?.Tier ==
                    OrcCampTier.RiverOutpost;
                if (riverOutpost) return guardPrefab ?? regularPrefab;
                return bossCampEnemyPrefab != null ? bossCampEnemyPrefab : guardPrefab ?? regularPrefab;
            }
            // && binds tighter than ||, so this covers every Guard plus CampActivity markers at a
            // Warlord Hold whose overall marker index is a multiple of 3 (0, 3, 6 and so on).
            if (role == CampEnemyRole.Guard ||
                role == CampEnemyRole.CampActivity &&
                    ExpeditionRunContext.ActiveCamp?.Tier ==
                        OrcCampTier.WarlordHold && index % 3 == 0)
                return guardPrefab ?? regularPrefab;
            return regularPrefab ?? guardPrefab;
        }

        EnemyCombatRewardTier ResolveEnemyRewardTier(GameObject prefab)
        {
            // Roster fallback prefabs match neither reference and so are Regular. The boss prefab
            // is Warlord only at a Warlord Hold and Elite everywhere else.
            if (prefab != null && prefab == bossCampEnemyPrefab)
            {
                bool warlordHold = ExpeditionRunContext.ActiveCamp?.Tier ==
                    OrcCampTier.WarlordHold;
                return warlordHold ? EnemyCombatRewardTier.Warlord : EnemyCombatRewardTier.Elite;
            }
            if (prefab != null && prefab == guardCampEnemyPrefab)
                return EnemyCombatRewardTier.Elite;
            return EnemyCombatRewardTier.Regular;
        }

        static CampArchetype ResolveCampArchetype(OrcCampDefinition camp)
        {
            // Every tier other than the two listed, including Warlord Hold, builds a fortified
            // hold.
            return camp.Tier switch
            {
                OrcCampTier.RiverOutpost => CampArchetype.OpenOutpost,
                OrcCampTier.AshenCamp => CampArchetype.Stockade,
                _ => CampArchetype.FortifiedHold
            };
        }

        static int ResolveExpeditionGenerationSeed(OrcCampDefinition camp)
        {
            // A pending expedition for this same camp supplies its own random seed for the layout.
            // Any other case reuses the camp's terrain seed.
            PendingExpeditionState pending = CampaignSession.State.pendingExpedition;
            return pending != null && pending.campId == camp.CampId
                ? pending.randomSeed
                : camp.TerrainSeed;
        }

        static Sprite[] ResolveCampfireFrames(OrcCampDefinition camp)
        {
            // Takes the frames of the first animated prop, substituting an empty array when those
            // frames are null.
            OrcCampPropPlacement campfire = camp.EnvironmentProps
                .FirstOrDefault(candidate => candidate.IsAnimated);
            return campfire.AnimationFrames ?? Array.Empty<Sprite>();
        }

        static Sprite ResolveSupplySprite(OrcCampDefinition camp)
        {
            // Takes the first non-animated prop that has a sprite.
            OrcCampPropPlacement supplyMarker = camp.EnvironmentProps
                .FirstOrDefault(candidate => !candidate.IsAnimated &&
                                             candidate.Sprite != null);
            return supplyMarker.Sprite;
        }

        static NavigationObstacle2D CreateNavigationWalls(
            Transform parent, DynamicNavigationGrid2D navigationGrid)
        {
            // All three pieces sit at x = 13.5. The lower wall spans y 1.5 to 6.0, the gate 7.8 to
            // 9.2 and the upper wall 10.5 to 16.0. Only the gate is returned, and it is later
            // passed to the overlay.
            var root = new GameObject("Navigation Walls");
            root.transform.SetParent(parent, false);
            CreateNavigationWall(root.transform, navigationGrid,
                "Lower Wall", new Vector2(13.5f, 3.75f), new Vector2(1.0f, 4.5f),
                new Color(0.22f, 0.25f, 0.28f, 1));
            CreateNavigationWall(root.transform, navigationGrid,
                "Upper Wall", new Vector2(13.5f, 13.25f), new Vector2(1.0f, 5.5f),
                new Color(0.22f, 0.25f, 0.28f, 1));
            return CreateNavigationWall(root.transform, navigationGrid,
                "Dynamic Gate", new Vector2(13.5f, 8.5f), new Vector2(1.0f, 1.4f),
                new Color(0.44f, 0.29f, 0.16f, 1));
        }

        static NavigationObstacle2D CreateNavigationWall(
            Transform parent, DynamicNavigationGrid2D navigationGrid,
            string name, Vector2 position, Vector2 size, Color color)
        {
            var wall = new GameObject(name);
            wall.transform.SetParent(parent, false);
            // The world position is set after parenting, so the wall lands at the given
            // coordinates whatever the parent's transform is.
            wall.transform.position = position;
            var obstacle = wall.AddComponent<NavigationObstacle2D>();
            obstacle.Configure(navigationGrid, size);
            var visual = new GameObject("Visual", typeof(SpriteRenderer));
            visual.transform.SetParent(wall.transform, false);
            var renderer = visual.GetComponent<SpriteRenderer>();
            // The shared sprite is one world unit square, so in Sliced mode renderer.size equals
            // the obstacle size in world units. Sorting order 40 draws walls above the danger area
            // at 25.
            renderer.sprite = GetWallSprite();
            renderer.drawMode = SpriteDrawMode.Sliced;
            renderer.size = size;
            renderer.color = color;
            renderer.sortingOrder = 40;
            return obstacle;
        }

        static NavigationCostArea2D CreateDangerArea(
            Transform parent, DynamicNavigationGrid2D navigationGrid,
            Vector2 position, Vector2 size, float traversalCost)
        {
            var area = new GameObject("Dynamic Danger Area");
            area.transform.SetParent(parent, false);
            area.transform.position = position;
            var navigationArea = area.AddComponent<NavigationCostArea2D>();
            // Each axis is clamped to at least 0.1, and the same clamped size is used for both the
            // cost area and its visual.
            size = new Vector2(Mathf.Max(0.1f, size.x), Mathf.Max(0.1f, size.y));
            navigationArea.Configure(navigationGrid, size, traversalCost);

            var visual = new GameObject("Danger Visual", typeof(SpriteRenderer));
            visual.transform.SetParent(area.transform, false);
            var renderer = visual.GetComponent<SpriteRenderer>();
            renderer.sprite = GetWallSprite();
            renderer.drawMode = SpriteDrawMode.Sliced;
            renderer.size = size;
            // Translucent red, so units and terrain stay visible through the area.
            renderer.color = new Color(0.85f, 0.12f, 0.08f, 0.28f);
            renderer.sortingOrder = 25;
            return navigationArea;
        }

        static Sprite GetWallSprite()
        {
            if (runtimeWallSprite != null) return runtimeWallSprite;
            // Pixels per unit equals the texture width and the pivot is the centre, which makes
            // the sprite exactly 1x1 world unit, centred on its transform.
            Texture2D texture = Texture2D.whiteTexture;
            runtimeWallSprite = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), texture.width);
            runtimeWallSprite.name = "Runtime Combat Area";
            return runtimeWallSprite;
        }

        void CreateTerrain(Transform parent, int terrainSeed,
                           int width, int height)
        {
            // Thrown before any terrain object is made. Awake relies on this so that the later
            // palette use for the camp environment cannot see null.
            if (terrainVisualPalette == null)
            {
                throw new InvalidOperationException(
                    "TeamCombatSandbox has no terrain visual palette. Rebuild the scene before starting an expedition.");
            }
            var terrain = new GameObject("Dirt + Grass Terrain");
            terrain.transform.SetParent(parent, false);
            var renderer = terrain.AddComponent<ProceduralTerrainRenderer>();
            renderer.ConfigureVisualPalette(terrainVisualPalette);
            renderer.Width = width;
            renderer.Height = height;
            // A spacing of 1.0 puts tiles on the integer cells that the navigation rect and
            // boundaries assume. Snow is always off.
            renderer.Spacing = 1.0f;
            renderer.Seed = terrainSeed;
            renderer.EnableSnow = false;
            renderer.Generate();
        }

        static void CreateBoundaryColliders(Transform parent,
                                            int width, int height)
        {
            var boundaries = new GameObject("Arena Boundaries");
            boundaries.transform.SetParent(parent, false);
            // Each collider is 0.5 thick and lies just outside the map rect. The left one, centred
            // at -0.75, spans x -1.0 to -0.5. The right one, centred at width - 0.25, spans width
            // - 0.5 to width. The lengths add 1.0 so the corners overlap.
            CreateBoundary(boundaries.transform, "Left",
                           new Vector2(-0.75f, height * 0.5f - 0.5f),
                           new Vector2(0.5f, height + 1.0f));
            CreateBoundary(boundaries.transform, "Right",
                           new Vector2(width - 0.25f, height * 0.5f - 0.5f),
                           new Vector2(0.5f, height + 1.0f));
            CreateBoundary(boundaries.transform, "Bottom",
                           new Vector2(width * 0.5f - 0.5f, -0.75f),
                           new Vector2(width + 1.0f, 0.5f));
            CreateBoundary(boundaries.transform, "Top",
                           new Vector2(width * 0.5f - 0.5f, height - 0.25f),
                           new Vector2(width + 1.0f, 0.5f));
        }

        static void CreateBoundary(Transform parent, string name,
                                   Vector2 position, Vector2 size)
        {
            // The colliders have no Rigidbody2D and act only as static boundaries.
            var gameObject = new GameObject(name, typeof(BoxCollider2D));
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.position = position;
            gameObject.GetComponent<BoxCollider2D>().size = size;
        }

        static Camera CreateCamera(Vector2 startPosition,
                                   int mapWidth, int mapHeight,
                                   bool enableTacticalControls = true)
        {
            var cameraObject = new GameObject("Main Camera");
            // The MainCamera tag lets Camera.main find this camera.
            cameraObject.tag = "MainCamera";
            // z = -10 keeps the sprites at z = 0 between the 0.1 near and 100 far clip planes.
            cameraObject.transform.position = new Vector3(
                startPosition.x, startPosition.y, -10.0f);
            var camera = cameraObject.AddComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.1f, 0.12f, 0.085f, 1.0f);
            camera.orthographic = true;
            // An orthographic size of 8.25 shows 16.5 units vertically, slightly less than the
            // sandbox's 18-unit height.
            camera.orthographicSize = 8.25f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 100.0f;
            camera.allowMSAA = false;
            camera.allowHDR = false;
            cameraObject.AddComponent<AudioListener>();
            // The pixel-perfect component is always added, but Awake configures its pixels per
            // unit only in presentation mode.
            cameraObject.AddComponent<PixelPerfectPresentationCamera>();
            if (enableTacticalControls)
            {
                // The tactical camera is bounded by the same map rect as navigation and starts at
                // the given position.
                cameraObject.AddComponent<CombatTacticalCamera2D>()
                    .Configure(new Rect(-0.5f, -0.5f, mapWidth, mapHeight), startPosition);
            }
            return camera;
        }
    }
}
