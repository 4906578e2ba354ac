/*
 * Shows a modal screen-space panel for one house's household, with a supply tab for population,
 * living needs and upgrade controls, and a jobs tab for giving each member a labor role. Open
 * creates the single instance, pauses game time keyed to it and builds every widget once. After
 * that, Update rewrites text and button states each frame from live household and workforce data.
 * Role and clear buttons change assignments through the workforce manager, request an autosave
 * when the change succeeds, and redraw the jobs tab.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using TopDownActionRPG.UI;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement {
public sealed class HouseholdPanel2D : MonoBehaviour {
    /// <summary>
    /// The open panel, if any; IsOpen uses Unity's object-to-bool test, so it turns false once this
    /// reference is cleared or destroyed.
    /// </summary>
    static HouseholdPanel2D active;
    public static bool IsOpen => active; PlacedBuilding2D home; VillageHouseholdState household; TMP_FontAsset font;
    TextMeshProUGUI status, jobHelp; RectTransform supplyRoot, jobsRoot, supplyContent; readonly Dictionary<string, Button> memberButtons = new(); readonly Dictionary<VillageLaborRole, Button> roleButtons = new(); string selectedResidentId; Button idleButton, upgradeButton, prepareButton;
    bool showSupplyGuide;

    public static void Open(PlacedBuilding2D home) {
        var commander = Object.FindAnyObjectByType<TopDownActionRPG.Commander.CommanderController2D>();
        var household = VillageHouseholds.All.FirstOrDefault(h => h.homeBuildingInstanceId == home.InstanceId);
        // Does nothing when a panel is already open, no commander exists, the commander has
        // another modal open, or no household lists this building as its home.
        if (IsOpen || commander == null || commander.IsModalOpen || household == null) return;
        // Game time is paused with the panel as the key and released in OnDisable; Build runs
        // here, so the buttons exist before the first Update reads them.
        active = new GameObject("Household Panel", typeof(RectTransform)).AddComponent<HouseholdPanel2D>(); active.home = home; active.household = household; active.font = Presentation.RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset); World.Simulation.GameTime.Pause(active); active.Build();
    }
    /// <summary>
    /// Deactivating first runs OnDisable at once, so the pause is released and IsOpen is false in
    /// this same frame, before Destroy takes effect.
    /// </summary>
    public void Close() { gameObject.SetActive(false); Destroy(gameObject); }
    void OnDisable() { World.Simulation.GameTime.Release(this); if (active == this) active = null; }

    void Update() {
        // Closes when the home building has been destroyed or Escape is pressed.
        if (home == null || Keyboard.current?.escapeKey.wasPressedThisFrame == true) { Close(); return; }
        if (supplyRoot.gameObject.activeSelf) {
            RequirementChecklist.Set(status, showSupplyGuide ? GameLocalization.Get("growth.supply_guide") : PopulationText.Family(household, home.HousingCapacity) + "\n\n" + HouseholdLiving.Details(household));
            // Content grows with the text but never below the 390-unit viewport, so it scrolls
            // only when the text is longer; e.g. a preferred height of 500 gives content 512 and a
            // label 504.
            float height = Mathf.Max(390f, status.preferredHeight + 12f);
            supplyContent.sizeDelta = new Vector2(710f, height);
            status.rectTransform.sizeDelta = new Vector2(686f, height - 8f);
        } else RefreshJobs();
        upgradeButton.interactable = HouseholdLiving.CanUpgrade(household);
        // Level 4 is treated as the top level: the label shows the max text and the prepare toggle
        // is disabled.
        upgradeButton.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(household.living.level >= 4 ? "manual.max" : "manual.upgrade");
        prepareButton.interactable = household.living.level < 4;
        prepareButton.GetComponentInChildren<TextMeshProUGUI>().text = GameLocalization.Get(household.living.prepareUpgrade ? "manual.prepare_on" : "manual.prepare_off");
    }

    void Build() {
        // The high sorting order keeps this overlay above screen-space canvases with a lower
        // order.
        var canvas = gameObject.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32000;
        var scaler = gameObject.AddComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new(1120, 630); scaler.matchWidthOrHeight = .5f;
        gameObject.AddComponent<GraphicRaycaster>();
        // An oversized translucent backdrop covers the screen behind the card.
        Box(transform, new(3000,3000), Vector2.zero, new Color(0,0,0,.4f));
        var card = Box(transform, new(760,600), Vector2.zero, new Color(.91f,.84f,.67f));
        Label(card,new(380,36),new(-165,270),GameLocalization.Get("living.title"),22);
        supplyRoot = Group(card, "Household Supply"); jobsRoot = Group(card, "Household Jobs");
        var supplyTab = Action(card,new(350,30),new(-180,230),GameLocalization.Get("living.supply_tab"),() => ShowJobs(false)); supplyTab.name = "Household Supply Tab";
        var jobsTab = Action(card,new(350,30),new(180,230),GameLocalization.Get("living.jobs_tab"),() => ShowJobs(true)); jobsTab.name = "Household Jobs Tab";
        // Content is pivoted and anchored at the top of the masked viewport, so a taller content
        // size extends downward.
        var viewport = Box(supplyRoot,new(710,390),new(0,5),Color.clear); viewport.name = "Household Details Viewport"; viewport.gameObject.AddComponent<RectMask2D>(); supplyContent = Group(viewport, "Household Details Content"); supplyContent.pivot = supplyContent.anchorMin = supplyContent.anchorMax = new Vector2(.5f, 1f); supplyContent.anchoredPosition = Vector2.zero; supplyContent.sizeDelta = new(710,390);
        var scroll = viewport.gameObject.AddComponent<ScrollRect>(); scroll.viewport = viewport; scroll.content = supplyContent; scroll.horizontal = false; scroll.vertical = true; scroll.scrollSensitivity = 24; scroll.movementType = ScrollRect.MovementType.Clamped;
        status = Label(supplyContent,new(686,390),Vector2.zero,HouseholdLiving.Details(household),16); status.name = "Household Population and Needs"; status.rectTransform.pivot = status.rectTransform.anchorMin = status.rectTransform.anchorMax = new Vector2(.5f, 1f); status.rectTransform.anchoredPosition = new(0,-4);
        var guide = Action(supplyRoot,new(300,28),new(205,270),GameLocalization.Get("growth.guide_toggle"),() => showSupplyGuide = !showSupplyGuide); guide.name = "Household Supply Guide";
        // The panel starts on the supply tab; the prepare and upgrade buttons below are children
        // of supplyRoot, so they hide with that tab.
        BuildJobs(); ShowJobs(false);
        prepareButton = Action(supplyRoot,new(345,32),new(-180,-214),"",()=>HouseholdLiving.SetPreparation(household,!household.living.prepareUpgrade)); prepareButton.name = "Household Prepare Upgrade";
        upgradeButton = Action(supplyRoot,new(345,32),new(180,-214),"",()=>HouseholdLiving.TryUpgrade(household)); upgradeButton.name = "Household Upgrade";
        Action(card,new(710,30),new(0,-266),GameLocalization.Get("research.close"),Close);
    }
    static RectTransform Group(Transform parent,string name) { var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); rect.SetParent(parent,false); return rect; }
    void ShowJobs(bool show) { supplyRoot.gameObject.SetActive(!show); jobsRoot.gameObject.SetActive(show); if (show) RefreshJobs(); }
    static string RoleName(VillageLaborRole role) => GameLocalization.Get("village."+role.ToString().ToLowerInvariant());

    void BuildJobs() {
        // Prefers the first member who is not the domestic resident, falls back to the first
        // member, and is null for an empty list.
        selectedResidentId = household.memberIds.FirstOrDefault(id => id!=household.domesticResidentId) ?? household.memberIds.FirstOrDefault();
        // id is a local inside the loop, so each click lambda selects its own member; buttons
        // stack 48 units apart downward from y 181.
        for (int i=0;i<household.memberIds.Count;i++) { string id = household.memberIds[i]; var button=Action(jobsRoot,new(260,42),new(-225,181-i*48),"",()=>{selectedResidentId=id;RefreshJobs();}); button.name = "Household Member " + id; memberButtons[id]=button; }
        int slot=0;
        // Roles other than None fill a two-column grid: slot 0 at (25,186), slot 1 at (245,186),
        // slot 2 at (25,148). A click assigns only if the selection has a worker object and is
        // still a household member, and the jobs view redraws either way. The tooltip compares the
        // role's required level with the household level for a worker who can work and is not
        // domestic, and otherwise gives the reason they cannot work.
        foreach(VillageLaborRole role in System.Enum.GetValues(typeof(VillageLaborRole))) { if(role==VillageLaborRole.None) continue; VillageLaborRole chosen=role; var button=Action(jobsRoot,new(210,32),new(25+slot%2*220,186-slot/2*38),"",()=>{var worker=SelectedWorker; if(worker!=null&&household.memberIds.Contains(selectedResidentId)&&Workforce.TryAssignWorker(worker,chosen,false)) GameSave.CampaignSaveController.RequestAutosave(.75f);RefreshJobs();}); button.name = "Household Role " + role; roleButtons[role]=button; UI.Tooltips.UnlockTooltipHost.Bind((RectTransform)button.transform,() => new UI.Tooltips.TooltipContent(RoleName(chosen), VillagePopulation.CanWork(SelectedWorker)&&!Workforce.IsDomestic(SelectedWorker)?PrototypeAccess.Status(HouseholdLiving.NormallyEligible(SelectedWorker, chosen), GameLocalization.Format("living.member_requirement", HouseholdLiving.RequiredLevel(chosen), household.living.level)):GameLocalization.Get(SelectedWorker==null?"population.serving_help":VillagePopulation.IsChild(SelectedWorker)?"population.child_help":"living.domestic_reserved"), "", UI.Tooltips.TooltipTone.Neutral), true); slot++; }
        // Takes the next grid slot after the last role.
        idleButton=Action(jobsRoot,new(210,32),new(25+slot%2*220,186-slot/2*38),GameLocalization.Get("resident.status.idle"),()=>{if(SelectedWorker!=null && Workforce.TryClearAssignment(SelectedWorker)) GameSave.CampaignSaveController.RequestAutosave(.75f); RefreshJobs();}); idleButton.name = "Household Clear Role";
        jobHelp=Label(jobsRoot,new(710,165),new(0,-130),"",16);
    }
    void RefreshJobs() {
        // The manager is looked up on every call; with none in the scene the jobs tab is left
        // unchanged.
        var manager=Workforce; if(manager==null)return;
        var workers=manager.GetWorkersSnapshot();
        // State precedence is not civilian, then child, domestic, assigned role and finally idle.
        // A member with no population record also reads as serving, because the lifted comparison
        // of null with Civilian is true. The selected member is tinted green.
        foreach(var pair in memberButtons) { var worker=workers.FirstOrDefault(w=>w.GetComponent<VillageResident2D>()?.ResidentId==pair.Key);string name=PopulationText.ResidentName(pair.Key);string state=VillagePopulation.Find(pair.Key)?.population.service!=ResidentServiceState.Civilian?GameLocalization.Get("population.serving"):VillagePopulation.IsChild(worker)?GameLocalization.Get("population.child"):worker!=null&&manager.IsDomestic(worker)?GameLocalization.Get("household.domestic"):(worker!=null&&manager.TryGetAssignedRole(worker,out var role))?RoleName(role):GameLocalization.Get("resident.status.idle");pair.Value.GetComponentInChildren<TextMeshProUGUI>().text=name+" · "+state;pair.Value.image.color=pair.Key==selectedResidentId?new(.45f,.57f,.36f):new(.65f,.48f,.25f);}
        var selectedWorker=SelectedWorker;bool can=VillagePopulation.CanWork(selectedWorker)&&!manager.IsDomestic(selectedWorker);
        // A required level of 2 appends Ⅱ and any higher level appends Ⅲ, while level 1 gets no
        // suffix; the selected worker's current role is tinted green.
        foreach(var pair in roleButtons) { int required=HouseholdLiving.RequiredLevel(pair.Key);pair.Value.GetComponentInChildren<TextMeshProUGUI>().text=RoleName(pair.Key)+(required>1?" "+(required==2?"Ⅱ":"Ⅲ"):"");pair.Value.interactable=can&&HouseholdLiving.Eligible(selectedWorker,pair.Key);pair.Value.image.color=selectedWorker!=null&&manager.TryGetAssignedRole(selectedWorker,out var role)&&role==pair.Key?new(.45f,.57f,.36f):new(.65f,.48f,.25f);}
        // Clearing is allowed only for an assigned worker who can work and is not domestic; a note
        // is added when that worker is assigned but the manager reports they cannot work now.
        idleButton.interactable=can&&manager.IsAssigned(selectedWorker);jobHelp.text=GameLocalization.Get(selectedWorker==null?"population.serving_help":VillagePopulation.IsChild(selectedWorker)?"population.child_help":can?"living.member_help":"living.domestic_reserved");if(can&&manager.IsAssigned(selectedWorker)&&!manager.CanWork(selectedWorker))jobHelp.text+="\n"+GameLocalization.Get("living.paused");
    }
    /// <summary>
    /// Searched again on every access, so it is null whenever the selected resident has no worker
    /// in the current snapshot.
    /// </summary>
    VillagerBrain2D SelectedWorker => Workforce?.GetWorkersSnapshot().FirstOrDefault(w=>w.GetComponent<VillageResident2D>()?.ResidentId==selectedResidentId);
    VillageWorkforceManager2D Workforce => Object.FindAnyObjectByType<VillageWorkforceManager2D>();
    RectTransform Box(Transform parent,Vector2 size,Vector2 position,Color color) => UI.SettlementPanelWidgets.Box(parent,size,position,color,"Panel");
    TextMeshProUGUI Label(Transform parent,Vector2 size,Vector2 position,string text,int fontSize) => UI.SettlementPanelWidgets.Label(parent,font,size,position,text,fontSize,TextAlignmentOptions.TopLeft,"Text");
    Button Action(Transform parent,Vector2 size,Vector2 position,string text,UnityEngine.Events.UnityAction callback) => UI.SettlementPanelWidgets.Button(parent,font,size,position,text,callback,new Vector2(10f,4f),new Color(.65f,.48f,.25f),"Panel","Text");
}
}
