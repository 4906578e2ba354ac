/*
 * Shows a full-screen overlay for running a settlement, with three tabs: laws, cooking and court
 * cases. The static Open either creates the single instance or switches the tab of the one already
 * shown. Build makes the fixed frame once and pauses game time, and Render clears and redraws the
 * tab area after every selection or action. Button callbacks call LordshipService to queue laws or
 * resolve cases, redraw, then show the outcome in the feedback line. Close, Escape or destruction
 * releases the pause and clears the static instance.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.World.Simulation;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TopDownActionRPG.UI;

namespace TopDownActionRPG.Settlement.Governance
{
    public sealed class LordshipPanel2D : MonoBehaviour
    {
        /// <summary>
        /// Holds the one open panel; IsOpen and Active read it, and Close and OnDestroy set it back
        /// to null.
        /// </summary>
        private static LordshipPanel2D active;
        private RectTransform panel, content;
        private TMP_FontAsset font;
        private TextMeshProUGUI feedback;
        /// <summary>
        /// tab picks the view (0 laws, 1 cooking, anything else court); group, recipe, lawPage and
        /// page index the catalog groups, recipes and pages, and keep their values across redraws
        /// of this instance.
        /// </summary>
        private int tab, group, recipe, page, lawPage;
        private bool history;
        /// <summary>
        /// Filled only while the court tab shows a current case, one button per choice in order;
        /// Clear resets it to an empty array.
        /// </summary>
        public Button[] ChoiceButtons { get; private set; } = new Button[0];
        public static bool IsOpen => active != null;
        public static LordshipPanel2D Active => active;
        public string SelectedCaseId { get; private set; }
        private static string L(string key) => GameLocalization.Get(key);
        /// <summary>
        /// When a panel is already open, only the tab changes and the panel redraws, without the
        /// commander checks below. A new panel is refused when no commander is found, it is not
        /// ready, it is in tactical mode or has a modal open, or a settlement melee is running that
        /// is not command-only.
        /// </summary>
        public static void Open(int selectedTab = 0)
        {
            if (active != null)
            {
                active.tab = selectedTab;
                active.Render();
                return;
            }
            var commander = UnityEngine.Object.FindAnyObjectByType<Commander.CommanderController2D>();
            if (commander == null || !commander.Ready || commander.IsTactical || commander.IsModalOpen) return;
            var melee = Campaign.CampaignSession.State.settlementMelee;
            if (melee != null && melee.active && !melee.commandOnly) return;
            active = new GameObject("Lordship panel").AddComponent<LordshipPanel2D>();
            active.tab = selectedTab;
            active.Build();
        }
        public static void OpenCases() => Open(2);
        void Build()
        {
            // The very high sorting order draws the sheet above other overlays, and a match of .5
            // blends width and height scaling against the 1200x720 reference.
            var canvas = gameObject.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32520; var scaler = gameObject.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1200, 720); scaler.matchWidthOrHeight = .5f; gameObject.AddComponent<GraphicRaycaster>(); font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            SettlementPanelWidgets.Box(transform, new Vector2(4000, 4000), Vector2.zero, new Color(0, 0, 0, .35f), "Lordship backdrop");
            panel = SettlementPanelWidgets.Box(transform, new Vector2(820, 600), Vector2.zero, new Color(.91f, .86f, .74f, .99f), "Lordship sheet");
            Label(panel, new Vector2(740, 38), new Vector2(0, 268), L("lordship.title"), 24, TextAlignmentOptions.Center);
            string[] names = { "lordship.laws", "lordship.cooking", "lordship.court" };
            // Copying i into selected gives each closure its own tab index. The buttons sit at x =
            // -248, 0 and 248, and switching tabs resets the court page.
            for (int i = 0; i < 3; i++) { int selected = i; Button(panel, new Vector2(232, 34), new Vector2((i - 1) * 248, 222), L(names[i]), () => { tab = selected; page = 0; Render(); }, "Lordship tab " + i); }
            // The content box is clear and ignores raycasts, so it does not catch clicks meant for
            // the widgets under or inside it.
            content = SettlementPanelWidgets.Box(panel, new Vector2(760, 380), new Vector2(0, -5), Color.clear, "Lordship content"); content.GetComponent<Image>().raycastTarget = false;
            feedback = Label(panel, new Vector2(740,30), new Vector2(0,-226), "", 13, TextAlignmentOptions.Center);
            Button(panel, new Vector2(300,34), new Vector2(0,-267), L("research.close"), Close, "Close lordship");
            // The pause is held with this panel as owner and is released in Close and OnDestroy.
            GameTime.Pause(this);
            Render();
        }
        TextMeshProUGUI Label(Transform parent, Vector2 size, Vector2 pos, string text, int pixels = 15, TextAlignmentOptions align = TextAlignmentOptions.Center)
            => SettlementPanelWidgets.Label(parent, font, size, pos, text, pixels, align, "Text");
        Button Button(Transform parent, Vector2 size, Vector2 pos, string text, UnityEngine.Events.UnityAction action, string name)
            => SettlementPanelWidgets.Button(parent, font, size, pos, text, action, new Vector2(12, 6), new Color(.58f,.68f,.50f,1), name, "Text");
        /// <summary>
        /// Destroy only takes effect at the end of the frame, so children are deactivated first to
        /// hide the old widgets while the new ones are built in the same frame.
        /// </summary>
        void Clear() { foreach (Transform child in content) { child.gameObject.SetActive(false); Destroy(child.gameObject);} ChoiceButtons = new Button[0]; }
        public void Render()
        {
            // Render is public and can be reached through Active, so it does nothing until Build
            // has made the content box.
            if (content == null) return; Clear();
            feedback.text = "";
            if (tab == 0) RenderLaws(); else if (tab == 1) RenderCooking(); else RenderCourt();
        }
        void RenderLaws()
        {
            var catalog = LordshipContent.Catalog; var state = LordshipService.State; int day = LordshipService.CurrentDay;
            for (int i = 0; i < catalog.groups.Length; i++) { int selected = i; Button(content, new Vector2(232, 30), new Vector2((i - 1) * 248, 175), L(catalog.groups[i].nameKey), () => { group = selected; lawPage = 0; Render(); }, "Law group " + i); }
            var slot = catalog.groups[group];
            // First throws if the law state has no entry for the selected group.
            var activeState = state.laws.First(x => x.group == slot.id);
            var laws = catalog.laws.Where(l => l.group == slot.id).ToArray();
            // Three laws per page: 7 laws give a last page of 6/3 = 2. With no laws, (-1)/3
            // truncates to 0, so the page is 0 and no rows are drawn.
            lawPage = Mathf.Clamp(lawPage, 0, (laws.Length - 1) / 3);
            for (int row = 0; row < 3 && lawPage * 3 + row < laws.Length; row++)
            {
                var law = laws[lawPage * 3 + row];
                // Rows land at y = 105, 9 and -87.
                float y = 105 - row * 96;
                var card = SettlementPanelWidgets.Box(content, new Vector2(740, 88), new Vector2(0, y), new Color(.79f, .77f, .64f, .55f), law.id);
                string status = activeState.active == law.id ? L("lordship.active") : activeState.pending == law.id ? GameLocalization.Format("lordship.pending", activeState.pendingDay) : "";
                Label(card, new Vector2(550, 78), new Vector2(-65,0), "<b>" + L(law.nameKey) + "</b>  " + status + "\n" + L(law.descriptionKey), 15, TextAlignmentOptions.MidlineLeft);
                // Render runs before the feedback is set because Render clears the feedback text.
                // On failure, the message returned by QueueLaw is shown as a localization key.
                var button = Button(card, new Vector2(112,34), new Vector2(298,0), L(activeState.active == law.id && !string.IsNullOrEmpty(activeState.pending) ? "lordship.cancel_pending" : "lordship.enact"), () => { string message; bool ok = LordshipService.QueueLaw(law.id, out message); Render(); feedback.text = L(ok ? "lordship.queued" : message); }, "Enact " + law.id);
                // The button is enabled only when the law is not the pending one, is not already
                // active unless another law is pending, and CanQueue reports no error.
                button.interactable = activeState.pending != law.id && (activeState.active != law.id || !string.IsNullOrEmpty(activeState.pending)) && LordshipRules.CanQueue(state, catalog, law.id, day) == null;
            }
            if (laws.Length > 3)
            {
                Button(content, new Vector2(70,26), new Vector2(-325,-172), "<", () => { lawPage--; Render(); }, "Previous laws");
                Button(content, new Vector2(70,26), new Vector2(325,-172), ">", () => { lawPage++; Render(); }, "Next laws");
            }
            // Days left on the group lock are clamped at 0; the family group also shows how many
            // families have been aided.
            Label(content, new Vector2(560, 58), new Vector2(0, -174), GameLocalization.Format("lordship.law_rules", Math.Max(0, activeState.lockedUntil - day)) + (slot.id == "family" ? "\n" + GameLocalization.Format("lordship.aid_today", state.aidedFamilies.Count) : ""), 13);
        }
        void RenderCooking()
        {
            // The recipe page follows from the selection: recipe 6 gives page 1, which lists
            // recipes 4 to 7.
            var recipes = LordshipContent.Catalog.recipes; recipe = Mathf.Clamp(recipe, 0, recipes.Length - 1); int recipePage = recipe / 4;
            for (int row = 0; row < 4 && recipePage * 4 + row < recipes.Length; row++)
            {
                int selected = recipePage * 4 + row;
                Button(content, new Vector2(200,64), new Vector2(-260,125-row*78), L(recipes[selected].nameKey), () => { recipe = selected; Render(); }, "Recipe " + recipes[selected].id);
            }
            if (recipes.Length > 4)
            {
                Button(content, new Vector2(75,26), new Vector2(-310,-185), "<", () => { recipe = Mathf.Max(0, recipe - 4); Render(); }, "Previous recipes");
                // Next jumps to the first recipe of the following page, capped at the last index.
                // Previous steps back four, which lands on the page before.
                Button(content, new Vector2(75,26), new Vector2(-210,-185), ">", () => { recipe = Mathf.Min(recipes.Length - 1, (recipePage + 1) * 4); Render(); }, "Next recipes");
            }
            var dish = recipes[recipe];
            Label(content, new Vector2(450, 36), new Vector2(120,156), L(dish.nameKey), 21);
            var preview = new GameObject("Dish preview", typeof(RectTransform), typeof(Image)).GetComponent<Image>(); preview.transform.SetParent(content, false);
            preview.rectTransform.sizeDelta = new Vector2(96,96); preview.rectTransform.anchoredPosition = new Vector2(120,80);
            preview.sprite = HouseholdMealArt.Dish(dish.id); preview.preserveAspect = true; preview.raycastTarget = false;
            Label(content, new Vector2(450,118), new Vector2(120,-29), L(dish.descriptionKey) + "\n\n" + GameLocalization.Format("lordship.dish_quality", dish.quality));
            // Counts households whose lunch is for today and names a recipe, grouped by recipe,
            // such as "name ×3". The null-conditional skips households with no lunch, and an
            // unknown recipe falls back to a generic meal name.
            var cooking = VillageHouseholds.All.Where(h => h.supplies.lunch?.day == LordshipService.CurrentDay && !string.IsNullOrEmpty(h.supplies.lunch.recipeId))
                .GroupBy(h => h.supplies.lunch.recipeId).Select(g => L(HouseholdCooking.Recipe(g.Key)?.nameKey ?? "lordship.home_meal") + " ×" + g.Count());
            Label(content, new Vector2(450,96), new Vector2(120,-143), L("lordship.cooking_rules") + "\n" + string.Join(" · ", cooking), 13);
        }
        void RenderCourt()
        {
            var state = LordshipService.State;
            var current = state.Pending;
            // Set from the pending case even while history is shown.
            SelectedCaseId = current?.id;
            Button(content, new Vector2(136,28), new Vector2(300,178), L(history ? "lordship.current" : "lordship.history"), () => { history = !history; page = 0; Render(); }, "Court history");
            if (history)
            {
                // Resolved and cancelled cases, newest first, four to a page.
                var entries = state.cases.Where(c => !c.Pending).OrderByDescending(c => c.issuedDay).ToArray();
                // The next button raises page without a limit; this clamp brings it back to the
                // last page on the following redraw.
                page = Mathf.Clamp(page, 0, Mathf.Max(0,(entries.Length - 1)/4));
                for (int i = 0; i < 4 && page * 4 + i < entries.Length; i++)
                {
                    var entry = entries[page*4+i];
                    // Cancelled cases say the parties are gone; the others show the name of the
                    // chosen option, or a generic resolved label when no option matches.
                    string choice = entry.cancelled ? L("lordship.parties_gone") : L(entry.choices.FirstOrDefault(c => c.id == entry.choiceId)?.nameKey ?? "lordship.resolved");
                    Label(content, new Vector2(720, 72), new Vector2(0, 112-i*81), GameLocalization.Format("lordship.record", entry.issuedDay, L(entry.titleKey), entry.partyAName ?? PopulationText.ResidentName(entry.partyA), entry.partyBName ?? PopulationText.ResidentName(entry.partyB), choice), 14, TextAlignmentOptions.MidlineLeft);
                }
                Button(content,new Vector2(110,26),new Vector2(-100,-189),"<",() => { page = Mathf.Max(0, page - 1); Render(); },"Previous court records"); Button(content,new Vector2(110,26),new Vector2(100,-189),">",() => { page++; Render(); },"Next court records");
                return;
            }
            if (current == null) { Label(content, new Vector2(720,200), Vector2.zero, L("lordship.no_case"), 18); return; }
            // Each time the current case is drawn, it is marked read and an autosave is requested
            // with a .75 argument.
            current.read = true; GameSave.CampaignSaveController.RequestAutosave(.75f);
            Label(content, new Vector2(560,32), new Vector2(-70,177), L(current.titleKey), 20);
            Label(content, new Vector2(740,92), new Vector2(0,109), GameLocalization.Format(current.bodyKey, current.partyAName ?? PopulationText.ResidentName(current.partyA), current.partyBName ?? PopulationText.ResidentName(current.partyB)), 16, TextAlignmentOptions.TopLeft);
            ChoiceButtons = new Button[current.choices.Length];
            for (int i = 0; i < current.choices.Length; i++)
            {
                // ChoiceError returns null when the choice is allowed. Otherwise its key is shown
                // under the effects, and the button is disabled.
                var choice = current.choices[i]; string hazard = LordshipService.ChoiceError(current, choice);
                // Food is shown as the sum for both parties, while mood is shown per party.
                string effects = GameLocalization.Format("lordship.effects", choice.foodA + choice.foodB, choice.moodA, choice.moodB, choice.relation);
                var button = Button(content, new Vector2(740,76), new Vector2(0,24-i*85), "<b>" + L(choice.nameKey) + "</b> · " + L(choice.descriptionKey) + "\n" + effects + (hazard == null ? "" : "\n" + L(hazard)), () => { string message; bool ok = LordshipService.Resolve(current.id, choice.id, out message); Render(); feedback.text = L(ok ? "lordship.resolved" : message); }, "Court choice " + choice.id);
                button.interactable = hazard == null; ChoiceButtons[i] = button;
            }
        }
        /// <summary>
        /// The static slot is cleared before the object is destroyed, so a call to Open in the same
        /// frame builds a fresh panel.
        /// </summary>
        public void Close() { GameTime.Release(this); active = null; gameObject.SetActive(false); Destroy(gameObject); }
        void Update() { if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) Close(); }
        /// <summary>
        /// This covers destruction that does not go through Close, and clears the static slot only
        /// if it still points at this panel.
        /// </summary>
        void OnDestroy() { GameTime.Release(this); if (active == this) active = null; }
    }
}
