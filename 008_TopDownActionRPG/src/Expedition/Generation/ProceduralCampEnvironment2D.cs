/*
 * Generates a camp under a single child object: Build removes the previous child, asks
 * CampLayoutGenerator for a layout from the map settings, archetype and seed, and then creates
 * ground and road tiles, fence pieces, sprite props and, optionally, enemy instances. The
 * resulting layout is kept in currentLayout and answers the public queries for world bounds, the
 * player entry position and the patrol axis. Two grid mappings are used: cells map to their
 * centers and lattice nodes, which are wall endpoints, map to cell corners, both offset by
 * latticeOrigin and scaled by cellSize. SetArchetype and SetSeed rebuild immediately, while the
 * Configure methods only store values for the next Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Buildings.Fences;
using TopDownActionRPG.Combat;
using UnityEngine;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.Expedition.Generation
{
    /// <summary>
    /// Sibling presentation component. It creates and clears only fixed-name children under itself.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ProceduralCampEnvironment2D : MonoBehaviour
    {
        /// <summary>
        /// ClearGenerated finds the previous build by this exact name, so every generated object
        /// must live under it.
        /// </summary>
        private const string GeneratedRootName = "Generated Camp";
        /// <summary>
        /// Each yard tile takes one of these two orders; roads sort just above plain ground, and
        /// both sort far below props.
        /// </summary>
        private const int CampGroundSortingOrder = -9900;
        private const int CampRoadSortingOrder = -9890;

        [Header("Generation")]
        [SerializeField] private CampArchetype archetype;
        [SerializeField] private int seed = 12;
        /// <summary>
        /// These minimums match the clamps in ConfigureMapSize and ConfigureMap.
        /// </summary>
        [SerializeField, Min(34)] private int mapWidth = 80;
        [SerializeField, Min(26)] private int mapHeight = 56;
        [SerializeField, Min(2)] private int campMargin = 12;
        [SerializeField, Min(4)] private int playerAssemblyDistance = 9;
        [SerializeField, Min(0.25f)] private float cellSize = 1f;
        /// <summary>
        /// With the default origin and a cellSize of 1, cell (0,0) centers at world (0,0) and node
        /// (0,0) lands at (-0.5,-0.5).
        /// </summary>
        [SerializeField] private Vector2 latticeOrigin = new Vector2(-0.5f, -0.5f);

        [Header("Authored Assets")]
        [SerializeField] private GameObject fencePrefab;
        [SerializeField] private Sprite[] campGroundSprites = Array.Empty<Sprite>();
        [SerializeField] private Sprite[] campfireFrames = Array.Empty<Sprite>();
        [SerializeField] private Sprite suppliesSprite;
        [SerializeField] private Sprite largeTentSprite;
        [SerializeField] private Sprite smallTentSprite;
        [SerializeField] private GameObject regularOrcPrefab;
        [SerializeField] private GameObject guardOrcPrefab;
        [SerializeField] private GameObject bossOrcPrefab;

        [Header("Scene Services")]
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        [SerializeField] private bool spawnEnemyPreview = true;

        private CampLayout currentLayout;
        /// <summary>
        /// Lets Start skip its build when Build, SetArchetype or SetSeed already ran.
        /// </summary>
        private bool hasBuilt;

        public CampArchetype Archetype => archetype;
        public int Seed => seed;
        public CampLayout CurrentLayout => currentLayout;
        public Vector2 CellToWorldPosition(GridPoint point) => CellToWorld(point);

        public bool TryGetPlayerAssemblyPosition(out Vector2 position)
        {
            // A null layout also yields a null marker, so the method reports false before the
            // first build.
            CampMarker marker = currentLayout?.Markers.FirstOrDefault(candidate =>
                candidate.Kind == MarkerKind.PlayerEntry);
            if (marker == null)
            {
                position = default;
                return false;
            }

            position = CellToWorld(marker.Position);
            return true;
        }

        public Vector2 GetPatrolAxis(GridPoint point)
        {
            // This guard matters because GetBoundaryTangent calls First, which throws on an empty
            // boundary.
            if (currentLayout == null || currentLayout.OuterBoundary.Count == 0)
            {
                return Vector2.up;
            }

            return GetBoundaryTangent(currentLayout, point);
        }

        /// <summary>
        /// Measures the playable camp map and its generated barrier, not scene-wide UI or helper markers.
        /// </summary>
        public bool TryGetWorldBounds(out Bounds bounds)
        {
            if (currentLayout == null)
            {
                bounds = default;
                return false;
            }

            using IEnumerator<Vector2> points = currentLayout.Yard
                .Select(CellToWorld)
                .Concat(currentLayout.Walls.SelectMany(edge => new[]
                {
                    NodeToWorld(edge.A),
                    NodeToWorld(edge.B)
                }))
                .Concat(currentLayout.Markers
                    .Where(marker => marker.Kind != MarkerKind.PlayerEntry)
                    .Select(marker => CellToWorld(marker.Position)))
                .GetEnumerator();
            // The points are yard cell centers, wall endpoints and every marker except the player
            // entry, so the assembly position does not widen the bounds; an empty set reports no
            // bounds.
            if (!points.MoveNext())
            {
                bounds = default;
                return false;
            }

            Vector2 min = points.Current;
            Vector2 max = points.Current;
            while (points.MoveNext())
            {
                min = Vector2.Min(min, points.Current);
                max = Vector2.Max(max, points.Current);
            }

            // One extra cellSize gives half a cell of margin on each side; yard centers spanning x
            // 0 to 9 produce a width of 10.
            bounds = new Bounds((min + max) * 0.5f, (max - min) + Vector2.one * cellSize);
            return true;
        }

        private void Start()
        {
            if (!hasBuilt)
            {
                // Builds once on start unless a build already happened.
                Build();
            }
        }

        public void Configure(
            CampArchetype campArchetype,
            int generationSeed,
            GameObject barrierPrefab,
            DynamicNavigationGrid2D grid,
            Sprite[] groundSprites,
            Sprite[] fireFrames,
            Sprite supplySprite,
            Sprite largeTent,
            Sprite smallTent,
            GameObject regularOrc,
            GameObject guardOrc,
            GameObject bossOrc)
        {
            archetype = campArchetype;
            seed = generationSeed;
            fencePrefab = barrierPrefab;
            navigationGrid = grid;
            // Null sprite arrays become empty ones, so the length checks in CreateCampGround and
            // CreateCampProps still work.
            campGroundSprites = groundSprites ?? Array.Empty<Sprite>();
            campfireFrames = fireFrames ?? Array.Empty<Sprite>();
            suppliesSprite = supplySprite;
            largeTentSprite = largeTent;
            smallTentSprite = smallTent;
            regularOrcPrefab = regularOrc;
            guardOrcPrefab = guardOrc;
            bossOrcPrefab = bossOrc;
        }

        public void ConfigureMapSize(int width, int height)
        {
            // Same floors as the serialized Min attributes, so runtime values can never go below
            // the editor limits.
            mapWidth = Mathf.Max(34, width);
            mapHeight = Mathf.Max(26, height);
        }

        public void ConfigureMap(
            int width,
            int height,
            int minimumCampMargin,
            int assemblyDistance)
        {
            mapWidth = Mathf.Max(34, width);
            mapHeight = Mathf.Max(26, height);
            campMargin = Mathf.Max(2, minimumCampMargin);
            playerAssemblyDistance = Mathf.Max(4, assemblyDistance);
        }

        public void SetSpawnEnemyPreview(bool value)
        {
            spawnEnemyPreview = value;
        }

        public void SetArchetype(CampArchetype value)
        {
            archetype = value;
            // Regenerates at once; the sandbox relies on this before reframing its camera.
            Build();
        }

        public void SetSeed(int value)
        {
            seed = value;
            Build();
        }

        [ContextMenu("Rebuild Generated Camp")]
        public void Build()
        {
            // The old child is cleared before generating, so repeated builds never stack camps.
            ClearGenerated();
            CampLayoutGenerator generator = new CampLayoutGenerator();
            // The gate width is fixed at 2 here and cannot be configured.
            currentLayout = generator.Generate(new CampGenerationSettings
            {
                Width = mapWidth,
                Height = mapHeight,
                Margin = campMargin,
                PlayerAssemblyDistance = playerAssemblyDistance,
                MainGateWidth = 2
            }, archetype, seed);
            GameObject container = new GameObject(GeneratedRootName);
            container.transform.SetParent(transform, false);

            CreateCampGround(container.transform, currentLayout);
            // Throws if the fence prefab is unusable; the ground tiles already created stay under
            // the container and hasBuilt is not set.
            CreateFenceTiles(container.transform, currentLayout);
            CreateCampProps(container.transform, currentLayout);
            if (spawnEnemyPreview)
            {
                CreateEnemyPreview(container.transform, currentLayout);
            }

            hasBuilt = true;
        }

        private void CreateCampGround(Transform root, CampLayout layout)
        {
            if (campGroundSprites == null || campGroundSprites.Length == 0)
            {
                return;
            }

            GameObject container = new GameObject("Camp Ground + Roads");
            container.transform.SetParent(root, false);
            // Sorting by row then column gives a creation and hierarchy order that does not depend
            // on how Yard enumerates.
            foreach (GridPoint point in layout.Yard.OrderBy(point => point.Y).ThenBy(point => point.X))
            {
                // The hash is non-negative, so the modulo always yields an index from 0 to Length
                // - 1, and the same seed picks the same sprite per cell.
                int index = PositiveHash(point.X, point.Y, layout.Seed) % campGroundSprites.Length;
                Sprite sprite = campGroundSprites[index];
                if (sprite == null)
                {
                    // A null entry in the array leaves that cell without a tile.
                    continue;
                }

                bool isRoad = layout.Roads.Contains(point);
                GameObject tile = new GameObject(
                    isRoad ? $"Road ({point.X},{point.Y})" : $"Camp Ground ({point.X},{point.Y})",
                    typeof(SpriteRenderer));
                tile.transform.SetParent(container.transform, false);
                tile.transform.position = CellToWorld(point);
                // Scales the sprite so its width equals one cell; a 2-unit-wide sprite with
                // cellSize 1 gets scale 0.5, and the 0.01 floor avoids dividing by zero.
                float width = Mathf.Max(0.01f, sprite.bounds.size.x);
                tile.transform.localScale = Vector3.one * (cellSize / width);

                SpriteRenderer renderer = tile.GetComponent<SpriteRenderer>();
                renderer.sprite = sprite;
                renderer.sortingOrder = isRoad ? CampRoadSortingOrder : CampGroundSortingOrder;
                // Road cells reuse the ground sprites but get a warm tint in addition to their own
                // sorting order.
                renderer.color = isRoad ? new Color(0.92f, 0.82f, 0.66f, 1f) : Color.white;
            }
        }

        [ContextMenu("Clear Generated Camp")]
        public void ClearGenerated()
        {
            Transform existing = transform.Find(GeneratedRootName);
            if (existing == null)
            {
                return;
            }

            // Deactivating first hides the old camp immediately, even though play-mode destruction
            // is deferred.
            existing.gameObject.SetActive(false);
            if (Application.isPlaying)
            {
                // Destroy only takes effect at the end of the frame; detaching first stops a
                // same-frame Build or Find from seeing the old child by name.
                existing.SetParent(null, false);
                Destroy(existing.gameObject);
            }
            else
            {
                // Outside play mode Destroy cannot be used, so the editor path destroys
                // immediately.
                DestroyImmediate(existing.gameObject);
            }
        }

        private void CreateFenceTiles(Transform root, CampLayout layout)
        {
            // The prefab must carry ConnectableBarrier2D, because every fence piece is configured
            // through it.
            if (fencePrefab == null || fencePrefab.GetComponent<ConnectableBarrier2D>() == null)
            {
                throw new InvalidOperationException("The camp fence prefab is missing or incomplete.");
            }

            GameObject container = new GameObject("Fence Tiles");
            container.transform.SetParent(root, false);
            // One fence piece is created per lattice node that FenceMask reports, in
            // row-then-column order.
            foreach ((GridPoint point, int mask) in FenceMask.Build(layout.Walls)
                .OrderBy(pair => pair.Key.Y)
                .ThenBy(pair => pair.Key.X))
            {
                CreateFenceTile(container.transform, point, mask);
            }
        }

        private void CreateFenceTile(Transform parent, GridPoint point, int mask)
        {
            GameObject instance = Instantiate(fencePrefab, parent);
            if (instance == null)
            {
                throw new InvalidOperationException(
                    $"Could not instantiate the fence for mask {mask}.");
            }

            instance.name = $"Fence ({point.X},{point.Y}) [mask {mask:00}]";
            // Fences sit on lattice nodes, the cell corners, rather than on cell centers.
            instance.transform.position = NodeToWorld(point);
            // The navigation grid is passed along as is and may be null.
            instance.GetComponent<ConnectableBarrier2D>()
                .ApplyMask(mask, navigationGrid);
        }

        private void CreateCampProps(Transform root, CampLayout layout)
        {
            GameObject container = new GameObject("Camp Props");
            container.transform.SetParent(root, false);

            // Single throws unless the layout has exactly one campfire marker, and this check runs
            // even when no fire frames are assigned.
            CampMarker fireMarker = layout.Markers.Single(marker => marker.Kind == MarkerKind.Campfire);
            if (campfireFrames != null && campfireFrames.Length > 0)
            {
                GameObject fire = CreateProp(
                    container.transform,
                    "Campfire",
                    campfireFrames[0],
                    CellToWorld(fireMarker.Position),
                    new Vector2(0.7f, 0.5f),
                    new Vector2(0f, 0.15f));
                LoopingSpriteAnimation2D animation = fire.AddComponent<LoopingSpriteAnimation2D>();
                animation.Configure(fire.GetComponent<SpriteRenderer>(), campfireFrames, 7f);
            }

            if (suppliesSprite != null)
            {
                // Supply props are numbered from 1 in marker order.
                int supplyIndex = 1;
                foreach (CampMarker market in layout.Markers.Where(marker => marker.Kind == MarkerKind.Supplies))
                {
                    CreateProp(
                        container.transform,
                        $"Supplies {supplyIndex++}",
                        suppliesSprite,
                        CellToWorld(market.Position),
                        new Vector2(0.9f, 0.65f),
                        new Vector2(0f, 0.2f));
                }
            }

            int tentIndex = 0;
            foreach (CampMarker tentMarker in layout.Markers.Where(marker => marker.Kind == MarkerKind.Tent))
            {
                // Every third tent (indices 0, 3, 6) uses the large sprite when it exists; the
                // others use the small one and fall back to large, so four tents give large,
                // small, small, large.
                Sprite tentSprite = tentIndex % 3 == 0 && largeTentSprite != null
                    ? largeTentSprite
                    : smallTentSprite != null
                        ? smallTentSprite
                        : largeTentSprite;
                // The counter advances before the null check, so tent names keep following marker
                // order even when some tents are skipped.
                tentIndex++;
                if (tentSprite == null)
                {
                    continue;
                }

                CreateProp(
                    container.transform,
                    $"Tent {tentIndex}",
                    tentSprite,
                    CellToWorld(tentMarker.Position),
                    new Vector2(2.6f, 3.4f),
                    new Vector2(0f, 1.7f));
            }
        }

        private GameObject CreateProp(
            Transform parent,
            string label,
            Sprite sprite,
            Vector2 position,
            Vector2 footprintSize = default,
            Vector2 footprintOffset = default)
        {
            GameObject prop = new GameObject(label, typeof(SpriteRenderer));
            prop.transform.SetParent(parent, false);
            prop.transform.position = position;
            SpriteRenderer renderer = prop.GetComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            // This is a base order, and the TopDownSpriteSorter configured next works on the same
            // renderer.
            renderer.sortingOrder = 350;
            TopDownSpriteSorter sorter = prop.AddComponent<TopDownSpriteSorter>();
            sorter.Configure(renderer, prop.transform);
            // A navigation footprint is added only when a grid is assigned and both size
            // parameters are positive; the zero defaults skip it.
            if (navigationGrid != null && footprintSize.x > 0f && footprintSize.y > 0f)
            {
                BoxCollider2D footprint = prop.AddComponent<BoxCollider2D>();
                footprint.offset = footprintOffset;
                NavigationObstacle2D obstacle = prop.AddComponent<NavigationObstacle2D>();
                obstacle.Configure(navigationGrid, footprintSize);
            }
            return prop;
        }

        private void CreateEnemyPreview(Transform root, CampLayout layout)
        {
            GameObject container = new GameObject("Enemy Role Preview");
            container.transform.SetParent(root, false);
            int enemyIndex = 0;
            foreach (CampMarker marker in layout.Markers.Where(marker =>
                marker.Kind == MarkerKind.Guard ||
                marker.Kind == MarkerKind.Patrol ||
                marker.Kind == MarkerKind.Idle ||
                marker.Kind == MarkerKind.Leader ||
                marker.Kind == MarkerKind.LeaderRetainer))
            {
                // Idle has no own role and maps to CampActivity through the default arm.
                CampEnemyRole role = marker.Kind switch
                {
                    MarkerKind.Guard => CampEnemyRole.Guard,
                    MarkerKind.Patrol => CampEnemyRole.Patrol,
                    MarkerKind.Leader => CampEnemyRole.Boss,
                    MarkerKind.LeaderRetainer => CampEnemyRole.LeaderRetainer,
                    _ => CampEnemyRole.CampActivity
                };
                // The index advances for every enemy marker, including ones whose prefab is
                // missing, and SelectEnemyPrefab uses it for the Stockade rotation.
                GameObject prefab = SelectEnemyPrefab(role, enemyIndex++);
                if (prefab == null)
                {
                    continue;
                }

                Vector2 worldPosition = CellToWorld(marker.Position);
                GameObject instance = Instantiate(prefab, worldPosition, Quaternion.identity, container.transform);
                instance.name = $"{role} - {prefab.name}";
                // Only Patrol gets a boundary-aligned axis; other roles receive points along x,
                // which CampEnemyRole2D ignores unless the role is Patrol.
                Vector2 tangent = role == CampEnemyRole.Patrol
                    ? GetBoundaryTangent(layout, marker.Position)
                    : Vector2.right;
                // A CampEnemyRole2D already on the prefab is reused, so there is never more than
                // one per enemy.
                CampEnemyRole2D campRole = instance.GetComponent<CampEnemyRole2D>();
                if (campRole == null)
                {
                    campRole = instance.AddComponent<CampEnemyRole2D>();
                }

                // The patrol segment runs 1.5 units to each side of the marker, 3 units in total.
                campRole.Configure(role, worldPosition - tangent * 1.5f, worldPosition + tangent * 1.5f);
            }
        }

        private GameObject SelectEnemyPrefab(CampEnemyRole role, int index)
        {
            if (role == CampEnemyRole.Boss)
            {
                // In OpenOutpost the leader uses the guard prefab instead of the boss, falling
                // back to the regular one.
                if (archetype == CampArchetype.OpenOutpost)
                {
                    return guardOrcPrefab != null ? guardOrcPrefab : regularOrcPrefab;
                }

                // In other archetypes the choice falls back from boss to guard to regular.
                return bossOrcPrefab != null
                    ? bossOrcPrefab
                    : guardOrcPrefab != null
                        ? guardOrcPrefab
                        : regularOrcPrefab;
            }

            if (role == CampEnemyRole.LeaderRetainer)
            {
                return regularOrcPrefab != null ? regularOrcPrefab : guardOrcPrefab;
            }

            // In Stockade, activity markers at indices 0, 3, 6 and so on also get the guard
            // prefab; the index counts every enemy marker, not just activity ones.
            if (role == CampEnemyRole.Guard ||
                (archetype == CampArchetype.Stockade && role == CampEnemyRole.CampActivity && index % 3 == 0))
            {
                return guardOrcPrefab != null ? guardOrcPrefab : regularOrcPrefab;
            }

            // This can be null, in which case the caller skips the marker.
            return regularOrcPrefab;
        }

        private static Vector2 GetBoundaryTangent(CampLayout layout, GridPoint patrolCell)
        {
            // Picks the outer boundary edge whose midpoint lies closest to the cell center; this
            // assumes OuterBoundary is not empty.
            WallEdge nearest = layout.OuterBoundary
                .OrderBy(edge => DistanceToEdgeSquared(patrolCell, edge))
                .First();
            // A horizontal edge gives a patrol along x, and any other edge gives one along y.
            return nearest.IsHorizontal ? Vector2.right : Vector2.up;
        }

        private static float DistanceToEdgeSquared(GridPoint point, WallEdge edge)
        {
            float edgeX = (edge.A.X + edge.B.X) * 0.5f;
            float edgeY = (edge.A.Y + edge.B.Y) * 0.5f;
            // Cells are measured at their centers (+0.5) against edge midpoints in node
            // coordinates; cell (3,5) against edge (0,5)-(1,5) gives dx 3, dy 0.5 and a squared
            // distance of 9.25.
            float dx = point.X + 0.5f - edgeX;
            float dy = point.Y + 0.5f - edgeY;
            return dx * dx + dy * dy;
        }

        private Vector2 NodeToWorld(GridPoint point) =>
            latticeOrigin + new Vector2(point.X, point.Y) * cellSize;

        private Vector2 CellToWorld(GridPoint point) =>
            latticeOrigin + new Vector2(point.X + 0.5f, point.Y + 0.5f) * cellSize;

        /// <summary>
        /// Clearing the sign bit keeps the result non-negative for the modulo in CreateCampGround.
        /// </summary>
        private static int PositiveHash(int x, int y, int value) =>
            (((value * 397) ^ x) * 397 ^ y) & int.MaxValue;
    }
}
