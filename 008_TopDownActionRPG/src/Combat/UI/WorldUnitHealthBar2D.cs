/*
 * Draws a health bar as child objects of a unit with a Health2D: a background sprite, a fill
 * sprite and a sprite mask whose width follows the health fraction, so only that share of the fill
 * shows. Awake builds the children from the style, OnEnable and OnDisable attach and detach
 * handlers for the health's Changed and Died events, and those events, Start and visibility
 * changes all end in Refresh, which resizes the mask or hides the bar. The bar stays hidden while
 * the unit is dead or while presentation visibility is off. With no style or bar sprite nothing is
 * built and Refresh does nothing.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Health2D))]
    public sealed class WorldUnitHealthBar2D : MonoBehaviour
    {
        /// <summary>
        /// One mask sprite shared by every bar instance, created on first use.
        /// </summary>
        private static Sprite runtimeMaskSprite;

        [SerializeField]
        private Health2D health;

        [SerializeField]
        private CombatHealthBarStyle style;

        private Transform visualRoot;

        private SpriteRenderer backgroundRenderer;

        private SpriteRenderer fillRenderer;

        private SpriteMask fillMask;

        /// <summary>
        /// Stops the handlers being added twice when Subscribe runs again while already attached.
        /// </summary>
        private bool subscribed;
        private bool presentationVisible = true;

        public CombatHealthBarStyle Style => style;

        public void Configure(CombatHealthBarStyle healthBarStyle)
        {
            style = healthBarStyle;

            if (health == null)
            {
                health = GetComponent<Health2D>();
            }

            // Outside play mode only the references are stored, and the visuals are built later in
            // Awake.
            if (Application.isPlaying)
            {
                RebuildVisuals();
                Refresh();
            }
        }

        public void SetPresentationVisible(bool visible)
        {
            presentationVisible = visible;
            if (visualRoot != null)
            {
                visualRoot.gameObject.SetActive(visible && health != null && !health.IsDead);
                Refresh();
            }
        }

        /// <summary>
        /// Behaves like SetPresentationVisible: it stores the flag and, if visuals exist, shows the
        /// root only for a living unit, then refreshes.
        /// </summary>
        public void SetVisible(bool value)
        {
            presentationVisible = value;
            if (visualRoot != null)
            {
                visualRoot.gameObject.SetActive(value && health != null && !health.IsDead);
                Refresh();
            }
        }

        private void Awake()
        {
            if (health == null)
            {
                health = GetComponent<Health2D>();
            }

            RebuildVisuals();
        }

        private void OnEnable()
        {
            Subscribe();
        }

        private void Start()
        {
            Refresh();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void RebuildVisuals()
        {
            // Removes any earlier bar so reconfiguring does not leave two roots under the unit.
            if (visualRoot != null)
            {
                Destroy(visualRoot.gameObject);
            }

            if (style == null || style.BarSprite == null)
            {
                return;
            }

            var root = new GameObject("Combat Health Bar");
            visualRoot = root.transform;
            visualRoot.SetParent(transform, false);
            visualRoot.localPosition = style.WorldOffset;

            backgroundRenderer = CreateRenderer(
                "Health Background",
                style.BackgroundTint,
                style.SortingOrder);
            fillRenderer = CreateRenderer(
                "Health Fill",
                style.FillTint,
                style.SortingOrder + 2);
            // The fill draws only inside the mask. The mask's custom range from order+1 to order+3
            // takes in the fill at order+2 but not the background at the base order, so the
            // background always shows at full width.
            fillRenderer.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;

            var maskObject = new GameObject("Health Fill Mask");
            maskObject.transform.SetParent(visualRoot, false);
            fillMask = maskObject.AddComponent<SpriteMask>();
            fillMask.sprite = ResolveMaskSprite();
            // A very low cutoff lets the opaque white mask sprite count everywhere it covers.
            fillMask.alphaCutoff = 0.01f;
            fillMask.isCustomRangeActive = true;
            fillMask.frontSortingLayerID = fillRenderer.sortingLayerID;
            fillMask.frontSortingOrder = style.SortingOrder + 3;
            fillMask.backSortingLayerID = fillRenderer.sortingLayerID;
            fillMask.backSortingOrder = style.SortingOrder + 1;
            // Death is not checked here; the next Refresh hides the root for a dead unit.
            visualRoot.gameObject.SetActive(presentationVisible);
        }

        private SpriteRenderer CreateRenderer(
            string objectName,
            Color tint,
            int sortingOrder)
        {
            var rendererObject = new GameObject(objectName);
            rendererObject.transform.SetParent(visualRoot, false);
            var renderer = rendererObject.AddComponent<SpriteRenderer>();
            renderer.sprite = style.BarSprite;
            renderer.drawMode = SpriteDrawMode.Tiled;
            renderer.size = style.BarSize;
            renderer.color = tint;
            renderer.sortingOrder = sortingOrder;
            return renderer;
        }

        private void Subscribe()
        {
            if (health == null)
            {
                health = GetComponent<Health2D>();
            }

            if (subscribed || health == null)
            {
                return;
            }

            health.Changed += HandleHealthChanged;
            health.Died += HandleHealthDied;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (subscribed && health != null)
            {
                health.Changed -= HandleHealthChanged;
                health.Died -= HandleHealthDied;
            }

            subscribed = false;
        }

        private void HandleHealthChanged(Health2D _)
        {
            Refresh();
        }

        private void HandleHealthDied(Health2D _)
        {
            Refresh();
        }

        private void Refresh()
        {
            if (visualRoot == null || fillMask == null || health == null)
            {
                return;
            }

            var visible = !health.IsDead;
            visualRoot.gameObject.SetActive(visible && presentationVisible);
            if (!visible || !presentationVisible)
            {
                return;
            }

            var normalized = Mathf.Clamp01(health.Normalized);
            var maskTransform = fillMask.transform;
            // The mask sprite is one world unit wide with its pivot on its left edge, so placing
            // it at minus half the bar width and scaling x to width times fraction sets the
            // covered span directly. Example: bar width 0.8 at 25% health puts the mask at x =
            // -0.4 with scale 0.2, covering -0.4 to -0.2. The height is 1.5 times the bar so it
            // covers the fill vertically.
            maskTransform.localPosition = new Vector3(
                -style.BarSize.x * 0.5f,
                0f,
                0f);
            maskTransform.localScale = new Vector3(
                Mathf.Max(0.0001f, style.BarSize.x * normalized),
                style.BarSize.y * 1.5f,
                1f);
            // At zero health the mask is switched off, so the fill, which draws only inside a
            // mask, disappears while the background stays.
            fillMask.enabled = normalized > 0f;
        }

        private static Sprite ResolveMaskSprite()
        {
            if (runtimeMaskSprite != null)
            {
                return runtimeMaskSprite;
            }

            // Uses a one-pixel rect at one pixel per unit with a left-middle pivot, which gives a
            // 1 by 1 unit sprite whose scale equals its size.
            runtimeMaskSprite = Sprite.Create(
                Texture2D.whiteTexture,
                new Rect(0f, 0f, 1f, 1f),
                new Vector2(0f, 0.5f),
                1f);
            runtimeMaskSprite.name = "Runtime Health Bar Mask";
            return runtimeMaskSprite;
        }
    }
}
