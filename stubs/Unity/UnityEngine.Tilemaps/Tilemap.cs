// Stand-in for Unity's Tilemaps (TileBase, Tile, Tilemap, TilemapRenderer): the tilemap keeps its tiles by cell; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    // The base of every tile, the type Tilemap.SetTile takes.
    public abstract class TileBase : ScriptableObject
    {
    }

    public class Tile : TileBase
    {
        public enum ColliderType { None = 0 }

        public Sprite sprite { get; set; }
        public ColliderType colliderType { get; set; } = (ColliderType)1; // Sprite, Unity's default
    }

    public sealed class Tilemap : Behaviour
    {
        internal readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();

        // A null tile empties the cell.
        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null) tiles.Remove(position);
            else tiles[position] = tile;
        }

        public void ClearAllTiles() => tiles.Clear();

        // The local box around the filled cells, cell size from the parent Grid.
        internal Bounds? LocalBounds()
        {
            if (tiles.Count == 0) return null;
            Grid grid = GetComponentInParent<Grid>();
            Vector3 cell = grid != null ? grid.cellSize : new Vector3(1f, 1f, 0f);
            Bounds box = default;
            bool first = true;
            foreach (Vector3Int p in tiles.Keys)
            {
                var one = new Bounds(new Vector3((p.x + 0.5f) * cell.x, (p.y + 0.5f) * cell.y, p.z * cell.z), new Vector3(cell.x, cell.y, 0f));
                if (first) box = one; else box.Encapsulate(one);
                first = false;
            }
            return box;
        }
    }

    public sealed class TilemapRenderer : Renderer
    {
        internal override bool HasContent => GetComponent<Tilemap>()?.tiles.Count > 0;

        internal override Bounds WorldBounds()
        {
            Bounds? local = GetComponent<Tilemap>()?.LocalBounds();
            return local.HasValue ? ToWorld(local.Value) : base.WorldBounds();
        }
    }
}
