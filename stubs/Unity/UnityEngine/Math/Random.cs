// Stand-in for Unity's Random: a seedable xorshift128 generator, so every run repeats.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static uint s0, s1, s2, s3;

        static Random() { InitState(0); }

        public static void InitState(int seed)
        {
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // Between 0 and 1, both inclusive.
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        // Float range: min and max both inclusive.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        // Int range: max exclusive (when max < min the range runs down from min, exclusive of max).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive) return (int)(minInclusive + Next() % (long)(maxExclusive - (long)minInclusive));
            if (minInclusive > maxExclusive) return (int)(minInclusive - Next() % ((long)minInclusive - maxExclusive));
            return minInclusive;
        }

        // A uniform point inside the unit circle.
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI, radius = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            }
        }
    }
}
