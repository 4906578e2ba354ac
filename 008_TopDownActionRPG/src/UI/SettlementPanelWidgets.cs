/*
 * Builds centered UI boxes, text labels and buttons, and styles settlement panels with a paper
 * fill, ink text and a pixel border. Button composes Box and Label. Icon sprites are loaded from
 * one resource path on first use and cached in a static array. Frame can be called again on the
 * same panel because it reuses an existing border instead of adding another.
 */
using System.Linq;
using TMPro;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.UI
{
    /// <summary>
    /// Builds the simple boxes, labels and buttons used by settlement panels.
    /// </summary>
    public static class SettlementPanelWidgets
    {
        /// <summary>
        /// Pivot and both anchors sit at the parent's center, so position is an offset from that
        /// center and size is the absolute width and height.
        /// </summary>
        public static RectTransform Box(Transform parent, Vector2 size,
            Vector2 position, Color color, string name = "Panel")
        {
            RectTransform rect = new GameObject(
                name, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            rect.GetComponent<Image>().color = color;
            return rect;
        }

        /// <summary>
        /// Auto-sizing lets the text shrink from fontSize down to 11 to fit the box. Raycasts are
        /// off so clicks pass through to whatever is underneath.
        /// </summary>
        public static TextMeshProUGUI Label(Transform parent, TMP_FontAsset font,
            Vector2 size, Vector2 position, string text, int fontSize,
            TextAlignmentOptions alignment = TextAlignmentOptions.Center, string name = "Text")
        {
            TextMeshProUGUI label = new GameObject(
                name, typeof(RectTransform), typeof(TextMeshProUGUI)
            ).GetComponent<TextMeshProUGUI>();
            label.rectTransform.SetParent(parent, false);
            label.rectTransform.sizeDelta = size;
            label.rectTransform.anchoredPosition = position;
            label.font = font;
            label.fontSize = fontSize;
            label.text = text;
            label.color = new Color(0.17f, 0.20f, 0.22f);
            label.alignment = alignment;
            label.raycastTarget = false;
            label.enableAutoSizing = true;
            label.fontSizeMin = 11f;
            label.fontSizeMax = fontSize;
            return label;
        }

        /// <summary>
        /// The label is centered and inset by padding: a 200x40 button with 20x10 padding gets a
        /// 180x30 label at font size 14. The box's Image is the target graphic, so button color
        /// transitions tint it.
        /// </summary>
        public static Button Button(Transform parent, TMP_FontAsset font, Vector2 size,
            Vector2 position, string text, UnityEngine.Events.UnityAction callback,
            Vector2 padding, Color color, string name = "Panel", string labelName = "Text")
        {
            RectTransform rect = Box(parent, size, position, color, name);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = rect.GetComponent<Image>();
            button.onClick.AddListener(callback);
            Label(rect, font, size - padding, Vector2.zero, text, 14,
                TextAlignmentOptions.Center, labelName);
            return button;
        }
    }

    /// <summary>
    /// Shared pixel-art UI resources for settlement panels.
    /// </summary>
    public static class SettlementPixelUi
    {
        public static readonly Color Ink = new Color(0.14f, 0.17f, 0.14f);
        public static readonly Color Paper = new Color(0.86f, 0.84f, 0.75f);
        /// <summary>
        /// Stays null until the first Icon call loads it.
        /// </summary>
        private static Sprite[] icons;

        /// <summary>
        /// Clears the cache at subsystem registration, so entering play mode without a domain
        /// reload loads the sprites again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => icons = null;

        /// <summary>
        /// Returns null when no loaded sprite has that exact name.
        /// </summary>
        public static Sprite Icon(string name)
            => (icons ?? (icons = ArtResources.LoadAll<Sprite>("UI/TopPanels1")))
                .FirstOrDefault(s => s.name == name);

        /// <summary>
        /// Thresholds are inclusive lower bounds: 75 gives MoodGood, 60 gives MoodFair, and 24.9
        /// gives MoodPoor.
        /// </summary>
        public static string MoodIcon(float value) =>
            value >= 75f ? "MoodGood" : value >= 50f ? "MoodFair" : value >= 25f ? "MoodLow" : "MoodPoor";

        public static Image AddIcon(Transform parent, string name, Vector2 position)
        {
            PixelUiImage icon = new GameObject(
                name + " Icon", typeof(RectTransform), typeof(PixelUiImage)
            ).GetComponent<PixelUiImage>();
            icon.transform.SetParent(parent, false);
            icon.rectTransform.pivot = icon.rectTransform.anchorMax
                = icon.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            icon.rectTransform.anchoredPosition = position;
            icon.rectTransform.sizeDelta = new Vector2(32f, 32f);
            icon.sprite = Icon(name);
            icon.raycastTarget = false;
            return icon;
        }

        /// <summary>
        /// Only texts that are direct children of the frame are recolored to Ink; deeper texts keep
        /// their colors.
        /// </summary>
        public static void Frame(RectTransform frame)
        {
            frame.GetComponent<Image>().color = Paper;
            foreach (var text in frame.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (text.transform.parent == frame)
                    text.color = Ink;
            var old = frame.Find("Pixel Border");
            // Casting to object makes this a plain reference check that bypasses Unity's
            // overloaded null comparison. An existing border is moved last so it draws above
            // content added since, and returning here prevents a second border.
            if ((object)old != null) { old.SetAsLastSibling(); return; }
            var border = new GameObject(
                "Pixel Border", typeof(RectTransform), typeof(PixelUiImage)
            ).GetComponent<PixelUiImage>();
            border.transform.SetParent(frame, false);
            border.sourceScale = 1f;
            border.sprite = ArtResources.Load<Sprite>("UI/Borderline");
            // Sliced with no center fill draws only the sprite's edges, so the panel's Paper fill
            // stays visible.
            border.type = Image.Type.Sliced;
            border.fillCenter = false;
            border.raycastTarget = false;
            // Stretches the border to the frame's full rect with zero offsets.
            border.rectTransform.anchorMin = Vector2.zero;
            border.rectTransform.anchorMax = Vector2.one;
            border.rectTransform.offsetMin = border.rectTransform.offsetMax = Vector2.zero;
        }
    }
}
