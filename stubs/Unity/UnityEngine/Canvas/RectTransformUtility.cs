// Stand-in for Unity's RectTransformUtility.
// Screen points against a RectTransform's plane, seen through a camera (or directly for a Screen Space Overlay canvas, where cam is null).
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        // The local point is solved from the screen images of the transform's origin and local x/y axes (exact for
        // overlay and orthographic cameras); false when the rect's plane is seen edge-on.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector2 o = WorldToScreenPoint(cam, rect.TransformPoint(Vector3.zero));
            Vector2 ex = WorldToScreenPoint(cam, rect.TransformPoint(Vector3.right)) - o;
            Vector2 ey = WorldToScreenPoint(cam, rect.TransformPoint(Vector3.up)) - o;
            Vector2 d = screenPoint - o;
            float det = ex.x * ey.y - ex.y * ey.x;
            if (det == 0f) return false;
            localPoint = new Vector2((d.x * ey.y - d.y * ey.x) / det, (ex.x * d.y - ex.y * d.x) / det);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
            => RectangleContainsScreenPoint(rect, screenPoint, null);
    }
}
