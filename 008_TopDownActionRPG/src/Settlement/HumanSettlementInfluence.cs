/*
 * Tests whether a world point lies inside a circle around any registered placed building. The
 * circle list is rebuilt at most once per frame, or again after Invalidate resets the cached
 * frame. The file also declares a serializable circle whose radius is kept non-negative.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public static class HumanSettlementInfluence
    {
        private static int frame = -1;
        private static readonly List<(Vector2 center, float radiusSquared)> circles = new List<(Vector2, float)>();
        public static float Radius(PlacedBuilding2D building)
        {
            // A footprint of (4, 3) has magnitude 5, which gives 2.5 + 4 = 6.5. A building with no
            // definition gets 1 + 4 = 5.
            return (building.Definition != null ? building.Definition.Footprint.magnitude * .5f : 1f) + 4f;
        }
        public static void Invalidate() { frame = -1; }
        public static bool Contains(Vector2 point)
        {
            if (frame != Time.frameCount)
            {
                circles.Clear(); frame = Time.frameCount;
                foreach (PlacedBuilding2D building in Object.FindObjectsByType<PlacedBuilding2D>())
                    if (building.IsRegistered) { float radius = Radius(building); circles.Add((building.transform.position, radius * radius)); }
            }
            foreach (var circle in circles) if ((point - circle.center).sqrMagnitude <= circle.radiusSquared) return true;
            return false;
        }
    }
    [System.Serializable]
    public struct SeedScatterExclusion
    {
        public Vector2 center;
        [Min(0)] public float radius;
        public SeedScatterExclusion(Vector2 center, float radius) { this.center = center; this.radius = Mathf.Max(0, radius); }
    }
}
