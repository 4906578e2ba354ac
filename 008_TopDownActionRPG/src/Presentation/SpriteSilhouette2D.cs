/*
 * Measures each sprite's pixels with alpha above 0.2 to get a tight bounds rectangle and a
 * right-most tip in sprite-local world units, caching the result per sprite until the cache is
 * cleared at subsystem registration.
 */
using System.Collections.Generic; using UnityEngine;
namespace TopDownActionRPG.Presentation
{
    public static class SpriteSilhouette2D
    {
        private static readonly Dictionary<Sprite, (Rect bounds, Vector2 tip)> cache = new();
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void Reset() => cache.Clear();
        public static Rect Bounds(Sprite sprite) => Read(sprite).bounds;
        public static Vector2 RightTip(Sprite sprite) => Read(sprite).tip;
        private static (Rect bounds, Vector2 tip) Read(Sprite sprite)
        {
            if (cache.TryGetValue(sprite, out var cached)) return cached;
            // Maxima start at −1, so maxX stays negative when nothing qualifies or the texture is
            // unreadable, and the sprite's own bounds are used instead.
            int minX = (int)sprite.rect.width, minY = (int)sprite.rect.height, maxX = -1, maxY = -1, count = 0;
            float centroidY = 0f;
            if(sprite.texture.isReadable) for (int y = 0; y < sprite.rect.height; y++)
                for (int x = 0; x < sprite.rect.width; x++)
                    if (sprite.texture.GetPixel((int)sprite.rect.x + x, (int)sprite.rect.y + y).a > .2f)
                    {
                        minX = Mathf.Min(minX, x); minY = Mathf.Min(minY, y);
                        maxY = Mathf.Max(maxY, y);
                        // The tip's y is the mean pixel-centre row of the right-most opaque
                        // column: rows 3 and 4 give (3.5 + 4.5) / 2 = 4.
                        if (x > maxX) { maxX = x; centroidY = y + .5f; count = 1; }
                        else if (x == maxX) { centroidY += y + .5f; count++; }
                    }
            (Rect bounds, Vector2 tip) landmark;
            if (maxX < 0)
                landmark = (new Rect(sprite.bounds.min, sprite.bounds.size), new Vector2(sprite.bounds.max.x, sprite.bounds.center.y));
            else landmark = (new Rect((minX - sprite.pivot.x) / sprite.pixelsPerUnit, (minY - sprite.pivot.y) / sprite.pixelsPerUnit,
                (maxX - minX + 1) / sprite.pixelsPerUnit, (maxY - minY + 1) / sprite.pixelsPerUnit), new Vector2((maxX + .5f - sprite.pivot.x) / sprite.pixelsPerUnit,
                (centroidY / count - sprite.pivot.y) / sprite.pixelsPerUnit));
            return cache[sprite] = landmark;
        }
    }
}
