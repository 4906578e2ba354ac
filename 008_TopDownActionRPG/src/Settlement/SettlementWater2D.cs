/*
 * Keeps the set of dug water cells on the settlement build grid, loading it from the campaign
 * state and writing it back after every edit. SettlementWater2D waits for the commander, loads the
 * in-bounds saved cells, builds a WaterField, a surface and reflections over them, and creates
 * chunked footprint colliders. Each dig or fill goes through Commit, which rebuilds the affected
 * chunks' obstacles, recomputes depths, refreshes the surface and saves. WaterField turns the
 * shared cell set into distance-to-shore depths and merged rectangles. WaterFootprint answers
 * world-position lookups from the saved list alone.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Commander;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Campaign-saved natural water. Cells are mound terrain, not buildings.</summary>
    public sealed class SettlementWater2D : MonoBehaviour
    {
        /// <summary>
        /// Obstacles are grouped into square chunks of this many cells, so an edit rebuilds only
        /// its own chunk's colliders; cell (17, 5) belongs to chunk (2, 0).
        /// </summary>
        public const int ChunkSize = 8;
        /// <summary>
        /// Keyed by chunk coordinate; each value parents that chunk's merged footprint colliders.
        /// Chunks without water have no entry.
        /// </summary>
        private readonly Dictionary<Vector2Int, Transform> obstacleChunks = new();

        /// <summary>
        /// The same set instance is handed to WaterField, so edits here are seen by the field
        /// without copying.
        /// </summary>
        private readonly HashSet<Vector2Int> cells = new();
        /// <summary>
        /// Fixed buffer for CanDig's overlap query; a full buffer counts as blocked because more
        /// colliders may have been cut off.
        /// </summary>
        private readonly Collider2D[] overlaps = new Collider2D[128];
        private SettlementBuildGrid2D grid;
        private DynamicNavigationGrid2D navigation;
        private CommanderController2D commander;
        private Sprite previewSprite;
        private GameObject preview;
        private string message = "";
        private bool filling;
        /// <summary>
        /// Last cell edited during a held left-button drag, so one cell is changed once rather than
        /// every frame.
        /// </summary>
        private Vector2Int? lastEditedCell;
        private GUIStyle toolText;
        /// <summary>
        /// Static so other code can check whether the water tool is open; reset at play start by
        /// Reset below.
        /// </summary>
        public static bool ToolActive { get; private set; }
        public bool Ready { get; private set; }
        public IReadOnlyCollection<Vector2Int> Cells => cells;
        public WaterSurface2D Surface { get; private set; }
        public WaterField Field { get; private set; }
        public int ObstacleCount => obstacleChunks.Values.Sum(c => c.childCount);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => ToolActive = false;

        private System.Collections.IEnumerator Start()
        {
            // Captured before waiting for the commander; SeedPond later relies on it.
            bool freshSettlement = !CampaignSession.Settlement.initialized;
            commander = FindAnyObjectByType<CommanderController2D>();
            while (commander != null && !commander.Ready) yield return null;
            grid = FindAnyObjectByType<SettlementBuildGrid2D>();
            navigation = FindAnyObjectByType<DynamicNavigationGrid2D>();
            // Without a grid or navigation the component disables itself; Ready stays false and
            // Field stays null, so TryDigArea returns 0.
            if (grid == null || navigation == null)
            {
                enabled = false;
                yield break;
            }
            // A save without water data gets an empty state and list here.
            var state = CampaignSession.State.water ??= new SettlementWaterState();
            state.cells ??= new List<Vector2Int>();
            // Saved cells outside InBounds are dropped, and Sync at the end rewrites the save from
            // the kept set.
            foreach (var cell in state.cells.Where(InBounds)) cells.Add(cell);
            Field = new WaterField(cells);
            Surface = gameObject.AddComponent<WaterSurface2D>();
            Surface.Initialize(grid, Field);
            foreach (var chunk in cells.Select(Chunk).Distinct().ToArray()) RefreshObstacles(chunk);
            Field.Rebuild();
            Surface.RebuildAll();
            gameObject.AddComponent<WaterReflections2D>().Initialize(grid, Field, Surface);
            // The pond is seeded only on a new settlement whose water state was never initialized
            // and has no cells; its dig commits and saves itself.
            if (!state.initialized && freshSettlement && cells.Count == 0) SeedPond();
            state.initialized = true;
            Ready = true;
            Sync();
        }

        /// <summary>
        /// Excludes a one-cell border: on a 64-wide grid x runs from 1 to 62.
        /// </summary>
        public bool InBounds(Vector2Int cell) => grid != null && cell.x >= 1 && cell.y >= 1
            && cell.x < grid.GridSize.x - 1 && cell.y < grid.GridSize.y - 1;

        public Vector2 Center(Vector2Int cell) => grid.GetPlacementCenter(cell, Vector2Int.one);

        public bool Contains(Vector2Int cell) => cells.Contains(cell);

        public bool CanDig(Vector2Int cell)
        {
            if (!InBounds(cell) || cells.Contains(cell) || grid.TryGetOccupant(cell, out _)) return false;
            // Brings collider positions up to date before the overlap test.
            Physics2D.SyncTransforms();
            // The box is slightly larger than a cell so colliders just touching its edge also
            // count.
            int found = Physics2D.OverlapBox(Center(cell), Vector2.one * (grid.CellSize + 0.04f), 0f,
                new ContactFilter2D { useTriggers = true, useLayerMask = true, layerMask = ~0 }, overlaps);
            if (found == overlaps.Length) return false;
            for (int i = 0; i < found; i++)
            {
                var collider = overlaps[i];
                // Existing water footprints sit under a SettlementWaterCell chunk, so they don't
                // block digging next to water.
                if (collider.GetComponentInParent<SettlementWaterCell>() != null) continue;
                // Solid colliders, placement blockers and farm plots block; any other trigger is
                // ignored.
                if (!collider.isTrigger || collider.GetComponentInParent<BuildPlacementBlocker2D>() != null
                    || collider.GetComponentInParent<FarmPlot2D>() != null)
                    return false;
            }
            return true;
        }

        public bool TryDig(Vector2Int cell) => TryDigArea(new[] { cell }) > 0;

        public int TryDigArea(IEnumerable<Vector2Int> requested)
        {
            if (Field == null) return 0;
            // Each distinct cell is tested before any is added, so all are checked against the
            // state before this call.
            var dug = requested.Distinct().Where(CanDig).ToArray();
            foreach (var cell in dug) cells.Add(cell);
            // One Commit for the whole area, so obstacles, depths and the save are updated once.
            if (dug.Length > 0) Commit(dug);
            return dug.Length;
        }

        private static Vector2Int Chunk(Vector2Int cell)
        {
            // Floor on a float quotient rounds negatives down: cell (-1, 3) maps to chunk (-1, 0),
            // not (0, 0).
            return new Vector2Int(Mathf.FloorToInt(cell.x / (float)ChunkSize), Mathf.FloorToInt(cell.y / (float)ChunkSize));
        }

        private void RefreshObstacles(Vector2Int key)
        {
            // Destroy only takes effect at the end of the frame, so the old chunk is deactivated
            // first to stop its colliders counting right away.
            if (obstacleChunks.Remove(key, out var old)) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
            // Key (2, 0) covers cells x 16..23, y 0..7.
            var rectangles = Field.Rectangles(key * ChunkSize, ChunkSize);
            // A chunk with no water keeps no entry.
            if (rectangles.Count == 0) return;
            var chunk = new GameObject("Water Obstacles " + key).transform;
            chunk.SetParent(transform, false);
            chunk.gameObject.AddComponent<SettlementWaterCell>();
            obstacleChunks.Add(key, chunk);
            foreach (var rectangle in rectangles)
            {
                var footprint = new GameObject("Water Footprint " + rectangle);
                footprint.transform.SetParent(chunk, false);
                // RectInt(16, 0, 3, 2) has center (17.5, 1), placing the collider at WorldOrigin +
                // (17.5, 1) * CellSize.
                footprint.transform.position = grid.WorldOrigin + rectangle.center * grid.CellSize;
                footprint.AddComponent<BoxCollider2D>().size = (Vector2)rectangle.size * grid.CellSize;
                footprint.AddComponent<BuildPlacementBlocker2D>();
                // Each rectangle blocks building placement and registers as a navigation obstacle
                // of the same size.
                footprint.AddComponent<NavigationObstacle2D>().Configure(navigation, (Vector2)rectangle.size * grid.CellSize);
            }
        }

        public bool TryFill(Vector2Int cell)
        {
            // Only an existing water cell can be filled; otherwise nothing is committed.
            if (!cells.Remove(cell)) return false;
            Commit(new[] { cell });
            return true;
        }

        private void Commit(IReadOnlyCollection<Vector2Int> changed)
        {
            // Obstacles are rebuilt from the changed chunks, then depths for all cells, then the
            // surface for the changed cells, then the save.
            foreach (var key in changed.Select(Chunk).Distinct()) RefreshObstacles(key);
            Field.Rebuild();
            Surface.Refresh(changed);
            Sync();
        }

        private void SeedPond()
        {
            // Candidate centers step down from 12 cells short of the right edge to mid-width and
            // up from y 6 to a third of the height, both in steps of 4.
            for (int x = grid.GridSize.x - 12; x >= grid.GridSize.x / 2; x -= 4)
                for (int y = 6; y < grid.GridSize.y / 3; y += 4)
                {
                    var shape = new List<Vector2Int>();
                    for (int dx = -5; dx <= 5; dx++)
                        for (int dy = -4; dy <= 4; dy++)
                            if ((dx * dx) / 25f + (dy * dy) / 16f < 1f + 0.08f * Mathf.Sin(dx * 1.7f + dy))
                                shape.Add(new Vector2Int(x + dx, y + dy));
                    // A candidate is dug only when every cell fits, and the first fit ends the
                    // search; if none fits, no pond is made.
                    if (shape.All(CanDig)) { TryDigArea(shape); return; }
                }
        }

        private void Sync()
        {
            // Sorted for a stable save order; a new list is assigned each time, which
            // WaterFootprint detects by reference.
            CampaignSession.State.water.cells = cells.OrderBy(c => c.x).ThenBy(c => c.y).ToList();
            CampaignSession.State.revision++;
            CampaignSaveController.RequestAutosave(0.75f);
        }

        private void Update()
        {
            if (!Ready || commander == null) return;
            // A modal, tactical mode or active build mode closes the tool and hides the preview.
            if (commander.IsModalOpen || commander.IsTactical || FindAnyObjectByType<BuildingPlacementController2D>()?.IsBuildModeActive == true)
            {
                ToolActive = false;
                if (preview != null) preview.SetActive(false);
                return;
            }
            // Escape or right-click closes the tool.
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true || Mouse.current?.rightButton.wasPressedThisFrame == true)
                ToolActive = false;
            if (!ToolActive)
            {
                lastEditedCell = null;
                if (preview != null) preview.SetActive(false);
                return;
            }
            EnsurePreview();
            var mouse = Mouse.current;
            if (mouse == null || Camera.main == null) return;
            var screen = mouse.position.ReadValue();
            // Panel is in GUI coordinates with y from the top while the mouse position has y from
            // the bottom, hence the flip; over the panel or UI no preview or edit happens.
            if (Panel.Contains(new Vector2(screen.x, Screen.height - screen.y)) || EventSystem.current?.IsPointerOverGameObject() == true)
            {
                preview.SetActive(false);
                return;
            }
            if (!commander.ScreenToWorld(screen, out var world))
                return;
            var anchor = grid.SnapAnchor(world, Vector2Int.one);
            // The preview turns green when the click would succeed: fill needs existing water, dig
            // needs CanDig.
            bool valid = filling ? cells.Contains(anchor) : CanDig(anchor);
            preview.SetActive(true);
            preview.transform.position = (Vector3)Center(anchor);
            preview.GetComponent<SpriteRenderer>().color = valid ? new(.2f,.8f,.6f,.6f) : new(1,.2f,.2f,.6f);
            // Releasing the button lets the same cell be edited again on the next press.
            if (!mouse.leftButton.isPressed) lastEditedCell = null;
            if (mouse.leftButton.isPressed && lastEditedCell != anchor)
            {
                lastEditedCell = anchor;
                // The result text is shown in the panel by OnGUI.
                message = (filling ? TryFill(anchor) : TryDig(anchor)) ? GameLocalization.Get("water.changed") : GameLocalization.Get("water.blocked");
            }
        }
        private void EnsurePreview()
        {
            if (preview != null) return;
            // A 1x1 white sprite at one pixel per unit is one world unit wide, scaled below to one
            // cell and tinted in Update.
            var texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, Color.white);
            texture.Apply();
            previewSprite = Sprite.Create(texture, new Rect(0, 0, 1, 1), Vector2.one * .5f, 1);
            preview = new GameObject("Water Tool Preview");
            var renderer = preview.AddComponent<SpriteRenderer>();
            renderer.sprite = previewSprite;
            renderer.sortingOrder = 19000;
            preview.transform.localScale = Vector3.one * grid.CellSize;
        }
        private void OnGUI()
        {
            if (!Ready || commander == null || commander.IsModalOpen || commander.IsTactical) return;
            // Created lazily here because GUI.skin is only usable inside OnGUI.
            toolText ??= new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 12 };
            GUILayout.BeginArea(Panel, GUI.skin.box);
            if (GUILayout.Button(GameLocalization.Get(ToolActive ? "water.close" : "water.open")))
            {
                ToolActive = !ToolActive;
                // Toggling the tool also leaves the commander's resource designation mode.
                commander.CancelResourceDesignationMode();
            }
            if (ToolActive)
            {
                // Switches between dig and fill modes.
                if (GUILayout.Button(GameLocalization.Get(filling ? "water.fill" : "water.dig"))) filling = !filling;
                GUILayout.Label(GameLocalization.Get("water.help"), toolText);
                GUILayout.Label(message, toolText);
            }
            GUILayout.EndArea();
        }
        /// <summary>
        /// Anchored to the bottom-right corner, 250 pixels tall when open and 32 when closed;
        /// Update uses it to ignore clicks on the panel.
        /// </summary>
        private Rect Panel => new Rect(Screen.width - 242, Screen.height - 262, 230, ToolActive ? 250 : 32);
        private void OnDestroy()
        {
            // Clears the static flag and destroys the runtime texture and sprite made by
            // EnsurePreview.
            ToolActive = false;
            if (preview != null) Destroy(preview);
            if (previewSprite != null) { Destroy(previewSprite.texture); Destroy(previewSprite); }
        }
    }

    /// <summary>
    /// Saved water data; initialized records that the pond-seeding decision has been made.
    /// </summary>
    [System.Serializable]
    public sealed class SettlementWaterState
    {
        public bool initialized;
        /// <summary>Logical mound cells that were dug into settlement-wide pool terrain.</summary>
        public List<Vector2Int> cells = new();
    }

    /// <summary>
    /// Marker on obstacle chunk parents that lets CanDig recognize water colliders.
    /// </summary>
    public sealed class SettlementWaterCell : MonoBehaviour
    {
    }

    public sealed class WaterField
    {
        /// <summary>
        /// Four-neighborhood only: land touching a cell diagonally doesn't make it shore.
        /// </summary>
        private static readonly Vector2Int[] Neighbors = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
        public const int DepthCells = 4;
        public readonly HashSet<Vector2Int> Cells;
        private readonly Dictionary<Vector2Int, int> depths = new();

        public WaterField(HashSet<Vector2Int> cells) => Cells = cells;

        /// <summary>Nearest land determines depth; long interior cells deliberately reach deep pockets.</summary>
        public void Rebuild()
        {
            depths.Clear();
            var queue = new Queue<Vector2Int>();
            // Multi-source breadth-first search: every cell with a non-water neighbor starts at
            // depth 0.
            foreach (var cell in Cells)
            {
                bool shore = false;
                foreach (var delta in Neighbors) if (!Cells.Contains(cell + delta)) { shore = true; break; }
                if (shore) { depths.Add(cell, 0); queue.Enqueue(cell); }
            }
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                int next = depths[cell] + 1;
                // Expansion stops at DepthCells - 1 = 3; cells farther in get no entry.
                if (next >= DepthCells) continue;
                foreach (var delta in Neighbors)
                {
                    var outer = cell + delta;
                    if (!Cells.Contains(outer) || depths.ContainsKey(outer)) continue;
                    depths.Add(outer, next);
                    queue.Enqueue(outer);
                }
            }
        }

        /// <summary>
        /// Water at depth d gives d + 0.5, water past the search range 3.5, land -0.5; a shore cell
        /// reads 0.5.
        /// </summary>
        public float At(Vector2Int cell) => Cells.Contains(cell)
            ? (depths.TryGetValue(cell, out int depth) ? depth + 0.5f : DepthCells - 0.5f)
            : -0.5f;

        public float Sample(Vector2 logicalPosition)
        {
            // Bilinear blend between cell centers: (3.5, 2.5) gives exactly At(3, 2), while (4,
            // 2.5) averages At(3, 2) and At(4, 2).
            var p = logicalPosition - Vector2.one * .5f;
            var min = Vector2Int.FloorToInt(p);
            float x = p.x - min.x, y = p.y - min.y;
            return Mathf.Lerp(Mathf.Lerp(At(min), At(min + Vector2Int.right), x),
                Mathf.Lerp(At(min + Vector2Int.up), At(min + Vector2Int.one), x), y);
        }

        /// <summary>Greedy merge keeps obstacle count proportional to shape instead of individual tiles.</summary>
        public List<RectInt> Rectangles(Vector2Int origin, int size)
        {
            // Row-major scan: each free water cell grows right as far as possible, then down while
            // whole rows stay free water; rectangles never cross the chunk edge.
            var used = new bool[size, size];
            var result = new List<RectInt>();
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    if (used[x, y] || !Cells.Contains(origin + new Vector2Int(x, y))) continue;
                    int width = 1;
                    while (x + width < size && !used[x + width, y] && Cells.Contains(origin + new Vector2Int(x + width, y))) width++;
                    int height = 1;
                    while (y + height < size)
                    {
                        bool full = true;
                        for (int i = 0; i < width; i++)
                            if (used[x + i, y + height] || !Cells.Contains(origin + new Vector2Int(x + i, y + height))) { full = false; break; }
                        if (!full) break;
                        height++;
                    }
                    for (int dy = 0; dy < height; dy++) for (int dx = 0; dx < width; dx++) used[x + dx, y + dy] = true;
                    result.Add(new RectInt(origin.x + x, origin.y + y, width, height));
                }
            return result;
        }
    }

    /// <summary>
    /// Static lookup from the saved state, usable without finding the water component.
    /// </summary>
    public static class WaterFootprint
    {
        private static readonly HashSet<Vector2Int> cells = new();
        private static SettlementBuildGrid2D grid;
        private static List<Vector2Int> source;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { grid = null; source = null; cells.Clear(); }
        public static bool Contains(Vector2 position)
        {
            if (!CampaignSession.IsInitialized) return false;
            var state = CampaignSession.State.water?.cells;
            // The cache is rebuilt only when the list reference changes, which each Sync does by
            // assigning a new list.
            if (!ReferenceEquals(state, source))
            {
                source = state;
                cells.Clear();
                if (state != null) foreach (var cell in state) cells.Add(cell);
            }
            if (cells.Count == 0) return false;
            // The grid is found once and cached until Reset.
            if (grid == null) grid = Object.FindAnyObjectByType<SettlementBuildGrid2D>();
            // World to cell: subtract the origin, divide by CellSize, floor.
            return grid != null && cells.Contains(Vector2Int.FloorToInt((position - grid.WorldOrigin) / grid.CellSize));
        }
    }
}
