using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace TopDownActionRPG.World
{
    /// <summary>
    /// The generated ground of the settlement and the battles: Width by Height logical cells,
    /// Spacing apart, cell (x, y) centred at (x, y) * Spacing from this object. The seed decides
    /// which cells are green grass and which bare dirt. Animals reserve, eat and release grass;
    /// eaten cells are kept in the campaign's livestock state and regrow from their grassy sides.
    /// The ground is drawn as tilemaps on the Ground sorting layer: dirt under every cell, and
    /// grass and snow as dual grids whose tiles sit on cell corners.
    /// </summary>
    public sealed class ProceduralTerrainRenderer : MonoBehaviour
    {
        [SerializeField] private TerrainVisualPalette visualPalette;
        [SerializeField] private SettlementTerrainArt settlementArt;
        private bool[] grass = System.Array.Empty<bool>();
        private readonly Dictionary<Vector2Int, string> reserved = new Dictionary<Vector2Int, string>();
        private readonly Dictionary<Sprite, Tile> tiles = new Dictionary<Sprite, Tile>();
        private GameObject visuals;
        private Tilemap grassLayer;
        private TilemapRenderer snowRenderer;
        private Sprite[] grassSprites;
        private SettlementClock2D clock;

        public int Width { get; set; }
        public int Height { get; set; }
        public float Spacing { get; set; } = 1f;
        public int Seed { get; set; }
        public bool EnableSnow { get; set; } = true;
        public TerrainVisualPalette VisualPalette => visualPalette;
        public SettlementTerrainArt SettlementArt => settlementArt;

        public void ConfigureVisualPalette(TerrainVisualPalette palette) => visualPalette = palette;

        /// <summary>Rebuilds the cells and their tiles from the current size and seed.</summary>
        public void Generate()
        {
            var random = new System.Random(Seed);
            Vector2 offset = new Vector2(random.Next(10000), random.Next(10000));
            grass = new bool[Width * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    // Two octaves of noise about 12 cells across; about a quarter of the ground is
                    // bare dirt in patches.
                    float n = Mathf.PerlinNoise(offset.x + x * .08f, offset.y + y * .08f) * .7f
                        + Mathf.PerlinNoise(offset.x + x * .21f, offset.y + y * .21f) * .3f;
                    grass[y * Width + x] = n > .42f;
                }
            reserved.Clear();
            Draw();
        }

        public Vector2 GetLogicalCellCenter(Vector2Int cell) => (Vector2)transform.position + (Vector2)cell * Spacing;

        /// <summary>The cell whose centre is nearest the point; false when it lies off the ground.</summary>
        public bool TryLogicalCell(Vector2 world, out Vector2Int cell)
        {
            Vector2 local = world - (Vector2)transform.position;
            cell = new Vector2Int(GrassRegrowth.CellIndex(local.x, Spacing), GrassRegrowth.CellIndex(local.y, Spacing));
            return Inside(cell.x, cell.y);
        }

        private bool Inside(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height && y * Width + x < grass.Length;

        /// <summary>Generated as grass, whether or not it has been eaten.</summary>
        public bool IsGreenGrassCell(Vector2Int cell) => Inside(cell.x, cell.y) && grass[cell.y * Width + cell.x];

        public bool CanGraze(Vector2Int cell) => IsGreenGrassCell(cell) && !Grazed(cell.x, cell.y);

        /// <summary>Grass cells under the habitat's centres where a footprint of this radius fits.</summary>
        public int CountGrass(AnimalHabitat habitat, Vector2 radius)
        {
            var seen = new HashSet<Vector2Int>();
            int count = 0;
            foreach (Vector2 point in habitat.Centers)
                if (TryLogicalCell(point, out Vector2Int cell) && seen.Add(cell) && CanGraze(cell)
                    && habitat.Fits(GetLogicalCellCenter(cell), radius, false)) count++;
            return count;
        }

        /// <summary>Holds the grass for one animal; renewing its own hold succeeds.</summary>
        public bool ReserveGrass(Vector2Int cell, string animalId)
        {
            if (!CanGraze(cell) || reserved.TryGetValue(cell, out string holder) && holder != animalId) return false;
            reserved[cell] = animalId;
            return true;
        }

        public void ReleaseGrass(Vector2Int cell, string animalId)
        {
            if (reserved.TryGetValue(cell, out string holder) && holder == animalId) reserved.Remove(cell);
        }

        /// <summary>Eats the grass unless another animal holds it; the cell turns to dirt until it regrows.</summary>
        public bool ConsumeGrass(Vector2Int cell, string animalId)
        {
            if (!CampaignSession.IsInitialized || !ReserveGrass(cell, animalId)) return false;
            reserved.Remove(cell);
            CampaignSession.State.livestock.grazedGround.Add(new GrazedGroundCell { x = cell.x, y = cell.y });
            Redraw(cell.x, cell.y);
            return true;
        }

        /// <summary>Only the terrain's own snow layer keeps its authored look.</summary>
        public bool UsesAuthoredSnow(TilemapRenderer renderer) => renderer != null && renderer == snowRenderer;

        private bool Grazed(int x, int y)
        {
            if (!CampaignSession.IsInitialized) return false;
            foreach (GrazedGroundCell cell in CampaignSession.State.livestock.grazedGround)
                if (cell.x == x && cell.y == y) return true;
            return false;
        }

        private bool Grassy(int x, int y) => IsGreenGrassCell(new Vector2Int(x, y)) && !Grazed(x, y);

        private void Update()
        {
            if (snowRenderer != null) snowRenderer.enabled = SettlementWeather2D.Active != null && SettlementWeather2D.Active.SnowCover >= .5f;
            if (!CampaignSession.IsInitialized || grass.Length == 0) return;
            if (clock == null) clock = FindAnyObjectByType<SettlementClock2D>();
            if (clock == null) return;
            // Regrowth runs in whole quarter hours of game time; the part left over is saved.
            LivestockState state = CampaignSession.State.livestock;
            state.grassRecoveryMinutes += clock.DeltaGameMinutesThisFrame;
            while (state.grassRecoveryMinutes >= 15f)
            {
                state.grassRecoveryMinutes -= 15f;
                GrassRegrowth.Advance(state.grazedGround, 15f / 1440f, Grassy, (x, y) => IsGreenGrassCell(new Vector2Int(x, y)), Redraw);
            }
        }

        private void Draw()
        {
            if (visuals != null) Destroy(visuals);
            visuals = new GameObject("Terrain tiles");
            visuals.transform.SetParent(transform, false);
            Sprite[] dirt = visualPalette != null ? visualPalette.DirtGround
                : settlementArt != null ? new[] { settlementArt.Dirt } : System.Array.Empty<Sprite>();
            grassSprites = visualPalette != null ? visualPalette.GreenGrassDualGrid
                : settlementArt != null ? settlementArt.Grass(0, false) : System.Array.Empty<Sprite>();
            Sprite[] snow = EnableSnow && visualPalette != null ? visualPalette.SnowDualGrid : System.Array.Empty<Sprite>();
            // Dirt tiles are centred on cells; dual-grid tile (x, y) is centred on the corner
            // shared by cells (x - 1, y - 1) to (x, y).
            Tilemap ground = Layer("Dirt", -.5f, -10000, out _);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    if (dirt.Length > 0) ground.SetTile(new Vector3Int(x, y, 0), TileFor(dirt[(int)((uint)(x * 73856093 ^ y * 19349663 ^ Seed) % (uint)dirt.Length)]));
            grassLayer = Layer("Grass", -1f, -9990, out _);
            for (int y = 0; y <= Height; y++)
                for (int x = 0; x <= Width; x++) DrawCorner(x, y);
            snowRenderer = null;
            if (snow.Length < 16) return;
            Tilemap snowLayer = Layer("Snow", -1f, -9980, out snowRenderer);
            for (int y = 0; y <= Height; y++)
                for (int x = 0; x <= Width; x++)
                    snowLayer.SetTile(new Vector3Int(x, y, 0), TileFor(snow[Mask(x, y, Inside)]));
        }

        private Tilemap Layer(string name, float shift, int order, out TilemapRenderer renderer)
        {
            var grid = new GameObject(name + " grid", typeof(Grid));
            grid.transform.SetParent(visuals.transform, false);
            grid.transform.localPosition = new Vector3(shift * Spacing, shift * Spacing, 0f);
            grid.transform.localScale = Vector3.one * Spacing;
            var layer = new GameObject(name, typeof(Tilemap), typeof(TilemapRenderer));
            layer.transform.SetParent(grid.transform, false);
            renderer = layer.GetComponent<TilemapRenderer>();
            renderer.sortingLayerName = "Ground";
            renderer.sortingOrder = order;
            return layer.GetComponent<Tilemap>();
        }

        /// <summary>Bits 1, 2, 4 and 8 are the bottom-left, bottom-right, top-left and top-right cells.</summary>
        private static int Mask(int x, int y, System.Func<int, int, bool> filled)
            => (filled(x - 1, y - 1) ? 1 : 0) | (filled(x, y - 1) ? 2 : 0) | (filled(x - 1, y) ? 4 : 0) | (filled(x, y) ? 8 : 0);

        private void DrawCorner(int x, int y)
        {
            if (grassLayer == null || grassSprites.Length < 16) return;
            grassLayer.SetTile(new Vector3Int(x, y, 0), TileFor(grassSprites[Mask(x, y, Grassy)]));
        }

        /// <summary>A cell's grass shows on the four corner tiles around it.</summary>
        private void Redraw(int x, int y)
        {
            for (int dy = 0; dy <= 1; dy++)
                for (int dx = 0; dx <= 1; dx++) DrawCorner(x + dx, y + dy);
        }

        private Tile TileFor(Sprite sprite)
        {
            if (sprite == null) return null;
            if (tiles.TryGetValue(sprite, out Tile tile)) return tile;
            tile = ScriptableObject.CreateInstance<Tile>();
            tile.sprite = sprite;
            tile.colliderType = Tile.ColliderType.None;
            return tiles[sprite] = tile;
        }

        private void OnDestroy()
        {
            foreach (Tile tile in tiles.Values) Destroy(tile);
            tiles.Clear();
        }
    }
}
