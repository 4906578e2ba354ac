/*
 * Picks a fence or wall piece's sprite and collision from a four-bit mask of connected neighbours
 * (N=1, E=2, S=4, W=8), with a second passage mask marking sides left open. ConnectableBarrier2D
 * keeps five child parts, a centre and four arms, each pairing a BoxCollider2D with a
 * NavigationObstacle2D. EnsureAuthoredColliderParts creates any that are absent, and ApplyMask
 * later finds them by child name. ApplyMask looks up the sprite in a FenceTilePalette, reshapes
 * colliders for passages and switches arms on only toward connected neighbours. The first complete
 * ApplyMask run records each box's authored size and offset, and later runs start from those
 * records.
 */
using TopDownActionRPG.Combat;
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Buildings.Fences
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class ConnectableBarrier2D : MonoBehaviour
    {
        /// <summary>
        /// Neighbour bits. Arm obstacle index i (1 to 4) tests bit 1 &lt;&lt; (i - 1), so these
        /// bits also map passage sides onto the north, east, south and west arms.
        /// </summary>
        private const int North = 1, East = 2, South = 4, West = 8;
        /// <summary>
        /// Vertical collider offset given to the horizontal parts of the small wooden fence; a
        /// passage on any side resets it to zero.
        /// </summary>
        internal const float SmallWoodHorizontalOffset = -0.0625f;
        [SerializeField] private string connectionGroup;
        [SerializeField] private FenceTilePalette palette;
        [SerializeField] private SpriteRenderer visual;
        /// <summary>
        /// Slots 0 to 4 hold the centre, north, east, south and west parts; the two arrays below
        /// share this indexing.
        /// </summary>
        private readonly GameObject[] obstacleParts = new GameObject[5];
        private readonly Vector2[] authoredSizes = new Vector2[5];
        private readonly Vector2[] authoredOffsets = new Vector2[5];
        /// <summary>
        /// Set by the first ApplyMask that reaches the collider loop; after that the authored
        /// arrays are never refreshed.
        /// </summary>
        private bool hasAuthoredGeometry;

        public string ConnectionGroup => connectionGroup;
        public int CurrentMask { get; private set; }

        public void Configure(string group, FenceTilePalette tilePalette, SpriteRenderer spriteRenderer)
        {
            connectionGroup = group;
            palette = tilePalette;
            visual = spriteRenderer;
        }

        public void ApplyMask(int mask, DynamicNavigationGrid2D navigationGrid, int passageMask = 0, float passageCellSize = 1f)
        {
            if (visual == null) visual = GetComponent<SpriteRenderer>();
            // Out-of-range masks are clamped, not rejected, so 20 becomes 15 and -1 becomes 0;
            // CurrentMask is stored even when the method returns early below.
            CurrentMask = Mathf.Clamp(mask, 0, 15);
            if (palette == null || visual == null) return;
            bool isSmallWoodenFence = connectionGroup == "small_wooden_fence";
            // The small wooden fence passes the full-mask sprite and the passage mask to
            // GateSpriteConnections. Other groups drop passage sides from the lookup, so mask 15
            // with an east passage (2) shows sprite 13.
            visual.sprite = isSmallWoodenFence
                ? GateSpriteConnections.HanaFenceEnd(palette.GetSprite(CurrentMask), passageMask)
                : palette.GetSprite(CurrentMask & ~passageMask);
            BindAuthoredObstaclePart(0, "Center Collider", navigationGrid);
            BindAuthoredObstaclePart(1, "North Arm Collider", navigationGrid);
            BindAuthoredObstaclePart(2, "East Arm Collider", navigationGrid);
            BindAuthoredObstaclePart(3, "South Arm Collider", navigationGrid);
            BindAuthoredObstaclePart(4, "West Arm Collider", navigationGrid);
            // A part that is absent or lacks either component leaves its slot null; the sprite has
            // already changed, but colliders and arms stay as they were.
            if (System.Array.Exists(obstacleParts, part => part == null))
            {
                Debug.LogError(name + " is missing authored barrier colliders. Repair its prefab before using it in a scene.", this);
                return;
            }
            // Passage gap: a cell size of 1 gives 0.3, and the 0.05 floor takes over below a cell
            // size of about 0.167.
            float navigationGap = Mathf.Max(0.05f, passageCellSize * 0.3f);
            bool operational = GetComponent<PlacedBuilding2D>()?.IsOperational ?? true;
            for (int index = 0; index < obstacleParts.Length; index++)
            {
                var box = obstacleParts[index].GetComponent<BoxCollider2D>();
                var obstacle = obstacleParts[index].GetComponent<NavigationObstacle2D>();
                // When the building reports not operational, every obstacle is disabled. Otherwise
                // the centre stays enabled and an arm is disabled when its side is a passage, e.g.
                // the west arm (index 4) with passage bit 8.
                obstacle.enabled = operational && (index == 0 || (passageMask & (1 << (index - 1))) == 0);
                // Capture happens before any offset is rewritten below, so an offset changed by an
                // earlier call is never mistaken for the authored one.
                if (!hasAuthoredGeometry)
                {
                    authoredSizes[index] = box.size;
                    authoredOffsets[index] = box.offset;
                }
                Vector2 collisionSize = authoredSizes[index];
                Vector2 collisionOffset = authoredOffsets[index];
                // For the small wooden fence, the east and west arms always sit lower, and the
                // centre does only when an east or west neighbour exists; the passage checks below
                // can still zero this.
                if (isSmallWoodenFence && (index == 2 || index == 4 || ((index == 0) && ((CurrentMask & (East | West)) != 0))))
                {
                    collisionOffset.y = SmallWoodHorizontalOffset;
                }
                // An east or west passage narrows the centre's width to the gap and centres every
                // part horizontally; north or south does the same vertically, so with both every
                // offset ends at zero.
                if ((passageMask & (East | West)) != 0)
                {
                    if (index == 0) collisionSize.x = Mathf.Min(collisionSize.x, navigationGap);
                    collisionOffset.x = 0f;
                }
                if ((passageMask & (North | South)) != 0)
                {
                    if (index == 0) collisionSize.y = Mathf.Min(collisionSize.y, navigationGap);
                    collisionOffset.y = 0f;
                }
                // The offset is written to the box directly, while the new size goes only to the
                // obstacle's Configure; nothing is reapplied when both already match the box.
                if (box.offset != collisionOffset || box.size != collisionSize)
                {
                    box.offset = collisionOffset;
                    obstacle.Configure(navigationGrid, collisionSize);
                }
            }
            hasAuthoredGeometry = true;
            // Arms follow neighbours, not passages: mask 5 (N and S) activates the north and south
            // arms, and the centre is always active.
            int openingMask = CurrentMask;
            obstacleParts[0].SetActive(true);
            obstacleParts[1].SetActive((openingMask & North) != 0);
            obstacleParts[2].SetActive((openingMask & East) != 0);
            obstacleParts[3].SetActive((openingMask & South) != 0);
            obstacleParts[4].SetActive((openingMask & West) != 0);
        }

        /// <summary>
        /// Length is at least 0.1 and thickness at least 0.05. Each arm is half a cell long and
        /// centred a quarter cell out, so with cell size 1 it spans 0 to 0.5 from the centre. Arms
        /// start inactive until ApplyMask turns them on.
        /// </summary>
        public void EnsureAuthoredColliderParts(float cellSize, float defaultThickness)
        {
            float length = Mathf.Max(0.1f, cellSize), thickness = Mathf.Max(0.05f, defaultThickness), arm = length * 0.5f;
            EnsureAuthoredObstaclePart(0, "Center Collider", Vector2.zero, new Vector2(thickness, thickness));
            EnsureAuthoredObstaclePart(1, "North Arm Collider", new Vector2(0f, length * 0.25f), new Vector2(thickness, arm));
            EnsureAuthoredObstaclePart(2, "East Arm Collider", new Vector2(length * 0.25f, 0f), new Vector2(arm, thickness));
            EnsureAuthoredObstaclePart(3, "South Arm Collider", new Vector2(0f, -length * 0.25f), new Vector2(thickness, arm));
            EnsureAuthoredObstaclePart(4, "West Arm Collider", new Vector2(-length * 0.25f, 0f), new Vector2(arm, thickness));
            obstacleParts[0].SetActive(true);
            for (int index = 1; index < obstacleParts.Length; index++) obstacleParts[index].SetActive(false);
        }

        private void BindAuthoredObstaclePart(int index, string label, DynamicNavigationGrid2D navigationGrid)
        {
            GameObject part = obstacleParts[index];
            // A found child is cached in its slot and is searched for by name again only while the
            // slot is null.
            if (part == null) { Transform child = transform.Find(label); part = child == null ? null : child.gameObject; obstacleParts[index] = part; }
            if (part == null) return;
            var box = part.GetComponent<BoxCollider2D>();
            var obstacle = part.GetComponent<NavigationObstacle2D>();
            // Clearing the slot makes the part count as missing in ApplyMask and forces a fresh
            // name search on the next call.
            if (box == null || obstacle == null) { obstacleParts[index] = null; return; }
            box.isTrigger = false;
            // Configured with the box's current size; the loop in ApplyMask may then reconfigure
            // it with the adjusted size.
            obstacle.Configure(navigationGrid, box.size);
        }

        private void EnsureAuthoredObstaclePart(int index, string label, Vector2 defaultLocalPosition, Vector2 defaultSize)
        {
            Transform existing = transform.Find(label);
            // An existing child keeps its position, active state and box size; only newly created
            // children and boxes get the defaults.
            GameObject part = existing == null ? new GameObject(label) : existing.gameObject;
            // New parts are deactivated before parenting, and SetParent with false keeps local
            // values, so the default position is relative to the barrier.
            if (existing == null) { part.SetActive(false); part.transform.SetParent(transform, false); part.transform.localPosition = defaultLocalPosition; }
            obstacleParts[index] = part;
            var box = part.GetComponent<BoxCollider2D>();
            if (box == null) { box = part.AddComponent<BoxCollider2D>(); box.size = defaultSize; }
            box.isTrigger = false;
            var obstacle = part.GetComponent<NavigationObstacle2D>();
            if (obstacle == null) obstacle = part.AddComponent<NavigationObstacle2D>();
            // No grid is known here, so the obstacle gets null; ApplyMask later rebinds it with
            // the grid it is given.
            obstacle.Configure(null, box.size);
        }
    }

    [CreateAssetMenu(fileName = "FenceTilePalette", menuName = "Top-Down RPG/Buildings/Fence Tile Palette")]
    public sealed class FenceTilePalette : ScriptableObject
    {
        private const int MaskCount = 16;
        [Tooltip("Index is the four-neighbour mask: N=1, E=2, S=4, W=8.")]
        [SerializeField] private Sprite[] spriteByMask = new Sprite[MaskCount];
        [Header("Sorting")]
        [SerializeField] private int sortingOrder = 300;
        public int SortingOrder => sortingOrder;
        /// <summary>
        /// True only when the array holds exactly 16 sprites and none of them is null.
        /// </summary>
        public bool HasCompleteVisualSet
        {
            get
            {
                if (spriteByMask == null || spriteByMask.Length != MaskCount) return false;
                for (int index = 0; index < MaskCount; index++) if (spriteByMask[index] == null) return false;
                return true;
            }
        }

        /// <summary>
        /// Returns null for masks outside 0 to 15 or for an array of the wrong length, and
        /// ApplyMask then assigns that null as the sprite.
        /// </summary>
        public Sprite GetSprite(int mask) { return mask < 0 || mask >= MaskCount || spriteByMask == null || spriteByMask.Length != MaskCount ? null : spriteByMask[mask]; }

        public void Configure(Sprite[] sprites, int wallSortingOrder)
        {
            // The array is cloned so later edits to the caller's array do not reach the palette;
            // null entries are accepted here and show up only through HasCompleteVisualSet.
            if (sprites == null || sprites.Length != MaskCount) throw new System.ArgumentException($"A fence palette requires exactly {MaskCount} sprites.", nameof(sprites));
            spriteByMask = (Sprite[])sprites.Clone();
            sortingOrder = wallSortingOrder;
        }
    }
}
