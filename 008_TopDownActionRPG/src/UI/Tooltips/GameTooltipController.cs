/*
 * Shows a delayed paper-style tooltip and a border highlight for registered UI rectangles on a
 * canvas. Callers register areas with content callbacks, then call UpdatePointer with the
 * pointer's screen position, typically once per frame. Each call hit-tests the registrations,
 * newest first, and restarts a timer whenever the hovered entry changes. Once the delay has
 * passed, it asks the callback for content, localizes the text, sizes a paper panel with an
 * optional title banner, and clamps the tooltip inside the canvas. The overlay hierarchy is built
 * lazily under the canvas, so nothing is drawn until Configure supplies one; OnDestroy removes the
 * overlay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.UI.Tooltips
{
    [DisallowMultipleComponent]
    public sealed class GameTooltipController : MonoBehaviour
    {
        /// <summary>
        /// One hover target: the area tested against the pointer, the callback that produces its
        /// text, and whether a border is drawn around the area while it is hovered.
        /// </summary>
        private sealed class Registration
        {
            public RectTransform Area;
            public Func<TooltipContent> ContentProvider;
            public bool Highlight;
        }

        private const string BackgroundResource =
            "UI/Tooltips/PlainPaperNotification";

        private const string TitleBannerResource =
            "UI/Tooltips/PlainPaperTitleBanner";
        /// <summary>
        /// Padding between the paper edges and the text. Left plus right is 80, so a 272-wide paper
        /// leaves a wrapping width of 192.
        /// </summary>
        private const float ContentInsetLeft = 40f;
        private const float ContentInsetRight = 40f;
        private const float ContentInsetTop = 22f;
        private const float ContentInsetBottom = 20f;
        private const float AdditionalInformationSpacing = 5f;
        /// <summary>
        /// Content of up to four estimated lines gets no extra bottom clearance. Each line beyond
        /// that adds 8, capped at 24, so seven or more lines all get 24.
        /// </summary>
        private const int CompactContentLineLimit = 4;
        private const float MultilineBottomClearancePerLine = 8f;
        private const float MaximumMultilineBottomClearance = 24f;
        /// <summary>
        /// The banner is 64 tall, and its width is the title width plus 40 on each side, clamped to
        /// 224..320. The paper starts 36 below the tooltip top, so the banner overlaps the paper's
        /// upper 28 units.
        /// </summary>
        private const float BannerHeight = 64f;
        private const float BannerMinimumWidth = 224f;
        private const float BannerMaximumWidth = 320f;
        private const float BannerTitleInset = 40f;
        private const float BannerTitleTop = 10f;
        private const float BannerTitleHeight = 34f;
        private const float PaperTop = 36f;

        /// <summary>
        /// Title colours chosen by tone; Ink is also the body colour and Accent the footer colour.
        /// </summary>
        private static readonly Color Ink = Hex("302A26");
        private static readonly Color Accent = Hex("17634F");
        private static readonly Color Warning = Hex("A86D2F");
        private static readonly Color Danger = Hex("A6473F");
        private static readonly Color Inactive = Hex("777066");

        /// <summary>
        /// Kept in registration order. FindTarget scans from the end, so the latest entry wins
        /// where areas overlap.
        /// </summary>
        private readonly List<Registration> registrations = new List<Registration>();

        /// <summary>
        /// Compared against unscaled time, so the delay still elapses while Time.timeScale is 0.
        /// </summary>
        [SerializeField, Min(0f)]
        private float hoverDelaySeconds = 0.32f;

        /// <summary>
        /// Added to the canvas-local pointer position. Because the tooltip pivot is its top-left
        /// corner, (14,-14) puts that corner right of and below the pointer before clamping.
        /// </summary>
        [SerializeField]
        private Vector2 pointerOffset = new Vector2(14f, -14f);

        /// <summary>
        /// These bound the paper only. With a title, the tooltip root is PaperTop taller and may be
        /// wider when the banner is wider than the paper.
        /// </summary>
        [SerializeField]
        private Vector2 minimumPaperSize = new Vector2(272f, 88f);

        [SerializeField]
        private Vector2 maximumPaperSize = new Vector2(360f, 360f);

        private Canvas ownerCanvas;
        private RectTransform canvasRect;
        private TMP_FontAsset font;
        private RectTransform overlayRoot;
        private RectTransform tooltipRoot;
        private RectTransform titleBannerRoot;
        private RectTransform paperRoot;
        private TextMeshProUGUI titleLabel;
        private TextMeshProUGUI bodyLabel;
        private TextMeshProUGUI additionalInformationLabel;
        private RectTransform highlightRoot;
        /// <summary>
        /// The entry under the pointer and the unscaled time it became so; both change only when a
        /// different entry is found.
        /// </summary>
        private Registration hovered;
        private float hoveredSince;
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills exactly four corners.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];

        public bool IsVisible => tooltipRoot != null && tooltipRoot.gameObject.activeSelf;

        /// <summary>
        /// The overlay is built on the first call that passes a non-null canvas. The font is pushed
        /// to any existing labels, and the tooltip is left hidden. With a null canvas, canvasRect
        /// stays null and UpdatePointer hides everything.
        /// </summary>
        public void Configure(Canvas canvas, TMP_FontAsset tooltipFont)
        {
            this.ownerCanvas = canvas;
            canvasRect = canvas != null ? canvas.GetComponent<RectTransform>() : null;
            font = tooltipFont;
            EnsureVisuals();
            ApplyFont();
            HideImmediate();
        }

        public void ClearTargets()
        {
            // Dropping the hovered entry means the next hover starts a fresh delay.
            registrations.Clear();
            hovered = null;
            HideImmediate();
        }

        public void Register(RectTransform area, Func<TooltipContent> contentProvider, bool highlight = true)
        {
            // Null arguments are ignored silently. Duplicates are kept, so the same area
            // registered twice yields two entries, and the later one wins.
            if (area == null || contentProvider == null)
                return;
            registrations.Add(new Registration
            {
                Area = area,
                ContentProvider = contentProvider,
                Highlight = highlight
            });
        }

        public void UpdatePointer(Vector2 pointer, Camera eventCamera, bool allowDisplay)
        {
            EnsureVisuals();
            // Hiding also forgets the hovered entry, so the delay restarts once display is allowed
            // again.
            if (!allowDisplay || canvasRect == null)
            {
                hovered = null;
                HideImmediate();
                return;
            }

            var target = FindTarget(pointer, eventCamera);
            // Compares registration entries, not areas, so moving between two registrations of the
            // same area still restarts the delay.
            if (!ReferenceEquals(target, hovered))
            {
                hovered = target;
                hoveredSince = Time.unscaledTime;
                SetTooltipVisible(false);
            }

            if (hovered == null)
            {
                HideImmediate();
                return;
            }

            // The highlight appears at once; only the tooltip waits for the delay.
            SetHighlight(hovered.Highlight ? hovered.Area : null);
            // With a delay of 0.32, hovering from t=10.00 first shows the tooltip on the first
            // call at or after t=10.32.
            if (Time.unscaledTime - hoveredSince < hoverDelaySeconds)
                return;

            TooltipContent content;
            try
            {
                // The provider is called on every update once the delay has passed, so text and
                // layout refresh while the pointer stays.
                content = hovered.ContentProvider();
            }
            catch (Exception exception)
            {
                // A throwing provider is logged and the hover cleared. The next call finds the
                // area again as a new target, so the delay runs again before the retry.
                Debug.LogException(exception, this);
                hovered = null;
                HideImmediate();
                return;
            }

            // The hovered entry is kept, so the provider is asked again on the next call.
            if (content.IsEmpty)
            {
                HideImmediate();
                return;
            }

            // ApplyContent sets the tooltip size first, because PositionTooltip reads that size to
            // clamp it on screen.
            ApplyContent(content);
            PositionTooltip(pointer, eventCamera);
            SetTooltipVisible(true);
        }

        public void HideImmediate()
        {
            SetTooltipVisible(false);
            if (highlightRoot != null)
                highlightRoot.gameObject.SetActive(false);
        }

        private Registration FindTarget(Vector2 pointer, Camera eventCamera)
        {
            for (var index = registrations.Count - 1; index >= 0; index--)
            {
                var registration = registrations[index];
                // Entries whose area has been destroyed are pruned here; the backward loop keeps
                // the remaining indices valid.
                if (registration.Area == null)
                {
                    registrations.RemoveAt(index);
                    continue;
                }

                // Areas that are inactive in the hierarchy are skipped, letting an older entry
                // underneath match instead.
                if (registration.Area.gameObject.activeInHierarchy &&
                    RectTransformUtility.RectangleContainsScreenPoint(registration.Area, pointer, eventCamera))
                    return registration;
            }
            return null;
        }

        private void EnsureVisuals()
        {
            // Builds the visuals once. The hierarchy is an overlay stretched over the canvas,
            // holding the highlight and a tooltip root with a top-left pivot; the root holds the
            // paper and the banner, each with their labels.
            if (overlayRoot != null || ownerCanvas == null)
                return;
            // Removes every canvas child whose name starts with the overlay name, so only the
            // overlay built here carries it.
            RemoveStaleOverlays();

            overlayRoot = Rect(ownerCanvas.transform, "Tooltip Overlay", Vector2.zero, Vector2.zero);
            overlayRoot.anchorMin = Vector2.zero;
            overlayRoot.anchorMax = Vector2.one;
            overlayRoot.offsetMin = Vector2.zero;
            overlayRoot.offsetMax = Vector2.zero;
            // Drawn after the canvas's other children, so it appears on top.
            overlayRoot.SetAsLastSibling();

            highlightRoot = Rect(overlayRoot, "Hover Highlight", Vector2.one, Vector2.zero);
            AddBorder(highlightRoot, new Color(0.18f, 0.52f, 0.39f, 0.9f));

            tooltipRoot = Rect(overlayRoot, "Paper Tooltip",
                new Vector2(minimumPaperSize.x, minimumPaperSize.y + PaperTop),
                Vector2.zero);
            tooltipRoot.anchorMin = tooltipRoot.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot makes anchoredPosition the tooltip's top-left corner, which is what
            // PositionTooltip clamps.
            tooltipRoot.pivot = new Vector2(0f, 1f);

            paperRoot = Rect(tooltipRoot, "Body Paper", minimumPaperSize, Vector2.zero);
            var paper = paperRoot.gameObject.AddComponent<Image>();
            paper.sprite = ArtResources.Load<Sprite>(BackgroundResource);
            // A missing sprite falls back to a solid colour. Sliced mode is used only when the
            // sprite has borders.
            paper.color = paper.sprite != null ? Color.white : new Color(0.91f, 0.82f, 0.65f, 0.98f);
            paper.type = paper.sprite != null && paper.sprite.border.sqrMagnitude > 0f
                ? Image.Type.Sliced
                : Image.Type.Simple;
            paper.raycastTarget = false;

            titleBannerRoot = Rect(tooltipRoot, "Title Banner",
                new Vector2(BannerMinimumWidth, BannerHeight), Vector2.zero);
            var banner = titleBannerRoot.gameObject.AddComponent<Image>();
            banner.sprite = ArtResources.Load<Sprite>(TitleBannerResource);
            banner.color = banner.sprite != null ? Color.white : new Color(0.82f, 0.72f, 0.52f, 1f);
            banner.type = banner.sprite != null && banner.sprite.border.sqrMagnitude > 0f
                ? Image.Type.Sliced
                : Image.Type.Simple;
            // A multiplier of 2 halves the on-screen size of the sliced borders.
            banner.pixelsPerUnitMultiplier = 2f;
            banner.raycastTarget = false;

            titleLabel = Label(titleBannerRoot, "Title", 14f, FontStyles.Bold, Ink,
                new Vector2(BannerMinimumWidth - BannerTitleInset * 2f, 22f),
                Vector2.zero);
            titleLabel.alignment = TextAlignmentOptions.Center;
            titleLabel.overflowMode = TextOverflowModes.Overflow;
            bodyLabel = Label(paperRoot, "Body", 10f, FontStyles.Normal, Ink,
                new Vector2(224f, 52f),
                Vector2.zero);
            additionalInformationLabel = Label(paperRoot, "Additional Information", 8.5f, FontStyles.Normal, Accent,
                new Vector2(224f, 14f), Vector2.zero);
            titleLabel.rectTransform.SetAsLastSibling();

            // The banner starts hidden; ApplyContent shows it only when there is a title.
            titleBannerRoot.gameObject.SetActive(false);
            HideImmediate();
        }

        private void RemoveStaleOverlays()
        {
            // Walks backwards because DestroyImmediate in edit mode removes the child at once.
            for (var index = ownerCanvas.transform.childCount - 1; index >= 0; index--)
            {
                var child = ownerCanvas.transform.GetChild(index);
                if (child.name.StartsWith("Tooltip Overlay", StringComparison.Ordinal))
                    DestroyGeneratedOverlay(child.gameObject);
            }
        }

        private static void DestroyGeneratedOverlay(GameObject overlay)
        {
            if (overlay == null)
                return;
            // Deactivated first because Destroy in play mode takes effect only later.
            overlay.SetActive(false);
            if (Application.isPlaying)
                Destroy(overlay);
            else
                DestroyImmediate(overlay);
        }

        private void OnDestroy()
        {
            if (overlayRoot != null)
            {
                DestroyGeneratedOverlay(overlayRoot.gameObject);
                overlayRoot = null;
            }
        }

        private void ApplyFont()
        {
            // A null font leaves the labels' current font unchanged.
            if (font == null)
                return;
            if (titleLabel != null) titleLabel.font = font;
            if (bodyLabel != null) bodyLabel.font = font;
            if (additionalInformationLabel != null) additionalInformationLabel.font = font;
        }

        private void ApplyContent(TooltipContent content)
        {
            // Each part is trimmed, with null treated as empty, before translation; the translated
            // strings are what get measured.
            var title = Localization.GameLocalization.TranslateSource(content.Title?.Trim() ?? string.Empty);
            var body = Localization.GameLocalization.TranslateSource(content.Body?.Trim() ?? string.Empty);
            var footer = Localization.GameLocalization.TranslateSource(content.Footer?.Trim() ?? string.Empty);

            // Unlike IsEmpty, this treats text made only of control or format characters as blank,
            // hiding the banner and footer.
            var hasTitle = HasVisibleCharacters(title);
            var hasFooter = HasVisibleCharacters(footer);

            titleLabel.text = title;
            titleLabel.enabled = hasTitle;
            titleLabel.gameObject.SetActive(hasTitle);
            titleBannerRoot.gameObject.SetActive(hasTitle);
            if (hasTitle)
                titleLabel.rectTransform.SetAsLastSibling();

            // The body goes through RequirementChecklist.Set rather than a direct text assignment.
            RequirementChecklist.Set(bodyLabel, body);
            additionalInformationLabel.text = footer;
            additionalInformationLabel.gameObject.SetActive(hasFooter);

            // Tone affects only the title. Body and footer colours are reset on every call.
            var titleColor = content.Tone switch
            {
                TooltipTone.Positive => Accent,
                TooltipTone.Warning => Warning,
                TooltipTone.Danger => Danger,
                TooltipTone.Inactive => Inactive,
                _ => Ink
            };
            titleLabel.color = titleColor;
            bodyLabel.color = Ink;
            additionalInformationLabel.color = Accent;
            LayoutContent(title, body, footer, hasTitle, hasFooter);
        }

        /// <summary>
        /// Example: a body 300 wide unwrapped gives 300+80=380, clamped to a 360 paper with a 280
        /// wrap width. A wrapped height of 60 estimates 5 lines, so the clearance is 8 and the
        /// paper is ceil(22+60+20+8)=110 tall. A 100-wide title gives a banner of 180, raised to
        /// 224, so the tooltip is 360 wide and 36+110=146 tall.
        /// </summary>
        private void LayoutContent(string title, string body, string additionalInformation,
            bool hasTitle, bool hasAdditionalInformation)
        {
            var hasBody = HasVisibleCharacters(body);

            var preferredContentWidth = Mathf.Max(
                PreferredUnwrappedWidth(bodyLabel, body),
                PreferredUnwrappedWidth(additionalInformationLabel, additionalInformation));
            // Extra width is reserved when the body contains requirement link tags.
            var widthForRequirementMarkers = body.Contains("<link=\"requirement-") ? 22f : 0f;
            var paperWidth = Mathf.Clamp(
                Mathf.Ceil(preferredContentWidth + widthForRequirementMarkers
                    + ContentInsetLeft + ContentInsetRight),
                minimumPaperSize.x, maximumPaperSize.x);
            // Max(1) keeps the wrap width positive if the maximum paper width is set below the
            // insets.
            var wrappingWidth = Mathf.Max(1f, paperWidth - ContentInsetLeft - ContentInsetRight);
            var bodyHeight = PreferredWrappedHeight(bodyLabel, body, wrappingWidth, 14f);
            var footerHeight = PreferredWrappedHeight(additionalInformationLabel, additionalInformation, wrappingWidth, 12f);
            var footerBlockHeight = hasAdditionalInformation
                ? footerHeight + (hasBody ? AdditionalInformationSpacing : 0f)
                : 0f;

            var visibleLines = EstimateVisibleLineCount(body, bodyHeight, 14f)
                + EstimateVisibleLineCount(additionalInformation, footerHeight, 12f);
            var bottomClearance = Mathf.Min(
                MaximumMultilineBottomClearance,
                Mathf.Max(0, visibleLines - CompactContentLineLimit) * MultilineBottomClearancePerLine);
            // Caps the body so the paper fits the maximum height after the footer and clearance.
            // The 14 floor keeps one body line even when the footer takes the room; overflow is
            // cut by the label's ellipsis mode.
            var availableDescendingHeight = Mathf.Max(
                hasBody ? 14f : 0f,
                maximumPaperSize.y - ContentInsetTop - ContentInsetBottom - footerBlockHeight - bottomClearance);
            bodyHeight = Mathf.Min(bodyHeight, availableDescendingHeight);
            var descendingContentHeight = bodyHeight + footerBlockHeight;
            var paperHeight = Mathf.Clamp(
                Mathf.Ceil(ContentInsetTop + descendingContentHeight + ContentInsetBottom + bottomClearance),
                minimumPaperSize.y, maximumPaperSize.y);
            var bannerWidth = Mathf.Clamp(
                Mathf.Ceil(PreferredUnwrappedWidth(titleLabel, title) + BannerTitleInset * 2f),
                BannerMinimumWidth, BannerMaximumWidth);
            // The wider of paper and banner sets the root width, and the narrower one is centred
            // within it.
            var actualPaperWidth = hasTitle ? Mathf.Max(paperWidth, bannerWidth) : paperWidth;
            var paperTop = hasTitle ? PaperTop : 0f;
            var tooltipHeight = paperTop + paperHeight;

            tooltipRoot.sizeDelta = new Vector2(actualPaperWidth, tooltipHeight);
            if (hasTitle)
            {
                PlacePanelFromTopLeft(
                    titleBannerRoot, (actualPaperWidth - bannerWidth) * 0.5f, 0f,
                    bannerWidth, BannerHeight);
                var titleWidth = Mathf.Max(1f, bannerWidth - BannerTitleInset * 2f);
                PlaceFromTopLeft(titleLabel.rectTransform, BannerTitleInset, BannerTitleTop,
                    titleWidth, BannerTitleHeight);
            }
            PlacePanelFromTopLeft(paperRoot, (actualPaperWidth - paperWidth) * 0.5f, paperTop,
                paperWidth, paperHeight);
            PlaceFromTopLeft(bodyLabel.rectTransform, ContentInsetLeft, ContentInsetTop, wrappingWidth, bodyHeight);
            if (hasAdditionalInformation)
            {
                // The footer sits below the (possibly capped) body, with spacing only when a body
                // exists.
                PlaceFromTopLeft(additionalInformationLabel.rectTransform, ContentInsetLeft,
                    ContentInsetTop + bodyHeight + (hasBody ? AdditionalInformationSpacing : 0f),
                    wrappingWidth, footerHeight);
            }
        }

        private static bool HasVisibleCharacters(string value)
        {
            // Returns true on the first character that is not whitespace, a control character or a
            // format character.
            if (string.IsNullOrEmpty(value))
                return false;

            foreach (var character in value)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(character);
                if (!char.IsWhiteSpace(character) && !char.IsControl(character)
                    && category != UnicodeCategory.Format)
                    return true;
            }
            return false;
        }

        private static float PreferredUnwrappedWidth(TMP_Text label, string value)
        {
            // Blank text measures 0, so an empty footer never widens the paper.
            if (label == null || string.IsNullOrWhiteSpace(value))
                return 0f;
            return Mathf.Ceil(label.GetPreferredValues(value).x);
        }

        private static float PreferredWrappedHeight(TMP_Text label, string value, float width, float minimum)
        {
            if (label == null || string.IsNullOrWhiteSpace(value))
                return 0f;
            // Measured at the given wrap width, rounded up and floored at the minimum; blank text
            // yields 0, so the block collapses.
            return Mathf.Max(minimum, Mathf.Ceil(label.GetPreferredValues(value, width, 0f).y));
        }

        /// <summary>
        /// Takes the larger of newline count plus one and height divided by line height. Example:
        /// "a\nb\nc" measured 28 tall at 14 gives max(3, 2) = 3.
        /// </summary>
        private static int EstimateVisibleLineCount(string value, float measuredHeight, float minimumLineHeight)
        {
            if (string.IsNullOrWhiteSpace(value) || measuredHeight <= 0f)
                return 0;

            var explicitLines = 1;
            foreach (var character in value)
            {
                if (character == '\n')
                    explicitLines++;
            }

            var wrappedLines = Mathf.Max(1, Mathf.CeilToInt(
                measuredHeight / Mathf.Max(1f, minimumLineHeight)));
            return Mathf.Max(explicitLines, wrappedLines);
        }

        /// <summary>
        /// Anchors and pivots at the parent's top-left and negates y, so top grows downward. All
        /// values are rounded to whole units.
        /// </summary>
        private static void PlaceFromTopLeft(RectTransform rect, float left, float top,
            float width, float height)
        {
            if (rect == null)
                return;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(Mathf.Round(left), -Mathf.Round(top));
            rect.sizeDelta = new Vector2(Mathf.Round(width), Mathf.Round(height));
        }

        private static void PlacePanelFromTopLeft(RectTransform rect, float left, float top,
            float width, float height)
        {
            if (rect == null)
                return;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(Mathf.Round(left), -Mathf.Round(top));
            rect.sizeDelta = new Vector2(Mathf.Round(width), Mathf.Round(height));
        }

        private void PositionTooltip(Vector2 pointer, Camera eventCamera)
        {
            // If the point cannot be mapped into the canvas, the tooltip keeps its previous
            // position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    canvasRect, pointer, eventCamera, out var local))
                return;

            var position = local + pointerOffset;
            var rect = canvasRect.rect;
            var width = tooltipRoot.rect.width;
            var height = tooltipRoot.rect.height;
            // Keeps a 6-unit margin. On a canvas spanning x -480..480 with a 300-wide tooltip, x
            // is clamped to -474..174; a pointer at 400 plus 14 ends at 174.
            position.x = Mathf.Clamp(position.x, rect.xMin + 6f, rect.xMax - width - 6f);
            // With the pivot at the top, the bottom edge is y minus the height, so the lower bound
            // adds the height.
            position.y = Mathf.Clamp(position.y, rect.yMin + height + 6f, rect.yMax - 6f);
            tooltipRoot.anchoredPosition = new Vector2(Mathf.Round(position.x), Mathf.Round(position.y));
            // Re-raised on each show, so canvas children added later do not cover the tooltip.
            overlayRoot.SetAsLastSibling();
        }

        private void SetHighlight(RectTransform area)
        {
            if (highlightRoot == null || area == null || canvasRect == null || !area.gameObject.activeInHierarchy)
            {
                if (highlightRoot != null)
                    highlightRoot.gameObject.SetActive(false);
                return;
            }

            // Maps the area's bottom-left and top-right corners into canvas space. The highlight
            // is 2 units larger than the area and centred on it: corners (-50,-20) and (50,20)
            // give a size of 102 by 42 at (0,0).
            area.GetWorldCorners(corners);
            var bottomLeft = canvasRect.InverseTransformPoint(corners[0]);
            var topRight = canvasRect.InverseTransformPoint(corners[2]);
            highlightRoot.anchorMin = highlightRoot.anchorMax = new Vector2(0.5f, 0.5f);
            highlightRoot.pivot = new Vector2(0.5f, 0.5f);
            highlightRoot.sizeDelta = new Vector2(
                Mathf.Max(1f, Mathf.Round(topRight.x - bottomLeft.x + 2f)),
                Mathf.Max(1f, Mathf.Round(topRight.y - bottomLeft.y + 2f)));
            highlightRoot.anchoredPosition = new Vector2(
                Mathf.Round((bottomLeft.x + topRight.x) * 0.5f),
                Mathf.Round((bottomLeft.y + topRight.y) * 0.5f));
            highlightRoot.gameObject.SetActive(true);
            highlightRoot.SetAsLastSibling();
            // The tooltip stays drawn above the highlight.
            tooltipRoot?.SetAsLastSibling();
        }

        private void SetTooltipVisible(bool visible)
        {
            if (tooltipRoot != null)
                tooltipRoot.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Each strip is 2 units thick and offset 1 unit inward from its edge. On the highlight,
        /// which extends 1 unit past the area on every side, this covers 1 unit outside the area
        /// and 1 unit inside.
        /// </summary>
        private static void AddBorder(RectTransform parent, Color color)
        {
            BorderLine(parent, "Top", color, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1f), new Vector2(0f, 2f));
            BorderLine(parent, "Bottom", color, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(0f, 2f));
            BorderLine(parent, "Left", color, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 0f), new Vector2(2f, 0f));
            BorderLine(parent, "Right", color, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-1f, 0f), new Vector2(2f, 0f));
        }

        private static void BorderLine(RectTransform parent, string name, Color color,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
        {
            var rect = Rect(parent, name, size, position);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.gameObject.AddComponent<Image>().color = color;
            rect.GetComponent<Image>().raycastTarget = false;
        }

        /// <summary>
        /// SetParent with worldPositionStays false makes the size and position apply as local
        /// values. The rect is centre-anchored until a Place helper sets it again.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, Vector2 size, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }

        /// <summary>
        /// Rich text is off. Text wraps normally and overflow is cut with an ellipsis. The font is
        /// read from the field, so Configure must set it before the visuals are built.
        /// </summary>
        private TextMeshProUGUI Label(Transform parent, string name, float size,
            FontStyles style, Color color, Vector2 rectSize, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var label = go.GetComponent<TextMeshProUGUI>();
            label.font = font;
            label.fontSize = size;
            label.fontStyle = style;
            label.color = color;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.richText = false;
            label.raycastTarget = false;
            label.rectTransform.sizeDelta = rectSize;
            label.rectTransform.anchoredPosition = position;
            return label;
        }

        private static Color Hex(string value)
        {
            // An unparsable string falls back to white.
            return ColorUtility.TryParseHtmlString("#" + value, out var color) ? color : Color.white;
        }
    }
}
