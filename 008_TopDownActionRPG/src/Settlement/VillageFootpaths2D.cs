/*
 * Lets the player lay dirt or stone footpaths on the settlement build grid and draws them on a
 * tilemap aligned with that grid. A road is visible only while its cell is open ground. Update
 * re-checks visibility whenever the grid's occupancy version or the navigation version changes.
 * Changed cells and their neighbours are queued, then redrawn with sprites picked from an
 * eight-neighbour mask. Visible roads speed movement. State is restored from, and written back to,
 * the campaign session's settlement footpaths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.World;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace TopDownActionRPG.Settlement
{
    [Serializable]
    public sealed class VillageFootpathState
    {
        /// <summary>
        /// Restore discards the whole saved state when its version differs from this constant.
        /// </summary>
        public const int PlannedVersion = 3;
        public int version = PlannedVersion;
        public List<VillageFootpathCell> cells = new List<VillageFootpathCell>();
    }

    [Serializable]
    public sealed class VillageFootpathCell
    {
        public int x;
        public int y;
        public VillageRoadSurface surface;
    }

    public sealed class VillageFootpaths2D : MonoBehaviour
    {
        public const float MaximumSpeedMultiplier = 1.15f;

        public int VisualRevision { get; private set; }
        /// <summary>
        /// Every laid cell and its surface, including roads hidden under buildings or water.
        /// </summary>
        private readonly Dictionary<Vector2Int, VillageRoadSurface> roads = new Dictionary<Vector2Int, VillageRoadSurface>();
        private readonly HashSet<Vector2Int> visible = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> redraw = new HashSet<Vector2Int>();
        /// <summary>
        /// One Tile per art sprite, created on demand and destroyed in OnDestroy.
        /// </summary>
        private readonly Dictionary<Sprite, Tile> artTiles = new Dictionary<Sprite, Tile>();
        private SettlementBuildGrid2D grid;
        private SettlementTerrainArt terrainArt;
        private SettlementWater2D water;
        private DynamicNavigationGrid2D navigation;
        private Tilemap tilemap;
        private Tile tile;
        /// <summary>
        /// Last seen versions; a mismatch in Update triggers a full visibility pass.
        /// </summary>
        private int navigationVersion;
        private int occupancyVersion;

        public static VillageFootpaths2D Active { get; private set; }
        public int RoadCount => roads.Count;
        private static Sprite roadSprite;

        public static Sprite RoadSprite
        {
            get
            {
                // Built once from the dirt texture at 32 pixels per unit and cached statically; it
                // stays null if the texture fails to load.
                if (roadSprite != null) return roadSprite;
                var texture = ArtResources.Load<Texture2D>("Environment/FootpathDirt");
                if (texture != null)
                    roadSprite = Sprite.Create(texture, new Rect(0f, 0f,
                        texture.width, texture.height), new Vector2(.5f, .5f), 32f);
                return roadSprite;
            }
        }

        public static bool IsSurface(VillageRoadSurface surface) =>
            surface == VillageRoadSurface.Dirt || surface == VillageRoadSurface.Stone;

        public static Sprite IconFor(VillageRoadSurface surface)
        {
            SettlementTerrainArt art =
                FindAnyObjectByType<ProceduralTerrainRenderer>()?.SettlementArt;
            // Mask 255 sets all eight neighbour bits, which asks for the fully surrounded road
            // sprite.
            return art != null
                ? art.Road(surface == VillageRoadSurface.Stone, 255)
                : RoadSprite;
        }

        private void Start()
        {
            grid = FindAnyObjectByType<SettlementBuildGrid2D>();
            // Without a build grid the component disables itself and Active stays unset.
            if (grid == null) { enabled = false; return; }
            navigation = FindAnyObjectByType<DynamicNavigationGrid2D>();
            water = FindAnyObjectByType<SettlementWater2D>();
            terrainArt = FindAnyObjectByType<ProceduralTerrainRenderer>()?.SettlementArt;
            // The Grid sits at the build grid's origin, scaled by its cell size, so tilemap cell
            // (x,y) overlays build cell (x,y).
            var layer = new GameObject("Road grid", typeof(Grid));
            layer.transform.SetParent(transform, false);
            layer.transform.position = grid.WorldOrigin;
            layer.transform.localScale = Vector3.one * grid.CellSize;
            var visual = new GameObject("Road tiles", typeof(Tilemap), typeof(TilemapRenderer));
            visual.transform.SetParent(layer.transform, false);
            tilemap = visual.GetComponent<Tilemap>();
            Renderer renderer = visual.GetComponent<TilemapRenderer>();
            renderer.sortingLayerName = "Ground";
            renderer.sortingOrder = -9_962;
            tile = ScriptableObject.CreateInstance<Tile>();
            tile.sprite = RoadSprite;
            tile.colliderType = Tile.ColliderType.None;
            // Restore draws through the tilemap and tile, so it must come after they are created.
            Restore(CampaignSession.Settlement.footpaths);
            Active = this;
        }

        /// <summary>
        /// Both ends are included and the result is clipped to the grid: anchors (3,5) and (1,2)
        /// give min (1,2) and max (4,6), a 3x4 area. A drag lying beyond the same grid edge yields
        /// zero size.
        /// </summary>
        public RectInt PlanArea(Vector2 start, Vector2 end)
        {
            Vector2Int a = grid.SnapAnchor(start, Vector2Int.one);
            Vector2Int b = grid.SnapAnchor(end, Vector2Int.one);
            Vector2Int min = Vector2Int.Max(Vector2Int.zero, Vector2Int.Min(a, b));
            Vector2Int max = Vector2Int.Min(grid.GridSize, Vector2Int.Max(a, b) + Vector2Int.one);
            return new RectInt(min, Vector2Int.Max(Vector2Int.zero, max - min));
        }

        /// <summary>
        /// Water is read from the live water component once it reports ready, and otherwise from
        /// the water cells saved in campaign state.
        /// </summary>
        private bool IsOpenGround(Vector2Int cell) =>
            cell.x >= 0 && cell.y >= 0 && cell.x < grid.GridSize.x && cell.y < grid.GridSize.y &&
            !(water != null && water.Ready
                ? water.Contains(cell)
                : CampaignSession.State.water?.cells?.Contains(cell) == true) &&
            !grid.TryGetOccupant(cell, out _);

        public bool CanLay(Vector2Int cell) =>
            IsOpenGround(cell) &&
            !grid.OverlapsPlacementBlocker(cell, Vector2Int.one, true, false);

        public int Lay(Vector2 start, Vector2 end, VillageRoadSurface surface)
        {
            if (!IsSurface(surface)) return 0;
            int changed = 0;
            // Pushes pending transform changes to 2D physics, so any physics queries in the checks
            // below see current positions.
            Physics2D.SyncTransforms();
            foreach (Vector2Int cell in PlanArea(start, end).allPositionsWithin)
            {
                // Cells that already have this surface are skipped and not counted; a different
                // surface is overwritten.
                if (SurfaceAt(cell) == surface || !CanLay(cell)) continue;
                roads[cell] = surface;
                SetVisible(cell, true);
                // SetVisible queues neighbours only when visibility changes, so this call covers a
                // visible road whose surface changed.
                MarkNearby(cell);
                ++changed;
            }
            RedrawTiles();
            return changed;
        }

        public VillageRoadSurface SurfaceAt(Vector2Int cell) =>
            roads.GetValueOrDefault(cell);

        /// <summary>
        /// Reads visible rather than roads, so a road hidden under a building gives no bonus.
        /// </summary>
        public bool HasRoad(Vector2 world) =>
            visible.Contains(grid.SnapAnchor(world, Vector2Int.one));

        public float SpeedMultiplier(Vector2 world) =>
            HasRoad(world) ? MaximumSpeedMultiplier : 1f;

        /// <summary>
        /// Gives 1 on a visible road and 1.15 elsewhere.
        /// </summary>
        public float MovementCost(Vector2 world) =>
            MaximumSpeedMultiplier / SpeedMultiplier(world);

        private void Update()
        {
            if (occupancyVersion != grid.OccupancyVersion ||
                (navigation != null && navigationVersion != navigation.NavigationVersion))
                RefreshTiles();
        }

        private void RefreshTiles()
        {
            navigationVersion = navigation != null ? navigation.NavigationVersion : 0;
            occupancyVersion = grid.OccupancyVersion;
            foreach (Vector2Int cell in roads.Keys)
                SetVisible(cell, IsOpenGround(cell));
            RedrawTiles();
        }

        private void SetVisible(Vector2Int cell, bool show)
        {
            if (show ? visible.Add(cell) : visible.Remove(cell))
                MarkNearby(cell);
        }

        private void MarkNearby(Vector2Int cell)
        {
            for (int y = -1; y <= 1; ++y)
                for (int x = -1; x <= 1; ++x)
                    if (roads.ContainsKey(cell + new Vector2Int(x, y)))
                        redraw.Add(cell + new Vector2Int(x, y));
        }

        private void RedrawTiles()
        {
            if (redraw.Count == 0) return;
            foreach (Vector2Int cell in redraw)
                tilemap.SetTile(new Vector3Int(
                    cell.x, cell.y, 0), visible.Contains(cell) ? ResolveTile(cell) : null);
            redraw.Clear();
            VisualRevision++;
        }

        private Tile ResolveTile(Vector2Int cell)
        {
            // Without terrain art every road uses the single fallback tile.
            if (terrainArt == null) return tile;
            VillageRoadSurface surface = roads[cell];
            int mask = 0;
            int bit = 1;
            // Bits run across the top row left to right, then the middle row, then the bottom row,
            // skipping the centre: (-1,1)=1, (0,1)=2, (1,1)=4, (-1,0)=8, (1,0)=16, (-1,-1)=32,
            // (0,-1)=64, (1,-1)=128. Only visible neighbours of the same surface set a bit.
            for (int y = 1; y >= -1; --y)
                for (int x = -1; x <= 1; ++x)
                {
                    if (x == 0 && y == 0) continue;
                    Vector2Int other = cell + new Vector2Int(x, y);
                    if (visible.Contains(other) && SurfaceAt(other) == surface)
                        mask |= bit;
                    bit <<= 1;
                }
            Sprite sprite = terrainArt.Road(surface == VillageRoadSurface.Stone, mask);
            if (artTiles.TryGetValue(sprite, out Tile result)) return result;
            result = ScriptableObject.CreateInstance<Tile>();
            result.sprite = sprite;
            result.colliderType = Tile.ColliderType.None;
            return artTiles[sprite] = result;
        }

        internal void Restore(VillageFootpathState saved)
        {
            tilemap.ClearAllTiles();
            visible.Clear();
            redraw.Clear();
            roads.Clear();
            // Cells that are null, carry a non-road surface or fall outside the grid are dropped.
            if (saved != null && saved.version == VillageFootpathState.PlannedVersion && saved.cells != null)
                foreach (VillageFootpathCell cell in saved.cells)
                {
                    if (cell == null || !IsSurface(cell.surface) ||
                        cell.x < 0 || cell.y < 0 ||
                        cell.x >= grid.GridSize.x || cell.y >= grid.GridSize.y) continue;
                    roads[new Vector2Int(cell.x, cell.y)] = cell.surface;
                }
            // Ends with a full visibility pass, which also records the current versions.
            RefreshTiles();
        }

        public VillageFootpathState Synchronize()
        {
            var saved = new VillageFootpathState();
            // Sorted by y, then x, so the saved list order depends only on the cells.
            foreach (var entry in roads.OrderBy(entry => entry.Key.y).ThenBy(entry => entry.Key.x))
                saved.cells.Add(new VillageFootpathCell
                {
                    x = entry.Key.x,
                    y = entry.Key.y,
                    surface = entry.Value
                });
            CampaignSession.Settlement.footpaths = saved;
            return saved;
        }

        private void OnDestroy()
        {
            // Tiles made with CreateInstance are not destroyed along with the GameObject, so they
            // are destroyed here.
            if (Active == this) Active = null;
            if (tile != null) Destroy(tile);
            foreach (Tile artTile in artTiles.Values) Destroy(artTile);
        }
    }
}
