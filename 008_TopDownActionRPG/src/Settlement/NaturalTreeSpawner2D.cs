/*
 * Founds a woodland once per campaign and then regrows single seedlings from the day cycle. Start
 * clears the scene's trees and, unless a campaign settlement or forest already exists, plants
 * until minimumInitialTreeCount is reached, using a seeded shuffle of eligible cells. After that,
 * each DayAdvanced event may plant one tree chosen at random among cells that are eligible and
 * pass the daily chance roll. IsEligible is the shared test for both paths, and RestoreTree
 * rebuilds saved trees through the same spawn method. The day-cycle subscription follows OnEnable,
 * OnDisable and Configure.
 */
using System.Collections.Generic;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Farming;
using TopDownActionRPG.World;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Gradually regrows small forest trees on open grass ground each
    /// simulated day while leaving a clearing around existing resources,
    /// buildings, deposits, and the already-greened settlement plot.
    /// </summary>
    [DefaultExecutionOrder(25)]
    [DisallowMultipleComponent]
    public sealed class NaturalTreeSpawner2D : MonoBehaviour
    {
        /// <summary>
        /// Size of the overlap buffer; an overlap query returns at most this many colliders.
        /// </summary>
        private const int OverlapCapacity = 32;

        [SerializeField]
        private ProceduralTerrainRenderer terrain;

        [SerializeField]
        private FarmDayCycle2D dayCycle;

        /// <summary>
        /// Rolled independently for each eligible cell every day. With 2000 eligible cells about
        /// three pass on average, but at most one tree is planted.
        /// </summary>
        [Header("Natural Regrowth")]
        [SerializeField]
        [Range(0f, 1f)]
        private float dailyChancePerCell = 0.0015f;

        /// <summary>
        /// Half-width, in cells scaled by terrain.Spacing, of the square kept free around existing
        /// trees; 2 cells at a spacing of 0.5 is 1 world unit each way.
        /// </summary>
        [SerializeField]
        [Min(1)]
        private int clearanceRadiusCells = 2;

        /// <summary>
        /// Border cells skipped by daily regrowth only; the founding scan covers the whole map.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int mapEdgeMarginCells = 2;

        /// <summary>
        /// The same square clearance, applied around mining deposits.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int miningDepositClearanceCells = 2;

        /// <summary>
        /// Founding target; 0 turns founding off.
        /// </summary>
        [SerializeField]
        [Min(0)]
        private int minimumInitialTreeCount = 30;

        /// <summary>
        /// Seeds both the founding shuffle and the position-based species choice.
        /// </summary>
        [SerializeField]
        private int initialPopulationSeed = 310726;

        [SerializeField]
        private GameObject smallTreePrefab;

        [SerializeField]
        private Transform treeParent;

        [SerializeField]
        private VillageWorkBoard2D workBoard;

        [SerializeField]
        private DynamicNavigationGrid2D navigationGrid;

        [SerializeField]
        private SettlementZoneMap2D zoneMap;

        [Tooltip("0 means no artificial cap; spacing and eligible forest cells remain the natural limit.")]
        [SerializeField]
        [Min(0)]
        private int maximumTreeCount;

        /// <summary>
        /// World-unit radius around the navigation grid's centre left empty at founding; it applies
        /// only when a grid is assigned and the radius is above zero.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float initialClearingRadius;

        private readonly Collider2D[] overlapResults = new Collider2D[OverlapCapacity];
        private ContactFilter2D overlapFilter;
        private TreeSpeciesCatalog speciesCatalog;

        /// <summary>
        /// The catalogue is loaded on first use and cached.
        /// </summary>
        private TreeSpeciesCatalog Species => speciesCatalog != null ? speciesCatalog : speciesCatalog = TreeSpeciesCatalog.Load();

        public int MaximumTreeCount => Mathf.Max(0, maximumTreeCount);

        /// <summary>
        /// The filter exists before the first eligibility query.
        /// </summary>
        private void Awake()
        {
            RebuildFilter();
        }

        private void OnEnable()
        {
            Subscribe();
        }

        private void Start()
        {
            // A fresh campaign owns and seeds every tree, deposit and support ledger
            // after scene load. Do not add a deferred full-object scan that can observe
            // an old scene's resources and destroy the replacement settlement.
            if (Campaign.CampaignSession.Settlement.initialized || Campaign.CampaignSession.Settlement.forestPopulationInitialized)
                return;
            // Only reached for a fresh campaign whose forest has not been founded, so the scene's
            // own trees are replaced.
            TreeResource2D[] sceneTrees = FindObjectsByType<TreeResource2D>();
            for (int i = 0; i < sceneTrees.Length; i++)
            {
                // Deactivated at once because Destroy only takes effect later.
                GameObject temporaryTree = sceneTrees[i].gameObject;
                temporaryTree.SetActive(false);
                Destroy(temporaryTree);
            }
            // Destroy is queued. Synchronize immediately so this founding scan is
            // not filtered by obstacle colliders from the previous scene.
            Physics2D.SyncTransforms();
            // Reset before founding, ahead of the IsEligible checks that query
            // HumanSettlementInfluence.Contains.
            HumanSettlementInfluence.Invalidate();
            EnsureInitialPopulation();
            // The flag keeps a later Start in the same campaign from founding the forest again.
            Campaign.CampaignSession.Settlement.forestPopulationInitialized = true;
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        public void Configure(
            ProceduralTerrainRenderer terrainRenderer,
            FarmDayCycle2D cycle,
            GameObject naturalSmallTreePrefab,
            Transform parent,
            VillageWorkBoard2D board,
            DynamicNavigationGrid2D grid,
            SettlementZoneMap2D settlementZones,
            float chancePerEligibleCell = 0.0015f,
            int treeClearanceCells = 2,
            int treeLimit = 0,
            int edgeMarginCells = 2,
            int mineClearanceCells = 2,
            int initialTreeCount = 30
        )
        {
            // Detaches from the old day cycle before the reference is replaced. Inputs are clamped
            // like the inspector limits. initialClearingRadius and the seed keep their serialized
            // values.
            Unsubscribe();
            terrain = terrainRenderer;
            dayCycle = cycle;
            smallTreePrefab = naturalSmallTreePrefab;
            treeParent = parent;
            workBoard = board;
            navigationGrid = grid;
            zoneMap = settlementZones;
            dailyChancePerCell = Mathf.Clamp01(chancePerEligibleCell);
            clearanceRadiusCells = Mathf.Max(1, treeClearanceCells);
            maximumTreeCount = Mathf.Max(0, treeLimit);
            mapEdgeMarginCells = Mathf.Max(0, edgeMarginCells);
            miningDepositClearanceCells = Mathf.Max(0, mineClearanceCells);
            minimumInitialTreeCount = Mathf.Max(0, initialTreeCount);
            RebuildFilter();
            Subscribe();
        }

        /// <summary>
        /// Reservoir sampling: the k-th cell that passes both checks replaces the selection with
        /// probability 1/k, so with three passing cells each has a 1/3 chance.
        /// </summary>
        private void HandleDayAdvanced(int completedDays)
        {
            if (terrain == null || smallTreePrefab == null)
                return;

            TreeResource2D[] sceneTrees = FindObjectsByType<TreeResource2D>();
            MiningDeposit2D[] sceneDeposits = FindObjectsByType<MiningDeposit2D>();
            // The cap counts every tree in the scene, restored and founding trees included.
            if (maximumTreeCount > 0 && sceneTrees.Length >= maximumTreeCount)
                return;

            Vector2Int selected = default;
            int eligibleCount = 0;
            int edgeMargin = Mathf.Max(0, mapEdgeMarginCells);
            for (int y = edgeMargin; y < terrain.Height - edgeMargin; y++)
            {
                for (int x = edgeMargin; x < terrain.Width - edgeMargin; x++)
                {
                    Vector2Int candidate = new Vector2Int(x, y);
                    if (!IsEligible(candidate, sceneTrees, sceneDeposits))
                        continue;

                    // The chance roll comes after eligibility, so only cells that pass both are
                    // counted.
                    if (Random.value >= dailyChancePerCell)
                        continue;

                    eligibleCount++;
                    if (Random.Range(0, eligibleCount) == 0)
                        selected = candidate;
                }
            }

            if (eligibleCount > 0)
                SpawnSmallTree(selected);
        }

        private void EnsureInitialPopulation()
        {
            if (terrain == null || smallTreePrefab == null || minimumInitialTreeCount <= 0)
                return;
            // Founding stops at once if the scene already holds enough trees.
            List<TreeResource2D> currentTrees = new List<TreeResource2D>(FindObjectsByType<TreeResource2D>());
            if (currentTrees.Count >= minimumInitialTreeCount)
                return;

            MiningDeposit2D[] sceneDeposits = FindObjectsByType<MiningDeposit2D>();
            var candidates = new List<Vector2Int>();
            for (int y = 0; y < terrain.Height; y++)
            for (int x = 0; x < terrain.Width; x++)
            {
                var cell = new Vector2Int(x, y);
                if (initialClearingRadius > 0f && navigationGrid != null)
                {
                    Vector2 center = terrain.GetLogicalCellCenter(cell);
                    if (Vector2.Distance(center, navigationGrid.WorldBounds.center) < initialClearingRadius)
                        continue;
                }
                // Candidates are tested against the trees present before founding; each is tested
                // again below as new trees take up space.
                if (IsEligible(cell, currentTrees, sceneDeposits))
                    candidates.Add(cell);
            }

            // A local deterministic Fisher-Yates keeps the woodland founding identical
            // without consuming the ambient UnityEngine.Random stream.
            var deterministic = new System.Random(initialPopulationSeed);
            // Fisher-Yates shuffle over the candidate list with the seeded generator.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int j = deterministic.Next(i + 1);
                (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
            }

            foreach (var cell in candidates)
            {
                if (currentTrees.Count >= minimumInitialTreeCount)
                    return;
                // An earlier planting may now lie within clearance range of this cell.
                if (!IsEligible(cell, currentTrees, sceneDeposits))
                    continue;
                TreeResource2D tree = SpawnSmallTree(cell);
                if (tree != null)
                {
                    // Shuffle stages so repeated runs don't visually synchronize.
                    tree.BeginAtStage(currentTrees.Count % 3);
                    // One-based, two-digit numbering, e.g. "Initial Woodland Tree 05".
                    tree.gameObject.name = $"Initial Woodland Tree {currentTrees.Count + 1:00}";
                    currentTrees.Add(tree);
                }
            }
        }

        /// <summary>Restore authored persisted woodland; not a new natural planting.</summary>
        public TreeResource2D RestoreTree(
            Vector2 position,
            int stageIndex,
            int stageStartedDay,
            bool standing,
            int felledDay,
            string instanceId = null,
            int playerChopActionsCompleted = 0,
            string definitionId = null)
        {
            // Restoring resolves the species from definitionId instead of from position. The
            // result is null when no prefab is found or the prefab lacks a TreeResource2D.
            TreeResource2D tree = SpawnSmallTreeAt(position, definitionId, restoring: true);
            tree?.RestoreIdentity(instanceId);
            tree?.RestoreState(stageIndex, stageStartedDay, standing, felledDay, playerChopActionsCompleted);
            return tree;
        }

        private bool IsEligible(
            Vector2Int cell,
            IReadOnlyList<TreeResource2D> trees,
            MiningDeposit2D[] deposits
        )
        {
            // Requires green grass, no water, no settlement influence and a walkable navigation
            // cell when a grid is set, then clearance and blocker checks.
            if (!terrain.IsGreenGrassCell(cell))
                return false;

            Vector2 center = terrain.GetLogicalCellCenter(cell);
            if (WaterFootprint.Contains(center))
                return false;
            // No tree may silently occupy buildable footprints elsewhere in the public
            // settlement band, not only inside the continuous Settlement zone.
            if (HumanSettlementInfluence.Contains(center))
                return false;

            if (navigationGrid != null)
            {
                if (!navigationGrid.TryWorldToIndex(center, out int index) || !navigationGrid.IsWalkable(index))
                    return false;
            }

            // The test uses a square, not a circle, so a tree offset by radius on both axes still
            // blocks the cell.
            float radius = clearanceRadiusCells * terrain.Spacing;
            foreach (TreeResource2D tree in trees)
            {
                if (tree == null)
                    continue;
                Vector2 offset = (Vector2)tree.transform.position - center;
                if (Mathf.Abs(offset.x) <= radius && Mathf.Abs(offset.y) <= radius)
                    return false;
            }

            float depositRadius = miningDepositClearanceCells * terrain.Spacing;
            foreach (MiningDeposit2D deposit in deposits)
            {
                if (deposit == null)
                    continue;
                Vector2 offset = (Vector2)deposit.transform.position - center;
                if (Mathf.Abs(offset.x) <= depositRadius && Mathf.Abs(offset.y) <= depositRadius)
                    return false;
            }

            // Searches all layers, triggers included, within 0.32 world units; any collider under
            // a BuildPlacementBlocker2D rules the cell out.
            int overlapCount = Physics2D.OverlapCircle(center, 0.32f, overlapFilter, overlapResults);
            for (int i = 0; i < overlapCount; i++)
            {
                Collider2D overlap = overlapResults[i];
                if (overlap != null && overlap.GetComponentInParent<BuildPlacementBlocker2D>() != null)
                    return false;
            }

            return true;
        }

        private TreeResource2D SpawnSmallTree(Vector2Int cell)
        {
            return SpawnSmallTreeAt(terrain.GetLogicalCellCenter(cell));
        }

        private TreeResource2D SpawnSmallTreeAt(Vector2 position, string definitionId = null, bool restoring = false)
        {
            // Without a catalogue or a species seedling, the serialized small tree prefab is used.
            ForestSpecies species = restoring ? Species?.Resolve(definitionId) : Species?.Select(position, initialPopulationSeed);
            GameObject source = species?.seedling != null ? species.seedling : smallTreePrefab;
            if (source == null)
                return null;
            GameObject instance = Instantiate(
                source,
                position,
                Quaternion.identity,
                treeParent != null ? treeParent : transform
            );
            // Named with "oak" when there is no species and day 1 when there is no day cycle.
            instance.name = $"Naturally Grown {species?.id ?? "oak"} D{dayCycle?.CurrentDay ?? 1}";

            var tree = instance.GetComponent<TreeResource2D>();
            if (tree == null)
            {
                // A prefab without TreeResource2D is removed and yields null.
                Destroy(instance);
                return null;
            }

            tree.ConfigureDayCycle(dayCycle);
            // Every spawn starts at stage 0; founding and restoring set the real stage afterwards.
            tree.BeginAtStage(0);
            TreeDefinition definition = tree.Definition;

            NavigationObstacle2D obstacle = instance.GetComponent<NavigationObstacle2D>();
            // The obstacle takes its size from the definition's trunk collider and is skipped
            // without a definition.
            if (obstacle != null && definition != null)
                obstacle.Configure(navigationGrid, definition.TrunkColliderSize);

            var provider = instance.GetComponent<TreeWorkProvider2D>();
            provider?.Configure(tree, workBoard, navigationGrid, null, 60f);

            return tree;
        }

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription when both OnEnable and
        /// Configure subscribe.
        /// </summary>
        private void Subscribe()
        {
            if (!isActiveAndEnabled || dayCycle == null)
                return;

            dayCycle.DayAdvanced -= HandleDayAdvanced;
            dayCycle.DayAdvanced += HandleDayAdvanced;
        }

        private void Unsubscribe()
        {
            if (dayCycle != null)
                dayCycle.DayAdvanced -= HandleDayAdvanced;
        }

        /// <summary>
        /// All layers and trigger colliders are included, so trigger-only placement blockers are
        /// still found.
        /// </summary>
        private void RebuildFilter()
        {
            overlapFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = ~0,
                useTriggers = true,
            };
        }
    }
}
