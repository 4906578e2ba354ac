/*
 * Drives a card-hand menu for the settlement. Configure builds, once, a tree of nodes for
 * buildings, crops, roads, worker roles and grades, research, orders and pages. The chosen branch
 * path is shown as stacked rows of cards, and any row with more than one card becomes a wrapping
 * carousel. The owner calls Tick every frame: it suspends the menu while a placement tool, modal,
 * tactical view or melee turn is active, refreshes counts every 0.2 s, turns a delayed hover into
 * a preview row, and redoes the layout on resize. Relayout turns the path into Row objects and
 * gives each View a target pose of position, tilt and alpha, retiring cards that leave into their
 * nearest shown ancestor; AnimateViews and AnimateRows ease toward those targets. Leaf cards
 * dispatch to the commander, the placement controller, research or a page callback, and grade
 * cards move villagers between idle stacks and roles with short flying-card animations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.GameSave;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TopDownActionRPG.UI
{
    /// <summary>
    /// Lives on a GameObject that BuildView turns into its own overlay canvas; nothing is laid out
    /// until Configure runs, and Tick is driven by the owner rather than by Update.
    /// </summary>
    public sealed class SettlementCardMenu2D : MonoBehaviour
    {
        /// <summary>
        /// Category of a catalog node; it picks the title source in Node.Title, the status text in
        /// Meta, the tooltip in Description and what Activate does for a leaf. A card expands
        /// because it has children, not because of its Kind, so a Role node with grade children
        /// also expands.
        /// </summary>
        private enum Kind
        {
            Branch,
            Building,
            Crop,
            Road,
            Role,
            Grade,
            Research,
            Order,
            Page
        }

        /// <summary>
        /// One entry of the menu tree, keyed by Id in the nodes dictionary. Children holds child
        /// ids in the order they were added, which is the order the cards appear in a row. Grade
        /// picks the frame drawn by CardMenuArtwork.Frame: builder level for buildings, farmer
        /// level for crops, book rank or labor level for research, and 1 to 4 for grade cards.
        /// </summary>
        private sealed class Node
        {
            public string Id;
            public string Key;
            public string Action;
            public Kind Type;
            public Sprite Icon;
            public BuildingDefinition Building;
            public CropDefinition Crop;
            public VillageRoadSurface Road;
            public ResearchDefinition Research;
            public VillageLaborRole Role;
            public string Color = "dust";
            public readonly List<string> Children = new List<string>();
            public int Grade = 1;
            /// <summary>
            /// Building, Crop, Role, Grade and Research nodes take their name from the attached
            /// data, so that field must be set for the matching Kind; every other Kind localizes
            /// Key, which is why those nodes are added with a key and the data nodes with null.
            /// </summary>
            public string Title
            {
                get
                {
                    return Type == Kind.Building ? Building.DisplayName : Type == Kind.Crop ? Crop.DisplayName :
                        Type == Kind.Role ? WorkforcePanel2D.RoleName(Role) : Type == Kind.Grade ? GameLocalization.Format("cards.grade", Grade) :
                        Type == Kind.Research ? GameLocalization.Get("research." + Research.ResearchId) : GameLocalization.Get(Key);
                }
            }
        }

        /// <summary>
        /// A temporary card that arcs between an idle stack and a grade card after Adjust. From and
        /// To come from RectTransform world positions and are written into anchoredPosition.
        /// FromScale and ToScale are relative to cardScale, because the flying view is built at
        /// full card scale.
        /// </summary>
        private sealed class Flight
        {
            public View View;
            public Vector3 From;
            public Vector3 To;
            public float Start;
            public float FromScale;
            public float ToScale;
        }

        /// <summary>
        /// Scroll state of one carousel row, measured in card slots: Offset is the fractional index
        /// currently at the row center, and Goal is the index it eases toward in AnimateRows. Hover
        /// is ignored while Moving. AnimateRows wraps both values back into 0..count by the same
        /// amount, so the gap between them is kept.
        /// </summary>
        private sealed class Carousel
        {
            public float Offset;
            public float Goal;
            public bool Moving { get { return Mathf.Abs(Goal - Offset) > 0.002f; } }
        }

        /// <summary>
        /// One row of cards, rebuilt by Rows on every Relayout. Depth is 0 for the root row and i+1
        /// for the children of path[i]. Preview marks the extra row shown for a hovered branch;
        /// Grades marks a row of grade cards, which gets wider gaps for the plus and minus buttons.
        /// Relayout fills the layout fields, and RowCenter and CardPose read them.
        /// </summary>
        private sealed class Row
        {
            public string Parent;
            public List<string> Ids;
            public int Depth;
            public bool Preview;
            public bool Grades;
            public float Left;
            public float Width;
            public float Gap;
            public float Inset;
            public float Bottom;
            public float Center;
            public float Span;
            public float FadeRadius;
            public float FadeStart;
            public Carousel Carousel;
        }

        /// <summary>
        /// The UI objects of one card plus its animation state. Pose packs x, y, z-rotation in
        /// degrees and alpha into a Vector4; AnimateViews eases Pose from From to Target over
        /// Duration seconds, starting at Started. Retiring cards are leaving the layout and are
        /// switched off once almost transparent. Count is the stack size last passed to
        /// SetAppearance, and a count of 0 dims the face.
        /// </summary>
        private sealed class View
        {
            public string Id;
            public RectTransform Rect;
            public RectTransform Visual;
            public CanvasGroup Group;
            public Image Face;
            public readonly List<Image> Backs = new List<Image>();
            public Image Icon;
            public TextMeshProUGUI Title, Meta;
            public Button Button, Minus, Plus;
            public Row Row;
            public Vector4 Pose;
            public Vector4 From, Target;
            public float Started, Duration;
            public int Depth;
            public bool Preview, Retiring, Suggested, CanActivate;
            public int Count = -1;
        }

        /// <summary>
        /// Rows with fewer cards than this use the small-row limits in Relayout and CardPose: their
        /// fade radius can cover the whole row, and they keep a wider fan so they stay fully
        /// opaque.
        /// </summary>
        private const int WideCarouselMinimum = 8;
        /// <summary>
        /// Alpha at or above which a card takes raycasts; carousel cards fading out below it stop
        /// reacting to clicks, hover and drags.
        /// </summary>
        private const float CarouselFullOpacity = 0.55f;

        /// <summary>
        /// The whole catalog, filled once by BuildCatalog. Every id placed in path, views or a row
        /// comes from here, so lookups like nodes[id] rely on the id existing.
        /// </summary>
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        /// <summary>
        /// Ids of the depth 0 row, in display order; each one must be added in BuildCatalog.
        /// </summary>
        private readonly string[] roots = { "build", "work", "orders", "research", "military", "admin", "land" };
        private readonly List<Flight> flights = new List<Flight>();
        /// <summary>
        /// Carousel state keyed by the row's parent id, or "_roots" for the root row, so a row
        /// opened again resumes its scroll position; OpenBranch clears them all.
        /// </summary>
        private readonly Dictionary<string, Carousel> carousels = new Dictionary<string, Carousel>();
        private string draggingCard;
        private List<Row> activeRows = new List<Row>();
        /// <summary>
        /// One idle stack per villager grade, at index grade - 1; built once in BuildView and
        /// refreshed in RefreshContent.
        /// </summary>
        private readonly View[] idleCards = new View[4];
        private float unit = 1f, cardWidth = 96f, cardHeight = 144f, workGuideWidth;
        private int cardScale = 3, idleScale = 2;
        private RectTransform canvasRect, hand, idleRoot;
        private RectMask2D handMask;
        private Canvas cardCanvas;
        private Button menuButton;
        private TextMeshProUGUI menuLabel, idleLabel;
        private Toggle swayToggle, fastToggle;
        /// <summary>
        /// lastWidth and lastHeight hold the screen size seen by the last Relayout, so Tick can
        /// detect a resize; toolReleasedFrame is the frame on which a placement or designation tool
        /// ended.
        /// </summary>
        private int lastWidth, lastHeight, toolReleasedFrame = -1;
        private readonly VillageWorkforceManager2D.GradeSummary grades = new VillageWorkforceManager2D.GradeSummary();
        private CommanderController2D commander;
        private BuildingPlacementController2D placement;
        private VillageWorkforceManager2D workforce;
        private VillageWorkBoard2D board;
        private TMP_FontAsset font;
        private Action<string> openPage;
        private readonly List<string> path = new List<string>();
        private readonly Dictionary<string, View> views = new Dictionary<string, View>();
        /// <summary>
        /// hovered is the card under the pointer, pending a branch waiting out the hover delay,
        /// preview the branch whose children show as a preview row, and revealTarget a card that
        /// the next Relayout snaps its carousel to.
        /// </summary>
        private string hovered, preview, pending, revealTarget;
        private float pendingAt, nextRefresh;
        private bool open, suspended, wasTool;
        public bool FastAnimations { get; set; }
        public bool IdleSway { get; set; } = true;
        public bool IsOpen { get { return open; } }
        /// <summary>
        /// True only while the menu is showing and the work branch is the first path entry. This
        /// turns on the idle stacks, the left and right reserves and the hand mask in Relayout.
        /// </summary>
        public bool IsWorkOpen { get { return !suspended && open && path.Count > 0 && path[0] == "work"; } }
        public bool IsSuspended { get { return suspended; } }
        public IReadOnlyList<string> ConfirmedPath { get { return path; } }
        /// <summary>
        /// Builds a new array on each call.
        /// </summary>
        public IReadOnlyList<string> RegisteredBuildings { get { return nodes.Values.Where(n => n.Type == Kind.Building).Select(n => n.Id).ToArray(); } }
        public bool HasNode(string id) { return nodes.ContainsKey(id); }
        /// <summary>
        /// The last role id on the confirmed path, or null; Adjust only changes grades for this
        /// role.
        /// </summary>
        public string ActiveRoleId { get { return path.LastOrDefault(id => nodes[id].Type == Kind.Role); } }
        public int ActiveLevel { get { return ActiveRoleId == null ? 0 : 3; } }

        /// <summary>
        /// Wires up the menu and builds everything once. Order matters: BuildCatalog needs
        /// placement.Definitions, and BuildView must create the canvas, labels and idle stacks
        /// before RefreshContent and Relayout use them. The grade summary is filled first, so role
        /// visibility is known. A second call would throw, because BuildCatalog adds the same ids
        /// to the nodes dictionary again.
        /// </summary>
        public void Configure(CommanderController2D owner, BuildingPlacementController2D builder, VillageWorkforceManager2D workers, TMP_FontAsset textFont, Action<string> pageAction)
        {
            commander = owner; placement = builder; workforce = workers; font = textFont; openPage = pageAction;
            board = FindAnyObjectByType<VillageWorkBoard2D>();
            if (workforce != null) workforce.FillGradeSummary(grades);
            BuildCatalog();
            BuildView();
            RefreshContent();
            Relayout(true);
        }

        /// <summary>
        /// Per-frame driver, called by the owner with whether the dock is shown, the id of a
        /// suggested card and the pixel width of the work guide. Everything here uses unscaled
        /// time, so the menu keeps working while the game is paused.
        /// </summary>
        public void Tick(bool visible, string suggested, float guideWidth)
        {
            bool guideChanged = !Mathf.Approximately(workGuideWidth, guideWidth);
            workGuideWidth = guideWidth;
            // While a melee has turns running, the whole canvas is hidden and also counted as
            // blocked.
            bool sceneBlocksCards = SettlementMeleeController2D.Active?.Turns != null;
            gameObject.SetActive(visible && !sceneBlocksCards);
            // Any build mode, resource designation or crop selection counts as a tool and suspends
            // the cards.
            bool tool = placement.IsBuildModeActive || commander.ResourceDesignationMode != CommanderResourceDesignationMode.None || commander.ChoosingFarmCrop;
            // Records the frame on which a tool ended, so HandleEscape can ignore the same Escape
            // press that closed the tool.
            if (wasTool && !tool) toolReleasedFrame = Time.frameCount;
            wasTool = tool;
            bool blocked = (commander.IsModalOpen || commander.IsTactical) || sceneBlocksCards || tool;
            // On entering or leaving suspension, all pointer state and flights are dropped. Rows
            // returns nothing while suspended, so the instant relayout retires every card; because
            // the path is kept, leaving suspension brings the same rows back.
            if (blocked != suspended)
            {
                suspended = blocked;
                draggingCard = hovered = pending = preview = null; CancelFlights();
                Relayout(true);
            }
            // Counts, labels and visibility are polled every 0.2 s rather than every frame; the
            // relayout is not instant, so rows that gained or lost cards animate.
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.2f;
                if (workforce != null) workforce.FillGradeSummary(grades);
                RefreshContent();
                Relayout(false);
            }
            // A pending hover becomes a preview only if the pointer is still on the same card when
            // the delay ends; otherwise it is simply dropped.
            if (pending != null && Time.unscaledTime >= pendingAt)
            {
                if (hovered == pending && !suspended)
                {
                    preview = pending;
                    Relayout(false);
                }
                pending = null;
            }
            // A screen resize, or a guide width change while the work row is open, redoes the
            // layout instantly and drops all flights.
            if (Screen.width != lastWidth || Screen.height != lastHeight || (guideChanged && IsWorkOpen)) { CancelFlights(); Relayout(true); }
            RefreshButton(suggested);
            // Runs after any relayout above, so new targets start animating this frame.
            AnimateViews();
        }

        /// <summary>
        /// Opens the menu straight to a given card. It ignores unknown ids and does nothing while a
        /// modal, tactical view or melee turn is open.
        /// </summary>
        public void OpenBranch(string id)
        {
            if (id == null || !nodes.ContainsKey(id) || commander.IsModalOpen || commander.IsTactical || SettlementMeleeController2D.Active?.Turns != null) return;
            suspended = false;
            open = true;
            path.Clear();
            // Scroll positions are reset, so each row is laid out fresh around the revealed card.
            carousels.Clear();
            var branch = new List<string>();
            // Walks up through the parents and keeps only nodes with children, so path lists the
            // branch chain from the root down. Example: road_dirt has no children and is skipped,
            // then build_roads and build are inserted, giving path [build, build_roads]. A leaf in
            // the root row gives an empty path.
            for (string current = id; current != null; current = nodes.Values.FirstOrDefault(n => n.Children.Contains(current))?.Id)
                if (nodes[current].Children.Count > 0) branch.Insert(0, current);
            path.AddRange(branch);
            // The next Relayout snaps whichever row contains this id so the card is centered.
            revealTarget = id;
            draggingCard = hovered = pending = preview = null;
            RefreshContent();
            Relayout(true);
        }

        /// <summary>
        /// Closes the branch and every level under it when it is already on the shown path;
        /// otherwise opens it through OpenBranch.
        /// </summary>
        public void ToggleBranch(string id)
        {
            if (path.Contains(id) && open && !suspended) { path.RemoveRange(path.IndexOf(id), path.Count - path.IndexOf(id)); Relayout(true); return; }
            OpenBranch(id);
        }

        /// <summary>
        /// Steps the menu back one level and returns true if it used the key: first a preview row,
        /// then the deepest path entry, then the menu itself. Returns false while suspended, on the
        /// frame a tool was released, or when the menu is already closed, so the caller can pass
        /// Escape on.
        /// </summary>
        public bool HandleEscape()
        {
            if (suspended || toolReleasedFrame == Time.frameCount || !open) return false;
            CancelFlights();
            draggingCard = pending = null;
            if (preview != null) preview = null;
            else if (path.Count > 0) path.RemoveAt(path.Count - 1);
            else open = false;
            hovered = null;
            Relayout(true);
            return true;
        }

        /// <summary>
        /// Handler of the menu button. While suspended, the button acts as "return": it ends build
        /// mode and resource designation, asks the page callback to close an open modal, and marks
        /// the menu open. The next Tick lifts suspension once nothing blocks, and that Tick does
        /// the relayout.
        /// </summary>
        private void Toggle()
        {
            CancelFlights();
            if (suspended)
            {
                if (placement.IsBuildModeActive) placement.ExitBuildMode();
                commander.CancelResourceDesignationMode();
                if (commander.IsModalOpen && openPage != null) openPage("close");
                open = true; return;
            }
            open = !open;
            // Closing forgets the path, so the next opening shows only the root row.
            if (!open) path.Clear();
            draggingCard = preview = hovered = pending = null;
            Relayout(false);
        }

        /// <summary>
        /// Pointer entering or leaving a card. Preview and retiring cards are ignored, and so is
        /// any hover during suspension or a drag.
        /// </summary>
        public void Hover(string id, bool enter)
        {
            View view;
            if (!views.TryGetValue(id, out view) || view.Preview || view.Retiring || suspended || draggingCard != null) return;
            // On exit, this card's hover, pending and preview states are dropped; only dropping a
            // preview changes the rows, so only that case redoes the layout.
            if (!enter) { if (hovered == id) hovered = null; if (pending == id) pending = null; if (preview == id) { preview = null; Relayout(false); } return; }
            // Entering a card while its carousel is still rotating is ignored, so cards sliding
            // under a resting pointer don't start previews.
            if (view.Row?.Carousel?.Moving == true) return;
            hovered = id;
            Node node = nodes[id];
            // Only branches in the deepest row get a preview: a row whose Depth is below
            // path.Count already has its selected branch expanded beneath it. The preview appears
            // after 0.18 s of unscaled time.
            if (node.Children.Count == 0 || view.Depth < path.Count) return;
            pending = id; pendingAt = Time.unscaledTime + .18f;
        }

        /// <summary>
        /// Click on a card. A branch card opens or closes its level of the path; any other card
        /// performs its action and then runs Tick at once.
        /// </summary>
        public void Activate(string id)
        {
            View view;
            if (suspended || !views.TryGetValue(id, out view) || view.Preview || view.Retiring) return;
            Node node = nodes[id];
            preview = pending = null;
            CancelFlights();
            if (node.Children.Count > 0)
            {
                hovered = null;
                // A branch already on the path closes itself and every deeper level. Otherwise the
                // path is cut back to this card's row and the card is appended, replacing any
                // earlier choice in that row. Example: with path [build, build_roads], clicking
                // work in the root row (Depth 0) gives [work].
                int existing = path.IndexOf(id);
                if (existing >= 0) path.RemoveRange(existing, path.Count - existing);
                else
                {
                    if (path.Count > view.Depth) path.RemoveRange(view.Depth, path.Count - view.Depth);
                    path.Add(id);
                }
                Relayout(true);
                return;
            }
            switch (node.Type)
            {
                case Kind.Building: SelectBuilding(node.Building); break;
                case Kind.Crop: commander.BeginFarmFieldPlanning(node.Crop); break;
                case Kind.Road: commander.BeginRoadPlanning(node.Road); break;
                case Kind.Research:
                    // Research starts only if SettlementResearch accepts it against the board's
                    // stockpile, and the board may be absent. A successful start requests an
                    // autosave in 0.75 s, and content is refreshed so costs and locks update.
                    if (SettlementResearch.TryStart(node.Research, board?.Stockpile)) CampaignSaveController.RequestAutosave(.75f);
                    RefreshContent();
                    break;
                case Kind.Order:
                    // Move and demolish are placement tools; the other order ids map to resource
                    // work orders, and cancel falls through to ResourceWorkOrder.None.
                    if (node.Action == "move" || node.Action == "demolish") placement.TryActivateTool(node.Action == "move" ? BuildingToolMode.Move : BuildingToolMode.Demolish);
                    else commander.BeginResourceDesignation(node.Action == "fell" ? ResourceWorkOrder.Fell : node.Action == "clear" ? ResourceWorkOrder.ClearVegetation : node.Action == "mine" ? ResourceWorkOrder.Mine : node.Action == "gather" ? ResourceWorkOrder.Gather : ResourceWorkOrder.None);
                    break;
                case Kind.Page: if (openPage != null) openPage(node.Action); break;
            }
            // Runs a full Tick straight away, so a tool started above suspends the menu in this
            // frame rather than the next.
            Tick(true, SuggestedDock, workGuideWidth);
        }

        /// <summary>
        /// Starts placing a building and returns true only if build mode is on and both the build
        /// tool and the definition were selected. Null, research-locked and upgrade-only
        /// definitions are refused.
        /// </summary>
        public bool SelectBuilding(BuildingDefinition definition)
        {
            if (definition == null || !definition.IsResearchUnlocked || definition.UpgradeOnly) return false;
            // The index passed to SelectDefinition comes from the full placement.Definitions list,
            // not from the filtered list the catalog uses; a definition missing from that list is
            // refused.
            int index = new List<BuildingDefinition>(placement.Definitions).IndexOf(definition);
            if (index < 0) return false;
            commander.CancelResourceDesignationMode();
            commander.Build();
            // Short-circuits: if Build did not turn build mode on, no tool or definition is
            // selected.
            return placement.IsBuildModeActive && placement.SelectTool(BuildingToolMode.Build) && placement.SelectDefinition(index);
        }

        /// <summary>
        /// Moves one villager of a grade between the idle pool and the given role, and plays a
        /// flying card between the idle stack and the grade card. It works only for the role
        /// currently expanded and for grades 1 to 4; adding also needs the role to still be
        /// visible.
        /// </summary>
        public bool Adjust(VillageLaborRole role, int grade, bool increase)
        {
            if (suspended || workforce == null || ActiveRoleId != "role_" + role || grade < 1 || grade > 4) return false;
            if (increase && !Visible(nodes[ActiveRoleId])) return false;
            // Grade card ids follow the "role_<role>_<grade>" pattern from BuildCatalog. An
            // increase flies from the idle stack to the grade card; a decrease flies the other
            // way.
            RectTransform source = increase ? idleCards[grade - 1].Visual : views[string.Format("role_{0}_{1}", role, grade)].Visual;
            RectTransform goal = increase ? views[string.Format("role_{0}_{1}", role, grade)].Visual : idleCards[grade - 1].Visual;
            // Positions and scales are read before the workforce changes and RefreshContent
            // resizes the cards.
            Vector3 from = source.position, to = goal.position;
            float fromUnit = increase ? idleScale : cardScale, toUnit = increase ? cardScale : idleScale;
            bool changed = increase ? workforce.TryIncrease(role, grade) : workforce.TryDecrease(role, grade);
            if (!changed) return false;
            // Only a change the workforce accepted is saved, refreshed and animated.
            CampaignSaveController.RequestAutosave(.75f);
            workforce.FillGradeSummary(grades);
            RefreshContent();
            Fly(grade, from, to, fromUnit, toUnit);
            return true;
        }

        public int FlyingCards { get { return flights.Count; } }

        /// <summary>
        /// Adds a flying grade card. At most 20 fly at once; the oldest is destroyed to make room.
        /// </summary>
        private void Fly(int grade, Vector3 from, Vector3 to, float fromScale, float toScale)
        {
            if (flights.Count >= 20) { Destroy(flights[0].View.Rect.gameObject); flights.RemoveAt(0); }
            // Parented to the menu root rather than the hand, so the hand mask doesn't clip it; it
            // ignores raycasts, so it never blocks the cards underneath.
            View view = CreatePersonView("Flying Grade " + grade, transform);
            view.Group.blocksRaycasts = false;
            SetAppearance(view, "pink", grade, CardMenuArtwork.Portrait, GameLocalization.Format("cards.grade", grade), "");
            // Scales are stored relative to cardScale because the view was built at full card
            // scale. Example: with idleScale 2 and cardScale 3, adding a worker flies from scale
            // 0.67 to 1.
            flights.Add(new Flight
            {
                View = view,
                From = from,
                To = to,
                Start = Time.unscaledTime,
                FromScale = fromScale / cardScale,
                ToScale = toScale / cardScale
            });
        }

        /// <summary>
        /// Moves each flight with an ease-out cubic plus a sine arc and destroys it on arrival. The
        /// loop runs backwards so removals keep the indices valid. Duration is read every frame, so
        /// toggling fast animations also affects flights already in progress.
        /// </summary>
        private void TickFlights()
        {
            for (int i = flights.Count - 1; i >= 0; i--)
            {
                Flight flight = flights[i];
                float duration = FastAnimations ? .14f : .38f;
                float amount = Mathf.Clamp01((Time.unscaledTime - flight.Start) / duration);
                float eased = 1f - Mathf.Pow(1f - amount, 3f);
                Vector3 position = Vector3.Lerp(flight.From, flight.To, eased);
                // The arc peaks halfway: at unit 1 the card rises 48 px above the straight path
                // when amount is 0.5, and is back on it at the end.
                position.y += Mathf.Sin(amount * Mathf.PI) * 48f * unit;
                flight.View.Rect.anchoredPosition = position;
                flight.View.Rect.localScale = Vector3.one * Mathf.Lerp(flight.FromScale, flight.ToScale, eased);
                if (amount >= 1f) { Destroy(flight.View.Rect.gameObject); flights.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Destroys every flying card; the null check covers views whose GameObject Unity has
        /// already destroyed.
        /// </summary>
        private void CancelFlights()
        {
            foreach (Flight flight in flights)
                if (flight.View.Rect != null) Destroy(flight.View.Rect.gameObject);
            flights.Clear();
        }

        /// <summary>
        /// Recomputes the whole layout: scale, reserved margins, rows, carousel state and each
        /// card's target pose, then places the idle stacks, menu button and toggles. With instant
        /// set, cards jump to their targets; otherwise they ease, and retiring cards always animate
        /// out. Returns early until BuildView has created the canvas.
        /// </summary>
        private void Relayout(bool instant)
        {
            if (canvasRect == null) return;
            lastWidth = Screen.width; lastHeight = Screen.height;
            // Card size follows screen height. At 1080 px, PixelScale is 4, unit is 1.33 and a
            // card is 128 by 192. Idle stacks use scale 1 below 650 px and at least 2 otherwise;
            // here that is round(2.67) = 3.
            cardScale = PixelScale;
            unit = cardScale / 3f;
            cardWidth = 32 * cardScale; cardHeight = 48 * cardScale;
            idleScale = Screen.height < 650 ? 1 : Mathf.Max(2, Mathf.RoundToInt(2f * unit));
            float idleWidth = (idleScale == 1 ? 132 : 176) * IdleUnit;
            // With the work branch open, the idle stacks take the left margin and the work guide
            // the right, and the hand mask clips cards that slide under either. Elsewhere only
            // RightReserved is kept free.
            float left = IsWorkOpen ? idleWidth : 0f;
            float right = IsWorkOpen ? workGuideWidth : RightReserved;
            handMask.enabled = IsWorkOpen && right > 0f;
            if (handMask.enabled) handMask.padding = new Vector4(left, 0, right, 0);
            float clearance = ControlScale;
            // The first row sits above the menu button; each later row goes higher by one card
            // height plus 34 units.
            float bottom = 54 * clearance + 6 * unit;
            var shown = new HashSet<string>();
            activeRows = Rows();
            foreach (Row row in activeRows)
            {
                if (row.Ids.Count == 0) continue;
                row.Left = left;
                row.Width = Mathf.Max(cardWidth, Screen.width - left - right);
                // Grade rows use a 76-unit gap to leave room for the plus and minus buttons beside
                // each card. The inset is capped so a narrow row still fits one centered card.
                row.Gap = (row.Grades ? 76 : 14) * unit;
                row.Inset = Mathf.Min((row.Grades ? 54 : 24) * unit, (row.Width - cardWidth) / 2f);
                row.Bottom = bottom + (row.Grades ? 8 * unit : 0f);
                if (row.Ids.Count > 1)
                {
                    string rowKey = row.Parent ?? "_roots";
                    // natural is how many card pitches fit on each side of a centered card.
                    // Example at 1920 by 1080 with no right reserve: pitch 128 + 18.7 = 146.7 and
                    // usable width 1856, so natural is about 5.9. The fade radius is clamped to at
                    // most half the card count for small rows and 3.5 for wide ones. Fading starts
                    // half a slot (small rows) or one slot (wide rows) before that radius.
                    float pitch = cardWidth + row.Gap, usable = row.Width - 2 * row.Inset;
                    float natural = (usable - cardWidth) / (2f * pitch);
                    bool solo = row.Ids.Count < WideCarouselMinimum;
                    row.FadeRadius = Mathf.Clamp(natural, .65f, solo ? row.Ids.Count / 2f : 3.5f);
                    row.FadeStart = Mathf.Max(.5f, row.FadeRadius - (solo ? .5f : 1f));
                    // Span is the half-width the visible cards occupy around the row center;
                    // RowCenter uses it to keep them on screen.
                    row.Span = Mathf.Min(row.Width / 2f - row.Inset, row.FadeRadius * pitch + cardWidth / 2f);
                    Carousel wheel;
                    if (!carousels.TryGetValue(rowKey, out wheel))
                    {
                        // A new carousel centers a small row on its middle card when the whole row
                        // fits before the fade. Example on a wide screen: 7 cards give half 3 and
                        // fade start 3, so the offset is 3 and the cards sit at -3..3. Otherwise
                        // card floor(FadeStart) starts centered, so the first card sits at the
                        // left edge of the opaque part.
                        float half = (row.Ids.Count - 1) / 2f;
                        float initial = solo && half <= row.FadeStart ? half : Mathf.Floor(row.FadeStart);
                        carousels[rowKey] = wheel = new Carousel { Offset = initial, Goal = initial };
                    }
                    row.Carousel = wheel;
                    // The selected card of this row is the path entry at its depth; when there is
                    // none, it is the card OpenBranch is revealing.
                    string target = row.Depth < path.Count ? path[row.Depth] : revealTarget;
                    int targetIndex = row.Ids.IndexOf(target);
                    if (targetIndex >= 0)
                    {
                        // A reveal snaps the wheel onto the card. Otherwise the goal moves by the
                        // shortest wrapped distance. Example: 12 cards, offset 1, target 11 gives
                        // CarouselDistance(10, 12) = -2, so the goal becomes -1 and the wheel
                        // turns two cards back instead of ten forward.
                        if (revealTarget != null)
                            wheel.Offset = wheel.Goal = targetIndex;
                        else if (Mathf.Abs(CarouselDistance(targetIndex - wheel.Goal, row.Ids.Count)) > 0.002f)
                            wheel.Goal = wheel.Offset + CarouselDistance(targetIndex - wheel.Offset, row.Ids.Count);
                    }
                }
                else row.Span = cardWidth / 2f;
                row.Center = RowCenter(row);
                for (int i = 0; i < row.Ids.Count; i++)
                {
                    string id = row.Ids[i];
                    shown.Add(id);
                    View view;
                    bool existed = views.TryGetValue(id, out view);
                    // Each node's view is made once and reused; a card leaving the layout is only
                    // retired, so coming back revives the same object.
                    if (view == null) view = CreateView(nodes[id]);
                    bool retiring = view.Retiring;
                    view.Retiring = false; view.Preview = row.Preview; view.Depth = row.Depth; view.Row = row;
                    view.Rect.gameObject.SetActive(true);
                    // A card that is new, or returning from retirement, starts at its parent
                    // card's pose, 22 units lower and with alpha 0, so it appears to come out of
                    // the parent; root cards rise from below the screen center.
                    if (!existed || retiring)
                    {
                        Vector4 parentPose = row.Parent != null && views.TryGetValue(row.Parent, out var parent) ? parent.Pose : new Vector4(Screen.width / 2f, -cardHeight, 0);
                        view.Pose = new Vector4(parentPose.x, parentPose.y - 22 * unit, parentPose.z, 0);
                    }
                    // Moves that are not instant take 0.19 s (0.07 s when fast) and are staggered
                    // by 0.02 s per card, capped at the seventh card.
                    Move(view, CardPose(row, i), instant ? 0 : FastAnimations ? .07f : .19f, instant ? 0 : Mathf.Min(i, 6) * .02f);
                    // Moving each placed card to the end of the sibling list draws later rows, and
                    // later cards within a row, on top.
                    view.Rect.SetAsLastSibling();
                }
                bottom += cardHeight + 34 * unit;
            }
            // Cards no longer shown retire toward their nearest shown ancestor, or below the
            // screen, fading to alpha 0; AnimateViews switches them off once almost transparent.
            // Retiring always animates, even on an instant relayout.
            foreach (View view in views.Values)
                if (!shown.Contains(view.Id) && !view.Retiring)
                {
                    string parentId = Parent(view.Id);
                    while (parentId != null && !shown.Contains(parentId)) parentId = Parent(parentId);
                    Vector4 parent = parentId != null && views.TryGetValue(parentId, out var parentView) ? parentView.Pose : new Vector4(Screen.width / 2f, -cardHeight, 0);
                    view.Retiring = true; view.Row = null;
                    Move(view, new Vector4(parent.x, parent.y - 22 * unit, parent.z, 0), instant ? .07f : .13f, 0);
                }
            // A reveal is applied by only one layout pass.
            revealTarget = null;
            idleRoot.gameObject.SetActive(IsWorkOpen);
            // Idle stacks run from the top left downward, grade 1 first, below a header strip at
            // least 96 px tall.
            float reserve = Mathf.Max(96, 112 * IdleUnit);
            idleLabel.rectTransform.anchoredPosition = new Vector2(16 * IdleUnit, Screen.height - reserve);
            idleLabel.rectTransform.sizeDelta = new Vector2(idleWidth - 20, 24 * IdleUnit);
            idleLabel.fontSize = 14 * IdleUnit;
            float idleHeight = 48 * idleScale, idleStep = idleHeight + 16 * IdleUnit;
            for (int i = 0; i < 4; i++)
                idleCards[i].Rect.anchoredPosition = new Vector2(16 * IdleUnit + 16 * idleScale, Screen.height - reserve - 20 * IdleUnit - idleHeight - i * idleStep);
            // The menu button is centered at the bottom and the two preference toggles sit at the
            // bottom right, all scaled by ControlScale.
            RectTransform menu = (RectTransform)menuButton.transform;
            menu.sizeDelta = new Vector2(124, 42) * clearance;
            menu.anchoredPosition = new Vector2((Screen.width - menu.sizeDelta.x) / 2f, 8 * clearance);
            menuLabel.rectTransform.sizeDelta = menu.sizeDelta;
            menuLabel.fontSize = 12 * clearance;
            ((RectTransform)swayToggle.transform).anchoredPosition = new Vector2(Screen.width - 218 * clearance, 16 * clearance);
            ((RectTransform)fastToggle.transform).anchoredPosition = new Vector2(Screen.width - 112 * clearance, 16 * clearance);
            swayToggle.transform.localScale = fastToggle.transform.localScale = Vector3.one * clearance;
            // Content is refreshed last because the card and idle scales may have changed, and
            // SetAppearance sizes everything from them.
            RefreshContent();
        }

        /// <summary>
        /// Linear search for the node that lists id as a child; returns null for root ids. An id
        /// has at most one parent, since Add links it under a single parent and ids are unique.
        /// </summary>
        private string Parent(string id) { var parent = nodes.Values.FirstOrDefault(n => n.Children.Contains(id)); return parent?.Id; }

        /// <summary>
        /// Starts an eased move from the current pose to target after delay seconds. A target equal
        /// to the current one is skipped so repeated relayouts don't restart animations, except for
        /// retiring cards, which must restart. A zero duration jumps at once. During the delay
        /// AnimateViews holds the card at From, because the clamped progress stays at 0.
        /// </summary>
        private void Move(View view, Vector4 target, float duration, float delay)
        {
            if ((view.Target - target).sqrMagnitude < .001f && !view.Retiring) return;
            view.From = view.Pose; view.Target = target; view.Started = Time.unscaledTime + delay; view.Duration = duration;
            if (duration == 0) view.Pose = target;
        }

        /// <summary>
        /// Centers a row under its parent's target x rather than its current pose, so child rows
        /// don't chase a moving parent, and clamps the center so the whole span stays inside the
        /// row's margins.
        /// </summary>
        private float RowCenter(Row row)
        {
            // Descendants anchor under their parent.
            float parentX = row.Parent != null && views.TryGetValue(row.Parent, out var parent)
                ? parent.Target.x : row.Left + row.Width / 2f;
            return Mathf.Clamp(parentX, row.Left + row.Inset + row.Span, row.Left + row.Width - row.Inset - row.Span);
        }

        /// <summary>
        /// Target pose of the card at index in its row; a row without a carousel (a single card)
        /// sits at the fan's center.
        /// </summary>
        private Vector4 CardPose(Row row, int index)
        {
            if (row.Carousel == null) return FanPose(row.Center, row.Bottom, 0, 0, 6.5f);
            float pitch = cardWidth + row.Gap;
            float distance = CarouselDistance(index - row.Carousel.Offset, row.Ids.Count);
            // Opacity goes from fully shown at FadeStart to gone at FadeRadius through a
            // smoothstep. Example: with FadeStart 3 and FadeRadius 3.5, a card 3.25 slots out gets
            // alpha 0.5, which is below CarouselFullOpacity, so it can't be clicked.
            float opacity = Mathf.InverseLerp(row.FadeStart, row.FadeRadius, Mathf.Abs(distance)), x = distance * pitch;
            float absolute = row.FadeRadius * pitch;
            var opaque = row.Ids.Count < WideCarouselMinimum;
            float halfWidth = (opaque ? row.FadeStart : row.FadeStart - .25f) * pitch;
            // The curve uses x clamped to the fade radius, so cards beyond it keep the edge's drop
            // and tilt while their x keeps sliding with the wheel. Wide rows pull the half-width
            // in by a quarter pitch and use a smaller radius factor, which gives a tighter curve.
            Vector4 pose = FanPose(row.Center, row.Bottom, Mathf.Clamp(x, -absolute, absolute), halfWidth, row.Grades ? 7.8f : opaque ? 6.5f : 5.8f);
            pose.x = row.Center + x; pose.w = 1f - Mathf.SmoothStep(0f, 1f, opacity);
            return pose;
        }

        /// <summary>
        /// Wraps a slot offset into the range -count/2 to count/2. Example: with 7 cards, offset 5
        /// gives Repeat(8.5, 7) - 3.5 = -2, so that card shows two slots left of center.
        /// </summary>
        private static float CarouselDistance(float offset, int count)
        {
            // Keep the loop seam facing away from the wheel base.
            float edge = count / 2f;
            return Mathf.Repeat(offset + edge, count) - edge;
        }

        /// <summary>
        /// Places a card on a circular arc: drop is the sagitta, and the tilt is the tangent angle,
        /// negative toward the right. Example at unit 1 with radius 400 and offset 100: the drop is
        /// 400 - 387.3 = 12.7 px and the tilt is about -14.5 degrees. w is returned as 1, and
        /// CardPose overwrites it.
        /// </summary>
        private Vector4 FanPose(float center, float bottom, float offset, float halfWidth, float radiusScale)
        {
            // The fan tops out at the center, then curves downward toward both edges.
            float radius = Mathf.Max(400 * unit, halfWidth * radiusScale), drop = radius - Mathf.Sqrt(radius * radius - offset * offset);
            return new Vector4(center + offset, bottom + 16 * unit - drop, -Mathf.Atan2(offset, Mathf.Sqrt(radius * radius - offset * offset)) * Mathf.Rad2Deg, 1f);
        }

        /// <summary>
        /// One mouse-wheel notch turns the card's carousel by one card, opposite to the wheel's
        /// sign; returns false where the card can't scroll.
        /// </summary>
        internal bool ScrollCard(string id, float wheel)
        {
            if (!PrepareCarousel(id, out Row row)) return false;
            row.Carousel.Goal -= Mathf.Sign(wheel);
            return true;
        }

        /// <summary>
        /// Starts dragging a carousel; while draggingCard is set, hover is ignored and pixel
        /// snapping stays off.
        /// </summary>
        internal bool BeginCardDrag(string id)
        {
            if (!PrepareCarousel(id, out _)) return false;
            draggingCard = id;
            return true;
        }

        /// <summary>
        /// Converts dragged pixels into card slots; a positive drag lowers Goal, which moves the
        /// cards in the direction of the drag.
        /// </summary>
        internal void DragCard(string id, float pixels)
        {
            View view;
            if (draggingCard != id || !views.TryGetValue(id, out view) || view.Row?.Carousel == null) return;
            view.Row.Carousel.Goal -= pixels / (cardWidth + view.Row.Gap);
        }

        internal void EndCardDrag(string id) { if (draggingCard == id) draggingCard = null; }

        /// <summary>
        /// Lets a card move its carousel only if the menu isn't suspended, the row has a carousel
        /// and isn't a preview, and the card currently takes raycasts. Scrolling a row first closes
        /// every deeper level and any preview, so open rows never hang off a card that scrolls
        /// away; the layout is redone only when that changed something.
        /// </summary>
        private bool PrepareCarousel(string id, out Row row)
        {
            View view;
            row = views.TryGetValue(id, out view) ? view.Row : null;
            if (suspended || row?.Carousel == null || row.Preview || !view.Group.blocksRaycasts) return false;
            bool changed = preview != null || path.Count > row.Depth;
            if (path.Count > row.Depth) path.RemoveRange(row.Depth, path.Count - row.Depth);
            hovered = preview = pending = null;
            if (changed) Relayout(false);
            return true;
        }

        /// <summary>
        /// Eases each carousel toward its goal at an exponential rate that doesn't depend on frame
        /// rate (about 0.33 per frame at 60 fps, 0.50 when fast) and snaps once within 0.002. It
        /// then writes every card's target directly from the new offset.
        /// </summary>
        private void AnimateRows()
        {
            bool carousel = draggingCard != null;
            foreach (Row row in activeRows)
            {
                if (row.Ids.Count == 0) continue;
                Carousel wheel = row.Carousel;
                if (wheel != null)
                {
                    carousel |= wheel.Moving;
                    float rate = 1f - Mathf.Exp(-Time.unscaledDeltaTime * (FastAnimations ? 42f : 24f));
                    wheel.Offset = wheel.Moving ? Mathf.Lerp(wheel.Offset, wheel.Goal, rate) : wheel.Goal;
                    // Keeps Offset in 0..count by shifting Offset and Goal by the same multiple of
                    // count; CarouselDistance makes the shift invisible on screen.
                    float wrap = Mathf.Floor(wheel.Offset / row.Ids.Count) * row.Ids.Count;
                    wheel.Offset -= wrap;
                    wheel.Goal -= wrap;
                }
                row.Center = RowCenter(row);
                for (int i = 0; i < row.Ids.Count; i++) views[row.Ids[i]].Target = CardPose(row, i);
            }
            // Pixel snapping is off while a drag is active or any carousel moves, so cards slide
            // at fractional positions, and back on once all rest; the check avoids setting the
            // flag every frame.
            if (cardCanvas.pixelPerfect == carousel) cardCanvas.pixelPerfect = !carousel;
        }

        /// <summary>
        /// Integer card scale from screen height, clamped to 1..6: 720 px gives 2, 1080 gives 4,
        /// and anything below 520 gives 1.
        /// </summary>
        public static int PixelScale { get { return Mathf.Clamp(Mathf.FloorToInt(Screen.height / 260f), 1, 6); } }
        /// <summary>
        /// Scale of the button and toggles: at least 1 from 650 px up; below that it is PixelScale
        /// / 3, e.g. 2/3 at 600 px.
        /// </summary>
        private static float ControlScale { get { return Mathf.Max(Screen.height >= 650 ? 1f : 0f, PixelScale / 3f); } }
        public static float BottomClearancePixels { get { return 58 * ControlScale; } }
        /// <summary>
        /// Scale for idle-stack spacing and text: the larger of half the idle scale and the card
        /// unit.
        /// </summary>
        private float IdleUnit { get { return Mathf.Max(idleScale / 2f, unit); } }
        public float RightReserved { get; set; }
        public string SuggestedDock { get; private set; }
        /// <summary>
        /// Counts cards that are placed, not retiring and nearly opaque.
        /// </summary>
        public int VisibleCards { get { return views.Values.Count(v => !v.Retiring && v.Group.alpha > .9f && v.Rect.gameObject.activeSelf); } }
        public Button FindCard(string id) { View view; return views.TryGetValue(id, out view) ? view.Button : null; }
        public RectTransform FindCardRect(string id) { View view; return views.TryGetValue(id, out view) ? view.Rect : null; }
        public Button FindGradeButton(VillageLaborRole role, int grade, bool increase) { View view; return views.TryGetValue(string.Format("role_{0}_{1}", role, grade), out view) ? (increase ? view.Plus : view.Minus) : null; }
        /// <summary>
        /// Turns the path into rows: always the root row, then one row of visible children per path
        /// entry, then a preview row if a branch is being previewed. A closed or suspended menu
        /// gives no rows, which retires every card.
        /// </summary>
        private List<Row> Rows()
        {
            if (!open || suspended) return new List<Row>();
            var rows = new List<Row> { new Row { Ids = new List<string>(roots), Depth = 0 } };
            for (int i = 0; i < path.Count; i++)
            {
                Node node = nodes[path[i]];
                // If a branch on the path is no longer visible, the path is cut there, so that
                // branch and every deeper level close.
                if (!Visible(node)) { path.RemoveRange(i, path.Count - i); break; }
                rows.Add(new Row { Parent = node.Id, Ids = node.Children.Where(id => Visible(nodes[id])).ToList(), Depth = i + 1, Grades = node.Type == Kind.Role });
            }
            if (preview != null && nodes[preview].Children.Count > 0)
                rows.Add(new Row { Parent = preview, Ids = nodes[preview].Children.Where(id => Visible(nodes[id])).ToList(), Depth = path.Count + 1, Preview = true, Grades = nodes[preview].Type == Kind.Role });
            return rows;
        }

        /// <summary>
        /// Crops show only once research lets them grow. Roles show only if the grade summary marks
        /// them available; farmers also need basic_farming and shepherds animal_husbandry. Every
        /// other Kind, grade cards included, is always visible.
        /// </summary>
        private bool Visible(Node node)
        {
            if (node.Type == Kind.Crop) return ResearchProgression.CanGrow(node.Crop);
            if (node.Type != Kind.Role) return true;
            if (!grades.AvailableRoles[(int)node.Role] || node.Role == VillageLaborRole.Farmer && !ResearchProgression.Unlocked("basic_farming") || node.Role == VillageLaborRole.Shepherd && !ResearchProgression.Unlocked("animal_husbandry")) return false;
            return true;
        }

        /// <summary>
        /// Status line under a card's title, chosen by Kind: locked farming for the field branch,
        /// seed count for crops, free for roads, assigned villagers for roles (summed over four
        /// grades) or for one grade, place or locked for buildings, learned, cost list or
        /// prerequisite for research, and expand or open for the rest.
        /// </summary>
        private string Meta(Node node) { return node.Id == "build_field" && !ResearchProgression.Unlocked("basic_farming") ? GameLocalization.Get("research.locked") : node.Type == Kind.Crop ? GameLocalization.Format("cards.seeds", commander.FarmSeedCount(node.Crop)) : node.Type == Kind.Road ? GameLocalization.Get("cards.road_free") : node.Type == Kind.Role ? GameLocalization.Format("cards.assigned", Enumerable.Range(0, 4).Sum(g => grades.Assigned[(int)node.Role, g])) : node.Type == Kind.Grade ? GameLocalization.Format("cards.assigned", grades.Assigned[(int)node.Role, node.Grade - 1]) : node.Type == Kind.Building ? GameLocalization.Get(node.Building.IsResearchUnlocked ? "cards.place" : "research.locked") : node.Type == Kind.Research ? (SettlementResearch.Has(node.Research.ResearchId) ? GameLocalization.Get("cards.learned") : node.Research.CanStartInCurrentMode ? string.Join(" · ", node.Research.Costs.Select(c => c.item.DisplayName + " " + c.quantity)) : GameLocalization.Get("cards.prerequisite")) : GameLocalization.Get(node.Children.Count > 0 ? "cards.expand" : "cards.open"); }

        /// <summary>
        /// Tooltip text for a card id; empty for an unknown id.
        /// </summary>
        public string CardDescription(string id)
        {
            Node node;
            return nodes.TryGetValue(id, out node) ? Description(node) : "";
        }

        /// <summary>
        /// Builds the multi-line tooltip. Crops show their seed count and a hint that depends on
        /// having seeds. Buildings and research add a requirement checklist against stockpile
        /// counts (0 when there is no board or stockpile), research adds one row per prerequisite,
        /// and roles and grades show the workforce help and caps.
        /// </summary>
        private string Description(Node node)
        {
            if (node.Id == "build_field") return GameLocalization.Get(ResearchProgression.Unlocked("basic_farming") ? "cards.field_hint" : "progression.farming_locked");
            if (node.Type == Kind.Road) return GameLocalization.Get("cards.road_hint");
            if (node.Type == Kind.Crop) return GameLocalization.Format("farm.plan.crop", node.Crop.DisplayName, commander.FarmSeedCount(node.Crop)) + "\n" + GameLocalization.Get(commander.FarmSeedCount(node.Crop) > 0 ? "cards.field_hint" : "farm.plan.no_seed");
            if (node.Type == Kind.Building) return node.Building.Description + "\n" + node.Building.FunctionDescription + "\n" + RequirementChecklist.Items(node.Building.Costs, item => board?.Stockpile?.GetCount(item) ?? 0, false) + (node.Building.IsResearchUnlocked ? "" : "\n" + GameLocalization.Format("research.requires", GameLocalization.Get("research." + node.Building.RequiredResearchId)));
            if (node.Type == Kind.Research) return node.Research.EffectDescription + "\n" + RequirementChecklist.Items(node.Research.Costs, item => board?.Stockpile?.GetCount(item) ?? 0, false) + "\n" + string.Join("\n", node.Research.PrerequisiteIds.Select(id => RequirementChecklist.Row(GameLocalization.Get("research." + id), SettlementResearch.Has(id))));
            return node.Type == Kind.Role || node.Type == Kind.Grade ? GameLocalization.Get("workforce.help") + "\n" + GameLocalization.Format("workforce.cap", HouseholdLiving.RequiredLevel(node.Role), ProfessionCapability.Maximum(node.Role)) : node.Title;
        }

        /// <summary>
        /// Creates a RectTransform with anchors and pivot at the bottom left, so anchoredPosition
        /// is measured in pixels from the parent's bottom-left corner.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, Vector2 size, Vector2 position)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.sizeDelta = size; rect.anchoredPosition = position;
            return rect;
        }

        /// <summary>
        /// Single-line centered label that ignores raycasts and shortens long text with an
        /// ellipsis.
        /// </summary>
        private TextMeshProUGUI Text(Transform parent, string name, Vector2 size, Vector2 position, float pixels, string value = "")
        {
            TextMeshProUGUI label = Rect(parent, name, size, position).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = font; label.fontSize = pixels; label.text = value; label.alignment = TextAlignmentOptions.Center; label.color = SettlementPixelUi.Ink; label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap; label.overflowMode = TextOverflowModes.Ellipsis;
            return label;
        }

        /// <summary>
        /// Invisible button: a clear Image serves as its raycast target, and no transition is
        /// drawn.
        /// </summary>
        private Button PlainButton(Transform parent, string name, Vector2 size, Action action, out TextMeshProUGUI label)
        {
            RectTransform rect = Rect(parent, name, size, Vector2.zero);
            Image image = rect.gameObject.AddComponent<Image>(); image.color = Color.clear; image.raycastTarget = true;
            Button button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => action());
            label = Text(rect, "Label", size, Vector2.zero, 14, "");
            return button;
        }

        /// <summary>
        /// Creates the menu's own overlay canvas, drawn above canvases with a lower sorting order,
        /// with pixel snapping on and a constant pixel size scaler, since Relayout does its own
        /// scaling from screen height. The hand fills the canvas, and its mask stays off until the
        /// work branch needs it.
        /// </summary>
        private void BuildView()
        {
            canvasRect = gameObject.GetComponent<RectTransform>(); if (canvasRect == null) canvasRect = gameObject.AddComponent<RectTransform>();
            cardCanvas = gameObject.AddComponent<Canvas>();
            cardCanvas.renderMode = RenderMode.ScreenSpaceOverlay; cardCanvas.sortingOrder = 32700;
            cardCanvas.pixelPerfect = true; cardCanvas.overridePixelPerfect = true;
            gameObject.AddComponent<GraphicRaycaster>(); gameObject.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            hand = Rect(transform, "Card Hand", Vector2.zero, Vector2.zero); hand.anchorMax = Vector2.one;
            handMask = hand.gameObject.AddComponent<RectMask2D>();
            handMask.enabled = false;
            idleRoot = Rect(transform, "Idle Villager Card Stacks", Vector2.zero, Vector2.zero);
            idleLabel = Text(idleRoot, "Idle Villagers", new Vector2(160, 24), Vector2.zero, 14);
            idleLabel.color = new Color(1f, .96f, .84f);
            menuButton = PlainButton(transform, "Card Menu Toggle", new Vector2(112, 42), Toggle, out menuLabel);
            menuButton.targetGraphic.color = SettlementPixelUi.Paper; SettlementPixelUi.Frame((RectTransform)menuButton.transform);

            // The four idle stacks are built once here and never destroyed; Adjust flies cards to
            // and from them by grade.
            for (int grade = 1; grade <= 4; grade++) idleCards[grade - 1] = CreatePersonView("Idle Grade " + grade, idleRoot);
            BuildPreferences();
        }

        /// <summary>
        /// Builds the two preference toggles. Their listeners write PlayerPrefs, so the saved
        /// values are applied with SetIsOnWithoutNotify, which sets the checkboxes without writing
        /// the prefs back. Sway defaults to on and fast animations to off.
        /// </summary>
        private void BuildPreferences()
        {
            Toggle Preference(string name, string key, Action<bool> changed)
            {
                RectTransform row = Rect(transform, name, new Vector2(100, 24), Vector2.zero);
                Toggle toggle = row.gameObject.AddComponent<Toggle>();
                Image box = Rect(row, "Checkbox", new Vector2(16, 16), new Vector2(0, 4)).gameObject.AddComponent<Image>(); box.color = SettlementPixelUi.Paper;
                Image mark = Rect(box.transform, "Mark", new Vector2(8, 8), new Vector2(4, 4)).gameObject.AddComponent<Image>(); mark.color = SettlementPixelUi.Ink;
                toggle.targetGraphic = box; toggle.graphic = mark;
                TextMeshProUGUI text = Text(row, "Label", new Vector2(78, 24), new Vector2(20, 0), 11, GameLocalization.Get(key)); text.color = new Color(1f, .96f, .84f);
                toggle.onValueChanged.AddListener(value => changed(value));
                return toggle;
            }
            swayToggle = Preference("Card Idle Sway", "cards.sway", value => { IdleSway = value; PlayerPrefs.SetInt("CardMenuSway", value ? 1 : 0); });
            fastToggle = Preference("Card Fast Animations", "cards.fast", value => { FastAnimations = value; PlayerPrefs.SetInt("CardMenuFast", value ? 1 : 0); });
            IdleSway = PlayerPrefs.GetInt("CardMenuSway", 1) == 1; FastAnimations = PlayerPrefs.GetInt("CardMenuFast", 0) == 1;
            swayToggle.SetIsOnWithoutNotify(IdleSway); fastToggle.SetIsOnWithoutNotify(FastAnimations);
        }

        /// <summary>
        /// Builds the card hierarchy shared by menu cards, idle stacks and flying cards: a root
        /// pivoted at bottom center, a Visual child that sways and lifts on its own, four back
        /// planes, the face, the icon and two labels. Backs are added from 4 down to 1, so deeper
        /// layers are drawn behind; only the face takes raycasts.
        /// </summary>
        private View CreatePersonView(string id, Transform parent)
        {
            View view = new View { Id = id, Rect = Rect(parent, id, new Vector2(cardWidth, cardHeight), Vector2.zero) };
            view.Rect.pivot = new Vector2(.5f, 0);
            view.Group = view.Rect.gameObject.AddComponent<CanvasGroup>();
            view.Visual = Rect(view.Rect, "Card Visual", new Vector2(cardWidth, cardHeight), Vector2.zero);
            view.Visual.anchorMin = view.Visual.anchorMax = view.Visual.pivot = new Vector2(.5f, 0);
            for (int i = 4; i >= 1; i--) view.Backs.Add(Plane(view.Visual, "Back " + i));
            view.Face = Plane(view.Visual, "Card Face"); view.Face.raycastTarget = true;
            view.Icon = Plane(view.Visual, "Card Icon"); view.Icon.preserveAspect = true;
            view.Title = Text(view.Visual, "Card Title", new Vector2(80, 22), new Vector2(8, 31), 13);
            view.Meta = Text(view.Visual, "Card Meta", new Vector2(84, 18), new Vector2(6, 11), 11);
            return view;
        }

        /// <summary>
        /// Full-size card image at scale 3; SetAppearance resizes it to the current scale.
        /// </summary>
        private Image Plane(Transform parent, string name)
        {
            Image image = Rect(parent, name, new Vector2(96, 144), Vector2.zero).gameObject.AddComponent<Image>();
            image.raycastTarget = false; return image;
        }

        /// <summary>
        /// Creates and registers the card view for a node. views.Add would throw if a view already
        /// existed, which is why Relayout calls this only after a failed lookup.
        /// </summary>
        private View CreateView(Node node)
        {
            View view = CreatePersonView("Card " + node.Id, hand);
            view.Id = node.Id;
            CardMenuPointer pointer = view.Rect.gameObject.AddComponent<CardMenuPointer>(); pointer.Owner = this; pointer.NodeId = node.Id;
            // Grade cards have no main button: their plus and minus buttons call Adjust and each
            // carries a CardMenuPointer with SelectionOnly set. Every other card's click goes to
            // Activate.
            if (node.Type == Kind.Grade)
            {
                TextMeshProUGUI minusLabel, plusLabel;
                view.Minus = PlainButton(view.Rect, "Card Grade " + node.Role + " " + node.Grade + " Minus", new Vector2(32, 36), () => Adjust(node.Role, node.Grade, false), out minusLabel);
                view.Plus = PlainButton(view.Rect, "Card Grade " + node.Role + " " + node.Grade + " Plus", new Vector2(32, 36), () => Adjust(node.Role, node.Grade, true), out plusLabel);
                foreach (Button adjustment in new[] { view.Minus, view.Plus }) { RectTransform rect = (RectTransform)adjustment.transform; rect.anchorMin = rect.anchorMax = new Vector2(.5f, 0); }
                minusLabel.text = "-"; plusLabel.text = "+";
                minusLabel.color = plusLabel.color = new Color(1f, .96f, .84f);
                foreach (Button adjustment in new[] { view.Minus, view.Plus })
                {
                    CardMenuPointer wheel = adjustment.gameObject.AddComponent<CardMenuPointer>();
                    wheel.Owner = this; wheel.NodeId = node.Id; wheel.SelectionOnly = true;
                }
            }
            else
            {
                view.Button = view.Rect.gameObject.AddComponent<Button>();
                view.Button.targetGraphic = view.Face; view.Button.transition = Selectable.Transition.None;
                view.Button.onClick.AddListener(() => Activate(node.Id));
            }
            // The tooltip is empty while the card doesn't take raycasts or sits in a preview row.
            TopDownActionRPG.UI.Tooltips.UnlockTooltipHost.Bind(
                view.Rect,
                () => view.Group.blocksRaycasts && !view.Preview
                    ? new TopDownActionRPG.UI.Tooltips.TooltipContent(
                        node.Title, Description(node), "",
                        TopDownActionRPG.UI.Tooltips.TooltipTone.Neutral)
                    : default(TopDownActionRPG.UI.Tooltips.TooltipContent),
                false);
            views.Add(node.Id, view);
            return view;
        }

        /// <summary>
        /// Registers a node and links it under its parent, which must already exist; a duplicate id
        /// throws from Dictionary.Add. Children keep insertion order, so the order of Add calls
        /// sets the order of cards.
        /// </summary>
        private Node Add(string id, string key, string color, Kind type = Kind.Branch, Sprite icon = null, string parent = null)
        {
            Node node = new Node { Id = id, Key = key, Color = color, Type = type, Icon = icon };
            nodes.Add(id, node);
            if (parent != null) nodes[parent].Children.Add(id);
            return node;
        }

        /// <summary>
        /// Builds the node tree once. The order of calls matters, because each parent must be added
        /// before its children.
        /// </summary>
        private void BuildCatalog()
        {
            ProductionCatalog production = ProductionCatalog.Load();
            Sprite book = TopDownActionRPG.Presentation.ArtResources.Load<Sprite>("UI/CardBook");
            Sprite setup = production?.FindItem("equipment_iron_tools")?.Icon ?? CardMenuArtwork.Tool(3);
            Sprite people = SettlementPixelUi.Icon("Households");
            // Upgrade-only and null definitions never get cards.
            BuildingDefinition[] definitions = placement.Definitions.Where(d => d != null && !d.UpgradeOnly).ToArray();
            Add("build", "dock.build", "dust", Kind.Branch, BuildingIcon("cottage"));
            Add("work", "dock.work", "pink", Kind.Branch, people);
            Add("orders", "dock.orders", "grey", Kind.Branch, setup);
            Add("research", "dock.research", "blue", Kind.Branch, book);
            Add("military", "dock.military", "red", Kind.Page, production?.FindItem("equipment_sword_basic")?.Icon ?? CardMenuArtwork.Tool(4)).Action = "military";
            Sprite storehouse = TopDownActionRPG.Presentation.ArtResources.Load<Sprite>("Settlement/VillageStorehouse");
            Add("admin", "cards.admin", "yellow", Kind.Branch, storehouse);
            Add("land", "cards.land", "green", Kind.Branch, book);

            Add("build_field", "farm.zone.title", "green", Kind.Branch, TopDownActionRPG.Presentation.ArtResources.Load<Sprite>("UI/CardField"), "build");
            // One crop card per crop under the field branch; its icon falls back from produce to
            // seed to the last growth stage.
            foreach (CropDefinition crop in CropCatalog.Load().Crops.Where(c => c != null))
            {
                Node cropNode = Add("field_" + crop.CropId, null, "green", Kind.Crop, crop.ProduceItem?.Icon ?? crop.SeedItem?.Icon ?? crop.GetGrowthSprite(crop.GrowthStageCount - 1), "build_field");
                cropNode.Crop = crop; cropNode.Grade = crop.MinimumFarmerLevel;
            }
            Sprite dirt = VillageFootpaths2D.IconFor(VillageRoadSurface.Dirt);
            Add("build_roads", "cards.build_roads", "dust", Kind.Branch, dirt, "build");
            Add("road_dirt", "cards.road_dirt", "dust", Kind.Road, dirt, "build_roads").Road = VillageRoadSurface.Dirt;
            Add("road_stone", "cards.road_stone", "grey", Kind.Road, VillageFootpaths2D.IconFor(VillageRoadSurface.Stone), "build_roads").Road = VillageRoadSurface.Stone;
            // Seven building categories under build; a category with no icon takes the preview of
            // the first building added to it.
            foreach (var group in new[]
            {
                new { Id = "homes", Color = "dust" },
                new { Id = "production", Color = "orange" },
                new { Id = "farm", Color = "green" },
                new { Id = "storage", Color = "yellow" },
                new { Id = "civil", Color = "pink" },
                new { Id = "defense", Color = "red" },
                new { Id = "army", Color = "red" }
            })
                Add("build_" + group.Id, "cards.build_" + group.Id, group.Color, Kind.Branch, null, "build");
            // Icon of the first definition whose id contains part, ignoring case; null when none
            // does.
            Sprite BuildingIcon(string part) { return definitions.FirstOrDefault(d => d.BuildingId.Contains(part, StringComparison.OrdinalIgnoreCase))?.PreviewSprite; }
            foreach (BuildingDefinition definition in definitions)
            {
                // BuildingCategory picks which category branch receives the building; the card
                // frame's grade is the minimum builder level.
                string parent = "build_" + BuildingCategory(definition);
                Node node = Add(definition.BuildingId, null, nodes[parent].Color, Kind.Building, definition.PreviewSprite, parent);
                node.Building = definition;
                node.Grade = definition.MinimumBuilderLevel;
                Node categoryNode = nodes[parent];
                if (categoryNode.Icon == null) categoryNode.Icon = definition.PreviewSprite;
            }
            // Categories that received no buildings are removed from the build row; their nodes
            // stay in the dictionary but can't be reached.
            nodes["build"].Children.RemoveAll(id => nodes[id].Children.Count == 0);

            // Each role gets a card with four grade children, with ids "role_<role>" and
            // "role_<role>_<grade>", the format that Adjust and FindGradeButton look up.
            foreach (VillageLaborRole role in WorkforcePanel2D.Roles)
            {
                string id = "role_" + role;
                Sprite icon = role == VillageLaborRole.Farmer ? CardMenuArtwork.Tool(5)
                    : role == VillageLaborRole.Lumberjack ? CardMenuArtwork.Tool(3)
                    : role == VillageLaborRole.Miner ? CardMenuArtwork.Tool(2)
                    : role == VillageLaborRole.Hunter ? book : people;
                Add(id, null, RoleColor(role), Kind.Role, icon, "work").Role = role;
                for (int grade = 1; grade <= 4; grade++)
                {
                    Node node = Add(id + "_" + grade, null, "pink", Kind.Grade, CardMenuArtwork.Portrait, id);
                    node.Role = role; node.Grade = grade;
                }
            }
            Add("work_overview", "cards.work_overview", "pink", Kind.Page, people, "work").Action = "work_overview";

            foreach (ResearchCategory category in new[] { ResearchCategory.Food, ResearchCategory.Crafts, ResearchCategory.Society })
            {
                string id = "research_" + category;
                Add(id, "cards.research_" + category, category == ResearchCategory.Food ? "green" : category == ResearchCategory.Crafts ? "orange" : "blue", Kind.Branch, book, "research");
                // Research cards are ordered by tree tier, then ordinally by id.
                foreach (ResearchDefinition definition in SettlementResearch.Definitions.Where(d => d.Category == category).OrderBy(d => d.TreeTier).ThenBy(d => d.ResearchId, StringComparer.Ordinal))
                {
                    int requiredGrade = 0;
                    Sprite researchIcon = null;
                    // The card grade is the highest rank among research books in the costs
                    // (position in ResearchBooks.ItemIds plus one), and that book's icon is used;
                    // items not in that list give rank 0. Example: a cost with the second listed
                    // book gives grade 2. Research with no book costs uses the minimum labor level
                    // as its grade.
                    foreach (ItemAmount cost in definition.Costs)
                    {
                        int rank = Array.IndexOf(ResearchBooks.ItemIds, cost.item?.ItemId) + 1;
                        if (rank > requiredGrade) { requiredGrade = rank; researchIcon = cost.item.Icon; }
                    }
                    Node node = Add("tech_" + definition.ResearchId, null, nodes[id].Color, Kind.Research, researchIcon != null ? researchIcon : book, id);
                    node.Research = definition;
                    node.Grade = requiredGrade > 0 ? requiredGrade : definition.MinimumLaborLevel;
                }
            }
            Add("research_overview", "cards.research_overview", "blue", Kind.Page, book, "research").Action = "research_overview";
            // Order cards; Action carries the id that Activate maps to a tool or a work order.
            foreach (var order in new[]
            {
                new { Id = "fell", Key = "commander.order.fell", Icon = CardMenuArtwork.Tool(3) },
                new { Id = "clear", Key = "commander.order.clear_short", Icon = CardMenuArtwork.Tool(1) },
                new { Id = "mine", Key = "commander.order.mine", Icon = CardMenuArtwork.Tool(2) },
                new { Id = "gather", Key = "commander.order.gather", Icon = ForageContent.Item != null ? ForageContent.Item.Icon : null },
                new { Id = "cancel", Key = "commander.order.cancel", Icon = CardMenuArtwork.CancelOrder },
                new { Id = "demolish", Key = "dock.demolish", Icon = TopDownActionRPG.Presentation.ArtResources.Load<Sprite>("UI/CardDemolish") },
                new { Id = "move", Key = "dock.move", Icon = CardMenuArtwork.MoveOrder }
            })
                Add("order_" + order.Id, order.Key, "grey", Kind.Order, order.Icon, "orders").Action = order.Id;
            // Admin pages and land pages all open through the page callback, with their name as
            // the action.
            foreach (string name in new[] { "stock", "trade", "immigration", "events" })
                Add(name, "dock." + name, "yellow", Kind.Page, name == "trade" ? TopDownActionRPG.Presentation.ArtResources.Load<Sprite>("Trade/Merchant") : name == "immigration" ? people : name == "events" ? book : storehouse, "admin").Action = name;
            foreach (string name in new[] { "map", "book" })
                Add(name, "dock." + name, "green", Kind.Page, book, "land").Action = name;
        }

        /// <summary>
        /// Frame color for a role: blue for hunters, green for farmers, shepherds and gatherers,
        /// orange for the rest.
        /// </summary>
        private static string RoleColor(VillageLaborRole role) { return role == VillageLaborRole.Hunter ? "blue" : role == VillageLaborRole.Farmer || role == VillageLaborRole.Shepherd || role == VillageLaborRole.Gatherer ? "green" : "orange"; }
        /// <summary>
        /// Picks a build category by the first matching rule: housing capacity first, then
        /// case-sensitive substrings of the building id in the order defense, army, farm, storage,
        /// civil, with production as the fallback. Example: a non-housing id containing both farm
        /// and fence lands in defense.
        /// </summary>
        private static string BuildingCategory(BuildingDefinition definition)
        {
            string id = definition.BuildingId;
            if (definition.HousingCapacity > 0) return "homes";
            if (new[] { "fence", "wall", "gate", "tower", "barrier" }.Any(id.Contains)) return "defense";
            if (new[] { "militia", "barrack", "training" }.Any(id.Contains)) return "army";
            if (new[] { "farm", "pasture", "_pen", "chicken", "pig", "cow", "hunt" }.Any(id.Contains)) return "farm";
            if (new[] { "storehouse", "warehouse", "granary" }.Any(id.Contains)) return "storage";
            if (new[] { "study", "well", "gathering", "school" }.Any(id.Contains)) return "civil";
            return "production";
        }

        /// <summary>
        /// Sizes and fills a card at the card scale or, for idle stacks, the idle scale, so a
        /// view's size follows the latest call. A count of 0 dims the face, icon and title; count
        /// also sets how many back copies peek out.
        /// </summary>
        private void SetAppearance(View view, string color, int grade, Sprite icon, string title, string meta, int count = 1, bool idle = false)
        {
            int scale = idle ? idleScale : cardScale;
            float tileUnit = scale / 3f;
            Vector2 size = new Vector2(32 * scale, 48 * scale);
            view.Rect.sizeDelta = view.Visual.sizeDelta = size;
            view.Face.rectTransform.sizeDelta = size;
            view.Face.sprite = CardMenuArtwork.Frame(color, grade);
            view.Face.color = new Color(1, 1, 1, count == 0 ? .28f : 1);
            for (int i = 0; i < view.Backs.Count; i++)
            {
                Image back = view.Backs[i];
                // Back copies show for stacks: layer runs 4..1 and is shown while below min(count,
                // 5), so a count of 1 shows none, 3 shows two, and 5 or more shows all four. Idle
                // stacks spread them right by 8 units each; menu cards spread them downward by 6.
                int layer = view.Backs.Count - i;
                back.gameObject.SetActive(layer < Mathf.Min(count, 5));
                back.sprite = view.Face.sprite; back.color = Color.white; back.rectTransform.sizeDelta = size;
                back.rectTransform.anchoredPosition = idle ? new Vector2(layer * 8 * tileUnit, 0) : new Vector2(0, -layer * 6 * tileUnit);
            }
            view.Title.text = title; view.Meta.text = meta;
            view.Title.color = new Color(.14f, .17f, .14f, count == 0 ? .5f : 1);
            // Idle stacks show only the grade number as their title, and their meta line, the idle
            // count, is placed beside the stack.
            if (idle) { view.Title.text = grade.ToString(); SetFaceText(view.Title, tileUnit, scale == 1 ? 38 : 45, 80, 22, 13); }
            else { SetFaceText(view.Title, tileUnit, 45, 80, 22, 13); SetFaceText(view.Meta, tileUnit, 24, 84, 18, 11); }
            view.Icon.sprite = icon; view.Icon.enabled = icon != null; view.Icon.color = new Color(1, 1, 1, count == 0 ? .28f : 1);
            if (icon != null)
            {
                // Scales the icon by an integer factor when it fits at 1 or more, and otherwise
                // down by a power of two. At tile unit 1 the box is 78 by 60: a square 16 px icon
                // gives fit 3.75 and zoom 3, a 32 px icon gives zoom 1, and a 128 px icon gives
                // fit 0.47, so zoom 1/4 and 32 px.
                float fit = Mathf.Min(78 * tileUnit / icon.rect.width, 60 * tileUnit / icon.rect.height);
                float zoom = fit >= 1 ? Mathf.Max(1, Mathf.Floor(fit)) : 1 / Mathf.Pow(2, Mathf.Ceil(Mathf.Log(1 / fit, 2)));
                view.Icon.rectTransform.sizeDelta = icon.rect.size * zoom;
                // Centered horizontally, since a card is 96 tile units wide, and placed 98 units
                // up from the bottom.
                view.Icon.rectTransform.anchoredPosition = new Vector2(48 * tileUnit - view.Icon.rectTransform.sizeDelta.x / 2, 98 * tileUnit - view.Icon.rectTransform.sizeDelta.y / 2);
            }
            if (idle && scale == 1)
            {
                view.Meta.rectTransform.anchoredPosition = new Vector2(44, 14); view.Meta.rectTransform.sizeDelta = new Vector2(90, 22); view.Meta.fontSize = 13; view.Meta.color = new Color(1f, .96f, .84f);
            }
            else if (idle)
            {
                view.Meta.rectTransform.anchoredPosition = new Vector2(32 * scale + 32 * tileUnit + 12 * IdleUnit, 10); view.Meta.rectTransform.sizeDelta = new Vector2(80 * IdleUnit, 22 * IdleUnit); view.Meta.fontSize = 13 * IdleUnit; view.Meta.color = new Color(1f, .96f, .84f);
            }
            else view.Meta.color = SettlementPixelUi.Ink;
            view.Count = count;
        }

        /// <summary>
        /// Places a face label on the card's bottom-center anchor, y units up, with height and font
        /// size scaled but kept at no less than 24 px and 10 pt.
        /// </summary>
        private static void SetFaceText(TextMeshProUGUI text, float ratio, float y, float width, float height, float fontSize)
        {
            RectTransform rect = text.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, 0); rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = new Vector2(0, y * ratio);
            rect.sizeDelta = new Vector2(width * ratio, Mathf.Max(24, height * ratio));
            text.fontSize = Mathf.Max(10, fontSize * ratio);
        }

        /// <summary>
        /// Reapplies every card's look, status and clickability from the current grade summary,
        /// seeds, research and stockpile, for all views including retiring ones, then refreshes the
        /// idle stacks.
        /// </summary>
        private void RefreshContent()
        {
            foreach (var pair in views)
            {
                Node node = nodes[pair.Key];
                View view = pair.Value;
                // Grade cards count the villagers present (assigned minus absent); crop cards
                // count 1 with seeds and 0 without; every other card counts 1.
                int count = node.Type == Kind.Grade ? grades.Assigned[(int)node.Role, node.Grade - 1] - grades.Absent[(int)node.Role, node.Grade - 1]
                    : node.Type == Kind.Crop ? (commander.FarmSeedCount(node.Crop) > 0 ? 1 : 0) : 1;
                SetAppearance(view, node.Color, node.Grade, node.Icon, node.Title, Meta(node), count);
                // A card is clickable only if it is not a preview or retiring, and nothing locks
                // it: buildings must be researched, the field branch needs farming, a crop must be
                // growable with seeds in stock, and research must be unknown, startable now and
                // affordable from the stockpile. AnimateViews also requires the card to take
                // raycasts.
                if (view.Button != null) view.CanActivate = !view.Preview && !view.Retiring && (node.Type != Kind.Building || node.Building.IsResearchUnlocked) && (node.Id != "build_field" || ResearchProgression.Unlocked("basic_farming")) && (node.Type != Kind.Crop || ResearchProgression.CanGrow(node.Crop) && commander.FarmSeedCount(node.Crop) > 0) && (node.Type != Kind.Research || !SettlementResearch.Has(node.Research.ResearchId) && node.Research.CanStartInCurrentMode && (board?.Stockpile?.CanConsume(node.Research.Costs) == true));
                if (view.Plus != null)
                {
                    // Plus needs the role to be visible and the workforce to allow an increase;
                    // minus needs someone present at that grade.
                    view.Plus.interactable = !view.Preview && !view.Retiring && Visible(nodes["role_" + node.Role]) && workforce.CanIncrease(node.Role, node.Grade);
                    view.Minus.interactable = !view.Preview && !view.Retiring && count > 0;
                }
            }
            for (int grade = 1; grade <= 4; grade++)
            {
                // Idle stacks use the idle count as their stack size, so a grade with no idle
                // villagers is dimmed.
                SetAppearance(idleCards[grade - 1], "pink", grade, CardMenuArtwork.Portrait,
                    GameLocalization.Format("cards.grade_short", grade),
                    GameLocalization.Format("cards.idle", grades.Idle[grade - 1]),
                    grades.Idle[grade - 1], true);
            }
            idleLabel.text = GameLocalization.Get("cards.idle_title");
        }

        /// <summary>
        /// Updates the button label (return while suspended, close while open, manage otherwise),
        /// shows the toggles only while the menu is showing, and marks the suggested card and each
        /// of its ancestors.
        /// </summary>
        private void RefreshButton(string suggested)
        {
            SuggestedDock = suggested;
            menuLabel.text = GameLocalization.Get(suspended ? "cards.return" : open ? "cards.close" : "cards.manage");
            swayToggle.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get("cards.sway");
            fastToggle.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get("cards.fast");
            swayToggle.gameObject.SetActive(open && !suspended);
            fastToggle.gameObject.SetActive(open && !suspended);
            foreach (View view in views.Values) view.Suggested = view.Id == suggested || nodes[view.Id].Children.Count > 0 && Contains(view.Id, suggested);
        }

        /// <summary>
        /// Depth-first search of the node's descendants for target.
        /// </summary>
        private bool Contains(string id, string target) { return nodes[id].Children.Any(child => child == target || Contains(child, target)); }

        /// <summary>
        /// Applies one frame of animation: rows first so carousel targets are current, then each
        /// card's eased pose, then the flights.
        /// </summary>
        private void AnimateViews()
        {
            AnimateRows();
            float now = Time.unscaledTime;
            foreach (View view in views.Values)
            {
                // Same ease-out cubic as the flights; a delayed move stays at amount 0 until its
                // start time.
                float amount = view.Duration <= 0 ? 1 : Mathf.Clamp01((now - view.Started) / view.Duration);
                float eased = 1f - Mathf.Pow(1f - amount, 3f);
                view.Pose = Vector4.LerpUnclamped(view.From, view.Target, eased);
                // Retiring cards are switched off once alpha falls below 0.008, and the rest of
                // the update is skipped for them.
                if (view.Retiring && view.Pose.w < .008f) { view.Rect.gameObject.SetActive(false); continue; }
                view.Rect.anchoredPosition = new Vector2(view.Pose.x, view.Pose.y);
                view.Rect.localEulerAngles = new Vector3(0, 0, view.Pose.z);
                view.Group.alpha = view.Pose.w;
                // Only cards at least CarouselFullOpacity opaque take pointer input, so cards
                // fading out at a carousel edge can't be hovered or clicked.
                view.Group.blocksRaycasts = !view.Retiring && view.Pose.w >= CarouselFullOpacity;
                bool hovering = hovered == view.Id && !view.Preview && view.Group.blocksRaycasts;
                float opacity = view.Count == 0 ? .28f : 1f;
                // Face tint: white when hovered, warm when on the suggested path, grey otherwise,
                // all dimmed for an empty stack.
                view.Face.color = hovering ? new Color(1, 1, 1, opacity) : view.Suggested ? new Color(1, .95f, .78f, opacity) : new Color(.87f, .87f, .87f, opacity);
                // The phase seed makes neighbouring cards sway out of step: grade cards use their
                // grade, other cards their id length.
                float seed = nodes[view.Id].Type == Kind.Grade ? nodes[view.Id].Grade * 1.7f : view.Id.Length * 1.7f;
                // Sway is a sine with a period of about 3.8 s (2π × 0.6) and a height of 0.8
                // units; it is off for hovered, preview and path cards.
                float sway = IdleSway && !hovering && !view.Preview && !path.Contains(view.Id) ? Mathf.Sin(now / .6f + seed) * .8f * unit : 0;
                // A hovered card lifts 7 units, and its visual turns back upright against the fan
                // tilt.
                view.Visual.anchoredPosition = new Vector2(0, sway + (hovering ? 7 * unit : 0));
                view.Visual.localEulerAngles = new Vector3(0, 0, hovering ? -view.Pose.z : 0);
                if (view.Button != null) view.Button.interactable = view.CanActivate && view.Group.blocksRaycasts;
                if (view.Plus != null)
                {
                    // Grade buttons are resized and placed every frame from the current unit, one
                    // on each side of the card near its top.
                    RectTransform minusRect = (RectTransform)view.Minus.transform, plusRect = (RectTransform)view.Plus.transform;
                    minusRect.sizeDelta = plusRect.sizeDelta = new Vector2(32, 36) * unit;
                    minusRect.anchoredPosition = new Vector2(-cardWidth / 2 - 32 * unit, cardHeight - 52 * unit);
                    plusRect.anchoredPosition = new Vector2(cardWidth / 2, cardHeight - 52 * unit);
                    foreach (Button adjustment in new[] { view.Minus, view.Plus })
                    {
                        TextMeshProUGUI label = adjustment.GetComponentInChildren<TextMeshProUGUI>();
                        label.rectTransform.sizeDelta = minusRect.sizeDelta;
                        label.fontSize = 16 * unit;
                    }
                }
            }
            TickFlights();
        }
    }
}
