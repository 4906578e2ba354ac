// Stand-in for Unity's GeometryUtility: plane tests of bounds.
using System;

namespace UnityEngine
{
    public static class GeometryUtility
    {
        // False when the box lies wholly behind (on the negative side of) any plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 center = bounds.center, extents = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = Math.Abs(n.x) * extents.x + Math.Abs(n.y) * extents.y + Math.Abs(n.z) * extents.z;
                if (plane.GetDistanceToPoint(center) + reach < 0f) return false;
            }
            return true;
        }
    }
}
