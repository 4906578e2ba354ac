/*
 * Keeps an orthographic camera sized so that a fixed logical pixel height maps onto the world at a
 * fixed pixels-per-unit ratio. Callers adjust the visible area through two clamped multipliers,
 * worldZoom and overviewScale. During play, Refresh reapplies the size and disables MSAA, HDR and
 * dynamic resolution every frame and whenever a setter runs. Screen points convert to world points
 * only when they fall inside the camera's pixel rect.
 */
using System;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    /// <summary>
    /// Live orthographic camera. It keeps one world unit equal to one pixel-art
    /// unit and changes only visible size from window/device dimensions.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public sealed class PixelPerfectPresentationCamera : MonoBehaviour
    {
        [SerializeField, Min(16)] private int logicalHeight = 540;
        [SerializeField, Min(1)] private int pixelsPerUnit = 32;
        public const float MaximumWorldZoom = 2.5f;

        private Camera worldCamera;
        private float worldZoom = 1f;
        private float overviewScale = 1f;

        public float WorldZoom { get { return worldZoom; } }

        /// <summary>
        /// Full-world framing derived by the caller; 1 preserves normal play zoom.
        /// </summary>
        public float OverviewScale { get { return overviewScale; } }

        public void SetOverviewScale(float scale)
        {
            // Non-finite input (NaN or infinity) resets the scale to 1, and any other value is
            // clamped to 1..4, so overview framing can only widen the view.
            overviewScale = float.IsFinite(scale) ? Mathf.Clamp(scale, 1f, 4f) : 1f;
            Refresh();
        }

        private void OnEnable()
        {
            worldCamera = GetComponent<Camera>();
            Refresh();
        }

        /// <summary>
        /// Called every frame so that ResetAspect keeps the aspect ratio in step with window or
        /// device size changes.
        /// </summary>
        private void Update() { Refresh(); }

        private void OnValidate()
        {
            logicalHeight = Mathf.Max(16, logicalHeight);
            pixelsPerUnit = Mathf.Max(1, pixelsPerUnit);
        }

        public void SetWorldZoom(float zoom)
        {
            // Same rule as the overview scale, but with the range 0.65 to MaximumWorldZoom; a
            // value below 1 narrows the view.
            worldZoom = float.IsFinite(zoom) ? Mathf.Clamp(zoom, 0.65f, MaximumWorldZoom) : 1f;
            Refresh();
        }

        public void Refresh()
        {
            // In edit mode the camera is left as configured.
            if (!Application.isPlaying) return;
            if (worldCamera == null) worldCamera = GetComponent<Camera>();
            worldCamera.targetTexture = null;
            worldCamera.ResetAspect();
            worldCamera.orthographic = true;
            // Half-height in world units. For example, 540 / (2 * 32) = 8.4375, and with worldZoom
            // 2 the result is 16.875, so a larger zoom shows more of the world.
            worldCamera.orthographicSize = logicalHeight / (2f * pixelsPerUnit) * worldZoom * overviewScale;
            worldCamera.allowMSAA = false;
            worldCamera.allowHDR = false;
            worldCamera.allowDynamicResolution = false;
        }

        public void ConfigurePixelsPerUnit(int configuredPixelsPerUnit)
        {
            pixelsPerUnit = Mathf.Max(1, configuredPixelsPerUnit);
            Refresh();
        }

        public bool TryScreenToRenderPoint(Vector2 screenPoint, out Vector2 renderPoint)
        {
            // The render point is the screen point itself; this method only tests containment in
            // the camera's pixel rect.
            renderPoint = screenPoint;
            if (worldCamera == null) worldCamera = GetComponent<Camera>();
            return worldCamera != null && worldCamera.pixelRect.Contains(screenPoint);
        }

        public bool TryScreenToWorldPoint(Vector2 screenPoint, out Vector2 worldPoint)
        {
            worldPoint = default;
            // A true result means TryScreenToRenderPoint has already assigned a non-null
            // worldCamera.
            if (!TryScreenToRenderPoint(screenPoint, out var renderPoint)) return false;
            // Passing the negated camera z as depth puts the result on the z = 0 plane when the
            // camera looks along +Z.
            worldPoint = worldCamera.ScreenToWorldPoint(new Vector3(
                renderPoint.x,
                renderPoint.y,
                -worldCamera.transform.position.z));
            return true;
        }
    }
}
