/*
 * Builds and runs a modal screen-space panel for one livestock pen. Open adds this component to a
 * new GameObject only when no panel is open, a commander exists that is neither in a modal nor in
 * tactical mode, and the pen is ready. It then leaves build mode, pauses game time keyed by this
 * panel, and builds the widgets once. Update calls Refresh every frame, and Refresh rewrites every
 * label and interactable flag from the synchronized pen state, so button callbacks mostly just
 * change state. Close triggers OnDisable, which releases the pause and frees the static slot so a
 * later Open can succeed.
 */
using System.Collections.Generic;
using TMPro;
using TopDownActionRPG.Commander;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.UI;
using TopDownActionRPG.UI.Tooltips;
using TopDownActionRPG.World.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    public sealed class LivestockPenPanel2D : MonoBehaviour
    {
        /// <summary>
        /// The one open instance. IsOpen tests it with Unity's object truthiness, so a destroyed
        /// panel counts as closed.
        /// </summary>
        private static LivestockPenPanel2D active;
        /// <summary>
        /// Each species button is paired with the species it selects, so Refresh can disable the
        /// button for the current species.
        /// </summary>
        private readonly List<(LivestockSpecies Species, Button Button)> speciesButtons = new();
        private LivestockPen2D pen;
        private TMP_FontAsset font;
        private TextMeshProUGUI status, staff, title, rules;
        private Button claim, slaughter, pause, feed, autoSlaughter;

        public static bool IsOpen => active;

        public static void Open(LivestockPen2D target)
        {
            CommanderController2D commander = FindAnyObjectByType<CommanderController2D>();
            // Open does nothing if any of these guards fails, so calling it twice while the panel
            // is open is harmless.
            if (IsOpen || commander == null || commander.IsModalOpen || commander.IsTactical || !target.Ready)
            {
                return;
            }

            FindAnyObjectByType<BuildingPlacementController2D>()?.ExitBuildMode();
            active = new GameObject("Sheep Pen Panel", typeof(RectTransform)).AddComponent<LivestockPenPanel2D>();
            active.pen = target;
            active.font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            // The pause is keyed by this instance, and OnDisable releases the same key.
            GameTime.Pause(active);
            active.Build();
        }

        public void Close()
        {
            // Deactivating first runs OnDisable immediately, which releases the pause and clears
            // the static slot in this frame. Destroy alone only takes effect at the end of the
            // frame.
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
            // The panel closes when the pen object has been destroyed or Escape is pressed.
            // Keyboard.current is null when there is no keyboard, and the comparison with true
            // treats that case as not pressed.
            if (pen == null || Keyboard.current?.escapeKey.wasPressedThisFrame == true)
            {
                Close();
                return;
            }

            // Refreshing every frame keeps the text current even though game time is paused.
            Refresh();
        }

        private void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This sorting order draws the panel above other overlay canvases. The transfer panel
            // uses the next order up.
            canvas.sortingOrder = 32000;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1120, 630);
            scaler.matchWidthOrHeight = .5f;
            gameObject.AddComponent<GraphicRaycaster>();
            Box(transform, new Vector2(3000, 3000), Vector2.zero, new Color(0, 0, 0, .4f));
            RectTransform root = Box(transform, new Vector2(660, 620), Vector2.zero, new Color(.91f, .84f, .67f));
            // Forcing a canvas update makes the rect reflect the scaler's resolution before the
            // fit scale is computed.
            Canvas.ForceUpdateCanvases();
            RectTransform area = (RectTransform)transform;
            // This shrinks the 660×620 root to fit with a 12-unit margin on each side and never
            // enlarges it. For a 1120×600 canvas, height gives (600−24)/620 ≈ 0.93 and width gives
            // ≈ 1.66, so the scale is 0.93.
            root.localScale = Vector3.one * Mathf.Min(1, (area.rect.height - 24) / 620, (area.rect.width - 24) / 660);
            title = Label(root, new Vector2(610, 44), new Vector2(0, 283), GameLocalization.Get("sheep.title"), 22);
            status = Label(root, new Vector2(610, 110), new Vector2(0, 198), "", 14);
            RectTransform rulesView = Box(root, new Vector2(610, 124), new Vector2(0, 38), Color.clear);
            rulesView.name = "Scrollable husbandry rules";
            rulesView.gameObject.AddComponent<RectMask2D>();
            ScrollRect rulesScroll = rulesView.gameObject.AddComponent<ScrollRect>();
            rulesScroll.viewport = rulesView;
            rulesScroll.horizontal = false;
            rulesScroll.movementType = ScrollRect.MovementType.Clamped;
            rulesScroll.scrollSensitivity = 22f;
            rules = Label(rulesView, new Vector2(590, 130), Vector2.zero, GameLocalization.Get("pasture.rules"), 14);
            rules.enableAutoSizing = false;
            // The text is anchored and pivoted at the top centre, so the size fitter grows it
            // downward. The ScrollRect then scrolls it inside the 124-high clipped viewport.
            rules.rectTransform.anchorMin = rules.rectTransform.anchorMax = new Vector2(.5f, 1); rules.rectTransform.pivot = new Vector2(.5f, 1);
            rules.rectTransform.anchoredPosition = Vector2.zero;
            rules.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            rulesScroll.content = rules.rectTransform;
            // The pen is captured before closing so the transfer panel opens for the same pen
            // after this one is gone.
            Action(root, new Vector2(610, 32), new Vector2(0, -237), GameLocalization.Get("transfer.title"), () => { LivestockPen2D target = pen; Close(); LivestockTransferPanel2D.Open(target); });
            LivestockSpecies[] available = System.Array.FindAll(LivestockSpecies.All, species => pen.SupportsSpecies(species.Id));
            // The `Length > 1` condition means a pen that supports only one species gets no
            // species buttons. Buttons are centred at x = (index − (n−1)/2)·154, so three buttons
            // sit at −154, 0 and 154.
            for (int index = 0; index < available.Length && available.Length > 1; index++)
            {
                LivestockSpecies choice = available[index];
                Button button = Action(root, new Vector2(146, 30), new Vector2((index - (available.Length - 1) * .5f) * 154f, -76), GameLocalization.Get(choice.TitleKey), () =>
                {
                    pen.ChangeSpecies(choice.Id);
                    Refresh();
                });
                speciesButtons.Add((choice, button));
                UnlockTooltipHost.Bind((RectTransform)button.transform, () => new TooltipContent(GameLocalization.Get(choice.TitleKey), GameLocalization.Get(choice.SwitchKey)));
            }
            // For a species that eats grass, the button toggles outdoor grazing. For any other
            // species it toggles fattening. Both changes request an autosave.
            feed = Action(root, new Vector2(610, 30), new Vector2(0, 116), "", () =>
            {
                if (LivestockSpecies.For(pen.State).DailyGrass > 0)
                {
                    pen.State.outdoorGrazing = !pen.State.outdoorGrazing;
                }
                else
                {
                    pen.State.fatteningEnabled = !pen.State.fatteningEnabled;
                }
                CampaignSaveController.RequestAutosave();
                Refresh();
            });
            // Flips automatic slaughter while keeping the current retained count.
            autoSlaughter = Action(root, new Vector2(446, 28), new Vector2(-82, -40), "", () => SetSlaughterPolicy(!pen.State.automaticSlaughter, LivestockSlaughterPolicy.Retained(pen.State)));
            UnlockTooltipHost.Bind((RectTransform)autoSlaughter.transform, () => new(GameLocalization.Format(pen.State.automaticSlaughter ? "livestock.auto_on" : "livestock.auto_off", LivestockSlaughterPolicy.Retained(pen.State)), GameLocalization.Get("livestock.auto_help"), "", TooltipTone.Neutral));
            // The − and + buttons move the retained count by one and keep the enabled flag. Any
            // clamping of the count is left to Configure.
            Action(root, new Vector2(65, 28), new Vector2(185, -40), "-", () => SetSlaughterPolicy(pen.State.automaticSlaughter, LivestockSlaughterPolicy.Retained(pen.State) - 1));
            Action(root, new Vector2(65, 28), new Vector2(267, -40), "+", () => SetSlaughterPolicy(pen.State.automaticSlaughter, LivestockSlaughterPolicy.Retained(pen.State) + 1));
            staff = Label(root, new Vector2(390, 30), new Vector2(-100, -108), "", 16);
            // Shepherd staffing is changed through the workforce manager. The staff label catches
            // up on the next Refresh.
            Action(root, new Vector2(65, 28), new Vector2(185, -108), "-", () => FindAnyObjectByType<VillageWorkforceManager2D>()?.TryDecrease(VillageLaborRole.Shepherd));
            Action(root, new Vector2(65, 28), new Vector2(267, -108), "+", () => FindAnyObjectByType<VillageWorkforceManager2D>()?.TryIncrease(VillageLaborRole.Shepherd));
            // While the species' one-time starter pair is still unclaimed for an empty pen, the
            // button claims it; otherwise it opens the livestock market for this pen.
            claim = Action(root, new Vector2(610, 32), new Vector2(0, -149), GameLocalization.Get("livestock.market_title"), () => { if (StarterOffered && pen.ClaimStarter()) { CampaignSaveController.RequestAutosave(); Refresh(); return; } LivestockPen2D target = pen; Close(); LivestockMarketPanel2D.Open(target); });
            // The slaughter button's label switches between start and cancel in Refresh, depending
            // on slaughterId.
            slaughter = Action(root, new Vector2(295, 32), new Vector2(-157, -193), "", () => pen.ToggleSlaughter());
            // Flips the pen's paused flag directly, and the label follows on the next Refresh.
            pause = Action(root, new Vector2(295, 32), new Vector2(157, -193), "", () => pen.State.paused = !pen.State.paused);
            Action(root, new Vector2(610, 30), new Vector2(0, -280), GameLocalization.Get("research.close"), Close);
            Refresh();
        }

        /// <summary>
        /// True only while the starter pair is unclaimed and the pen holds no animals. This decides
        /// both the claim button's label and what it does.
        /// </summary>
        private bool StarterOffered => !LivestockHusbandry.StarterClaimed(pen.State) && pen.State.sheep.Count == 0;

        /// <summary>
        /// Writes the policy, requests an autosave, and refreshes at once so the label shows the
        /// new count without waiting a frame.
        /// </summary>
        private void SetSlaughterPolicy(bool enabled, int retained)
        {
            LivestockSlaughterPolicy.Configure(pen.State, enabled, retained);
            CampaignSaveController.RequestAutosave();
            Refresh();
        }

        private void Refresh()
        {
            // The pen is synchronized first so every value read below comes from the same current
            // state.
            pen.Synchronize();
            LivestockSpecies species = LivestockSpecies.For(pen.State);
            // The feed button is shown for pigs, and for grass-eating species only when the pen is
            // not legacy.
            feed.gameObject.SetActive(species == LivestockSpecies.Pig || (species.DailyGrass > 0 && !pen.IsLegacy));
            // The label is chosen by grass need first, then by the matching flag. A grass-eater
            // gets the outdoor on/off text, and any other species gets the pig feed on/off text.
            feed.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(species.DailyGrass > 0 ? pen.State.outdoorGrazing ? "livestock.outdoor_on" : "livestock.outdoor_off" : pen.State.fatteningEnabled ? "pig.feed_on" : "pig.feed_off");
            title.text = GameLocalization.Get(species.TitleKey);
            autoSlaughter.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Format(pen.State.automaticSlaughter ? "livestock.auto_on" : "livestock.auto_off", LivestockSlaughterPolicy.Retained(pen.State));
            rules.text = LivestockPenDetails.Setup(pen.State, pen.IsLegacy, pen.GetComponent<PastureEnclosure2D>()?.Status) + "\n\n" +
                         GameLocalization.Get("pasture.build_steps") + "\n" + GameLocalization.Get(species.RulesKey);
            // The species can be changed only while the pen is empty and not involved in any
            // transfer. The current species' button stays disabled as well.
            bool editable = pen.State.sheep.Count == 0 && !LivestockTransfers.Involved(pen.State.buildingId);
            foreach ((LivestockSpecies choice, Button button) in speciesButtons)
            {
                button.interactable = editable && choice != species;
            }
            claim.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(StarterOffered ? species.ClaimKey : "livestock.market_title");
            status.text = pen.Details;
            staff.text = GameLocalization.Format("sheep.staff", FindAnyObjectByType<VillageWorkforceManager2D>()?.GetAssignedCount(VillageLaborRole.Shepherd) ?? 0);
            // The claim/market button is usable only while the pen is ready.
            claim.interactable = pen.Ready;
            slaughter.interactable = pen.State.sheep.Count > 0;
            slaughter.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(string.IsNullOrEmpty(pen.State.slaughterId) ? "sheep.slaughter" : "sheep.cancel_slaughter");
            pause.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(pen.State.paused ? "livestock.resume" : "livestock.pause");
        }

        private RectTransform Box(Transform parent, Vector2 size, Vector2 position, Color color) => SettlementPanelWidgets.Box(parent, size, position, color);

        private TextMeshProUGUI Label(Transform parent, Vector2 size, Vector2 position, string text, int fontSize) => SettlementPanelWidgets.Label(parent, font, size, position, text, fontSize);

        /// <summary>
        /// Buttons get fixed padding and a brown fill. Box and Label pass straight through, using
        /// the panel's font.
        /// </summary>
        private Button Action(Transform parent, Vector2 size, Vector2 position, string text, UnityEngine.Events.UnityAction callback) => SettlementPanelWidgets.Button(parent, font, size, position, text, callback, new Vector2(10, 4), new Color(.65f, .48f, .25f));
    }
}
