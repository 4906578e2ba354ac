/*
 * Builds a runtime canvas with a text panel in the top-left corner of the screen's safe area. Each
 * frame it shows the player's and enemy's health and one combat status line. Values come from the
 * Health2D, AttackRunner2D and PlayerCombatInput2D references given through Configure or the
 * inspector; the overlay only formats them. The panel is sized again only when the screen size or
 * safe area changes. The controls text is built once when the interface is created, from the input
 * settings at that moment.
 */
using System.Text;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Combat
{
    /// <summary>
    /// Compact HUD and state presentation for the combat sandbox.  It consumes values already resolved by the
    /// gameplay components and deliberately owns no game rules.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CombatSandboxOverlay : MonoBehaviour
    {
        private const float ReferenceWidth = 960f;
        private const float ReferenceHeight = 540f;
        private const float MaximumPanelWidth = 430f;
        private const float PanelMargin = 12f;

        /// <summary>
        /// Any reference may be null; the overlay then shows placeholders or falls back to
        /// defaults.
        /// </summary>
        [SerializeField] private Health2D playerHealth;
        [SerializeField] private Health2D enemyHealth;
        [SerializeField] private AttackRunner2D playerAttacks;
        [SerializeField] private PlayerCombatInput2D playerInput;
        [SerializeField] private Font uiFont;

        private RectTransform safeAreaRoot;
        private RectTransform panelRect;
        private Text healthText;
        private Text statusText;
        private Rect previousSafeArea;
        private int previousScreenWidth;
        private int previousScreenHeight;

        /// <summary>
        /// Must run before Start for the font and controls text to take effect, because both are
        /// read only when the interface is built. Health and status read the fields every frame, so
        /// later changes to those references still show.
        /// </summary>
        public void Configure(Health2D knightHealth, Health2D orcHealth, AttackRunner2D attacks, PlayerCombatInput2D input, Font font = null)
        {
            playerHealth = knightHealth;
            enemyHealth = orcHealth;
            playerAttacks = attacks;
            playerInput = input;
            uiFont = font;
        }

        private void Start()
        {
            CreateInterface();
            RefreshSafeArea(true);
            RefreshContent();
        }

        private void Update()
        {
            // Unity's null check is also true once the object is destroyed, so a removed canvas
            // tree is built again; it also guarantees panelRect exists before RefreshSafeArea.
            if (safeAreaRoot == null)
            {
                CreateInterface();
            }

            RefreshSafeArea(false);
            RefreshContent();
        }

        private void CreateInterface()
        {
            if (safeAreaRoot != null)
            {
                return;
            }

            Font effectiveFont = uiFont != null ? uiFont : RuntimeFontService.LegacyFont;
            GameObject canvasOwner = new GameObject("Combat Screen UI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            canvasOwner.transform.SetParent(transform, false);
            Canvas canvas = canvasOwner.GetComponent<Canvas>();
            Camera combatCamera = Camera.main;
            // The canvas renders through the main camera when one exists and falls back to an
            // overlay otherwise. 32767 is the highest sorting order, so the HUD draws above other
            // canvases.
            canvas.renderMode = combatCamera != null ? RenderMode.ScreenSpaceCamera : RenderMode.ScreenSpaceOverlay;
            canvas.worldCamera = combatCamera;
            canvas.planeDistance = 1f;
            canvas.pixelPerfect = true;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 32767;
            CanvasScaler scaler = canvasOwner.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(ReferenceWidth, ReferenceHeight);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Scales against 960×540 with width and height weighted equally, so a 1920×1080 screen
            // gives a scale factor of 2.
            scaler.matchWidthOrHeight = 0.5f;

            GameObject safeOwner = new GameObject("Safe Area", typeof(RectTransform));
            safeOwner.transform.SetParent(canvasOwner.transform, false);
            safeAreaRoot = safeOwner.GetComponent<RectTransform>();
            safeAreaRoot.offsetMin = Vector2.zero;
            safeAreaRoot.offsetMax = Vector2.zero;

            GameObject panelOwner = new GameObject("Controls Panel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            panelOwner.transform.SetParent(safeAreaRoot, false);
            panelRect = panelOwner.GetComponent<RectTransform>();
            // The top-left anchor and pivot pin the panel 12 units in from the safe area's
            // top-left corner.
            panelRect.anchorMin = new Vector2(0f, 1f);
            panelRect.anchorMax = new Vector2(0f, 1f);
            panelRect.pivot = new Vector2(0f, 1f);
            panelRect.anchoredPosition = new Vector2(PanelMargin, -PanelMargin);
            Image background = panelOwner.GetComponent<Image>();
            background.color = new Color(0.025f, 0.03f, 0.04f, 0.84f);
            background.raycastTarget = false;
            VerticalLayoutGroup layout = panelOwner.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 9, 10);
            layout.spacing = 2f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            // Children fill the panel width and take their preferred heights. Together with the
            // vertical ContentSizeFitter, this makes the panel height follow the text, while
            // RefreshSafeArea sets the width.
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter sizeFitter = panelOwner.GetComponent<ContentSizeFitter>();
            sizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            sizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            CreateText(panelRect, effectiveFont, "Title", "战斗沙盒", 18, FontStyle.Bold, Color.white);
            healthText = CreateText(panelRect, effectiveFont, "Health", string.Empty, 13, FontStyle.Normal, Color.white);
            statusText = CreateText(panelRect, effectiveFont, "Combat Status", string.Empty, 14, FontStyle.Bold, Color.white);
            CreateText(panelRect, effectiveFont, "Controls", BuildControlsText(), 13, FontStyle.Normal, Color.white);
        }

        private void RefreshSafeArea(bool force)
        {
            Rect safeArea = Screen.safeArea;
            // Skips unless forced or the screen size or safe area changed since the last call.
            if (!force && previousScreenWidth == Screen.width && previousScreenHeight == Screen.height && previousSafeArea == safeArea)
            {
                return;
            }

            previousScreenWidth = Screen.width;
            previousScreenHeight = Screen.height;
            previousSafeArea = safeArea;
            float screenWidth = Mathf.Max(1f, Screen.width);
            float screenHeight = Mathf.Max(1f, Screen.height);
            // Normalizes the safe area into anchors. On a 2400-pixel-wide screen with a safe area
            // from x = 132 to 2268, the anchors are 0.055 and 0.945. The Max(1) above prevents
            // division by zero.
            safeAreaRoot.anchorMin = new Vector2(safeArea.xMin / screenWidth, safeArea.yMin / screenHeight);
            safeAreaRoot.anchorMax = new Vector2(safeArea.xMax / screenWidth, safeArea.yMax / screenHeight);
            safeAreaRoot.offsetMin = Vector2.zero;
            safeAreaRoot.offsetMax = Vector2.zero;
            // Forces the new anchors to resolve so rect.width below reflects them and not last
            // frame's size.
            Canvas.ForceUpdateCanvases();
            float availableWidth = Mathf.Max(1f, safeAreaRoot.rect.width - PanelMargin * 2f);
            // The width is in canvas units: the safe width minus both 12-unit margins, capped at
            // 430. A 400-unit safe area gives 376.
            panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Min(MaximumPanelWidth, availableWidth));
            // Rebuilds the layout now so the height from the ContentSizeFitter matches the new
            // width this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(panelRect);
        }

        private void RefreshContent()
        {
            // Returns until CreateInterface has made both text objects.
            if (healthText == null || statusText == null)
            {
                return;
            }

            healthText.text = $"骑士  {FormatHealth(playerHealth)}    兽人  {FormatHealth(enemyHealth)}";
            ResolveStatus(out string message, out Color color);
            statusText.text = message;
            statusText.color = color;
        }

        private void ResolveStatus(out string message, out Color color)
        {
            // The checks run in priority order: heavy attack ready, then heavy charge in progress,
            // then a recent attack outcome, and otherwise an empty line.
            if (playerInput != null && playerInput.IsHeavyReady)
            {
                message = "重击已就绪——松开左键";
                color = new Color(1f, 0.78f, 0.2f, 1f);
                return;
            }
            if (playerInput != null && playerInput.HeavyChargeNormalized > 0f)
            {
                // The charge fraction is shown as a rounded percentage; for example, 0.426 shows
                // 43.
                message = $"重击蓄力  {Mathf.RoundToInt(playerInput.HeavyChargeNormalized * 100f)}%";
                color = new Color(1f, 0.88f, 0.45f, 1f);
                return;
            }
            // An outcome is shown only within 0.9 s of real time, measured with unscaled time so
            // hit-stop does not stretch it. None and a missing runner clear the line.
            if (playerAttacks == null || playerAttacks.LastOutcome == AttackOutcome.None || Time.unscaledTime - playerAttacks.LastOutcomeAtRealtime > 0.9f)
            {
                message = string.Empty;
                color = Color.white;
                return;
            }

            switch (playerAttacks.LastOutcome)
            {
                case AttackOutcome.Hit: message = "命中"; color = new Color(0.45f, 1f, 0.4f, 1f); break;
                case AttackOutcome.Blocked: message = "被格挡"; color = new Color(0.55f, 0.9f, 1f, 1f); break;
                case AttackOutcome.Killed: message = "击杀"; color = new Color(1f, 0.72f, 0.2f, 1f); break;
                // Covers every outcome other than Hit, Blocked and Killed, since None was excluded
                // above.
                default: message = "未命中"; color = new Color(1f, 0.55f, 0.55f, 1f); break;
            }
        }

        private static Text CreateText(Transform parent, Font font, string name, string content, int fontSize, FontStyle fontStyle, Color color)
        {
            GameObject owner = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            owner.transform.SetParent(parent, false);
            Text text = owner.GetComponent<Text>();
            text.font = font;
            text.text = content;
            text.fontSize = fontSize;
            text.fontStyle = fontStyle;
            text.color = color;
            text.alignment = TextAnchor.UpperLeft;
            // Wrapping horizontally and overflowing vertically lets each text's preferred height
            // grow with its lines, and the layout group uses that height. Raycasts and rich text
            // are off, so the HUD ignores the pointer and shows text literally.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            text.supportRichText = false;
            return text;
        }

        private static string FormatHealth(Health2D health)
        {
            // Values round up, so 12.2 of 40 shows 13 / 40 and a sliver of health never reads as
            // 0.
            return health != null ? $"{Mathf.CeilToInt(health.Current)} / {Mathf.CeilToInt(health.Maximum)} 生命" : "-- 生命";
        }

        private string BuildControlsText()
        {
            StringBuilder text = new StringBuilder("WASD / 左摇杆：移动");
            // A null input shows every control line, and the light combo length defaults to 2. A
            // length of 1 or less uses the single-attack wording.
            if (playerInput == null || playerInput.HasLightAttack)
            {
                int comboLength = playerInput != null ? playerInput.LightComboLength : 2;
                text.Append(comboLength > 1 ? $"\n松开左键：{comboLength} 段普通攻击" : "\n松开左键：普通攻击");
            }
            if (playerInput == null || playerInput.HasHeavyAttack)
            {
                text.Append("\n按住左键蓄力，松开：重击");
            }
            if (playerInput == null || playerInput.CanBlock)
            {
                text.Append("\n按住右键：格挡");
            }
            // This final line is appended whatever the input settings are.
            text.Append("\nF3：显示判定框    R：重新开始");
            return text.ToString();
        }
    }
}
