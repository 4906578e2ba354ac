using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.UI
{
    /// <summary>
    /// Card faces and card icons of the settlement card menu. Each is drawn as a pixel sprite on
    /// first use and kept for the life of the process.
    /// </summary>
    public static class CardMenuArtwork
    {
        private static readonly Color32 Ink = new Color32(37, 43, 37, 255);
        private static readonly Color32 Paper = new Color32(219, 214, 191, 255);
        /// <summary>
        /// Keyed by sprite name alone, so two drawings must never share a name. A later call with a
        /// known name returns the first sprite without running the pixel function.
        /// </summary>
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Color32> bands = new Dictionary<string, Color32>
        {
            ["dust"] = new Color32(171, 148, 112, 255), ["pink"] = new Color32(203, 128, 139, 255),
            ["grey"] = new Color32(128, 134, 130, 255), ["blue"] = new Color32(92, 124, 168, 255),
            ["red"] = new Color32(170, 72, 60, 255), ["yellow"] = new Color32(214, 176, 79, 255),
            ["green"] = new Color32(102, 146, 84, 255), ["orange"] = new Color32(205, 122, 58, 255)
        };
        /// <summary>Tool(1) to Tool(5): sickle, pickaxe, axe, sword, hoe.</summary>
        private static readonly string[][] tools =
        {
            new[] { "....MMMM....", "..MM....M...", ".M.......M..", ".M........M.", "..........M.", ".........M..", "........M...", ".......W....", "......W.....", ".....W......", "....W.......", "...W........" },
            new[] { "..MMMMMMMM..", ".MM..WW..MM.", "M....WW....M", ".....WW.....", ".....WW.....", ".....WW.....", ".....WW.....", ".....WW.....", ".....WW.....", ".....WW....." },
            new[] { ".......MM...", "......MMMM..", ".....WMMMMM.", "....W.MMMM..", "...W...MM...", "..W.........", ".W..........", "W..........." },
            new[] { "..........M.", ".........MM.", "........MM..", ".......MM...", "......MM....", ".....MM.....", "..K.MM......", "...KM.......", "...WK.......", "..W..K......", ".W.........." },
            new[] { "..MMM.......", "..MMMW......", "......W.....", ".......W....", "........W...", ".........W..", "..........W.", "...........W" }
        };

        public static Sprite Portrait => Grid("Card portrait", new[] { "...HHHHHH...", "..HHHHHHHH..", "..HSSSSSSH..", "..SSKSSKSS..", "..SSSSSSSS..", "...SSRRSS...", "....SSSS....", "..CCCCCCCC..", ".CCCCCCCCCC.", ".CCCCCCCCCC." });
        public static Sprite CancelOrder => Grid("Card cancel order", new[] { "RR......RR", "RRR....RRR", ".RRR..RRR.", "..RRRRRR..", "...RRRR...", "...RRRR...", "..RRRRRR..", ".RRR..RRR.", "RRR....RRR", "RR......RR" });
        public static Sprite MoveOrder => Grid("Card move order", new[] { "....KK....", "...KKKK...", "....KK....", ".K..KK..K.", "KKKKKKKKKK", "KKKKKKKKKK", ".K..KK..K.", "....KK....", "...KKKK...", "....KK...." });
        /// <summary>
        /// The index runs from 1 to 5, and any other index throws from the array. Each tool's rows
        /// are 12 wide, but the row counts differ, so the tool sprites differ in height.
        /// </summary>
        public static Sprite Tool(int index) => Grid("Card tool " + index, tools[index - 1]);

        /// <summary>
        /// A 32×48 face: an ink outline, a two-pixel band in the card's colour with one paper pip
        /// per grade centred at its foot, and paper inside.
        /// </summary>
        public static Sprite Frame(string color, int grade)
        {
            // A colour not in bands throws KeyNotFoundException before anything is drawn or
            // cached.
            Color32 band = bands[color];
            return Make($"Card frame {color} {grade}", 32, 48, (x, y) =>
            {
                if (x == 0 || y == 0 || x == 31 || y == 47) return Ink;
                // Paper fills x 3 to 28 and y 3 to 44, which leaves the band two pixels wide on
                // every side inside the outline.
                if (x > 2 && x < 29 && y > 2 && y < 45) return Paper;
                // Pips are two pixels wide with two-pixel gaps, spanning grade * 4 - 2 pixels from
                // 17 - grade * 2. Grade 3 starts at 11 and fills 11–12, 15–16 and 19–20, centred
                // on 15.5, the middle of 32. Grade 0 or less draws none.
                int pip = x - (17 - grade * 2);
                // y counts from the bottom row of the texture, so the pips sit at the foot.
                return y < 3 && pip >= 0 && pip < grade * 4 - 2 && pip % 4 < 2 ? Paper : band;
            });
        }

        /// <summary>The first row is the top; '.' and unknown characters are transparent.</summary>
        private static Sprite Grid(string name, string[] rows) =>
            Make(name, rows[0].Length, rows.Length, (x, y) => rows[rows.Length - 1 - y][x] switch
            {
                'K' => Ink, 'M' => new Color32(150, 156, 160, 255), 'W' => new Color32(128, 86, 48, 255),
                'S' => new Color32(226, 178, 138, 255), 'H' => new Color32(94, 62, 38, 255),
                'C' => new Color32(97, 120, 84, 255), 'R' => new Color32(176, 52, 44, 255), _ => new Color32()
            });

        private static Sprite Make(string name, int width, int height, Func<int, int, Color32> pixel)
        {
            if (sprites.TryGetValue(name, out Sprite made)) return made;
            // Point filtering keeps each grid cell a sharp square when the sprite is scaled.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) pixels[y * width + x] = pixel(x, y);
            // Apply with makeNoLongerReadable true drops the CPU copy of the pixels, so the
            // texture can no longer be read or written from script.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            // At 16 pixels per unit a 32×48 frame is 2 by 3 units, pivoted at its centre.
            return sprites[name] = Sprite.Create(texture, new Rect(0, 0, width, height), Vector2.one * .5f, 16);
        }
    }
}
