/*
 * Pans a 2D camera across a world rectangle with WASD or the arrow keys and with a middle-mouse
 * drag, then clamps it so the view stays inside the rectangle. Update is skipped entirely while
 * CampaignPauseMenu.BlocksInput is true. Both kinds of pan use unscaled time or raw pixel deltas,
 * so changes to Time.timeScale do not affect panning. Configure moves the camera to a start point
 * and sets new bounds, keeping its z.
 */
using TopDownActionRPG.GameSave;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public sealed class CombatTacticalCamera2D : MonoBehaviour
    {
        [SerializeField] private Rect worldBounds = new Rect(-0.5f, -0.5f, 80f, 56f);
        [SerializeField, Min(1f)] private float keyboardPanSpeed = 12f;
        [SerializeField, Min(0.1f)] private float middleMousePanScale = 1f;

        private Camera worldCamera;

        public void Configure(Rect bounds, Vector2 startPosition)
        {
            worldBounds = bounds;
            transform.position = new Vector3(startPosition.x, startPosition.y, transform.position.z);
            ClampPosition();
        }

        private void Awake()
        {
            worldCamera = GetComponent<Camera>();
        }

        private void Update()
        {
            if (CampaignPauseMenu.BlocksInput)
            {
                return;
            }

            var movement = ReadKeyboardMovement();
            // Keeps diagonals from being faster: (1,1) has length about 1.41 and is scaled down to
            // 1.
            if (movement.sqrMagnitude > 1f)
            {
                movement.Normalize();
            }

            var offset = movement * (keyboardPanSpeed * Time.unscaledDeltaTime);

            var mouse = Mouse.current;
            if (mouse != null && mouse.middleButton.isPressed)
            {
                // World units per screen pixel, from the orthographic height: size 8.5 on a
                // 1080-pixel screen gives 17/1080, about 0.0157. It falls back to 0.02 without a
                // camera.
                var worldPerPixel = worldCamera != null
                    ? worldCamera.orthographicSize * 2f / Mathf.Max(1f, Screen.height)
                    : 0.02f;
                // The mouse delta is subtracted so the world moves with the cursor, as when
                // dragging.
                offset -= mouse.delta.ReadValue() * (worldPerPixel * middleMousePanScale);
            }

            if (offset.sqrMagnitude <= 0f)
            {
                return;
            }

            transform.position += new Vector3(offset.x, offset.y, 0f);
            ClampPosition();
        }

        /// <summary>
        /// Opposite keys cancel each other: A together with D gives x = 0.
        /// </summary>
        private Vector2 ReadKeyboardMovement()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return Vector2.zero;
            }

            var x = 0f;
            var y = 0f;
            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed)
            {
                x -= 1f;
            }

            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed)
            {
                x += 1f;
            }

            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed)
            {
                y -= 1f;
            }

            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed)
            {
                y += 1f;
            }

            return new Vector2(x, y);
        }

        /// <summary>
        /// Fetches the camera again in case Configure runs before Awake has cached it. The clamp
        /// keeps the view's half-extents inside the bounds; for example, with size 8.5 at 16:9 the
        /// half-width is about 15.1, so x stays in about [14.6, 64.4] for the default bounds. If
        /// the bounds are smaller than the view on an axis, the camera is centered on that axis.
        /// </summary>
        private void ClampPosition()
        {
            if (worldCamera == null)
            {
                worldCamera = GetComponent<Camera>();
            }

            var halfHeight = worldCamera != null ? worldCamera.orthographicSize : 8.5f;
            var halfWidth = halfHeight * (worldCamera != null ? worldCamera.aspect : 16f / 9f);
            var minX = worldBounds.xMin + halfWidth;
            var maxX = worldBounds.xMax - halfWidth;
            var minY = worldBounds.yMin + halfHeight;
            var maxY = worldBounds.yMax - halfHeight;
            var position = transform.position;
            position.x = minX <= maxX ? Mathf.Clamp(position.x, minX, maxX) : worldBounds.center.x;
            position.y = minY <= maxY ? Mathf.Clamp(position.y, minY, maxY) : worldBounds.center.y;
            transform.position = position;
        }
    }
}
