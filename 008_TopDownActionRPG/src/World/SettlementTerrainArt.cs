/*
 * Cuts 16×16 tile sprites from a grid atlas and 32×48 tree sprites from a tree atlas on demand,
 * caching each one so repeated lookups return the same Sprite. Serialized index fields give the
 * first atlas index of each tile family, and seasonal grass, decoration and bush indices come from
 * per-season entries. Dual-tile and road lookups turn a mask into an offset from a family's first
 * index before calling Tile. OnDisable destroys every cached sprite and empties both caches.
 */
using UnityEngine;

namespace TopDownActionRPG.World
{
    public sealed class SettlementTerrainArt : ScriptableObject
    {
        [SerializeField] private Texture2D atlas;
        [SerializeField] private Texture2D treeAtlas;
        [SerializeField] private Sprite dryPlot, wetPlot;
        [SerializeField] private int dirt, tilled, dirtRoad, stoneRoad;
        [SerializeField] private Season[] seasons;
        public Sprite Dirt => Tile(dirt);
        public Sprite DryPlot => dryPlot;
        public Sprite WetPlot => wetPlot;
        public Sprite Tilled(int mask) => DualTile(tilled, mask);
        /// <summary>
        /// Returns 16 slots indexed by mask: slot 0 stays null and slot m holds tile first + m - 1,
        /// so mask 5 with a first index of 40 gives tile 44; season indexes seasons with no range
        /// check.
        /// </summary>
        public Sprite[] Grass(int season, bool dark)
        {
            var first = dark ? seasons[season].dark : seasons[season].light;
            var result = new Sprite[16];
            for (var index = 1; index < result.Length; index++) result[index] = DualTile(first, index);
            return result;
        }
        public Sprite[] Decoration(int season, bool flower) => DecorationTiles(flower ? seasons[season].flowers : seasons[season].grass);
        public Sprite[] Bushes(int season) => DecorationTiles(seasons[season].bushes);

        private Sprite[] DecorationTiles(int[] indices)
        {
            // A season with no list for this kind yields an empty array rather than null.
            if (indices == null) return System.Array.Empty<Sprite>();
            var result = new Sprite[indices.Length];
            for (var index = 0; index < result.Length; index++) result[index] = Tile(indices[index]);
            return result;
        }

        public Sprite Road(bool stone, int mask)
        {
            // Stone adds 0x100 to the mask, so stone and dirt read separate RoadLookup entries
            // only while the mask stays below 256; the byte found there is added to the family's
            // first tile.
            var shape = (stone ? 0x100 : 0) + mask;
            var lookup = RoadLookup[shape];
            return Tile((stone ? stoneRoad : dirtRoad) + lookup);
        }
        /// <summary>
        /// Mask 0 means no tile; mask m gives the tile m - 1 places after first.
        /// </summary>
        private Sprite DualTile(int first, int mask) => mask == 0 ? null : Tile(first + mask - 1);
        private Sprite Tile(int index)
        {
            // The null check also catches a cached sprite that has been destroyed, which is then
            // created again.
            if (sprites.TryGetValue(index, out var cached) && cached != null) return cached;
            var x = index % 16 * 18 + 1;
            // Tiles sit 16 to a row on an 18-pixel pitch with a 1-pixel border, and Rect y counts
            // from the bottom. Example: index 17 is column 1, row 1, giving x = 19 and y = height
            // - 35.
            var y = atlas.height - (index / 16 * 18 + 1 + 16);
            // A centred pivot at 16 pixels per unit makes each tile one world unit square.
            cached = Sprite.Create(atlas, new Rect(x, y, 16, 16), new Vector2(.5f, .5f), 16);
            cached.name = "Hana outdoor " + index;
            return sprites[index] = cached;
        }

