// Stand-in for Unity's GeometryUtility: plane tests of bounds and a camera's view planes.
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

        // The six inward-facing planes of the camera's view in Unity's order: left, right, bottom, top, near, far.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            float near = camera.nearClipPlane, far = camera.farClipPlane;
            // An orthographic view is a box; a perspective view narrows to the camera, so its side planes pass through it.
            float halfY = camera.orthographic ? camera.orthographicSize : (float)Math.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfX = halfY * camera.aspect;
            Vector3[] normals = camera.orthographic
                ? new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down }
                : new[] { new Vector3(1f, 0f, halfX), new Vector3(-1f, 0f, halfX), new Vector3(0f, 1f, halfY), new Vector3(0f, -1f, halfY) };
            Vector3[] points = camera.orthographic
                ? new[] { new Vector3(-halfX, 0f, 0f), new Vector3(halfX, 0f, 0f), new Vector3(0f, -halfY, 0f), new Vector3(0f, halfY, 0f) }
                : new[] { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero };
            for (int i = 0; i < 4; i++) planes[i] = Through(t, normals[i], points[i]);
            planes[4] = Through(t, Vector3.forward, new Vector3(0f, 0f, near));
            planes[5] = Through(t, new Vector3(0f, 0f, -1f), new Vector3(0f, 0f, far));
        }

        // A plane given in camera space, moved into the world by the camera's position and rotation.
        private static Plane Through(Transform camera, Vector3 normal, Vector3 point)
        {
            Vector3 n = (camera.rotation * normal).normalized;
            return new Plane(n, -Vector3.Dot(n, camera.position + camera.rotation * point));
        }
    }
}
