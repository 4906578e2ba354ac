using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [Serializable]
    public sealed class RigidMeleeSnapshot
    {
        public float health;
        public Vector2 position;
        public float elapsed;
        public Vector2 aim;
        public bool attacking;
        public float attackWait;
        public int attackSequence;
        public Vector2 committedAim;
        public List<string> struck = new List<string>();
        public Vector2 knockback;
        public float blockWait;
        public bool blocking;
        public float blockRemaining;
        public float hurtRemaining;
        public float recoilRemaining;
        public float impactHold;
        public float deferredTime;
        public float deathAge;
        public bool shieldEquipped;
        public int facing;
        public string targetId;
        public Vector2 shieldOffset;
        public Vector2 shieldStart;
        public Vector2 shieldEnd;
        public float shieldHold;
        public float shieldTravelTime;
        public bool deflected;
        public float deflectionTime;
        public float deflectionAngle;
        public float deflectionLean;
        public Vector2 deflectionGrip;
        public Vector2 deflectionOther;
        public int hits;
        public int blocks;
        public List<string> reactedIds = new List<string>();
        public List<int> reactedSequences = new List<int>();
        public bool shieldInitialized;
        public bool shieldMoving;
        public bool shieldReturning;
        public Vector2 lastShieldContact;
        public string threatId;
        public int threatSequence;
        public string defenderId;
    }

    public sealed class RigidShieldShape
    {
        /// <summary>
        /// Row-major mask of texture pixels, indexed y * width + x, that count as solid shield.
        /// </summary>
        readonly bool[] opaque;
        readonly int width;
        readonly int height;
        readonly Vector2 pivot;
        readonly float pixelsPerWorld;
        public readonly Vector2 Size;
        public readonly Vector2 Offset;

        /// <summary>
        /// Reads every texel of the whole texture from (0,0), so Unity needs the texture readable
        /// for GetPixel; the mask and bounds are built once here, and Contact reuses them.
        /// </summary>
        public RigidShieldShape(Sprite sprite)
        {
            width = sprite.texture.width;
            height = sprite.texture.height;
            pivot = sprite.pivot;
            // Converts between world units and texture pixels; for example, 48 pixels per unit
            // gives 32.
            pixelsPerWorld = sprite.pixelsPerUnit / 1.5f;
            opaque = new bool[width * height];
            int left = width; int bottom = height; int right = -1; int top = -1;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Texels with alpha below one half are left out of both the mask and the
                    // bounding box.
                    if (sprite.texture.GetPixel(x, y).a < 0.5f)
                        continue;
                    opaque[y * width + x] = true;
                    left = Mathf.Min(left, x); right = Mathf.Max(right, x);
                    bottom = Mathf.Min(bottom, y); top = Mathf.Max(top, y);
                }
            // Size is the opaque bounding box in world units; for example, columns 2 to 9 span 8
            // pixels, which is 0.25 at 32 per unit. With no opaque texel, right - left + 1 is
            // -width, so Size goes negative.
            Size = new Vector2(right - left + 1, top - bottom + 1) / pixelsPerWorld;
            // The +1 counts each texel as covering [x, x+1), so this is the box centre measured
            // from the pivot.
            Offset = (new Vector2((left + right + 1) * .5f, (bottom + top + 1) * .5f) - pivot) / pixelsPerWorld;
        }

        /// <summary>
        /// Walks from a toward b and returns the first sample within radius of an opaque texel, so
        /// point is the earliest contact along the segment.
        /// </summary>
        public bool Contact(Vector2 a, Vector2 b, Vector2 center, int facing, out Vector2 point)
        {
            // About three samples per texture pixel of length; 0.5 world units at 32 gives 48
            // steps, or 49 samples.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) * pixelsPerWorld * 3));
            // Radius in texture pixels; at 32 per unit it is half a pixel.
            float radius = 0.015625f * pixelsPerWorld;
            for (int i = 0; i <= steps; i++)
            {
                point = Vector2.Lerp(a, b, i / (float)steps);
                // Multiplying x by facing mirrors the sample about center when facing is -1.
                Vector2 local = (point - center) * pixelsPerWorld; local.x *= facing; local += pivot;
                int px = Mathf.FloorToInt(local.x), py = Mathf.FloorToInt(local.y);
                for (int y = py - 1; y <= py + 1; y++)
                    for (int x = px - 1; x <= px + 1; x++)
                    {
                        if (x < 0 || y < 0 || x >= width || y >= height || !opaque[y * width + x])
                            continue;
                        // Distance from the sample to the texel square [x,x+1]×[y,y+1], zero when
                        // inside.
                        float dx = Mathf.Max(0, Mathf.Max(x - local.x, local.x - x - 1));
                        float dy = Mathf.Max(0, Mathf.Max(y - local.y, local.y - y - 1));
                        if (dx * dx + dy * dy <= radius * radius)
                            return true;
                    }
            }
            point = default(Vector2);
            return false;
        }
    }
}
