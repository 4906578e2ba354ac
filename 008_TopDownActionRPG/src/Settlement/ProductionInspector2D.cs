/*
 * Builds and drives a runtime side panel showing production controls for one selected workstation.
 * Configure must run first: it creates the fixed header, staff, status and pause widgets plus a
 * scrolling product area, then hides the panel. Present is then called with the current selection;
 * it resolves the station's Authority, shows or hides the panel, rebuilds the product cards when
 * the station or its recipe list changes, and refreshes texts at most every 0.2 unscaled seconds.
 * Card buttons capture the station they were built for and ignore clicks once a different station
 * is shown. DescribeStatus is static so other code can reuse the same status wording.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement.Production;
using TopDownActionRPG.UI;
using TopDownActionRPG.UI.Tooltips;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement;

/// <summary>Selection-only production controls for a single workstation.</summary>
public sealed class ProductionInspector2D : MonoBehaviour
{
    /// <summary>
    /// Holds one product card's widgets next to its recipe, so Refresh can rewrite texts and button
    /// states without rebuilding the cards.
    /// </summary>
    private sealed class ProductRow
    {
        public ProductionRecipeDefinition recipe;
        public TextMeshProUGUI name, cost, stock, quantity;
        public Button increase, decrease;
    }

    /// <summary>
    /// Kept in the same order as station.Recipes; Present compares the two sequences to decide
    /// whether the cards must be rebuilt.
    /// </summary>
    private readonly List<ProductRow> rows = new();

    private ProductionWorkstation2D station;
    public ProductionWorkstation2D Station => station;
    private CommanderController2D commander;
    private TMP_FontAsset font;
    private TextMeshProUGUI heading, staff, status, pauseText, upgradeText;
    private Button upgrade;
    private Button workforceButton;
    private TextMeshProUGUI profession;
    private RectTransform content;
    private CardPanelGraphic frame;
    private ScrollRect scroll;
    /// <summary>
    /// Unscaled time before which Present skips Refresh, so the panel updates even while game time
    /// is paused.
    /// </summary>
    private float nextRefresh;

    /// <summary>
    /// Raycasts every UI element under the mouse and reports true if any hit sits under an
    /// inspector; returns false when there is no event system or mouse.
    /// </summary>
    public static bool IsPointerOverInspector
    {
        get
        {
            if (EventSystem.current == null || Mouse.current == null) return false;
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = Mouse.current.position.ReadValue() }, hits);
            return hits.Any(x => x.gameObject.GetComponentInParent<ProductionInspector2D>() != null);
        }
    }

    /// <summary>
    /// Must run before Present, since Present and Refresh use the widgets and frame created here.
    /// </summary>
    public void Configure(CommanderController2D owner, TMP_FontAsset source)
    {
        commander = owner;
        font = TopDownActionRPG.Presentation.RuntimeFontService.Resolve(source);
        RectTransform root = GetComponent<RectTransform>();
        // Anchors and pivots the panel on the right-middle edge, so it hugs the right side of its
        // parent, 16 px in from the edge.
        root.pivot = (root.anchorMin = (root.anchorMax = new Vector2(1f, 0.5f)));
        root.anchoredPosition = new Vector2(-16f, -14f);
        root.sizeDelta = new Vector2(330f, 528f);
        gameObject.AddComponent<Image>().color = Color.clear;
        frame = CardPanelGraphic.Attach(root);
        frame.SetStyle("orange", 1);
        heading = Text(this.transform, "Building", 12f, 10f, 266f, 26f, 17f);
        // Closes by clearing the commander's selection rather than hiding the panel directly.
        MakeButton(this.transform, "Close Production Inspector", 286f, 8f, 32f, 28f, () => {
            commander.Select(null);
        }, out var close);
        close.text = "×";
        staff = Text(this.transform, "Workers", 12f, 39f, 306f, 22f, 12f);
        profession = Text(this.transform, "Assigned profession", 12f, 64f, 165f, 28f, 11f);
        workforceButton = MakeButton(this.transform, "Open Production Workforce", 183f, 64f, 135f, 26f, () => {
            // Reveals the HUD card named "role_" plus the enum name of the station's required
            // worker role.
            Object.FindAnyObjectByType<CommanderHud2D>()?.RevealCard("role_" + station.RequiredWorkerRole.ToString());
        }, out var assign);
        assign.text = L("workforce.assign");
        status = Text(this.transform, "Production status", 12f, 96f, 306f, 40f, 11f);
        // Refresh runs right away so the pause/resume label flips without waiting for the 0.2 s
        // throttle.
        MakeButton(this.transform, "Pause Building Production", 12f, 140f, 306f, 30f, () => {
            station?.SetProductionPaused(!station.ProductionPaused);
            Refresh();
        }, out pauseText);
        RectTransform viewport = Rect(this.transform, "Products viewport", 12f, 180f, 306f, 308f);
        viewport.gameObject.AddComponent<Image>().color = new Color(0.08f, 0.1f, 0.08f, 0.5f);
        viewport.gameObject.AddComponent<RectMask2D>();
        scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 28f;
        scroll.viewport = viewport;
        // Height starts at 1 and is set by Rebuild once the cards are laid out.
        content = Rect(viewport, "Products", 0f, 0f, 292f, 1f);
        scroll.content = content;
        RectTransform barRoot = Rect(viewport, "Scrollbar", 297f, 0f, 9f, 308f);
        barRoot.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.12f, 0.09f);
        RectTransform handle = Rect(barRoot, "Handle", 0f, 0f, 9f, 20f);
        Image handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = new Color(0.76f, 0.66f, 0.4f);
        var bar = barRoot.gameObject.AddComponent<Scrollbar>();
        bar.direction = Scrollbar.Direction.BottomToTop;
        bar.handleRect = handle;
        bar.targetGraphic = handleImage;
        scroll.verticalScrollbar = bar;
        // Runs after every widget is placed and moves all children except the frame graphic 28 px
        // lower. For example, the heading created at y 10 ends up with anchored y -38.
        foreach (Transform child in this.transform)
            if (child.GetComponent<CardPanelGraphic>() == null)
                ((RectTransform)child).anchoredPosition -= new Vector2(0f, 28f);
        heading.color = staff.color = status.color = profession.color = SettlementPixelUi.Ink;
        // Stays hidden until Present receives a station.
        gameObject.SetActive(false);
    }

    public void Present(ProductionWorkstation2D selected)
    {
        // Works on the Authority station, and treats a station whose construction is not ready as
        // no selection.
        selected = selected != null ? selected.Authority : null;
        if (selected != null && !selected.IsConstructionReady) selected = null;
        bool newSelection = station != selected;
        station = selected;
        gameObject.SetActive(station != null);
        if (station == null) return;
        frame.SetStyle("orange", station.GetComponentInParent<PlacedBuilding2D>()?.Definition?.MinimumBuilderLevel ?? 1);
        // Rebuilds the cards on a new selection, or when the station's recipe list no longer
        // matches the cards in order.
        if (newSelection || !rows.Select(x => x.recipe).SequenceEqual(station.Recipes)) Rebuild();
        // A new selection refreshes immediately. Otherwise refreshes are spaced at least 0.2 s
        // apart.
        if (newSelection || Time.unscaledTime >= nextRefresh)
        {
            nextRefresh = Time.unscaledTime + 0.2f;
            Refresh();
        }
    }

    private void Rebuild()
    {
        // Destroy only takes effect at the end of the frame, so cards are deactivated first to
        // stop old ones from showing or taking clicks in the meantime.
        foreach (Transform child in content) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
        // Clearing upgrade lets Refresh skip the improve button when this station has none.
        rows.Clear(); upgrade = null;
        // Captured by the card callbacks so each card stays tied to the station it was built for.
        var owner = station;
        float y = 6f;
        var improvement = station.GetComponentInParent<BuildingImprovement2D>();
        // The improve button appears only when an improvement with a next level exists, and it
        // pushes the cards 48 px down.
        if (improvement?.Definition != null && improvement.HasNext)
        {
            upgrade = MakeButton(content, "Improve Production Building", 6f, y, 280f, 42f, () => commander.ImproveSelected(), out upgradeText);
            UnlockTooltipHost.Bind((RectTransform)upgrade.transform, () => new TooltipContent(improvement.NextDefinition?.Title, improvement.Details, "", TooltipTone.Neutral), true);
            y += 48f;
        }
        int index = 0;
        foreach (var recipe in station.Recipes)
        {
            // Lays cards out in two columns 142 px apart and rows 118 px apart. For example, index
            // 3 gives x 148 and y plus 118.
            BuildProductCard(recipe, 6 + (index % 2) * 142, y + (index / 2) * 118, owner);
            index++;
        }
        // Adds one row per pair of cards, rounding up. Five recipes give 3 rows, or 354 px. With
        // no recipes nothing is added.
        y += ((index + 1) / 2) * 118;
        content.sizeDelta = new Vector2(292f, y);
        // Scrolls back to the top after each rebuild.
        scroll.verticalNormalizedPosition = 1f;
    }

    private void BuildProductCard(ProductionRecipeDefinition recipe, float x, float y, ProductionWorkstation2D owner)
    {
        var card = Rect(content, "Product " + recipe.RecipeId, x, y, 138f, 112f);
        card.gameObject.AddComponent<Image>().color = new Color(0.23f, 0.28f, 0.2f);
        var row = new ProductRow { recipe = recipe };
        row.name = Text(card, "Product name", 6f, 1f, 126f, 30f, 12f);
        row.name.fontSizeMin = 9f;
        row.quantity = Text(card, "Product quantity", 6f, 32f, 78f, 20f, 11f);
        row.cost = Text(card, "Product cost", 6f, 56f, 126f, 30f, 10f);
        row.stock = Text(card, "Product stock", 6f, 90f, 126f, 18f, 10f);
        row.decrease = MakeButton(card, "Decrease Product " + recipe.RecipeId, 88f, 32f, 20f, 20f, () => {
            // Ignores clicks from a card that belongs to a station that is no longer shown.
            if (station != owner) return;
            owner.AdjustProductionQuantity(recipe, -1);
            Refresh();
        }, out var minus);
        minus.text = "-";
        row.increase = MakeButton(card, "Increase Product " + recipe.RecipeId, 112f, 32f, 20f, 20f, () => {
            if (station != owner) return;
            owner.AdjustProductionQuantity(recipe, +1);
            Refresh();
        }, out var plus);
        plus.text = "+";
        UnlockTooltipHost.Bind(card, () => ProductDetails(owner, recipe), true);
        rows.Add(row);
    }

    /// <summary>
    /// Builds the tooltip text each time the tooltip asks for it: research status, an input
    /// checklist against the station's stored counts, outputs, labor minutes and a help line.
    /// </summary>
    private static TooltipContent ProductDetails(ProductionWorkstation2D owner, ProductionRecipeDefinition recipe)
    {
        string text = PrototypeAccess.ResearchStatus(recipe.RequiredResearchId) + "\n" + TopDownActionRPG.UI.RequirementChecklist.Items(recipe.Inputs, (ItemDefinition item) => owner.GetStoredCount(item.ItemId), false) + "\n" + GameLocalization.Format("production.item_output", ProductionWorkstation2D.FormatAmounts(recipe.Outputs)) + "\n" + GameLocalization.Format("production.item_minutes", recipe.LaborMinutes) + "\n";
        // The minimum labor level line is added only for active-work recipes.
        if (recipe.ProcessKind == ProductionProcessKind.ActiveWork) text += GameLocalization.Format("graded.work_requirement", recipe.MinimumLaborLevel) + "\n";
        // Food preparation and shelf-life lines are added only when the recipe's first output is
        // found in the food catalog.
        var food = FoodCatalog.Load()?.Find(recipe.Outputs.FirstOrDefault().item);
        if (food != null) text += GameLocalization.Get(food.PreparationKey) + "\n" + GameLocalization.Format("food.recipe_stats", recipe.LaborMinutes, food.ShelfLifeDays) + "\n";
        return new TooltipContent(recipe.DisplayName, text + L("production.item_help"), "", TooltipTone.Neutral);
    }

    private void RefreshProductRow(ProductRow row)
    {
        var product = row.recipe.Outputs.FirstOrDefault().item;
        // Uses the item's name when only this recipe makes the first output item. If two recipes
        // make the same item, both cards show their recipe names so they can be told apart.
        bool directPresentation = product != null && station.Recipes.Count(r => r.Outputs.FirstOrDefault().item == product) == 1;
        row.name.text = directPresentation ? product.DisplayName : row.recipe.DisplayName;
        row.quantity.text = GameLocalization.Format("production.item_quantity", station.Queue.PendingOutputQuantity(row.recipe.RecipeId));
        row.cost.text = GameLocalization.Format("production.item_cost", ProductionWorkstation2D.FormatAmounts(row.recipe.Inputs));
        row.stock.text = GameLocalization.Format("production.item_stock", product != null ? station.GetStoredCount(product.ItemId) : 0);
        row.name.color = row.recipe.IsResearchUnlocked ? new Color(1f, 0.95f, 0.82f) : new Color(0.65f, 0.68f, 0.61f);
        // Allows increases only for research-unlocked recipes on a station that is not retired,
        // and caps the pending quantity at 100.
        row.increase.interactable = row.recipe.IsResearchUnlocked && !station.IsRetired && station.Queue.PendingQuantity(row.recipe.RecipeId) < 100;
        // The queue alone decides whether the quantity can be reduced.
        row.decrease.interactable = station.Queue.CanReduceQuantity(row.recipe.RecipeId);
    }

    private void Refresh()
    {
        if (station == null) return;
        heading.text = station.FacilityDefinition?.DisplayName ?? commander.SelectionName;
        staff.text = station.RequiresWorkers ? GameLocalization.Format("production.simple.staff", station.CurrentWorkerCount, station.MaxConcurrentWorkers) : L("production.automatic_staff");
        var workforce = Object.FindAnyObjectByType<VillageWorkforceManager2D>();
        VillageLaborRole currentRole = station.RequiredWorkerRole;
        // The profession label comes from the key "village." plus the lowercased role name, with
        // the assigned count. The count is 0 when no workforce manager exists.
        profession.text = station.RequiresWorkers ? GameLocalization.Format("production.profession", L("village." + currentRole.ToString().ToLowerInvariant()), workforce?.GetAssignedCount(currentRole) ?? 0) : "";
        // The workforce button is shown only for stations that need workers. It is disabled when
        // no workforce manager is present.
        workforceButton.gameObject.SetActive(station.RequiresWorkers);
        workforceButton.interactable = workforce != null;
        status.text = StatusText();
        pauseText.text = L(station.ProductionPaused ? "production.simple.resume" : "production.simple.pause");
        foreach (var row in rows) RefreshProductRow(row);
        if (upgrade != null)
        {
            var improve = station.GetComponentInParent<BuildingImprovement2D>();
            upgradeText.text = GameLocalization.Format("improvement.button", improve.Definition.Title);
            // Needs both CanStart and a stockpile able to pay the costs. A missing work board or
            // stockpile yields false through the == true test.
            upgrade.interactable = improve.CanStart && Object.FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile?.CanConsume(improve.Definition.costs) == true;
        }
    }

    private string StatusText() => DescribeStatus(station);

    /// <summary>
    /// Checks run in a fixed priority order. First come no station, a retired station with an empty
    /// queue, pause, and unresolvable orders. Next are an empty queue and the material or storage
    /// statuses. Then come the worker checks for active work, and last the progress percentage.
    /// </summary>
    public static string DescribeStatus(ProductionWorkstation2D station)
    {
        if (station == null) return L("production.item_choose");
        if (station.IsRetired && station.Queue.Head == null) return L("wild.retired_short");
        var status = station.Status;
        if (station.ProductionPaused) return L("production.status_paused");
        // Any queued order with an unresolved legacy payment, or whose recipe the station cannot
        // find, reports a definition problem.
        if (station.Queue.Orders.Any(x => x.unresolvedLegacyPayment || station.FindRecipe(x.recipeId) == null)) return L("production.status_definition");
        if (station.Queue.Head == null) return L("production.item_choose");
        if (status == ProductionStatus.MissingMaterials) return L("production.status_materials");
        if (status == ProductionStatus.MaterialsReserved) return L("production.status_reserved");
        if (status == ProductionStatus.TargetReached) return L("production.status_target");
        if (status == ProductionStatus.WaitingForStorage) return L("production.status_storage");
        ProductionRecipeDefinition recipe = station.QueuedRecipe;
        if (recipe?.ProcessKind == ProductionProcessKind.ActiveWork)
        {
            var workforce = Object.FindAnyObjectByType<VillageWorkforceManager2D>();
            // Workers are assigned to the role but none are active.
            if (workforce != null && workforce.GetAssignedCount(station.RequiredWorkerRole) > 0 && workforce.GetActiveCount(station.RequiredWorkerRole) == 0) return L("living.paused");
            if (workforce == null || workforce.GetActiveCount(station.RequiredWorkerRole) == 0) return L("production.simple.need_workers");
            // With no batch at the queue head, and no worker assigned to the role who meets the
            // recipe's minimum level, this reports the requirement and zero qualified workers.
            if (station.Queue.Head?.batch == null && !workforce.GetWorkersSnapshot().Any(w => w.IsAssignedTo(station.RequiredWorkerRole) && ProfessionCapability.Meets(w, station.RequiredWorkerRole, recipe.MinimumLaborLevel)))
                return GameLocalization.Format("graded.work_requirement", recipe.MinimumLaborLevel) + "\n" + GameLocalization.Format("graded.qualified", 0);
            var efficiency = Object.FindAnyObjectByType<VillageWorkEfficiencyService2D>();
            // Reports the shift status when the efficiency service says it is outside work time on
            // the settlement clock.
            if (efficiency != null && !efficiency.IsWorkTime(Object.FindAnyObjectByType<SettlementClock2D>())) return L("production.status_shift");
            // Workers are active but none are at the station: either on a meal break or still
            // arriving.
            if (station.CurrentWorkerCount == 0) return L(station.WorkersOnMealBreak ? "production.status_meal" : "production.simple.arriving");
        }
        // Progress is rounded to a whole percent. For example, 0.456 shows as 46.
        return GameLocalization.Format("production.simple.progress", recipe?.DisplayName ?? "", Mathf.RoundToInt(station.ProgressNormalized * 100f));
    }

    /// <summary>
    /// Auto-sizes the font between size minus 2 and size. Labels are not raycast targets, so they
    /// never block clicks on the buttons beneath them.
    /// </summary>
    private TextMeshProUGUI Text(Transform parent, string name, float x, float y, float w, float h, float size)
    {
        var text = Rect(parent, name, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = this.font; text.fontSize = size; text.enableAutoSizing = true; text.fontSizeMax = size; text.fontSizeMin = size - 2f;
        text.color = new Color(1f, 0.95f, 0.82f); text.alignment = TextAlignmentOptions.MidlineLeft; text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Returns the button and passes its centered caption out, inset 4 px horizontally and 2 px
    /// vertically.
    /// </summary>
    private Button MakeButton(Transform parent, string name, float x, float y, float w, float h, UnityAction action, out TextMeshProUGUI label)
    {
        var root = Rect(parent, name, x, y, w, h); var image = root.gameObject.AddComponent<Image>(); image.color = new Color(0.36f, 0.51f, 0.37f);
        var button = root.gameObject.AddComponent<Button>(); button.onClick.AddListener(action);
        label = Text(root, "Caption", 4f, 2f, w - 8f, h - 4f, 12f); label.alignment = TextAlignmentOptions.Center; return button;
    }

    /// <summary>
    /// Places a child using top-left anchor and pivot, with y measured downward, which is why y is
    /// negated.
    /// </summary>
    private static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
    {
        var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent, false);
        r.pivot = new Vector2(0f, 1f); r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h);
        return r;
    }
    private static string L(string key) => GameLocalization.Get(key);
}
