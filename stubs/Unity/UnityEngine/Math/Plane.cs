// Stand-in for Unity's Plane: a plane by normal and distance from the origin.
namespace UnityEngine
{
    public struct Plane
    {
        internal Vector3 normal;
        internal float distance;

        internal Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }

        internal float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }
}
