/*
 * Builds a screen-space HUD at runtime and keeps it in step each frame with the farm day, the
 * carried water, two tracked inventory counts and the interactor's current prompt. Start creates
 * the canvas hierarchy, fits it to the screen safe area and fills in the text. Update then handles
 * a key that advances the day, rebuilds the interface if its root is gone, refits only when the
 * screen size or safe area changes, and rewrites the text. References come from serialized fields
 * or from Configure. dayCycle, water, inventory and interactor may each be null, and the value
 * that depends on one then shows as zero or empty. The advance-day input action lives from Awake
 * to OnDestroy and is enabled only while the component is enabled.
 */
using System.Text;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Items;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.Farming
{
    [DisallowMultipleComponent]
    public sealed class GameplayLoopSandboxOverlay : MonoBehaviour
    {
        /// <summary>
        /// Reference resolution for the CanvasScaler. With a match of 0.5 the scale blends the
        /// width and height ratios against 960x540, so a 1920x1080 screen draws the UI at twice its
        /// size.
        /// </summary>
        private const float ReferenceWidth = 960f;
        private const float ReferenceHeight = 540f;
        /// <summary>
        /// Gap, in reference units, between the safe-area corner and the status panel. It is also
        /// subtracted once per side from the safe width when the panel is sized.
        /// </summary>
        private const float PanelMargin = 12f;
        /// <summary>
        /// Upper bound on the status panel width, and the fixed width of the prompt panel.
        /// </summary>
        private const float MaximumPanelWidth = 420f;

        [SerializeField] private PlayerInteractor2D interactor;
        [SerializeField] private ItemInventory2D inventory;
        [SerializeField] private WaterContainer2D water;
        [SerializeField] private FarmDayCycle2D dayCycle;
        [SerializeField] private ItemDefinition seedItem;
        [SerializeField] private ItemDefinition produceItem;
        [SerializeField] private Font uiFont;
        /// <summary>
        /// Read once in Awake to build the action, so changing this field afterwards does not
        /// change the key in use.
        /// </summary>
        [SerializeField] private string advanceDayBinding = "<Keyboard>/t";

        private InputAction advanceDayAction;
        private RectTransform safeAreaRoot;
        private RectTransform panelRect;
        private Text statusText;
        private Text promptText;
        private Rect previousSafeArea;
        private int previousScreenWidth;
        private int previousScreenHeight;

        private void Awake()
        {
            // Built once here because Awake runs before the first OnEnable. OnEnable and OnDisable
            // toggle this same instance, and OnDestroy disposes it.
            advanceDayAction = new InputAction("AdvanceDay", InputActionType.Button, advanceDayBinding);
        }

        private void OnEnable()
        {
            advanceDayAction?.Enable();
        }

        private void OnDisable()
        {
            advanceDayAction?.Disable();
        }

        private void OnDestroy()
        {
            advanceDayAction?.Dispose();
        }

        private void Start()
        {
            // RefreshSafeArea reads safeAreaRoot and panelRect, so the interface must exist first.
            // Passing force makes the first fit run whatever the cached screen values hold.
            CreateInterface();
            RefreshSafeArea(force: true);
            RefreshContent();
        }

        private void Update()
        {
            // Sandbox-only day acceleration. Keeping this here avoids adding a
            // testing key to the tracked Input Actions asset prematurely.
            if (advanceDayAction != null && advanceDayAction.WasPressedThisFrame())
            {
                dayCycle?.AdvanceDay();
            }

            // Unity's null check also reports a destroyed object as null, so a removed canvas is
            // rebuilt here before anything reads it.
            if (safeAreaRoot == null)
            {
                CreateInterface();
            }

            // Not forced, so layout work only happens on frames where the screen size or safe area
            // differs from the cached values.
            RefreshSafeArea(force: false);
            RefreshContent();
        }

        /// <summary>
        /// Only assigns references and does not rebuild the interface. A font passed after Start
        /// therefore does not reach labels that already exist, and a null font falls back to the
        /// runtime legacy font when the interface is created.
        /// </summary>
        public void Configure(
            PlayerInteractor2D playerInteractor,
            ItemInventory2D playerInventory,
            WaterContainer2D waterContainer,
            FarmDayCycle2D cycle,
            ItemDefinition trackedSeedItem,
            ItemDefinition trackedProduceItem,
            Font font = null)
        {
            interactor = playerInteractor;
            inventory = playerInventory;
            water = waterContainer;
            dayCycle = cycle;
            seedItem = trackedSeedItem;
            produceItem = trackedProduceItem;
            uiFont = font;
        }

        private void CreateInterface()
        {
            if (safeAreaRoot != null)
            {
                return;
            }

            Font safeFont = uiFont != null ? uiFont : RuntimeFontService.LegacyFont;
            GameObject canvasObject = new GameObject(
                "Gameplay Loop Screen UI",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler));
            canvasObject.transform.SetParent(transform, false);

            Canvas canvas = canvasObject.GetComponent<Canvas>();
            // The render mode is chosen once, at creation. With a main camera the canvas renders
            // in camera space one unit in front of it; without one it renders as an overlay, and a
            // camera added later is not picked up.
            Camera mainCamera = Camera.main;
            if (mainCamera != null)
            {
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = mainCamera;
            }
            else
            {
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            }

            canvas.planeDistance = 1f;
            canvas.pixelPerfect = true;
            canvas.overrideSorting = true;
            // Override sorting with the highest 16-bit order puts this canvas above canvases that
            // use lower sorting orders.
            canvas.sortingOrder = short.MaxValue;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(ReferenceWidth, ReferenceHeight);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            GameObject safeAreaObject = new GameObject("Safe Area", typeof(RectTransform));
            safeAreaObject.transform.SetParent(canvasObject.transform, false);
            safeAreaRoot = safeAreaObject.GetComponent<RectTransform>();
            // Zero offsets make the rect follow its anchors exactly, and RefreshSafeArea later
            // sets those anchors to the safe-area fractions.
            safeAreaRoot.offsetMin = Vector2.zero;
            safeAreaRoot.offsetMax = Vector2.zero;

            // The status panel is anchored and pivoted at the top-left and shifted one margin
            // right and down. RefreshSafeArea sets its width, and the ContentSizeFitter sets its
            // height.
            panelRect = CreatePanel(
                safeAreaRoot,
                "Gameplay Panel",
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(PanelMargin, -PanelMargin));

            CreateText(panelRect, safeFont, "Title", "种植沙盒", 18, FontStyle.Bold, Color.white);
            // Only the status and prompt labels are kept in fields. The title and controls labels
            // never change after creation.
            statusText = CreateText(panelRect, safeFont, "Status", string.Empty, 13, FontStyle.Normal, Color.white);
            CreateText(panelRect, safeFont, "Controls", BuildControlsText(), 13, FontStyle.Normal, Color.white);

            // The prompt panel sits at the bottom centre, 30 units above the safe-area edge, at a
            // fixed width of MaximumPanelWidth whatever the screen width.
            RectTransform promptPanel = CreatePanel(
                safeAreaRoot,
                "Interaction Prompt",
                new Vector2(0.5f, 0f),
                new Vector2(0.5f, 0f),
                new Vector2(0f, 30f));
            promptPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, MaximumPanelWidth);

            promptText = CreateText(
                promptPanel,
                safeFont,
                "Prompt",
                string.Empty,
                15,
                FontStyle.Bold,
                new Color(1f, 0.92f, 0.55f, 1f));
            // Replaces the upper-left alignment that CreateText gives every label.
            promptText.alignment = TextAnchor.MiddleCenter;
        }

        private void RefreshContent()
        {
            // Skips the update when a label was never created or has been destroyed.
            if (statusText == null || promptText == null)
            {
                return;
            }

            // A missing reference shows as zero rather than throwing, so with no day cycle or
            // water the first line reads day 0 and water 0/0.
            int day = dayCycle != null ? dayCycle.CurrentDay : 0;
            int currentWater = water != null ? water.Current : 0;
            int capacity = water != null ? water.Capacity : 0;
            int seeds = inventory != null ? inventory.GetCount(seedItem) : 0;
            int harvest = inventory != null ? inventory.GetCount(produceItem) : 0;

            statusText.text =
                $"第 {day} 天    水量 {currentWater}/{capacity}\n" +
                $"胡萝卜种子 {seeds}    胡萝卜 {harvest}";

            // Mirrors the interactor's prompt every frame, and shows an empty string when there is
            // no interactor.
            promptText.text = interactor != null ? interactor.CurrentPrompt : string.Empty;
        }

        private void RefreshSafeArea(bool force)
        {
            Rect safeArea = Screen.safeArea;
            // If the width, height and safe area all match the cached values, the anchors and
            // panel width are still valid and the method returns.
            if (!force &&
                previousScreenWidth == Screen.width &&
                previousScreenHeight == Screen.height &&
                previousSafeArea == safeArea)
            {
                return;
            }

            previousScreenWidth = Screen.width;
            previousScreenHeight = Screen.height;
            previousSafeArea = safeArea;

            // Clamped to at least 1 so a zero-sized screen cannot cause a division by zero.
            float width = Mathf.Max(1f, Screen.width);
            float height = Mathf.Max(1f, Screen.height);
            // Turns the pixel safe area into normalized anchors. On a 2400-pixel-wide screen with
            // a safe area from x=120 to x=2280, the horizontal anchors run from 0.05 to 0.95.
            safeAreaRoot.anchorMin = new Vector2(safeArea.xMin / width, safeArea.yMin / height);
            safeAreaRoot.anchorMax = new Vector2(safeArea.xMax / width, safeArea.yMax / height);
            safeAreaRoot.offsetMin = Vector2.zero;
            safeAreaRoot.offsetMax = Vector2.zero;

            // Forces a layout pass so that safeAreaRoot.rect reflects the new anchors before its
            // width is read.
            Canvas.ForceUpdateCanvases();
            // The width left after one margin on each side, never below 1. A 600-unit safe area
            // gives 576, which the next call then caps at 420.
            float availableWidth = Mathf.Max(1f, safeAreaRoot.rect.width - PanelMargin * 2f);
            panelRect.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal,
                Mathf.Min(MaximumPanelWidth, availableWidth));
            // Rebuilds the layout at once so the fitter's preferred height matches the new width,
            // because wrapped text can change its line count.
            LayoutRebuilder.ForceRebuildLayoutImmediate(panelRect);
        }

        /// <summary>
        /// Creates a dark, translucent panel anchored and pivoted at a single point, so it does not
        /// stretch. Its children stack vertically at full width, the fitter makes its height follow
        /// their preferred height, and its width is left to the caller.
        /// </summary>
        private static RectTransform CreatePanel(
            Transform parent,
            string name,
            Vector2 anchor,
            Vector2 pivot,
            Vector2 anchoredPosition)
        {
            GameObject panelObject = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter));
            panelObject.transform.SetParent(parent, false);

            RectTransform rect = panelObject.GetComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = anchoredPosition;

            Image background = panelObject.GetComponent<Image>();
            background.color = new Color(0.025f, 0.03f, 0.04f, 0.84f);
            // Panels and labels have raycast targets off, so these overlay graphics do not catch
            // pointer clicks.
            background.raycastTarget = false;

            VerticalLayoutGroup layout = panelObject.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 9, 10);
            layout.spacing = 3f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            ContentSizeFitter fitter = panelObject.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return rect;
        }

        /// <summary>
        /// Builds a wrapping, non-interactive label. Rich text is off, so any tags in prompt or
        /// status strings appear literally.
        /// </summary>
        private static Text CreateText(
            Transform parent,
            Font font,
            string name,
            string content,
            int fontSize,
            FontStyle style,
            Color color)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            textObject.transform.SetParent(parent, false);
            Text text = textObject.GetComponent<Text>();
            text.font = font;
            text.text = content;
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.color = color;
            text.alignment = TextAnchor.UpperLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text wraps horizontally and overflows vertically, so the layout group can grow the
            // label downward as lines wrap.
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            text.supportRichText = false;
            return text;
        }

        /// <summary>
        /// Fixed help text. The T entry matches the default advanceDayBinding but is not built from
        /// it, so changing the binding leaves this label as it is.
        /// </summary>
        private static string BuildControlsText()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("WASD：移动    E：互动\n");
            builder.Append("左键：攻击    右键：格挡\n");
            builder.Append("T：推进一个测试日");
            return builder.ToString();
        }
    }
}
