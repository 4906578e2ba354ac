/*
 * Builds an orc camp's scenery at runtime from an OrcCampDefinition. Each prop placement with a
 * sprite becomes one sprite object, optionally animated and registered as a navigation obstacle.
 * After that, outer and optional inner rings of barrier tiles are placed at fixed grid cells.
 * Configure sets the camp and grid and then runs Build. Each barrier tile receives a 4-bit mask of
 * which neighbouring cells hold barriers, which its ConnectableBarrier2D applies together with the
 * grid.
 */
using System.Collections.Generic;
using TopDownActionRPG.Buildings.Fences;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Expedition
{
    [DisallowMultipleComponent]
    public sealed class OrcCampEnvironment2D : MonoBehaviour
    {
        /// <summary>
        /// Single-bit flags that can be ORed into a mask; for example North|South is 5 and all four
        /// sides give 15.
        /// </summary>
        private const int North = 1;
        private const int East = 2;
        private const int South = 4;
        private const int West = 8;

        [SerializeField] private OrcCampDefinition camp;
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;

        /// <summary>
        /// Reset at the start of each barrier build, so it counts only tiles created by the latest
        /// build.
        /// </summary>
        public int BarrierTileCount { get; private set; }

        public void Configure(OrcCampDefinition definition, DynamicNavigationGrid2D grid)
        {
            camp = definition;
            navigationGrid = grid;
            Build();
        }

        private void Build()
        {
            // Without a camp, no props or barriers are created.
            if (camp == null)
            {
                return;
            }

            OrcCampPropPlacement[] placements = camp.EnvironmentProps;
            for (int index = 0; index < placements.Length; index++)
            {
                CreateProp(placements[index], index);
            }

            CreateCampBarriers();
        }

        private void CreateCampBarriers()
        {
            BarrierTileCount = 0;
            // The outer ring is always attempted; CreateBarrierTiles skips it if the prefab is
            // null.
            CreateBarrierTiles("Outer Barrier Tiles", camp.OuterBarrierPrefab, BuildOuterBarrierCells());

            if (camp.InnerBarrierPrefab != null)
            {
                CreateBarrierTiles("Inner Barrier Tiles", camp.InnerBarrierPrefab, BuildInnerBarrierCells());
            }
        }

        private void CreateBarrierTiles(
            string rootName,
            GameObject barrierPrefab,
            HashSet<Vector2Int> cells)
        {
            // A missing prefab or an empty cell set is skipped silently. A prefab without
            // ConnectableBarrier2D logs an error and creates no tiles.
            if (barrierPrefab == null || cells == null || cells.Count == 0)
            {
                return;
            }
            if (barrierPrefab.GetComponent<ConnectableBarrier2D>() == null)
            {
                Debug.LogError(
                    $"Camp barrier prefab '{barrierPrefab.name}' is missing ConnectableBarrier2D.",
                    this);
                return;
            }

            GameObject root = new GameObject(rootName);
            // Parenting without keeping world position places the group at this object's origin,
            // so cell coordinates become local offsets.
            root.transform.SetParent(transform, false);
            foreach (Vector2Int cell in cells)
            {
                GameObject barrier = Object.Instantiate(barrierPrefab, root.transform);
                barrier.name = $"{barrierPrefab.name} ({cell.x},{cell.y})";
                barrier.transform.localPosition = new Vector3(cell.x, cell.y, 0f);
                // The mask is built from this set only, so outer and inner tiles never link to
                // each other.
                int connectionMask = BuildConnectionMask(cells, cell);
                barrier.GetComponent<ConnectableBarrier2D>()
                    .ApplyMask(connectionMask, navigationGrid);
                BarrierTileCount++;
            }
        }

        /// <summary>
        /// The outer ring covers rows y=2 and y=15 from x=17 to 26 and the east column x=26 for y=3
        /// to 14. The west column x=17 leaves out y=7 to 10, a 4-cell gap. That gives 10+10+12+8 =
        /// 40 tiles.
        /// </summary>
        private static HashSet<Vector2Int> BuildOuterBarrierCells()
        {
            HashSet<Vector2Int> cells = new HashSet<Vector2Int>();
            for (int x = 17; x <= 26; x++)
            {
                cells.Add(new Vector2Int(x, 2));
                cells.Add(new Vector2Int(x, 15));
            }

            for (int y = 3; y < 15; y++)
            {
                cells.Add(new Vector2Int(26, y));
                if (y < 7 || y > 10)
                {
                    cells.Add(new Vector2Int(17, y));
                }
            }

            return cells;
        }

        /// <summary>
        /// Inner L-shape: the row y=14 for x=21 to 25 (5 cells) plus the column x=21 for y=11 to 13
        /// (3 cells), 8 tiles joined at (21,14).
        /// </summary>
        private static HashSet<Vector2Int> BuildInnerBarrierCells()
        {
            HashSet<Vector2Int> cells = new HashSet<Vector2Int>();
            for (int x = 21; x <= 25; x++)
            {
                cells.Add(new Vector2Int(x, 14));
            }
            for (int y = 11; y < 14; y++)
            {
                cells.Add(new Vector2Int(21, y));
            }

            return cells;
        }

        /// <summary>
        /// Example: outer cell (17,3) has (17,4) above and (17,2) below but no cell at (18,3) or
        /// (16,3), so its mask is North|South = 5.
        /// </summary>
        private static int BuildConnectionMask(
            HashSet<Vector2Int> cells,
            Vector2Int cell)
        {
            int mask = 0;
            if (cells.Contains(cell + Vector2Int.up)) mask |= North;
            if (cells.Contains(cell + Vector2Int.right)) mask |= East;
            if (cells.Contains(cell + Vector2Int.down)) mask |= South;
            if (cells.Contains(cell + Vector2Int.left)) mask |= West;
            return mask;
        }

        private void CreateProp(OrcCampPropPlacement placement, int index)
        {
            // A prop without a sprite is skipped, but its index is still used, so the names of
            // later props keep their list position.
            if (placement.Sprite == null)
            {
                return;
            }

            // The name is built from the 1-based, two-digit index and the label; index 0 with
            // label "Tent" gives "01 - Tent".
            GameObject propObject = new GameObject($"{index + 1:00} - {placement.Label}",
                typeof(SpriteRenderer));
            propObject.transform.SetParent(transform, false);
            // A world position is set after parenting, so placement coordinates are absolute and
            // ignore this object's own position.
            propObject.transform.position = placement.WorldPosition;

            SpriteRenderer renderer = propObject.GetComponent<SpriteRenderer>();
            renderer.sprite = placement.Sprite;
            renderer.flipX = placement.FlipX;
            renderer.sortingOrder = 500;
            propObject.AddComponent<TopDownSpriteSorter>().Configure(renderer, propObject.transform);

            // Only placements with more than one frame are animated.
            if (placement.IsAnimated)
            {
                propObject.AddComponent<LoopingSpriteAnimation2D>()
                    .Configure(renderer, placement.AnimationFrames, 7f);
            }

            // The collider and obstacle are added only when both collider sides are positive and a
            // grid was supplied.
            if (!placement.HasCollider || navigationGrid == null)
            {
                return;
            }

            BoxCollider2D collider = propObject.AddComponent<BoxCollider2D>();
            collider.size = placement.ColliderSize;
            collider.offset = placement.ColliderOffset;
            NavigationObstacle2D obstacle = propObject.AddComponent<NavigationObstacle2D>();
            obstacle.Configure(navigationGrid, placement.ColliderSize);
        }
    }

    [System.Serializable]
    public struct OrcCampPropPlacement
    {
        [SerializeField] private string label;
        [SerializeField] private Sprite sprite;
        [SerializeField] private Sprite[] animationFrames;
        [SerializeField] private Vector2 worldPosition;
        [SerializeField] private Vector2 colliderSize;
        [SerializeField] private Vector2 colliderOffset;
        [SerializeField] private bool flipX;

        public string Label => label;
        public Sprite Sprite => sprite;
        public Sprite[] AnimationFrames => animationFrames;
        public Vector2 WorldPosition => worldPosition;
        public Vector2 ColliderSize => colliderSize;
        public Vector2 ColliderOffset => colliderOffset;
        public bool FlipX => flipX;
        /// <summary>
        /// The constructor clamps negative sizes to zero, so a zero or negative axis means "no
        /// collider".
        /// </summary>
        public bool HasCollider => colliderSize.x > 0f && colliderSize.y > 0f;
        /// <summary>
        /// A single frame counts as static, not animated.
        /// </summary>
        public bool IsAnimated => animationFrames != null && animationFrames.Length > 1;

        public OrcCampPropPlacement(string propLabel, Sprite propSprite, Vector2 position,
            Vector2 obstacleSize, Vector2 obstacleOffset, bool shouldFlipX = false,
            Sprite[] frames = null)
        {
            // Blank labels get a default, null frames become an empty array, and Vector2.Max
            // clamps each negative size component to 0.
            label = string.IsNullOrWhiteSpace(propLabel) ? "Camp Prop" : propLabel;
            sprite = propSprite;
            animationFrames = frames ?? System.Array.Empty<Sprite>();
            worldPosition = position;
            colliderSize = Vector2.Max(Vector2.zero, obstacleSize);
            colliderOffset = obstacleOffset;
            flipX = shouldFlipX;
        }
    }
}
