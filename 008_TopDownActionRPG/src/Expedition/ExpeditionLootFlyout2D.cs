/*
 * Animates a loot icon in two phases. First it pops up in an arc from the source point; then it
 * flies toward the upper right of the camera view while shrinking, and finally the object destroys
 * itself. Configure must be called first to set the sprite, start point and start time.
 */
using UnityEngine;

namespace TopDownActionRPG.Expedition
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class ExpeditionLootFlyout2D : MonoBehaviour
    {
        [SerializeField, Min(0.1f)] private float popDuration = 0.5f;
        [SerializeField, Min(0.1f)] private float collectDuration = 0.45f;
        [SerializeField, Min(0f)] private float popHeight = 0.9f;
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private Camera targetCamera;
        private Vector2 start;
        private Vector2 popEnd;
        private float startedAt;

        public void Configure(Sprite icon, Camera camera, Vector2 source)
        {
            if (spriteRenderer == null) spriteRenderer = GetComponent<SpriteRenderer>();
            spriteRenderer.sprite = icon;
            spriteRenderer.sortingOrder = 2000;
            targetCamera = camera;
            start = source;
            // A random sideways offset of up to 0.45 units spreads several drops apart, and the
            // pop ends 0.25 units above the source.
            float sideways = Random.Range(-0.45f, 0.45f);
            popEnd = source + new Vector2(sideways, 0.25f);
            startedAt = Time.time;
            transform.position = source;
            transform.localScale = Vector3.one * 0.2f;
        }

        private void Update()
        {
            float elapsed = Time.time - startedAt;
            if (elapsed < popDuration)
            {
                float pop = Mathf.Clamp01(elapsed / popDuration);
                Vector2 popPosition = Vector2.Lerp(start, popEnd, pop);
                // The sine term adds an arc that peaks halfway through the pop. With the defaults,
                // at 0.25 s the pop value is 0.5, so the icon sits 0.9 units above the straight
                // path.
                popPosition.y += Mathf.Sin(pop * Mathf.PI) * popHeight;
                transform.position = popPosition;
                float popScale = Mathf.Lerp(0.2f, 1f, Mathf.SmoothStep(0f, 1f, pop));
                transform.localScale = Vector3.one * popScale;
                return;
            }
            float collect = Mathf.Clamp01((elapsed - popDuration) / collectDuration);
            Vector2 target = ResolveCollectionTarget();
            // Squaring the progress makes the flight start slowly and speed up. The target is
            // recomputed every frame, so it follows a moving camera.
            transform.position = Vector2.Lerp(popEnd, target, collect * collect);
            // Scale falls linearly from 1 to 0 over the collect phase, reaching zero just as the
            // object is destroyed.
            transform.localScale = Vector3.one * (1f - collect);
            if (collect >= 1f) Destroy(gameObject);
        }

        private Vector2 ResolveCollectionTarget()
        {
            // Without a camera, the icon flies to a point 2 units above where the pop ended.
            if (targetCamera == null) return popEnd + Vector2.up * 2f;
            // Uses the camera's distance along z as the viewport depth. For a camera looking along
            // the z axis, this places the point on the plane at z zero, near the top-right corner
            // of the view.
            float depth = Mathf.Abs(targetCamera.transform.position.z);
            return targetCamera.ViewportToWorldPoint(new Vector3(0.9f, 0.86f, depth));
        }
    }
}
