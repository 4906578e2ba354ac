/*
 * Builds cropped sprites for named weapon and shield images on demand. An id selects the texture
 * at its position in Keys, and the texture is trimmed to its non-transparent pixels. Results are
 * cached by id until OnDisable destroys them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    public sealed class TurnEquipmentVisuals : ScriptableObject
    {
        public const string ResourcePath = "Characters/TurnEquipmentVisuals";
        private static readonly string[] Keys =
        {
            "sword_narrow", "sword_broad", "great_narrow", "great_broad",
            "axe_hook", "axe_broad", "spear", "spear_fine", "shield_round", "shield_square"
        };

        public Texture2D[] images;
        private readonly Dictionary<string, Sprite> sprites = new();

        public Sprite Get(string id)
        {
            if (sprites.TryGetValue(id, out Sprite cached)) return cached;
            int index = System.Array.IndexOf(Keys, id);
            // Unknown ids and missing images return null without being cached, so each such call
            // searches again.
            if (index < 0 || images == null || index >= images.Length || images[index] == null) return null;
            Texture2D texture = images[index];
            // Raster space: Unity's mip-0 readback has Y=0 at the visual bottom.
            int minimumX = texture.width, minimumY = texture.height, maximumX = 0, maximumY = 0;
            Color32[] pixels = texture.GetPixels32();
            for(int y=0;y<texture.height;y++) for(int x=0;x<texture.width;x++)
                if (pixels[y*texture.width+x].a>0) {
                    minimumX=Mathf.Min(minimumX,x); minimumY=Mathf.Min(minimumY,y);
                    maximumX=Mathf.Max(maximumX,x); maximumY=Mathf.Max(maximumY,y);
                }
            Rect rect = new(minimumX, minimumY, maximumX - minimumX + 1, maximumY - minimumY + 1);
            // Shields pivot on the centre of their crop; weapons rotate through one shared
            // pivot rather than through centered art.
            Vector2 pivot = index < 8 ? new(11.5f,16.5f) : rect.center;
            // The pivot is given as a fraction of the crop: a weapon cropped from x 4 with width
            // 16 gets (11.5 − 4) / 16 = 0.46875. Sprites use 24 pixels per unit.
            Sprite sprite = Sprite.Create(texture, rect, new Vector2((pivot.x-minimumX)/rect.width,(pivot.y-minimumY)/rect.height), 24f, 0, SpriteMeshType.FullRect);
            sprites[id] = sprite;
            return sprite;
        }

        private void OnDisable()
        {
            foreach (Sprite sprite in sprites.Values) if (sprite) Destroy(sprite);
            sprites.Clear();
        }
    }
}
