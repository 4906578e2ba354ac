/*
 * Builds and caches small point-filtered sprites for meals. Fixed art such as the bowl and the
 * smoke is made on first access from rows of letter codes. Recipe dishes come from a loaded sprite
 * resource, or else from a generated bowl tinted with the recipe's soup and garnish colors. All
 * results are held in static fields for the rest of the session.
 */
using System.Collections.Generic;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Settlement.Governance;
using UnityEngine;
namespace TopDownActionRPG.Presentation
{
    public static class HouseholdMealArt
    {
        private static Sprite basket, bowl, smoke, emptyBowl, dishStack;
        private static readonly Dictionary<string, Sprite> dishes = new();
        /// <summary>
        /// Goes through the resident's household lunch recipe; when Dish finds no recipe, it
        /// returns the plain Bowl.
        /// </summary>
        public static Sprite ForResident(string id) { var s = VillageHouseholds.FindMember(id); return Dish(s?.supplies.lunch?.recipeId); }
        public static Sprite Dish(string recipeId)
        {
            var r = HouseholdCooking.Recipe(recipeId); if (r == null) return Bowl;
            // Cached per recipe id, so a missing resource warns once and later calls reuse the
            // generated sprite.
            if (dishes.TryGetValue(r.id, out var done)) return done;
            if (!string.IsNullOrEmpty(r.spriteResource))
            {
                var art = ArtResources.Load<Sprite>(r.spriteResource);
                if (art) return dishes[r.id] = art;
                Debug.LogWarning("Missing dish sprite: " + r.spriteResource);
            }
            ColorUtility.TryParseHtmlString(r.soupColor, out var soup); ColorUtility.TryParseHtmlString(r.garnishColor, out var garnish);
            var motif = new[] { "...TTTTTT...", "..TGTGTGTT..", ".BBBBBBBBBB.", "..BWWWWWWB..", "...BWWWWB...", "....BBBB...." };
            var rows = new string[16];
            // Pads the 12-wide, 6-row motif with two columns on each side and places it in rows
            // 5–10 of an otherwise blank 16 by 16 grid.
            for (var row = 0; row < 16; row++) rows[row] = row >= 5 && row < 11 ? ".." + motif[row - 5] + ".." : "................";
            return dishes[r.id] = Make(r.id, rows, (Color32)soup, (Color32)garnish);
        }
        public static Sprite Basket => basket ??= Make("Family meal basket", new[]{"...BBBBBB...","..B......B..",".B........B.",".B........B.",".DDDDDDDDDD.",".DTTTTTTTTD.","..DTTTTTTD..","..DTTTTTTD..","...DDDDDD..."});
        public static Sprite Bowl => bowl ??= Make("Lunch bowl", new[]{"...GGGGGG...","..GTTTTTTG..",".BBBBBBBBBB.","..BWWWWWWB..","...BWWWWB...","....BBBB...."});
        public static Sprite EmptyBowl => emptyBowl ??= Make("Empty lunch bowl", new[]{"............","..BBBBBBBB..",".BWWWWWWWWB.","..BWWWWWWB..","...BWWWWB...","....BBBB...."});
        public static Sprite DishStack => dishStack ??= Make("Collected lunch bowls", new[]{"..BBBBBBBB..",".BWWWWWWWWB.","..BWWWWWWB..","...BBBBBB...",".BBBBBBBBBB.","..BWWWWWWB..","...BWWWWB...","....BBBB...."});
        public static Sprite Smoke => smoke ??= Make("Pixel cooking smoke", new[]{"...WWWW...","..WWWWWW..",".WWWWWWWW.",".WWWWWWWW.","..WWWWWW..","...WWWW..."});
        private static Sprite Make(string name, string[] rows, Color32? food = null, Color32? garnish = null)
        {
            var height = rows.Length; var width = rows[0].Length;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[width * height];
            // Row 0 of the strings is the top of the image, so it is written to the last texture
            // row. Unknown letters become transparent.
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++) pixels[(height - 1 - y) * width + x] = rows[y][x] switch
            {
                'B' => new Color32(80,61,40,255), 'D' => new Color32(115,80,43,255), 'T' => food ?? new Color32(183,143,74,255),
                'G' => garnish ?? new Color32(99,119,57,255), 'W' => new Color32(226,218,196,255), _ => new Color32()
            };
            // Apply also drops the CPU copy of the pixels, so the texture cannot be read back
            // afterwards.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            // Uses a centered pivot. The smoke uses 24 pixels per unit, so it draws smaller than
            // the other art, which uses 16.
            return Sprite.Create(texture, new Rect(0, 0, width, height), Vector2.one * .5f, name == "Pixel cooking smoke" ? 24 : 16);
        }
    }
}
