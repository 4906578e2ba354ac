/*
 * Builds and runs a full-screen research window that shows settlement technologies as a tree, one
 * category at a time, and lets the player inspect, start or cancel research. Open creates a single
 * instance, pauses game time and calls Build, which creates every widget, node and connector once.
 * After that the widgets are only shown, hidden and recolored. SelectCategory and SelectTechnology
 * change which part of the tree is visible and which node is selected. Refresh rewrites every text
 * and color from SettlementResearch, the village stockpile and the workforce. Update calls Refresh
 * about five times a second, and input and localization events call it as well.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.UI;
using TopDownActionRPG.UI.Tooltips;
using TopDownActionRPG.World.Simulation;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Technology tree window for Settlement research.</summary>
    public sealed class ResearchPanel2D : MonoBehaviour
    {
        /// <summary>
        /// The one open panel, or null. IsOpen reads it, Open sets it and OnDisable clears it, so
        /// no second panel can be opened at the same time.
        /// </summary>
        static ResearchPanel2D active;
        ResearchCategory category;
        Button prerequisite;
        TextMeshProUGUI prerequisiteLabel;
        TMP_FontAsset font;
        TextMeshProUGUI title, status, stocks, help, detailTitle, effect, requirements, startLabel, cancelLabel, zoomLabel, workforceLabel, booksLabel, closeLabel, resetLabel;
        Button start, cancel, books;
        ScrollRect tree, detailScroll;
        RectTransform treeContent;
        VillageWorkforceManager2D workforce;
        VillageWorkBoard2D board;
        ResearchDefinition selected;
        /// <summary>
        /// True after one click on the cancel button. A second click then cancels the project.
        /// Selecting a node, starting research or cancelling resets it to false.
        /// </summary>
        bool confirmCancel;
        /// <summary>
        /// Unscaled time before which Update skips Refresh. This limits rebuilding texts and colors
        /// to one pass every 0.2 seconds.
        /// </summary>
        float nextRefresh;
        readonly List<Node> nodes = new List<Node>();
        readonly List<Edge> edges = new List<Edge>();
        readonly Dictionary<ResearchBranch, TextMeshProUGUI> branchLabels = new Dictionary<ResearchBranch, TextMeshProUGUI>();
        /// <summary>
        /// One entry per category tab: the tab button, its label and the category it selects.
        /// </summary>
        readonly List<(Button, TextMeshProUGUI, ResearchCategory)> categories = new List<(Button, TextMeshProUGUI, ResearchCategory)>();
        float zoom = 1f;
        static readonly Color Ink = new Color(.88f,.91f,.85f), Muted = new Color(.58f,.66f,.61f), Accent = new Color(.64f,.82f,.64f), Gold = new Color(.88f,.73f,.38f);

        /// <summary>
        /// Widgets for one technology. Border is the outer box and Surface is the inner clickable
        /// box, and Refresh recolors both.
        /// </summary>
        sealed class Node { public ResearchDefinition Definition; public RectTransform Rect; public Image Border; public Image Surface; public TextMeshProUGUI Title; public TextMeshProUGUI State; }
        /// <summary>
        /// A connector of three line images from a prerequisite to a dependent node. From holds the
        /// prerequisite id, and Refresh colors the lines by whether that prerequisite is completed.
        /// </summary>
        sealed class Edge { public string From; public Image[] Segments; }

        public static bool IsOpen => active != null;
        public ResearchCategory SelectedCategory => category;
        public string SelectedId => selected?.ResearchId;
        public RectTransform TreeContent => treeContent;
        public ScrollRect TreeScroll => tree;

        /// <summary>
        /// True only if a node is selected, research is available, the node is not completed, it
        /// can start in the current mode and a stockpile exists that can pay all its costs.
        /// </summary>
        public bool CanResearchSelected => selected != null && SettlementResearch.Available
            && !SettlementResearch.Has(selected.ResearchId) && selected.CanStartInCurrentMode
            && board?.Stockpile != null && board.Stockpile.CanConsume(selected.Costs);

        public static void Open()
        {
            // Does nothing if a research or production panel is already open.
            if (IsOpen || ProductionPanel2D.IsOpen) return;
            SettlementCommandBookUI bookUI = FindAnyObjectByType<SettlementCommandBookUI>();
            // Takes its font from a label in the command book UI, even an inactive one, so the
            // text matches that UI. It falls back to the TextMeshPro default font.
            TMP_FontAsset sharedFont = bookUI?.GetComponentInChildren<TextMeshProUGUI>(true)?.font ?? TMP_Settings.defaultFontAsset;
            if (bookUI != null && bookUI.IsOpen) bookUI.CloseForSiege();
            active = new GameObject("Settlement Research", typeof(RectTransform)).AddComponent<ResearchPanel2D>();
            active.font = Presentation.RuntimeFontService.Resolve(sharedFont);
            active.workforce = FindAnyObjectByType<VillageWorkforceManager2D>();
            active.board = FindAnyObjectByType<VillageWorkBoard2D>();
            // The panel itself is the pause key, and OnDisable releases it with the same key.
            GameTime.Pause(active);
            active.Build();
        }

        /// <summary>
        /// Language changes call Refresh. This subscription is added during AddComponent, before
        /// Build runs, which is why Refresh checks whether title is set.
        /// </summary>
        void OnEnable() { GameLocalization.LanguageChanged += Refresh; }
        /// <summary>
        /// Clearing active here means that any path that disables or destroys the panel releases
        /// the pause and lets the panel be opened again.
        /// </summary>
        void OnDisable() { GameLocalization.LanguageChanged -= Refresh; GameTime.Release(this); if (active == this) active = null; }

        /// <summary>
        /// Deactivating first runs OnDisable at once, so IsOpen is false on the same frame. Destroy
        /// itself only takes effect at the end of the frame.
        /// </summary>
        public void Close() { gameObject.SetActive(false); Destroy(gameObject); }

        void Update()
        {
            // Escape or Tab closes the panel, and no refresh follows on that frame.
            if (Keyboard.current != null && (Keyboard.current.escapeKey.wasPressedThisFrame || Keyboard.current.tabKey.wasPressedThisFrame)) { Close(); return; }
            // Uses unscaled time, which keeps advancing no matter what the time scale is, so
            // updates go on while the game is paused.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.2f;
            Refresh();
        }

        void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A very high sorting order draws this overlay above other screen-space canvases with
            // lower order.
            canvas.sortingOrder = 32600;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1200, 675f); scaler.matchWidthOrHeight = .5f;
            gameObject.AddComponent<GraphicRaycaster>();
            RectTransform frame = Box(transform, "Research Frame", new Vector2(1176, 520), Vector2.zero, SettlementBottomPanelLayout.Background);
            title = Label(frame, "Title", new Vector2(285, 34), new Vector2(-422, 232), 23); status = Label(frame, "Research Status", new Vector2(775, 36), new Vector2(165, 232), 12);
            stocks = Label(frame, "Book stocks", new Vector2(740,26), new Vector2(-180,160), 12);
            // Makes one tab for each of the first three ResearchCategory values, cast from 0, 1
            // and 2, spaced 159 units apart.
            for (int i = 0; i < 3; i++)
            { var value = (ResearchCategory)i; categories.Add((Button(frame, "Research Category " + value, new Vector2(146, 27), new Vector2(-480 + i * 159f, 194), "", () => SelectCategory(value), out TextMeshProUGUI label), label, value)); }
            help = Label(frame, "Tree instructions", new Vector2(1120,24), new Vector2(0,-192), 11);
            tree = Scroll(frame, "Technology tree viewport", new Vector2(754,312), new Vector2(-180,-24), out treeContent);
            tree.horizontal = true; tree.vertical = true; treeContent.sizeDelta = new Vector2(980,505);
            // Branch labels sit at the left of the tree content, one row per branch, with the same
            // row spacing as the nodes. SelectCategory later hides the labels of other categories.
            foreach (ResearchBranch branch in System.Enum.GetValues(typeof(ResearchBranch)))
            {
                TextMeshProUGUI label = Label(treeContent, "Branch " + branch, new Vector2(116,54), Vector2.zero, 12);
                TopLeft(label.rectTransform, new Vector2(62,-66-Row(branch)*98)); label.color = Muted; branchLabels.Add(branch, label);
            }
            var definitions = SettlementResearch.Definitions;
            // Connectors are made before the nodes, so as earlier siblings they are drawn
            // underneath them. Only prerequisites in the same category get a connector, and the
            // detail pane's jump button covers the others.
            foreach (var definition in definitions)
                foreach (var predecessor in definition.PrerequisiteIds)
                {
                    ResearchDefinition source = definitions.FirstOrDefault(x => x.ResearchId == predecessor);
                    if (source == null || source.Category != definition.Category) continue;
                    // Runs from the right edge of the source node (center + 90, half of the 180
                    // width) to the left edge of the target, bending at the midway x. Example:
                    // source (230,-66) and target (440,-164) give a = (320,-66), b = (350,-164)
                    // and middle = 335.
                    Vector2 a = Position(source) + Vector2.right * 90, b = Position(definition) - Vector2.right * 90; float middle = (a.x + b.x) * .5f;
                    edges.Add(new Edge { From = predecessor, Segments = new[] { Line(treeContent, a, new Vector2(middle,a.y)), Line(treeContent, new Vector2(middle,a.y), new Vector2(middle,b.y)), Line(treeContent, new Vector2(middle,b.y), b) } });
                }
            foreach (var definition in definitions)
            {
                // The outer box in Muted forms a 2-unit border around the 176x62 inner surface,
                // which is the clickable part.
                RectTransform node = Box(treeContent, "Technology " + definition.ResearchId, new Vector2(180,66), Vector2.zero, Muted);
                TopLeft(node, Position(definition));
                RectTransform inner = Box(node, "Node surface", new Vector2(176,62), Vector2.zero, SettlementBottomPanelLayout.Surface);
                // The button transition is off because Refresh sets the surface color to show the
                // node's state.
                Image surface = inner.GetComponent<Image>(); Button target = inner.gameObject.AddComponent<Button>(); target.targetGraphic = surface; target.transition = Selectable.Transition.None; target.onClick.AddListener(() => SelectTechnology(definition.ResearchId));
                TextMeshProUGUI nodeTitle = Label(inner, "Technology name", new Vector2(126,34), new Vector2(-13,11), 13); TextMeshProUGUI state = Label(inner, "Technology state", new Vector2(152,20), new Vector2(0,-18), 10);
                // Finds the first cost whose item is one of the research book items, and shows
                // that item's icon in the node corner if it has one.
                var bookAmount = definition.Costs.FirstOrDefault(x => x.item != null && ResearchBooks.ItemIds.Contains(x.item.ItemId));
                if (bookAmount.item?.Icon != null)
                {
                    Image icon = Box(inner, "Book Icon", new Vector2(27,27), new Vector2(65,9), Color.white).GetComponent<Image>();
                    icon.sprite = bookAmount.item.Icon; icon.preserveAspect = true; icon.raycastTarget = false;
                }
                // The tooltip content is built by a delegate, so it reflects the stockpile and
                // research state at hover time.
                nodes.Add(new Node { Definition = definition, Rect = node, Border = node.GetComponent<Image>(), Surface = surface, Title = nodeTitle, State = state }); UnlockTooltipHost.Bind(node, () => Tooltip(definition), true);
            }
            // Each click changes zoom by 0.1, and SetZoom keeps it within 0.7 to 1.4.
            Button(frame, "Zoom out", new Vector2(30,25), new Vector2(282,194), "-", () => SetZoom(zoom - .1f), out TextMeshProUGUI minus); zoomLabel = Label(frame, "Zoom level", new Vector2(45,24), new Vector2(323,194), 11);
            Button(frame, "Zoom in", new Vector2(30,25), new Vector2(365,194), "+", () => SetZoom(zoom + .1f), out TextMeshProUGUI plus);
            // A normalized position of (0,1) scrolls the tree to its top-left corner.
            Button(frame, "Reset tree view", new Vector2(139,25), new Vector2(477,194), "", () => { SetZoom(1); tree.normalizedPosition=new Vector2(0,1); }, out resetLabel);
            RectTransform detail = Box(frame, "Selected technology", new Vector2(330,348), new Vector2(400,-6), SettlementBottomPanelLayout.Surface);
            detailTitle = Label(detail, "Selected title", new Vector2(300,35), new Vector2(0,148), 19); effect = Label(detail, "Technology effect", new Vector2(300,64), new Vector2(0,77), 13);
            // Shown only when the selected technology has a prerequisite in another category.
            // Clicking it selects that prerequisite and switches category.
            prerequisite = Button(detail, "Jump to prerequisite", new Vector2(300,20), new Vector2(0,117), "", () => { string id = CrossPrerequisite(); if (id != null) SelectTechnology(id); }, out prerequisiteLabel);
            detailScroll = Scroll(detail, "Requirements viewport", new Vector2(304,178), new Vector2(0,-41), out RectTransform detailContent); detailScroll.horizontal=false; detailScroll.vertical=true;
            // The requirements label is anchored top-left with a top pivot, so growing its height
            // in Refresh extends it downward inside the scroll content.
            requirements = Label(detailContent, "Research requirements", new Vector2(286,350), Vector2.zero, 12); requirements.alignment=TextAlignmentOptions.TopLeft; requirements.enableAutoSizing=false; TopLeft(requirements.rectTransform, new Vector2(7,-4)); requirements.rectTransform.pivot=new Vector2(0,1); detailContent.sizeDelta=new Vector2(304,350);
            // TryStart receives the stockpile, or null if there is no work board. The button is
            // only interactable while CanResearchSelected holds.
            start = Button(detail, "Start selected research", new Vector2(300,29), new Vector2(0,-151), "", () => { if (selected != null) SettlementResearch.TryStart(selected, board?.Stockpile); confirmCancel=false; Refresh(); }, out startLabel);
            Button(frame, "Open Workforce from Research", new Vector2(150,30), new Vector2(-480,-230), "", () => { Close(); WorkforcePanel2D.Open(); }, out workforceLabel);
            // Opens production for the first built workstation that needs scholars. If there is
            // none, the click does nothing and the research panel stays open.
            books = Button(frame, "Culture Production", new Vector2(160,30), new Vector2(-313,-230), "", () => { var station = ProductionWorkstation2D.ActiveStations.FirstOrDefault(s => s.RequiredWorkerRole == VillageLaborRole.Scholar && s.IsConstructionReady); if (station != null) { Close(); ProductionPanel2D.Open(station); } }, out booksLabel);
            UnlockTooltipHost.Bind(books.transform as RectTransform, () => new TopDownActionRPG.UI.Tooltips.TooltipContent(T("research.books"), T("research.books_help"), T("research.book_entry_help"), TopDownActionRPG.UI.Tooltips.TooltipTone.Neutral), true);
            // The first click only arms confirmation. The second click calls TryCancel with the
            // stockpile.
            cancel = Button(frame, "Cancel Research", new Vector2(280,30), new Vector2(89,-230), "", () => { if (confirmCancel) { SettlementResearch.TryCancel(board?.Stockpile); confirmCancel=false; } else confirmCancel=true; Refresh(); }, out cancelLabel);
            Button(frame, "Close Research", new Vector2(180,30), new Vector2(463,-230), "", Close, out closeLabel);
            // The initial selection is the project in progress, then the "basic_farming"
            // technology, then the first definition. It is null only if there are no definitions.
            selected = definitions.FirstOrDefault(x => x.ResearchId == SettlementResearch.State?.active?.researchId) ?? definitions.FirstOrDefault(x => x.ResearchId=="basic_farming") ?? definitions.FirstOrDefault();
            SettlementBottomPanelLayout.Place(frame);
            // Falls back to the Food category when there is no selection. SelectCategory also
            // performs the first Refresh.
            SelectCategory(selected?.Category ?? ResearchCategory.Food);
        }

        /// <summary>
        /// Selects a technology by id, switching the visible category if needed. Ids with no
        /// definition are ignored.
        /// </summary>
        public void SelectTechnology(string id)
        {
            var value = SettlementResearch.Definitions.FirstOrDefault(x => x.ResearchId == id);
            if (value == null) return;
            // SelectCategory may pick a default node for the new category. The assignment on the
            // next line replaces it.
            if (category != value.Category) SelectCategory(value.Category);
            // Scrolls the requirements list back to its top for the new selection.
            selected = value; confirmCancel = false; detailScroll.verticalNormalizedPosition = 1; Refresh();
        }

        /// <summary>
        /// Scales the whole tree content. Forcing a canvas update applies the new scale to the
        /// layout before Refresh reads any sizes.
        /// </summary>
        public void SetZoom(float value) { zoom = Mathf.Clamp(value,.7f,1.4f); treeContent.localScale = Vector3.one*zoom; Canvas.ForceUpdateCanvases(); Refresh(); }

        void Refresh()
        {
            // Returns early if Build has not yet created the widgets, for example when a language
            // change arrives during AddComponent.
            if (title == null) return; ResearchProjectState project = SettlementResearch.State?.active; title.text = T("research.tree");
            help.text = T("research.tree_help") + (PrototypeAccess.Enabled ? " · " + T("research.prototype_hint") : "");
            zoomLabel.text = Mathf.RoundToInt(zoom*100) + "%";
            int staff = workforce?.GetAssignedCount(VillageLaborRole.Scholar) ?? 0;
            status.text = GameLocalization.Format("research.staff", staff) + " · " + T("research.instant_help");
            // Lists each research book with its display name, or its raw id if the catalog has no
            // item, followed by the stockpile count. The count is 0 when the item or stockpile is
            // missing.
            stocks.text = T("research.book_stock") + "  " + string.Join("   ", ResearchBooks.ItemIds.Select(id => { ItemDefinition item = ProductionCatalog.Load()?.FindItem(id); return (item?.DisplayName ?? id) + " " + (item == null ? 0 : board?.Stockpile?.GetCount(item) ?? 0); }));
            foreach (var pair in branchLabels) pair.Value.text = T("research.branch." + pair.Key);
            // The tab of the current category gets a green highlight, and the other tabs use the
            // plain surface color.
            foreach (var category in categories) { category.Item2.text = T("research.category." + category.Item3); category.Item1.GetComponent<Image>().color = category.Item3==this.category ? new Color(.36f,.46f,.3f) : SettlementBottomPanelLayout.Surface; }
            foreach (var item in nodes)
            {
                var d = item.Definition; bool completed = SettlementResearch.Has(d.ResearchId), active = project?.researchId == d.ResearchId;
                item.Title.text = Name(d.ResearchId); item.State.text = Status(d); item.Surface.color = completed ? new Color(.16f,.31f,.23f) : active ? new Color(.15f,.31f,.36f) : new Color(.19f,.23f,.21f);
                // Border color priority is selected (gold), then completed, then active, then
                // prerequisites met, then a dim color. Titles stay bright when the node is
                // completed, its prerequisites are met or prototype access is on.
                item.Border.color = d == selected ? Gold : completed ? Accent : active ? new Color(.39f,.77f,.82f) : d.PrerequisiteMet ? Muted : new Color(.30f,.35f,.32f); item.Title.color = completed || d.PrerequisiteMet || PrototypeAccess.Enabled ? Ink : Muted; item.State.color = completed ? Accent : active ? new Color(.56f,.85f,.91f) : Muted;
            }
            // A connector lights up as soon as its prerequisite is completed, whatever the state
            // of the dependent node.
            foreach (var edge in edges) foreach (var line in edge.Segments) line.color = SettlementResearch.Has(edge.From) ? Accent : new Color(.32f,.39f,.35f);
            if (selected != null)
            {
                // The jump label shows the name of the cross-category prerequisite and that
                // prerequisite's category.
                string cross = CrossPrerequisite(); prerequisite.gameObject.SetActive(cross != null); prerequisiteLabel.text = cross != null ? T("research.prerequisites") + ": " + Name(cross) + " / " + T("research.category." + SettlementResearch.Definitions.First(x => x.ResearchId == cross).Category) : "";
                detailTitle.text = Name(selected.ResearchId); effect.text=selected.EffectDescription; RequirementChecklist.Set(requirements, Requirements(selected));
                // Sizes the requirements text to its preferred height plus 18, with the 178-unit
                // viewport height as the minimum, so short lists fill the viewport. The scroll
                // content is made 8 units taller.
                float preferred = Mathf.Max(178, requirements.GetPreferredValues(requirements.text, 286, 10000).y + 18); requirements.rectTransform.sizeDelta=new Vector2(286,preferred); ((RectTransform)requirements.transform.parent).sizeDelta=new Vector2(304,preferred+8);
                // When research cannot start, the button shows the node's status instead, such as
                // missing materials.
                start.interactable = CanResearchSelected; startLabel.text = CanResearchSelected ? T("research.start") : Status(selected);
            }
            // The cancel button appears only while a project is in progress. Its label switches to
            // the confirm text after the first click.
            books.interactable = ProductionWorkstation2D.ActiveStations.Any(s => s.RequiredWorkerRole == VillageLaborRole.Scholar && s.IsConstructionReady); booksLabel.text = T("research.books"); workforceLabel.text = T("workforce.assign"); closeLabel.text = T("research.close"); resetLabel.text = T("research.reset_view"); cancel.gameObject.SetActive(project!=null); cancelLabel.text = T(confirmCancel ? "research.cancel_confirm" : "research.legacy_refund");
        }

        /// <summary>
        /// Returns the first status that applies, in this order: completed, in progress (paused or
        /// active), blocked in the current mode, materials missing, research unavailable, ready.
        /// Missing materials are reported before unavailability.
        /// </summary>
        string Status(ResearchDefinition d)
        {
            if (SettlementResearch.Has(d.ResearchId)) return T("research.completed"); if (SettlementResearch.State?.active?.researchId == d.ResearchId) return T(SettlementResearch.State.active.paused ? "research.paused" : "research.active"); if (!d.CanStartInCurrentMode) return T("research.blocked"); if (board?.Stockpile == null || !board.Stockpile.CanConsume(d.Costs)) return T("research.missing_materials"); if (!SettlementResearch.Available) return T("research.locked"); return T("research.ready");
        }

        string Requirements(ResearchDefinition d)
        {
            // A completed or in-progress technology has already paid its costs. The flag is passed
            // to the materials checklist along with the live stock counts.
            bool paid = SettlementResearch.Has(d.ResearchId) || SettlementResearch.State?.active?.researchId == d.ResearchId;
            // Each prerequisite becomes a checklist row marked by whether it is completed. With no
            // prerequisites, a single localized line is shown instead.
            string prerequisites = d.PrerequisiteIds.Any() ? string.Join("\n", d.PrerequisiteIds.Select(id => RequirementChecklist.Row(Name(id), SettlementResearch.Has(id)))) : T("research.no_prerequisites");
            return "<b>" + T("research.prerequisites") + "</b>\n" + prerequisites + "\n\n<b>" + T("research.materials") + "</b>\n" + RequirementChecklist.Items(d.Costs, item => board?.Stockpile?.GetCount(item) ?? 0, paid) + "\n\n" + T("research.instant_help");
        }
        TooltipContent Tooltip(ResearchDefinition d)
        {
            bool paid = SettlementResearch.Has(d.ResearchId) || SettlementResearch.State?.active?.researchId == d.ResearchId;
            // Each cost is written as "have/need". Once paid, the need is repeated, so a cost of 3
            // shows 3/3, otherwise the stockpile count is used, and items that are null are
            // skipped.
            string costs = string.Join(" · ", d.Costs.Where(x => x.item != null).Select(x => x.item.DisplayName + " " + (paid ? x.quantity : board?.Stockpile?.GetCount(x.item) ?? 0) + "/" + x.quantity));
            // Lists every prerequisite by name, whether or not it is completed. An empty join
            // selects the no-prerequisites text.
            string blockers = string.Join(" / ", d.PrerequisiteIds.Select(Name));
            return new TopDownActionRPG.UI.Tooltips.TooltipContent(Name(d.ResearchId), d.EffectDescription + "\n\n" + T("research.materials") + ": " + costs + "\n" + (blockers.Length == 0 ? T("research.no_prerequisites") : T("research.prerequisites") + ": " + blockers) + "\n" + T("research.instant_help"), Status(d), TopDownActionRPG.UI.Tooltips.TooltipTone.Neutral);
        }
        static string T(string key) => GameLocalization.Get(key);
        /// <summary>
        /// Technology names are localized under the key "research." followed by the research id.
        /// </summary>
        static string Name(string id) => T("research." + id);
        /// <summary>
        /// A branch's row is its index among the branches of the same category, in enum order. For
        /// example, the second branch of a category gets row 1.
        /// </summary>
        static int Row(ResearchBranch branch) { var values = System.Enum.GetValues(typeof(ResearchBranch)).Cast<ResearchBranch>().Where(b => ResearchDefinition.CategoryOf(b)==ResearchDefinition.CategoryOf(branch)).ToList(); return values.IndexOf(branch); }
        /// <summary>
        /// The node center in tree-content coordinates. Tier 2 on row 1 gives (230 + 420, -66 - 98)
        /// = (650, -164).
        /// </summary>
        static Vector2 Position(ResearchDefinition d) => new Vector2(230 + d.TreeTier*210, -66 - Row(d.Branch)*98);
        /// <summary>
        /// Returns the first prerequisite of the selection that is defined in a different category,
        /// or null if there is none or nothing is selected.
        /// </summary>
        string CrossPrerequisite() => selected?.PrerequisiteIds.FirstOrDefault(id => SettlementResearch.Definitions.Any(d => d.ResearchId == id && d.Category != selected.Category));
        public void SelectCategory(ResearchCategory value)
        {
            // Shows only the nodes and branch labels of the chosen category.
            category = value; foreach (var item in nodes) item.Rect.gameObject.SetActive(item.Definition.Category == value); foreach (var label in branchLabels) label.Value.gameObject.SetActive(ResearchDefinition.CategoryOf(label.Key)==value);
            // A connector's visibility follows its source's category, which matches its target's
            // because only same-category connectors are built.
            foreach (var edge in edges) foreach (var line in edge.Segments) line.gameObject.SetActive(SettlementResearch.Definitions.Any(d=>d.ResearchId==edge.From && d.Category==value));
            // Columns is the highest tree tier in the category, or 0 when the category has no
            // nodes.
            int rows = branchLabels.Keys.Count(b=>ResearchDefinition.CategoryOf(b)==value); int columns = nodes.Where(n=>n.Definition.Category==value).Select(n=>n.Definition.TreeTier).DefaultIfEmpty().Max();
            // Sizes the content to fit the category with minimum sizes. A highest tier of 3 gives
            // width max(780, 970) = 970, and 3 rows give height max(320, 339) = 339. The view then
            // scrolls to the top-left.
            treeContent.sizeDelta = new Vector2(Mathf.Max(780,340+columns*210), Mathf.Max(320,45+rows*98)); if (selected == null || selected.Category != value) selected = nodes.FirstOrDefault(n=>n.Definition.Category==value)?.Definition; tree.normalizedPosition=new Vector2(0,1); Refresh();
        }
        /// <summary>
        /// Anchors to the parent's top-left corner, so positions use downward-negative y like
        /// Position.
        /// </summary>
        static void TopLeft(RectTransform rect, Vector2 position) { rect.anchorMin=rect.anchorMax=new Vector2(0,1); rect.anchoredPosition=position; }
        /// <summary>
        /// Creates a centered, colored Image box of the given size under the parent.
        /// </summary>
        RectTransform Box(Transform parent,string name,Vector2 size,Vector2 position,Color color){var rect=new GameObject(name,typeof(RectTransform),typeof(Image)).GetComponent<RectTransform>();rect.SetParent(parent,false);rect.anchorMin=rect.anchorMax=rect.pivot=Vector2.one*.5f;rect.sizeDelta=size;rect.anchoredPosition=position;rect.GetComponent<Image>().color=color;return rect;}
        /// <summary>
        /// Labels shrink to fit, down to size 10, and do not block raycasts, so clicks reach the
        /// buttons and nodes behind them.
        /// </summary>
        TextMeshProUGUI Label(Transform parent,string name,Vector2 size,Vector2 position,float fontSize){var label=new GameObject(name,typeof(RectTransform),typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();label.rectTransform.SetParent(parent,false);label.rectTransform.anchorMin=label.rectTransform.anchorMax=label.rectTransform.pivot=Vector2.one*.5f;label.rectTransform.sizeDelta=size;label.rectTransform.anchoredPosition=position;label.font=font;label.fontSize=fontSize;label.enableAutoSizing=true;label.fontSizeMin=10;label.fontSizeMax=fontSize;label.color=Ink;label.alignment=TextAlignmentOptions.Center;label.raycastTarget=false;return label;}
        /// <summary>
        /// The button's label is inset by 6 units horizontally and 2 vertically inside the box.
        /// </summary>
        Button Button(Transform parent,string name,Vector2 size,Vector2 position,string text,UnityEngine.Events.UnityAction callback,out TextMeshProUGUI label){var rect=Box(parent,name,size,position,SettlementBottomPanelLayout.Surface);var button=rect.gameObject.AddComponent<Button>();button.targetGraphic=rect.GetComponent<Image>();button.onClick.AddListener(callback);label=Label(rect,"Label",size-new Vector2(12,4),Vector2.zero,13);label.text=text;return button;}
        /// <summary>
        /// The viewport clips its children with RectMask2D and keeps the content within bounds
        /// without inertia. The content is pinned at the top-left so that scroll positions start at
        /// the top.
        /// </summary>
        ScrollRect Scroll(Transform parent,string name,Vector2 size,Vector2 position,out RectTransform content){var rect=Box(parent,name,size,position,new Color(.12f,.16f,.14f));rect.gameObject.AddComponent<RectMask2D>();var scroll=rect.gameObject.AddComponent<ScrollRect>();scroll.viewport=rect;scroll.inertia=false;scroll.scrollSensitivity=36;scroll.movementType=ScrollRect.MovementType.Clamped;content=new GameObject("Content",typeof(RectTransform)).GetComponent<RectTransform>();content.SetParent(rect,false);content.anchorMin=content.anchorMax=content.pivot=new Vector2(0,1);scroll.content=content;return scroll;}
        /// <summary>
        /// Draws a 2-unit-thick bar from a to b, rotated by the angle between them. A minimum
        /// length of 0.1 keeps zero-length segments valid, and re-anchoring to the top-left puts
        /// the bar in the same coordinates as the nodes.
        /// </summary>
        Image Line(Transform parent,Vector2 a,Vector2 b){var rect=Box(parent,"Prerequisite connection",new Vector2(Mathf.Max(.1f,Vector2.Distance(a,b)),2),(a+b)*.5f,Muted);TopLeft(rect,(a+b)*.5f);rect.localRotation=Quaternion.Euler(0,0,Mathf.Atan2(b.y-a.y,b.x-a.x)*Mathf.Rad2Deg);var line=rect.GetComponent<Image>();line.raycastTarget=false;return line;}
    }
}
