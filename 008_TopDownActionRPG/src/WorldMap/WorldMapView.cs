/*
 * Builds and drives the world map's screen-space overlay entirely from code. Build must run first:
 * it creates the canvas, a masked viewport holding the relief image and its lighting, a hidden
 * regional landmark layer, four site buttons, the traffic view, speed buttons and labels, and
 * wires the buttons to the controller. Present binds a generated map, switching between a regional
 * atlas layout and a plain layout and anchoring site buttons at normalized map positions.
 * SetTransform pans and zooms the map, and the pointer helpers turn screen points into map
 * coordinates. Texts refresh on language changes, while Update refreshes the clock, speed buttons
 * and randomize label every frame.
 */
using System;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.WorldEvents;
using UnityEngine;
using UnityEngine.UI;
namespace TopDownActionRPG.WorldMap {
public sealed class WorldMapView : MonoBehaviour {
    public CanvasGroup Group { get; private set; }
    public RectTransform Viewport { get; private set; }
    public RectTransform MapRect { get; private set; }
    public Button Randomize { get; private set; }
    public Button Home { get; private set; }
    public Button Messages { get; private set; }
    public Button CloseButton { get; private set; }
    public TextMeshProUGUI Info { get; private set; }
    public RegionalAtlasView Region { get; private set; }
    private RawImage relief;
    /// <summary>
    /// True when the presented map has an atlas; it picks site button size, fit aspect and label
    /// texts.
    /// </summary>
    private bool regional;
    private TextMeshProUGUI title, seedLabel, hint, timeLabel;
    private SettlementClock2D clock;
    /// <summary>
    /// Each button shares its index with AvailableSpeeds.
    /// </summary>
    private readonly Button[] speeds = new Button[SettlementSimulationSpeed2D.AvailableSpeeds.Length];
    /// <summary>
    /// Index 0 is the settlement; in plain mode 1 to 3 name FactionRelations.Neighbors[i-1], in
    /// regional mode each index names RegionalAtlas.Gateways[i].
    /// </summary>
    private readonly Button[] sites = new Button[4];
    private TMP_FontAsset font;
    private WorldMapController2D owner;
    private int seed;
    public void SetRelief(Texture2D value) { relief.texture = value; }
    public void SelectGateway(int i) { owner.SelectSite(i); }
    public void FocusRegion(Vector2 uv) { owner.FocusRegion(uv); }
    /// <summary>
    /// Pins anchors and pivot to the parent's top-left corner, so pos is an offset from that
    /// corner.
    /// </summary>
    internal TextMeshProUGUI PanelLabel(Transform p, string name, Vector2 size, Vector2 pos, float points)
    {
        var result = Label(p, name, size, pos, points);
        var rect = result.rectTransform; rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
        result.alignment = TextAlignmentOptions.TopLeft;
        return result;
    }
    public WorldMapLighting2D Lighting { get; private set; }
    /// <summary>
    /// Must run once before Present, SetTransform or Update, since those use the objects created
    /// here and the callbacks need owner.
    /// </summary>
    public void Build(WorldMapController2D controller) {
        owner = controller;
        font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order keeps this overlay above canvases with lower orders.
        canvas.sortingOrder = 32500;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1200f, 720f);
        // 0.5 weights width and height equally when scaling from the 1200×720 reference.
        scaler.matchWidthOrHeight = .5f;
        gameObject.AddComponent<GraphicRaycaster>();
        Group = gameObject.AddComponent<CanvasGroup>();
        var background = Rect(transform, "World Map Background");
        Stretch(background, Vector2.zero, Vector2.zero);
        background.gameObject.AddComponent<Image>().color = new Color(.055f, .100f, .130f, .98f);
        Viewport = Rect(transform, "World Map Viewport");
        // Insets 22 px at the sides, 110 at the bottom and 85 at the top, leaving room for header
        // and footer controls; the RectMask2D clips the zoomed map to this area.
        Stretch(Viewport, new Vector2(22f, 110f), new Vector2(-22f, -85f));
        Viewport.gameObject.AddComponent<RectMask2D>();
        MapRect = Rect(Viewport, "World Relief");
        relief = MapRect.gameObject.AddComponent<RawImage>(); relief.raycastTarget = false;
        Lighting = MapRect.gameObject.AddComponent<WorldMapLighting2D>(); Lighting.Configure(relief);
        var regionalLayer = Rect(MapRect, "Regional landmarks");
        Stretch(regionalLayer, Vector2.zero, Vector2.zero);
        // A transparent Image still stays a raycast target, so the layer can catch pointer events
        // without drawing anything.
        regionalLayer.gameObject.AddComponent<Image>().color = Color.clear;
        Region = regionalLayer.gameObject.AddComponent<RegionalAtlasView>(); Region.Build(this);
        regionalLayer.gameObject.SetActive(false);
        for (var i = 0; i < sites.Length; i++) {
            // The for variable is shared by all iterations, so each closure captures its own copy.
            int index = i;
            sites[i] = Button(MapRect, "World Site "+i, Vector2.zero, new Vector2(154,30), ()=>owner.SelectSite(index));
            sites[i].GetComponent<Image>().color = i==0 ? new Color(.52f,.34f,.12f,.96f) : new Color(.12f,.23f,.22f,.93f);
        }
        MapRect.gameObject.AddComponent<WorldMapTrafficView>().Configure(this);
        clock = FindAnyObjectByType<SettlementClock2D>();
        for (var i = 0; i < speeds.Length; i++) {
            float speed = SettlementSimulationSpeed2D.AvailableSpeeds[i];
            // Buttons sit 58 px apart from the top centre: index 0 at x −88, index 1 at −30.
            speeds[i] = Button(transform, "Map speed "+speed, new Vector2(-88+i*58,-64), new Vector2(52,28), ()=>owner.SetSpeed(speed));
            // Speed 0 shows a pause glyph; others show the factor, such as "2×".
            Anchor(speeds[i].transform, new Vector2(.5f,1)); speeds[i].GetComponentInChildren<TextMeshProUGUI>().text = speed==0 ? "Ⅱ" : speed+"×";
        }
        timeLabel = Label(transform, "Map Clock", new Vector2(135,28), new Vector2(246,-64), 14);
        Anchor(timeLabel.transform, new Vector2(.5f,1));
        Randomize = Button(transform, "Random World Map", new Vector2(118,-29), new Vector2(192,34), owner.Regenerate);
        Anchor(Randomize.transform, new Vector2(0,1));
        Messages = Button(transform, "World Map Messages", new Vector2(-300,-29), new Vector2(160,34), WorldEventInbox2D.OpenInbox);
        Anchor(Messages.transform, new Vector2(.5f,1));
        seedLabel = Label(transform, "World Seed", new Vector2(270,24), new Vector2(157,-61), 14);
        Anchor(seedLabel.transform, new Vector2(0,1));
        title = Label(transform, "World Map Title", new Vector2(420,36), new Vector2(0,-31), 24);
        Anchor(title.transform, new Vector2(.5f,1)); title.alignment = TextAlignmentOptions.Center;
        CloseButton = Button(transform, "Close World Map", new Vector2(-106,-29), new Vector2(168,34), owner.Close);
        Anchor(CloseButton.transform, new Vector2(1,1));
        // Home and Close both call owner.Close.
        Home = Button(transform, "Return To Settlement", new Vector2(-106,-66), new Vector2(168,28), owner.Close);
        Anchor(Home.transform, new Vector2(1,1));
        Info = Label(transform, "World Site Info", new Vector2(1100,32), new Vector2(0,82), 16);
        Anchor(Info.transform, new Vector2(.5f,0)); Info.alignment = TextAlignmentOptions.Center;
        hint = Label(transform, "World Map Controls", new Vector2(1120,58), new Vector2(0,37), 14);
        Anchor(hint.transform, new Vector2(.5f,0)); hint.alignment = TextAlignmentOptions.Center;
        // Paired with the unsubscribe in OnDestroy.
        GameLocalization.LanguageChanged += RefreshText; RefreshText();
    }
    public void Present(Texture2D texture, WorldMapData map, int worldSeed) {
        regional = map.atlas != null;
        Region.Bind(map.atlas, CampaignSession.State.worldMap);
        relief.texture = texture;
        seed = worldSeed;
        Lighting.SetSites(map);
        for (var i = 0; i < sites.Length; i++) {
            var rect = (RectTransform)sites[i].transform;
            // Regional buttons are 82×17 with the pivot at their top edge, so they hang below
            // their point; plain buttons are 154×30 and centred.
            rect.sizeDelta = regional ? new Vector2(82f,17f) : new Vector2(154f,30f);
            rect.pivot = new Vector2(.5f, regional ? 1f : .5f);
            // map.sites[i] is a normalized point, so anchoring there keeps the button on its spot
            // as MapRect resizes; map.sites needs at least four entries.
            rect.anchorMin = rect.anchorMax = map.sites[i];
            rect.anchoredPosition = Vector2.zero;
            var label = sites[i].GetComponentInChildren<TextMeshProUGUI>();
            label.rectTransform.sizeDelta = rect.sizeDelta;
            label.fontSize = regional ? 11 : 14;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }
        RefreshText();
    }
    /// <summary>
    /// The chosen site turns bright amber and the rest revert to their base colours from Build.
    /// </summary>
    public void HighlightSite(int index) { for (var i=0;i<sites.Length;i++) sites[i].GetComponent<Image>().color = i==index ? new Color(.65f,.43f,.14f) : (i==0 ? new Color(.52f,.34f,.12f,.96f) : new Color(.12f,.23f,.22f,.93f)); }
    /// <summary>
    /// Largest rectangle with the target aspect that fits the viewport. At the 1200×720 reference
    /// the viewport is 1156×525; plain aspect 1.5 gives min(1156, 787.5) = 787.5 wide by 525 tall.
    /// </summary>
    public Vector2 FitSize { get { float target=regional ? (1200f/1020f) : 1.5f; float width = Mathf.Min(Viewport.rect.width, Viewport.rect.height*target); return new Vector2(width, width/target); } }
    /// <summary>
    /// center is the map point placed at the viewport centre: the offset is (0.5 − center) × size ×
    /// zoom, so center.x 0.75 at width 787.5 and zoom 2 gives x −393.75. Site buttons scale by
    /// 1/zoom to keep their on-screen size.
    /// </summary>
    public void SetTransform(float zoom, Vector2 center) { var s=FitSize; MapRect.sizeDelta=s; MapRect.localScale=Vector3.one*zoom; MapRect.anchoredPosition=Vector2.Scale(Vector2.one*.5f-center,s)*zoom; foreach(var site in sites) site.transform.localScale=Vector3.one/zoom; }
    public bool PointerOnMap(Vector2 screen) { return RectTransformUtility.RectangleContainsScreenPoint(Viewport,screen); }
    /// <summary>
    /// The null camera matches the overlay render mode. The local point is measured from MapRect's
    /// pivot, and adding 0.5 turns it into 0–1 across the map when that pivot is centred.
    /// </summary>
    public Vector2 PointerUV(Vector2 screen) { RectTransformUtility.ScreenPointToLocalPointInRectangle(MapRect,screen,null,out var p); return new Vector2(p.x/MapRect.rect.width+.5f,p.y/MapRect.rect.height+.5f); }
    public Vector2 ViewportPoint(Vector2 screen) { RectTransformUtility.ScreenPointToLocalPointInRectangle(Viewport,screen,null,out var p); return p; }
    private void RefreshText() {
        title.text=GameLocalization.Get("world.title"); Messages.GetComponentInChildren<TextMeshProUGUI>().text=GameLocalization.Get("events.title"); seedLabel.text=GameLocalization.Format("world.seed",seed); Randomize.GetComponentInChildren<TextMeshProUGUI>().text=GameLocalization.Get("world.random"); CloseButton.GetComponentInChildren<TextMeshProUGUI>().text=GameLocalization.Get("world.close"); Home.GetComponentInChildren<TextMeshProUGUI>().text=GameLocalization.Get("world.home"); hint.text=GameLocalization.Get("world.controls");
        // The settlement gets a diamond marker and the neighbours a dot.
        for(var i=0;i<sites.Length;i++) sites[i].GetComponentInChildren<TextMeshProUGUI>().text=i==0?"◆ "+GameLocalization.Get("world.settlement"):"● "+FactionRelations.Name(FactionRelations.Neighbors[i-1]);
        if(regional){
            hint.text=GameLocalization.Get("regional.controls");
            for(var i=0;i<sites.Length;i++)sites[i].GetComponentInChildren<TextMeshProUGUI>().text=(i==0?"◆ ":"● ")+GameLocalization.Get("regional.place."+RegionalAtlas.Gateways[i]);
        }
        Region?.RefreshLanguage();
        // Build calls this before any Present, so owner must already be set.
        owner.RefreshInfo();
    }
    private void Update() {
        if (clock != null) timeLabel.text = GameLocalization.Format("world.clock", clock.CurrentDay, clock.FormattedTime);
        // Speed buttons are locked during transitions and while the inbox is open, and speeds
        // above 4 also need night speed to be allowed; the button matching Time.timeScale is
        // highlighted.
        foreach (var button in speeds) { float s=SettlementSimulationSpeed2D.AvailableSpeeds[Array.IndexOf(speeds,button)]; button.interactable=!owner.IsTransitioning&&!WorldEventInbox2D.IsOpen&&(s<=4||(FindAnyObjectByType<SettlementSimulationSpeed2D>()?.CanUseNightSpeed??false)); button.GetComponent<Image>().color=Mathf.Approximately(Time.timeScale,s) ? new Color(.56f,.39f,.16f):new Color(.22f,.32f,.33f); }
        // Only the label changes here; the button itself stays interactable.
        Randomize.GetComponentInChildren<TextMeshProUGUI>().text=GameLocalization.Get(WorldCaravanTravel.BlocksRegeneration(CampaignSession.State.worldMap)?"world.map_locked":"world.random");
    }
    private void OnDestroy(){GameLocalization.LanguageChanged-=RefreshText;}
    private static RectTransform Rect(Transform parent,string name){var r=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();r.SetParent(parent,false);return r;}
    private static void Stretch(RectTransform rect,Vector2 min,Vector2 max){rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=min;rect.offsetMax=max;}
    private static void Anchor(Transform target, Vector2 anchor) { var rect=(RectTransform)target; rect.anchorMin=rect.anchorMax=anchor; }
    private TextMeshProUGUI Label(Transform parent,string name,Vector2 size,Vector2 position,float points){var rect=Rect(parent,name);rect.sizeDelta=size;rect.anchoredPosition=position;var text=rect.gameObject.AddComponent<TextMeshProUGUI>();text.font=font;text.fontSize=points;text.color=new Color(.93f,.91f,.79f);text.raycastTarget=false;text.alignment=TextAlignmentOptions.MidlineLeft;return text;}
    /// <summary>
    /// Navigation is off so keyboard or gamepad input does not move focus between buttons; the
    /// label is inset 8×4 inside the button.
    /// </summary>
    private Button Button(Transform parent,string name,Vector2 position,Vector2 size,Action action){var rect=Rect(parent,name);rect.sizeDelta=size;rect.anchoredPosition=position;var image=rect.gameObject.AddComponent<Image>();image.color=new Color(.22f,.32f,.33f);var button=rect.gameObject.AddComponent<Button>();button.targetGraphic=image;button.navigation=new Navigation{mode=Navigation.Mode.None};button.onClick.AddListener(()=>action());var label=Label(rect,"Label",size-new Vector2(8,4),Vector2.zero,14);label.alignment=TextAlignmentOptions.Center;return button;}
}}