        public Sprite MatureTree(string id, int season)
        {
            // Only these three ids have art; any other id returns null.
            var kind = id switch { "tree_bigoak" => 0, "tree_bigbirch" => 1, "tree_bigspruce" => 2, _ => -1 };
            if (treeAtlas == null || kind < 0) return null;
            // Spruce uses its season 0 art in season 3.
            if (kind == 2 && season == 3) season = 0;
            if (trees[season, kind] != null) return trees[season, kind];
            // Column is the kind and row is the season counted from the top; the pivot is bottom
            // centre, raised 1/24 of the height, which is 2 of the 48 pixels.
            var sprite = Sprite.Create(treeAtlas, new Rect(kind * 32, treeAtlas.height - (season + 1) * 48, 32, 48), new Vector2(.5f, 1f / 24f), 16);
            sprite.name = "Hana tree " + id + " " + season;
            return trees[season, kind] = sprite;
        }

        /// <summary>
        /// Sprites from Sprite.Create are not assets, so they are destroyed here, with
        /// DestroyImmediate outside play mode where Destroy cannot be used; later lookups rebuild
        /// them.
        /// </summary>
        private void OnDisable()
        {
            void Release(Sprite sprite)
            {
                if (sprite == null) return;
                if (Application.isPlaying) Destroy(sprite);
                else DestroyImmediate(sprite);
            }
            foreach (var sprite in sprites.Values) Release(sprite);
            foreach (var sprite in trees) Release(sprite);
            sprites.Clear();
            System.Array.Clear(trees, 0, trees.Length);
        }

        private readonly System.Collections.Generic.Dictionary<int, Sprite> sprites = new System.Collections.Generic.Dictionary<int, Sprite>();
        /// <summary>
        /// Indexed [season, kind], so season must be 0–3.
        /// </summary>
        private readonly Sprite[,] trees = new Sprite[4, 3];
        /// <summary>
        /// Atlas indices for one season: the first tile of the light and the dark grass sets, plus
        /// lists of single tiles for grass, flower and bush decoration.
        /// </summary>
        [System.Serializable] private sealed class Season { public int light, dark; public int[] grass, flowers, bushes; }
        /// <summary>
        /// Offsets added to a road family's first tile index, addressed by the shape computed in
        /// Road.
        /// </summary>
        private static readonly byte[] RoadLookup = System.Convert.FromBase64String("AAABAQAAAQECAgMEAgIDBAUFBgYFBQcHCAgJCggICwwAAAEBAAABAQICAwQCAgMEBQUGBgUFBwcICAkKCAgLDA0NDg4NDQ4ODw8QEQ8PEBESEhMTEhIUFBUVFhcVFRgZDQ0ODg0NDg4aGhscGhobHBISExMSEhQUHR0eHx0dICEAAAEBAAABAQICAwQCAgMEBQUGBgUFBwcICAkKCAgLDAAAAQEAAAEBAgIDBAICAwQFBQYGBQUHBwgICQoICAsMDQ0ODg0NDg4PDxARDw8QESIiIyMiIiQkJSUmJyUlKCkNDQ4ODQ0ODhoaGxwaGhscIiIjIyIiJCQqKissKiotLgAAAQEAAAEBAAACAgAAAgIDAwQEAwMEBAUFBgYFBQYGAAABAQAAAQEAAAICAAACAgMDBAQDAwQEBQUGBgUFBgYHBwgIBwcICAkJCgoJCQoKCwsMDAsLDAwNDQ4ODQ0ODgcHCAgHBwgICQkKCgkJCgoLCwwMCwsMDA0NDg4NDQ4OAAABAQAAAQEAAAICAAACAgMDBAQDAwQEBQUGBgUFBgYAAAEBAAABAQAAAgIAAAICAwMEBAMDBAQFBQYGBQUGBgcHCAgHBwgICQkKCgkJCgoLCwwMCwsMDA0NDw8NDQ8PBwcICAcHCAgJCQoKCQkKCgsLDAwLCwwMDQ0QEA0NEBA=");
    }
}
