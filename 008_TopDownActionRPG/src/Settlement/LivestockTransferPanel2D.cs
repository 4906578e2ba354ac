/*
 * Runs a modal panel that moves chosen animals from one ready pen to another ready pen of the same
 * species. Open rejects a second panel or a missing or unready pen, pauses game time, sets up an
 * overlay canvas, and draws once. Draw rebuilds the whole widget tree from current state after
 * every click. Only the selected ids, page, target index and last message survive between draws.
 * Confirm hands the selection to LivestockTransferWork2D.Queue and clears it only on success.
 * Close and OnDisable release the pause and the static slot the same way the pen panel does.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Commander;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.World.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    public sealed class LivestockTransferPanel2D : MonoBehaviour
    {
        private static LivestockTransferPanel2D active;
        /// <summary>
        /// Selected animal ids persist across page changes and redraws.
        /// </summary>
        private readonly HashSet<string> selected = new();
        private LivestockPen2D source;
        private RectTransform panel;
        private TMP_FontAsset font;
        /// <summary>
        /// Page of five animals. The arrow buttons can push it out of range, and Draw clamps it
        /// back.
        /// </summary>
        private int page;
        /// <summary>
        /// The arrows change this without bounds, and Draw wraps it onto the current target list.
        /// </summary>
        private int targetIndex;
        /// <summary>
        /// Result text of the last confirm. While it is null, the help text is shown instead.
        /// </summary>
        private string message;

        public static bool IsOpen => active;

        public static void Open(LivestockPen2D pen)
        {
            if (IsOpen || pen == null || !pen.Ready)
            {
                return;
            }
            active = new GameObject("Sheep Transfer", typeof(RectTransform)).AddComponent<LivestockTransferPanel2D>();
            active.source = pen;
            GameTime.Pause(active);
            active.font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            Canvas canvas = active.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // One above the pen panel's order, so this panel draws on top.
            canvas.sortingOrder = 32001;
            CanvasScaler scaler = active.gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1120, 630);
            scaler.matchWidthOrHeight = .5f;
            active.gameObject.AddComponent<GraphicRaycaster>();
            active.Draw();
        }

        public void Close()
        {
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        private void OnDisable()
        {
            GameTime.Release(this);
            if (active == this)
            {
                active = null;
            }
        }

        private void Update()
        {
            // Nothing refreshes per frame here. The content changes only when Draw runs.
            if (source == null || Keyboard.current?.escapeKey.wasPressedThisFrame == true)
            {
                Close();
            }
        }

        /// <summary>
        /// Returns the part after the last underscore with '#' prefixed, so "pen_12" becomes "#12".
        /// With no underscore, LastIndexOf gives −1 and the whole id is used.
        /// </summary>
        private static string Number(string id) => "#" + id[(id.LastIndexOf('_') + 1)..];

        private void Draw()
        {
            if (panel != null)
            {
                // The old tree is hidden immediately, because Destroy only removes it at the end
                // of the frame.
                panel.gameObject.SetActive(false);
                Destroy(panel.gameObject);
            }
            panel = Box(transform, new Vector2(800, 580), Vector2.zero);
            Text(new Vector2(750, 35), new Vector2(0, 258), GameLocalization.Get("transfer.title"), 22);
            Text(new Vector2(750, 52), new Vector2(0, 205), GameLocalization.Get("transfer.help"));
            List<LivestockAnimalState> animals = source.State.sheep;
            // The last page is (count−1)/5, so 12 animals give pages 0–2 and an empty pen gives
            // page 0.
            page = Mathf.Clamp(page, 0, Mathf.Max(0, (animals.Count - 1) / 5));
            for (int row = 0; row < 5 && page * 5 + row < animals.Count; row++)
            {
                LivestockAnimalState animal = animals[page * 5 + row];
                LivestockTransferState task = LivestockTransfers.Find(animal.id);
                string detail = GameLocalization.Format("transfer.animal", Number(animal.id),
                    GameLocalization.Get(animal.female ? "transfer.female" : "transfer.male"),
                    GameLocalization.Get(animal.Adult ? "transfer.adult" : "transfer.young"));
                float y = 140 - row * 44f;
                // Free animals are selectable toggles. An animal already in a transfer shows its
                // status and a cancel button instead.
                if (task == null)
                {
                    Button(new Vector2(730, 36), new Vector2(0, y), (selected.Contains(animal.id) ? "[x] " : "[ ] ") + detail,
                        () => { if (!selected.Add(animal.id)) selected.Remove(animal.id); Draw(); });
                }
                else
                {
                    // The status is returning if the animal is coming back. Otherwise, if a
                    // destination resolves, it is moving or waiting depending on whether the move
                    // has started. If not, it is blocked.
                    string key = task.returning ? "transfer.returning"
                        : LivestockTransferWork2D.Destination(task, out _) ? (task.started ? "transfer.moving" : "transfer.waiting") : "transfer.blocked";
                    Text(new Vector2(555, 38), new Vector2(-80, y), detail + " · " + GameLocalization.Get(key));
                    Button(new Vector2(160, 34), new Vector2(285, y), GameLocalization.Get("transfer.cancel"), () => { LivestockTransfers.Cancel(task); Draw(); });
                }
            }
            Button(new Vector2(80, 30), new Vector2(-325, -90), "<", () => { page--; Draw(); });
            // Page numbers are shown 1-based.
            Text(new Vector2(500, 30), new Vector2(0, -90), GameLocalization.Format("transfer.selected", selected.Count, page + 1));
            Button(new Vector2(80, 30), new Vector2(325, -90), ">", () => { page++; Draw(); });

            // Candidate targets are the other ready pens holding the same species. Sorting by
            // building id keeps the cycling order stable between draws.
            LivestockPen2D[] targets = FindObjectsByType<LivestockPen2D>().Where(p => p != source && p.Ready && LivestockSpecies.For(p.State) == LivestockSpecies.For(source.State)).OrderBy(p => p.State.buildingId).ToArray();
            // The double modulo wraps negative values. With 3 targets, −1 % 3 is −1 in C#, and (−1
            // + 3) % 3 gives 2.
            targetIndex = targets.Length == 0 ? 0 : (targetIndex % targets.Length + targets.Length) % targets.Length;
            LivestockPen2D target = targets.Length == 0 ? null : targets[targetIndex];
            // The target is synchronized so its free space and capacity are current before they
            // are printed.
            target?.Synchronize();
            string targetText = target == null ? GameLocalization.Get("transfer.no_target")
                : GameLocalization.Format("transfer.target", Number(target.State.buildingId), target.GetComponent<PlacedBuilding2D>().Anchor.x,
                    target.GetComponent<PlacedBuilding2D>().Anchor.y, LivestockTransfers.Free(target.State), target.State.pastureCapacity);
            Button(new Vector2(80, 34), new Vector2(-325, -137), "<", () => { targetIndex--; Draw(); });
            Text(new Vector2(550, 40), new Vector2(0, -137), targetText);
            Button(new Vector2(80, 34), new Vector2(325, -137), ">", () => { targetIndex++; Draw(); });
            Text(new Vector2(750, 38), new Vector2(0, -185), message ?? GameLocalization.Get("transfer.confirm_help"));
            Button(new Vector2(355, 38), new Vector2(-188, -244), GameLocalization.Get("transfer.confirm"), () =>
            {
                // The chosen target is passed as it stands, and it is null when there is no
                // candidate.
                bool queued = LivestockTransferWork2D.Queue(source, target, selected.ToArray());
                message = GameLocalization.Get(queued ? "transfer.queued" : "transfer.rejected");
                if (queued)
                {
                    // On rejection the selection is kept so the player can adjust it and try
                    // again.
                    selected.Clear();
                }
                Draw();
            });
            Button(new Vector2(355, 38), new Vector2(188, -244), GameLocalization.Get("research.close"), Close);
        }

        private RectTransform Box(Transform parent, Vector2 size, Vector2 position)
        {
            RectTransform rect = new GameObject("Panel", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            rect.GetComponent<Image>().color = new Color(.91f, .84f, .67f);
            return rect;
        }

        private void Text(Vector2 size, Vector2 position, string value, int fontSize = 15)
        {
            TextMeshProUGUI label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            // Labels always attach to the current panel, so Draw must create the panel before any
            // Text call.
            label.transform.SetParent(panel, false);
            label.rectTransform.sizeDelta = size;
            label.rectTransform.anchoredPosition = position;
            label.font = font;
            label.text = value;
            label.fontSize = fontSize;
            label.color = new Color(.17f, .2f, .22f);
            label.enableAutoSizing = true;
            label.fontSizeMin = 11;
            label.fontSizeMax = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            // Button labels are siblings placed over the button, and turning off raycasts lets
            // clicks pass through to the button.
            label.raycastTarget = false;
        }

        private void Button(Vector2 size, Vector2 position, string label, UnityEngine.Events.UnityAction callback)
        {
            Component rect = Box(panel, size, position);
            rect.GetComponent<Image>().color = new Color(.72f, .58f, .37f);
            rect.gameObject.AddComponent<Button>().onClick.AddListener(callback);
            // The label is shrunk by 8×2 inside the button's area at the same position.
            Text(size - new Vector2(8, 2), position, label);
        }
    }
}
