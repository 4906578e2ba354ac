/*
 * Shows a full-screen modal panel with one resident's mood: summary, current conditions, work
 * streak, a coloured mood bar, the portrait and a scrollable event history. At most one panel
 * exists, tracked by the static active field. Open creates the panel, builds its UI in code, fills
 * it and pauses game time with the panel as the pause owner. Update closes it on Escape and
 * otherwise refreshes it about four times a second. Closing deactivates the object, so OnDisable
 * releases the pause and clears active at once, before destruction.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.UI;
using TopDownActionRPG.World.Simulation;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Detailed resident mood panel.</summary>
    public sealed class MoodPanel2D : MonoBehaviour
    {
        /// <summary>
        /// The only open panel, or null; IsOpen and Open rely on it to prevent a second panel.
        /// </summary>
        static MoodPanel2D active;
        string residentId;
        TMP_FontAsset font;
        TextMeshProUGUI summary, conditions, history, heading, closeText;
        Image portrait;
        Image bar;
        float nextRefresh;
        public static bool IsOpen => active != null;
        public static void Open(string id)
        {
            // Opening while a panel is already shown, or with an empty id, does nothing.
            if (IsOpen || string.IsNullOrEmpty(id))
                return;
            var resident = SettlementSceneIndex.FindResident(id);
            // Records an observation of the resident's current mood before the panel first reads
            // it.
            if (resident != null)
                VillageMoodService2D.Observe(resident, VillageMood.Now);
            active = new GameObject("Resident Mood Panel", typeof(RectTransform)).AddComponent<MoodPanel2D>();
            active.residentId = id;
            active.Build();
            active.Refresh();
            // The panel itself is the pause owner, matched by the Release call in OnDisable.
            GameTime.Pause(active);
        }
        public void Close()
        {
            // Deactivating first runs OnDisable immediately, so the pause ends and a new panel can
            // open before Destroy completes.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
        void OnDisable()
        {
            GameTime.Release(this);
            // The check keeps a disabled panel that is not the tracked one from clearing another
            // panel's slot.
            if (active == this)
                active = null;
        }
        void Update()
        {
            if (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false)
            {
                Close();
                return;
            }
            // Unscaled time keeps advancing regardless of Time.timeScale; refreshes come every
            // 0.25 seconds.
            if (Time.unscaledTime < nextRefresh)
                return;
            nextRefresh = Time.unscaledTime + .25F;
            Refresh();
        }
        void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 33000;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1200, 675);
            gameObject.AddComponent<GraphicRaycaster>();
            font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            // An oversized dark image behind the panel, which also catches clicks meant for the
            // scene.
            Box(transform, "Dimmer", new Vector2(3000, 3000), Vector2.zero, new Color(0, 0, 0, .5F));
            var panel = Box(transform, "Mood Details", new Vector2(1050, 570), Vector2.zero, SettlementBottomPanelLayout.Background);
            heading = Label(panel, "Mood Heading", new Vector2(850, 40), new Vector2(-30, 245), 24);
            var portraitHolder = Box(panel, "Resident Portrait", new Vector2(90, 110), new Vector2(-435, 145), Color.clear);
            portrait = portraitHolder.GetComponent<Image>();
            portrait.color = Color.white;
            portrait.preserveAspect = true;
            summary = Label(panel, "Mood Summary", new Vector2(270, 85), new Vector2(-335, 35), 18);
            var track = Box(panel, "Mood Track", new Vector2(280, 14), new Vector2(-335, -25), new Color(.12F, .14F, .12F));
            var fill = Box(track, "Mood Fill", new Vector2(280, 14), Vector2.zero, new Color(.4F, .65F, .4F));
            // Stretching the fill over the track lets Refresh set the bar's length through
            // anchorMax alone.
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            bar = fill.GetComponent<Image>();
            conditions = Label(panel, "Mood Conditions", new Vector2(290, 180), new Vector2(-335, -135), 15);
            var scroll = Box(panel, "Mood History Scroll", new Vector2(620, 420), new Vector2(175, 3), SettlementBottomPanelLayout.Surface);
            var scrollRect = scroll.gameObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scroll.gameObject.AddComponent<RectMask2D>();
            var content = new GameObject("Mood History Content", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(scroll, false);
            // Top-anchored content with zero size; Refresh sets its height so the scroll view
            // knows how far to scroll.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(.5F, 1);
            content.sizeDelta = Vector2.zero;
            history = Label(content, "Mood Event History", new Vector2(580, 400), Vector2.zero, 16);
            history.rectTransform.anchorMin = history.rectTransform.anchorMax = new Vector2(.5F, 1);
            history.rectTransform.pivot = new Vector2(.5F, 1);
            history.rectTransform.anchoredPosition = new Vector2(0, -12);
            scrollRect.viewport = scroll;
            scrollRect.content = content;
            var close = Box(panel, "Close Mood Details", new Vector2(250, 32), new Vector2(0, -250), SettlementBottomPanelLayout.Surface);
            // The button is added to the box's own image, so the whole box is clickable.
            close.gameObject.AddComponent<Button>().onClick.AddListener(Close);
            closeText = Label(close, "Close", new Vector2(230, 30), Vector2.zero, 17);
            closeText.alignment = TextAlignmentOptions.Center;
        }
        void Refresh()
        {
            var state = VillageMood.Get(residentId);
            var value = VillageMood.Value(residentId);
            var resident = SettlementSceneIndex.FindResident(residentId);
            // The heading falls back to the raw resident id when no villager definition is found.
            heading.text = GameLocalization.Get("mood.title") + " · " + (resident?.GetComponent<VillagerBrain2D>()?.Definition?.DisplayName ?? residentId);
            summary.text = MoodText.Summary(residentId) + "\n" +
                           GameLocalization.Format("mood.baseline", VillageMood.Settings.baseline);
            conditions.text = GameLocalization.Get("mood.current_conditions") + "\n" +
                              MoodText.Conditions(residentId) + "\n\n" +
                              GameLocalization.Format("mood.work_streak", state.continuousWorkMinutes / 60d) + "\n" +
                              GameLocalization.Get("mood.recovery_help");
            history.text = GameLocalization.Get("mood.history") + "\n\n" +
                           (state.events.Count == 0 ? GameLocalization.Get("mood.no_events") :
                            string.Join("\n\n", state.events.AsEnumerable().Reverse().Select(e => MoodText.EventRow(e, true))));
            const float contentWidth = 580F;
            const float historyContainerMinimumHeight = 396F;
            const float historyScrollPadding = 24F;
            // Example: text needing 500 high gives a label of 524 and content of 548. Short text
            // still gets at least 396, so the scroll area is filled.
            var historyHeight = Mathf.Max(historyContainerMinimumHeight, history.GetPreferredValues(history.text, contentWidth, 0).y + historyScrollPadding);
            history.rectTransform.sizeDelta = new Vector2(contentWidth, historyHeight);
            history.transform.parent.GetComponent<RectTransform>().sizeDelta = new Vector2(0, historyHeight + historyScrollPadding);
            // The fill width is the mood value as a fraction of 100. For example, 55 fills 55% of
            // the track.
            bar.rectTransform.anchorMax = new Vector2((float)value / 100F, 1);
            // Below 40 is red, above 60 is green, and 40 to 60 inclusive is amber.
            bar.color = value < 40 ? new Color(.76F, .36F, .3F) : value > 60 ? new Color(.38F, .7F, .43F) : new Color(.7F, .65F, .4F);
            portrait.sprite = resident?.GetComponent<VillagerSpriteAnimator2D>()?.PortraitSprite;
            closeText.text = GameLocalization.Get("research.close");
        }
        /// <summary>
        /// Creates a child with an Image of the given size, position and colour; it is placed
        /// without keeping world position, so the layout values apply in parent space.
        /// </summary>
        RectTransform Box(Transform parent, string name, Vector2 size, Vector2 position, Color color)
        {
            var r = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.sizeDelta = size;
            r.anchoredPosition = position;
            r.GetComponent<Image>().color = color;
            return r;
        }
        TextMeshProUGUI Label(Transform parent, string name, Vector2 size, Vector2 position, int fontSize)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            r.sizeDelta = size;
            r.anchoredPosition = position;
            var t = r.gameObject.AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.fontSize = fontSize;
            t.color = Color.white;
            // Labels do not take raycasts, so text over the close box does not block its button.
            t.raycastTarget = false;
            t.alignment = TextAlignmentOptions.TopLeft;
            return t;
        }
    }
}
