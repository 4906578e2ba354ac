/*
 * Builds the entire siege battle in code during Awake. It validates the configured prefabs, seeds
 * campaign siege state, lays out terrain, forest and boundaries, and creates the shared gameplay
 * services: unit registry, navigation grid, path manager and engagement slots. It then places
 * barrier lines, spawns defender squads from the campaign rosters and enemy waves, and wires the
 * combat director, battle flow, camera, squad commands and overlay. Order matters: the grid exists
 * before blockers and barriers are given it, units need the registry and paths, and the flow is
 * configured only after waves and structures exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Buildings.Fences;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Combat.Commands;
using TopDownActionRPG.Items;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.World;
using UnityEngine;

namespace TopDownActionRPG.Siege
{
    /// <summary>
    /// Builds the complete siege battle objects after Unity has deserialized their prefab references.
    /// Execution order prevents ordinary actor Awake methods from registering in an empty scene.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    public sealed class SiegeBattleBootstrap2D : MonoBehaviour
    {
        const int MapWidth = 32;
        const int MapHeight = 16;
        const int WaveCount = 3;
        /// <summary>
        /// Passed to the flow and also used to draw the breach line.
        /// </summary>
        const float BreachX = 30f;

        [SerializeField] GameObject[] fallbackAllyPrefabs = Array.Empty<GameObject>();
        [SerializeField] GameObject[] enemyPrefabs = Array.Empty<GameObject>();
        /// <summary>
        /// ValidateContent requires exactly five entries, and CreateDefenseLines uses indices 1, 3
        /// and 4.
        /// </summary>
        [SerializeField] GameObject[] barrierPrefabs = Array.Empty<GameObject>();
        [SerializeField] GameObject[] treePrefabs = Array.Empty<GameObject>();
        [SerializeField] TerrainVisualPalette terrainPalette;
        [SerializeField] CampaignUnitCatalog unitCatalog;
        [SerializeField] Font uiFont;
        /// <summary>
        /// Guards Awake so the scene is built only once.
        /// </summary>
        bool initialized;

        /// <summary>
        /// Each count reports 0 when its array is null.
        /// </summary>
        public int AllyPrefabCount { get { return fallbackAllyPrefabs?.Length ?? 0; } }
        public int EnemyPrefabCount { get { return enemyPrefabs?.Length ?? 0; } }
        public int BarrierPrefabCount { get { return barrierPrefabs?.Length ?? 0; } }
        public int TreePrefabCount { get { return treePrefabs?.Length ?? 0; } }
        public TerrainVisualPalette TerrainPalette { get { return terrainPalette; } }
        public CampaignUnitCatalog UnitCatalog { get { return unitCatalog; } }

        public void Configure(GameObject[] allies, GameObject[] enemies, GameObject[] barriers,
            GameObject[] trees, TerrainVisualPalette terrain, CampaignUnitCatalog catalog, Font font)
        {
            // Null arguments become empty arrays, so the Length checks and counts never see null.
            // The values take effect only if set before Awake builds the scene.
            fallbackAllyPrefabs = allies ?? Array.Empty<GameObject>();
            enemyPrefabs = enemies ?? Array.Empty<GameObject>();
            barrierPrefabs = barriers ?? Array.Empty<GameObject>();
            treePrefabs = trees ?? Array.Empty<GameObject>();
            terrainPalette = terrain;
            unitCatalog = catalog;
            uiFont = font;
        }

        void Awake()
        {
            if (initialized) return;
            initialized = true;
            // Runs before any object is created, so incomplete content throws without leaving a
            // half-built scene.
            ValidateContent();
            // Must run before SpawnDefenders, which reads the squad rosters from CampaignSession.
            PrepareCampaign();

            GameObject world = new GameObject("World"); CreateTerrain(world.transform); CreateForestVisuals(world.transform);

            GameObject gameplay = new GameObject("Gameplay");
            CombatUnitRegistry2D registry = gameplay.AddComponent<CombatUnitRegistry2D>();
            registry.Configure(2.5f);
            var grid = gameplay.AddComponent<DynamicNavigationGrid2D>();
            // The rect starts at -0.5 with a size of 32 by 16, so it covers cells centred on x 0
            // to 31 and y 0 to 15.
            grid.Configure(new Rect(-0.5f, -0.5f, MapWidth, MapHeight), 0.5f, 0.32f);
            var paths = gameplay.AddComponent<PathRequestManager2D>();
            paths.Configure(grid, registry, 4);
            paths.ConfigureDynamicCosts(0.2f, 1.4f, 1.2f, 0.85f, 0.7f);
            var engagement = gameplay.AddComponent<EngagementSlotSystem2D>();
            engagement.Configure(0.82f, 0.55f, 0.42f, 0.4f);
            // Blockers and defense lines come after the grid because they are configured against
            // it.
            CreateForestBlockers(world.transform, grid);
            var structures = CreateDefenseLines(world.transform, grid);
            CreateBreachMarker(world.transform);

            GameObject actors = new GameObject("Actors");
            actors.transform.SetParent(gameplay.transform, false);
            GameObject defenders = new GameObject("Defenders"); defenders.transform.SetParent(actors.transform, false);
            GameObject enemies = new GameObject("Enemy Waves"); enemies.transform.SetParent(actors.transform, false);
            bool selectedSquadCanFight = SpawnDefenders(defenders.transform, registry, paths);
            var waves = SpawnEnemyWaves(enemies.transform, registry, paths);
            var director = gameplay.AddComponent<TeamCombatDirector2D>();
            director.ConfigureServices(registry, engagement, paths);
            director.Configure(0.18f, 2.25f, 5f, 2, 0.9f, 0.85f);
            // Refreshes once after all wave-0 units and defenders exist.
            director.ForceRefresh();
            var flow = gameplay.AddComponent<SiegeBattleFlow2D>();
            // Receives the inactive later waves and the barrier list that the agents will search.
            flow.Configure(director, registry, waves, structures, BreachX);

            Camera camera = CreateCamera();
            var commands = gameplay.AddComponent<CombatSquadCommandController2D>();
            commands.Configure(registry, director, grid, camera, 2);
            // Selects the expedition squad (0) when it has members, otherwise the reserve squad
            // (1).
            commands.SelectSquad(selectedSquadCanFight ? 0 : 1);

            GameObject overlayObject = new GameObject("Siege Battle Overlay");
            overlayObject.AddComponent<SiegeBattleOverlay2D>().Configure(flow, director, commands, uiFont);
            camera.gameObject.AddComponent<AudioListener>();
        }

        void ValidateContent()
        {
            // Any failure throws InvalidOperationException, aborting Awake before the scene is
            // built.
            if (fallbackAllyPrefabs.Length == 0 || enemyPrefabs.Length == 0 || barrierPrefabs.Length != 5 ||
                treePrefabs.Length == 0 || terrainPalette == null || unitCatalog == null)
                throw new InvalidOperationException(
                    "SiegePassSandbox content is incomplete. Rebuild the scene with SiegePassSandboxBuilder.");
            foreach (GameObject barrier in barrierPrefabs)
            {
                // Each barrier needs both the connection and defense-health components that
                // CreateDefenseLines fetches without null checks.
                if (barrier == null || barrier.GetComponent<ConnectableBarrier2D>() == null ||
                    barrier.GetComponent<DefenseStructure2D>() == null)
                    throw new InvalidOperationException(
                        "Every siege barrier prefab must have connection, collision, and defense-health components.");
            }
        }

        void PrepareCampaign()
        {
            CampaignSession.ConfigureUnitCatalog(unitCatalog);
            CampaignSession.EnsureInitialized(Array.Empty<InitialItemStack>());
            CampaignState state = CampaignSession.State;
            // Creates the siege state if the campaign has none yet.
            SiegeCampaignState siege = state.siege ?? (state.siege = new SiegeCampaignState());
            if (!siege.inProgress)
            {
                // These defaults make the scene a standalone tactical test without overwriting
                // an already-scheduled campaign battle.
                siege.pendingRetaliationTier = 1;
                // Existing campaign progress is kept when it is higher than 1.
                siege.deepestClearedTier = Mathf.Max(1, siege.deepestClearedTier);
                siege.nextSiegeDay = Mathf.Max(1, CampaignSession.Settlement.day);
                // Because nextSiegeDay is already at least the current day, the Max picks it. For
                // example, day 0 gives nextSiegeDay 1 and the siege begins on day 1.
                CampaignSession.BeginSiege(Mathf.Max(CampaignSession.Settlement.day, siege.nextSiegeDay), null);
            }
        }

        void CreateTerrain(Transform parent)
        {
            GameObject terrainObject = new GameObject("Road Terrain"); terrainObject.transform.SetParent(parent, false);
            ProceduralTerrainRenderer terrain = terrainObject.AddComponent<ProceduralTerrainRenderer>();
            terrain.ConfigureVisualPalette(terrainPalette); terrain.Width = MapWidth; terrain.Height = MapHeight;
            // The fixed seed produces identical terrain on every run.
            terrain.Spacing = 1f; terrain.Seed = 8272026; terrain.EnableSnow = false; terrain.Generate();
        }

        void CreateForestVisuals(Transform parent)
        {
            Transform visuals = new GameObject("Dense Forest Visuals").transform;
            visuals.SetParent(parent, false);
            // Uses the first SpriteRenderer found in each tree prefab, including inactive ones,
            // and drops prefabs without one or without a sprite.
            SpriteRenderer[] sources = treePrefabs.Where(value => value != null)
                .Select(value => value.GetComponentInChildren<SpriteRenderer>(true))
                .Where(value => value != null && value.sprite != null).ToArray();
            // Same seed as the terrain, so the forest layout is also repeatable.
            System.Random random = new System.Random(8272026);
            // Three staggered rows per band build a visual canopy.
            for (int band = 0; band < 2; band++)
            for (int row = 0; row < 3; row++)
            for (int column = 0; column < 34; column++)
            {
                // 2 bands times 3 rows times 34 columns gives 204 trees.
                SpriteRenderer source = sources[random.Next(0, sources.Length)];
                // Columns are 0.96 apart from -0.5 to about 31.2, with up to ±0.16 jitter.
                float x = column * 0.96f - 0.5f + (float)(random.NextDouble() - 0.5) * 0.32f;
                // Band 0 spans y of about 0.35 to 2.11 and band 1 about 13.15 to 14.91, each with
                // up to ±0.14 jitter.
                float y = (band == 0 ? 0.35f : 13.15f) + row * 0.88f + (float)(random.NextDouble() - 0.5) * 0.28f;
                GameObject treeObject = new GameObject($"Forest Tree {band}-{row}-{column}");
                treeObject.transform.SetParent(visuals, false);
                treeObject.transform.position = new Vector3(x, y, 0f);
                SpriteRenderer copy = treeObject.AddComponent<SpriteRenderer>();
                copy.sprite = source.sprite; copy.sharedMaterial = source.sharedMaterial;
                copy.color = source.color; copy.flipX = random.Next(0, 2) == 0;
                copy.sortingLayerID = source.sortingLayerID;
                // Lower trees draw in front. For example, y 0.35 gives 396 and y 14.91 gives 251.
                copy.sortingOrder = 400 - Mathf.RoundToInt(y * 10f);
            }
        }

        static void CreateForestBlockers(Transform parent, DynamicNavigationGrid2D navigation)
        {
            // The two 32 by 3.5 boxes span y -0.5 to 3.0 and 12.5 to 16.0, leaving the y 3.0 to
            // 12.5 corridor open, the same span as the breach line.
            CreateBoundary(parent, navigation, "Lower Dense Forest Boundary", new Vector2(15.5f, 1.25f), new Vector2(32f, 3.5f));
            CreateBoundary(parent, navigation, "Upper Dense Forest Boundary", new Vector2(15.5f, 14.25f), new Vector2(32f, 3.5f));
        }

        static void CreateBoundary(Transform parent, DynamicNavigationGrid2D navigation, string name, Vector2 position, Vector2 size)
        {
            GameObject boundaryObject = new GameObject(name); boundaryObject.transform.SetParent(parent, false);
            boundaryObject.transform.position = position;
            // Each boundary gets a collider, a build blocker and a navigation obstacle of the same
            // size.
            boundaryObject.AddComponent<BoxCollider2D>().size = size;
            boundaryObject.AddComponent<BuildPlacementBlocker2D>();
            boundaryObject.AddComponent<NavigationObstacle2D>().Configure(navigation, size);
        }

        List<DefenseStructure2D> CreateDefenseLines(Transform parent, DynamicNavigationGrid2D navigation)
        {
            Transform roots = new GameObject("Village Defense Lines").transform; roots.SetParent(parent, false);
            List<DefenseStructure2D> structures = new List<DefenseStructure2D>();
            // Three columns of barriers at x 25, 26.5 and 28, each with 9 rows at y 4 to 12, give
            // 27 structures.
            int[] prefabIndices = { 1, 3, 4 };
            float[] xPositions = { 25.0f, 26.5f, 28.0f };
            for (int lane = 0; lane < prefabIndices.Length; lane++)
            for (int row = 0; row < 9; row++)
            {
                GameObject barrier = Instantiate(barrierPrefabs[prefabIndices[lane]], new Vector3(xPositions[lane], 4f + row, 0f), Quaternion.identity, roots);
                barrier.name = $"Defense {lane + 1}-{row + 1} " + barrierPrefabs[prefabIndices[lane]].name;
                barrier.GetComponent<ConnectableBarrier2D>().ApplyMask(5, navigation, 0, 1f);
                // The list is ordered column by column and is shared by the flow and every assault
                // agent.
                structures.Add(barrier.GetComponent<DefenseStructure2D>());
            }
            return structures;
        }

        bool SpawnDefenders(Transform parent, CombatUnitRegistry2D registry, PathRequestManager2D paths)
        {
            IReadOnlyList<CampaignUnitState> expedition = CampaignSession.GetSiegeExpeditionSquad();
            IReadOnlyList<CampaignUnitState> reserve = CampaignSession.GetSiegeReserveSquad();
            // The expedition squad is squad 0 starting at (19.5, 5.5) in 2 columns. The reserve
            // squad is squad 1 starting at (23.5, 5.5) in 4 columns.
            SpawnDefenderSquad(parent, registry, paths, expedition, 0, new Vector2(19.5f, 5.5f), 2);
            SpawnDefenderSquad(parent, registry, paths, reserve, 1, new Vector2(23.5f, 5.5f), 4);
            // An empty expedition makes Awake select the reserve squad instead.
            return expedition.Count > 0;
        }

        void SpawnDefenderSquad(Transform parent, CombatUnitRegistry2D registry,
            PathRequestManager2D paths, IReadOnlyList<CampaignUnitState> roster, int squadId,
            Vector2 origin, int columns)
        {
            // Clamped to at least 1 so the modulo and division below never use zero.
            int width = Mathf.Max(1, columns);
            for (int index = 0; index < roster.Count; index++)
            {
                CampaignUnitState state = roster[index];
                CampaignUnitArchetypeDefinition definition = CampaignSession.GetUnitDefinition(state.archetypeId);
                // Skipped units still consume their index, leaving a gap in the formation.
                if (definition == null || definition.CombatPrefab == null) continue;
                // For example, index 5 with width 2 offsets by (1.1, 3.0), so from (19.5, 5.5) the
                // unit lands at (20.6, 8.5).
                Vector2 position = origin + new Vector2((index % width) * 1.1f, (index / width) * 1.5f);
                GameObject unit = SpawnCombatUnit(definition.CombatPrefab, position, parent, CombatFaction.Player, registry, paths, true);
                CampaignBattleUnit2D bridge = unit.GetComponent<CampaignBattleUnit2D>();
                // Existing bridge and squad components on the prefab are reused; they are added
                // only when missing.
                if (bridge == null) bridge = unit.AddComponent<CampaignBattleUnit2D>();
                bridge.Configure(state, definition);
                CombatSquadMember2D member = unit.GetComponent<CombatSquadMember2D>();
                if (member == null) member = unit.AddComponent<CombatSquadMember2D>();
                member.Configure(squadId);
            }
        }

        GameObject[] SpawnEnemyWaves(Transform parent, CombatUnitRegistry2D registry, PathRequestManager2D paths)
        {
            GameObject[] waves = new GameObject[WaveCount];
            for (int wave = 0; wave < WaveCount; wave++)
            {
                GameObject waveRoot = new GameObject($"Wave {wave + 1}"); waveRoot.transform.SetParent(parent, false);
                // Only wave 0 starts active and registered. Later waves are created inactive and
                // handed to the flow.
                waveRoot.SetActive(wave == 0); waves[wave] = waveRoot;
                for (int index = 0; index < enemyPrefabs.Length; index++)
                {
                    // Each enemy prefab gets its own y: 5, 6.85, 8.7 and so on. Waves start at x
                    // 3.5, 3.15 and 2.8.
                    float distribution = 5f + index * 1.85f;
                    var enemy = SpawnCombatUnit(enemyPrefabs[index], new Vector2(3.5f - wave * 0.35f, distribution),
                        waveRoot.transform, CombatFaction.Enemy, registry, paths, wave == 0);
                    // Every enemy in every wave gets an assault agent, which resolves its own
                    // references.
                    enemy.AddComponent<SiegeAssaultAgent2D>();
                }
            }
            return waves;
        }

        static GameObject SpawnCombatUnit(GameObject prefab, Vector2 position, Transform parent,
            CombatFaction expectedFaction, CombatUnitRegistry2D registry, PathRequestManager2D paths,
            bool registerNow)
        {
            GameObject unit = Instantiate(prefab, position, Quaternion.identity, parent);
            UnitDefense2D defense = unit.GetComponent<UnitDefense2D>();
            SimpleMeleeBrain2D brain = unit.GetComponent<SimpleMeleeBrain2D>();
            // Rejects prefabs missing defense or brain, or whose faction differs from the side
            // they are spawned for.
            if (defense == null || brain == null || defense.Faction != expectedFaction)
                throw new InvalidOperationException($"{prefab.name} is not a valid {expectedFaction} unit.");
            brain.SetTarget(null); brain.ConfigureTeamBehavior(40f, 0.65f); brain.ConfigureNavigation(paths);
            // Units in later waves are instantiated now but not registered.
            if (registerNow) registry.Register(brain);
            return unit;
        }

        static void CreateBreachMarker(Transform parent)
        {
            GameObject marker = new GameObject("Village Breach Line"); marker.transform.SetParent(parent, false);
            LineRenderer line = marker.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.SetPosition(0, new Vector3(BreachX, 3f, 0f));
            line.SetPosition(1, new Vector3(BreachX, 12.5f, 0f));
            line.startWidth = 0.08f; line.endWidth = 0.08f;
            // Creates a material at runtime from the built-in sprite shader.
            line.material = new Material(Shader.Find("Sprites/Default"));
            line.startColor = new Color(0.85f, 0.18f, 0.12f, 0.9f); line.endColor = line.startColor;
            line.sortingOrder = 850;
        }

        static Camera CreateCamera()
        {
            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            // Centres the camera at (15.5, 8) over the map. An orthographic size of 9 shows 18
            // units vertically, slightly more than the map height.
            cameraObject.transform.position = new Vector3(MapWidth / 2f - 0.5f, MapHeight / 2f, -10f);
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.08f, 0.11f, 0.055f);
            camera.orthographic = true; camera.orthographicSize = 9f;
            camera.allowHDR = false; camera.allowMSAA = false;
            return camera;
        }
    }
}
