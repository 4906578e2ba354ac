/*
 * Builds a modal screen-space panel that shows village workers as a grid of labor roles by grade
 * 1–4. Each cell has minus and plus buttons to reassign workers, and some rows have a tool toggle.
 * Open finds the workforce manager and tool distributor, pauses game time, builds the widgets once
 * and fills them. Update then refreshes every 0.2 seconds, and Escape closes the panel. Button
 * presses go through Adjust, which asks the manager to change an assignment and then refreshes.
 */
using TMPro;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.UI.Tooltips;
using TopDownActionRPG.World.Simulation;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    public sealed class WorkforcePanel2D : MonoBehaviour
    {
        /// <summary>
        /// Row order of the grid: widget arrays use the position in this list, while grade summary
        /// data uses (int)role.
        /// </summary>
        public static readonly VillageLaborRole[] Roles = { VillageLaborRole.None, VillageLaborRole.Farmer, VillageLaborRole.Builder, VillageLaborRole.Lumberjack, VillageLaborRole.Miner, VillageLaborRole.Blacksmith, VillageLaborRole.Hauler, VillageLaborRole.Hunter, VillageLaborRole.Shepherd, VillageLaborRole.Healer };
        /// <summary>
        /// active holds the one open panel; widget arrays are [row, grade-1]; grades is refilled on
        /// each refresh; nextRefresh is measured in unscaled time.
        /// </summary>
        static WorkforcePanel2D active; VillageWorkforceManager2D workforce; readonly VillageWorkforceManager2D.GradeSummary grades=new VillageWorkforceManager2D.GradeSummary(); readonly TextMeshProUGUI[] domesticCounts=new TextMeshProUGUI[4]; readonly TextMeshProUGUI[] headers=new TextMeshProUGUI[4]; readonly TextMeshProUGUI[,] counts=new TextMeshProUGUI[Roles.Length,4]; readonly Button[,] plus=new Button[Roles.Length,4]; readonly Button[,] minus=new Button[Roles.Length,4]; readonly Button[] toolButtons = new Button[Roles.Length]; CivilianToolDistributor2D tools; TMP_FontAsset font; TextMeshProUGUI summary,notice; float nextRefresh;
        public static bool IsOpen=>active!=null;
        /// <summary>
        /// Does nothing if a panel is already open, no commander exists, or the commander has a
        /// modal or tactical view open. The pause is keyed to this panel so OnDisable can release
        /// it. workforce and tools may stay null, and Refresh and the toggles then skip their work.
        /// </summary>
        public static void Open(){var battle=FindAnyObjectByType<CommanderController2D>();if(IsOpen||battle==null||battle.IsModalOpen||battle.IsTactical)return;active=new GameObject("Workforce Matrix",typeof(RectTransform)).AddComponent<WorkforcePanel2D>();active.workforce=FindAnyObjectByType<VillageWorkforceManager2D>();active.tools=FindAnyObjectByType<CivilianToolDistributor2D>();active.font=RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);GameTime.Pause(active);active.Build();active.Refresh();}
        /// <summary>
        /// SetActive(false) runs OnDisable at once, releasing the pause and clearing active before
        /// the deferred Destroy, so another panel can open in the same frame.
        /// </summary>
        public void Close(){gameObject.SetActive(false);Destroy(gameObject);}
        void OnDisable(){GameTime.Release(this);if(active==this)active=null;}
        /// <summary>
        /// Unscaled time is needed because game time is paused while the panel is open; a refresh
        /// at 10.0 s schedules the next one for 10.2 s.
        /// </summary>
        void Update(){if(UnityEngine.InputSystem.Keyboard.current?.escapeKey.wasPressedThisFrame??false)Close();else if(Time.unscaledTime>=nextRefresh){nextRefresh=Time.unscaledTime+0.2f;Refresh();}}
        /// <summary>
        /// Sizes are in the 1120x630 reference resolution. Grade column g sits at x = -277 +
        /// (g-1)*205, so grade 1 is at -277 and grade 4 at 338.
        /// </summary>
        void Build()
        {var canvas=gameObject.AddComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=32000;var scaler=gameObject.AddComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1120,630);scaler.matchWidthOrHeight=.5f;gameObject.AddComponent<GraphicRaycaster>();var card=Box(transform,new Vector2(1176,420),Vector2.zero,new Color(.91f,.84f,.67f));card.name="Workforce Dock Panel";UI.SettlementBottomPanelLayout.Place(card);
        Label(card,new Vector2(200,40),new Vector2(-460,183),GameLocalization.Get("workforce.title"),20);summary=Label(card,new Vector2(730,40),new Vector2(160,183),"",12);Label(card,new Vector2(140,42),new Vector2(-475,139),GameLocalization.Get("workforce.profession"),16);Label(card,new Vector2(90,42),new Vector2(499,139),GameLocalization.Get("tools.item"),14);
        for(int g=0;g<4;g++)headers[g]=Label(card,new Vector2(170,48),new Vector2(-277+g*205,139),"",15);
        var domesticLabel=Label(card,new Vector2(140,24),new Vector2(-475,104),GameLocalization.Get("household.domestic"),16);domesticLabel.raycastTarget=true;UnlockTooltipHost.Bind(domesticLabel.rectTransform,()=>new TooltipContent(GameLocalization.Get("household.domestic"),GameLocalization.Get("workforce.domestic_help"),"",TooltipTone.Neutral));
        for(int g=0;g<4;g++){domesticCounts[g]=Label(card,new Vector2(62,24),new Vector2(-277+g*205,104),"",17);domesticCounts[g].name="Workforce Domestic Grade "+(g+1)+" Count";}
        // Rows step down 22 units from y = 82, so the tenth row (Healer) is at y = -116. The role
        // tooltip shows the required household level and the maximum capability, plus a research
        // status for Farmer and Shepherd.
        for(int r=0;r<Roles.Length;r++){int rowIndex=r;VillageLaborRole role=Roles[r];float y=82-r*22;Box(card,new Vector2(1136,22),new Vector2(0,y),r%2==0?new Color(.82f,.74f,.56f,.55f):new Color(1,1,1,.1f));var role_label=Label(card,new Vector2(140,24),new Vector2(-475,y),RoleName(role),16);UnlockTooltipHost.Bind(role_label.rectTransform,()=>new TooltipContent(RoleName(role),GameLocalization.Format("workforce.cap",HouseholdLiving.RequiredLevel(role),ProfessionCapability.Maximum(role))+(role==VillageLaborRole.Farmer?"\n"+PrototypeAccess.ResearchStatus("basic_farming"):role==VillageLaborRole.Shepherd?"\n"+PrototypeAccess.ResearchStatus("animal_husbandry"):""),"",TooltipTone.Neutral));role_label.raycastTarget=true;
          // g is copied so each lambda captures its own grade. The plus tooltip shows a lock
          // message below the required level. Otherwise it caps capability at the role maximum, so
          // grade 4 of a role whose maximum is 2 shows the title for 2.
          for(int grade=1;grade<=4;grade++){int g=grade;float x=-277+(g-1)*205;minus[r,g-1]=Action(card,new Vector2(28,22),new Vector2(x-49,y),"-",()=>Adjust(role,g,false));minus[r,g-1].name="Workforce "+role+" Grade "+g+" Minus";counts[r,g-1]=Label(card,new Vector2(62,24),new Vector2(x,y),"",17);plus[r,g-1]=Action(card,new Vector2(28,22),new Vector2(x+49,y),"+",()=>Adjust(role,g,true));plus[r,g-1].name="Workforce "+role+" Grade "+g+" Plus";UnlockTooltipHost.Bind((RectTransform)plus[r,g-1].transform,()=>new TooltipContent(RoleName(role),g<HouseholdLiving.RequiredLevel(role)?GameLocalization.Format("workforce.lock",HouseholdLiving.RequiredLevel(role)):GameLocalization.Format("workforce.cell_hint",g,Mathf.Min(g,ProfessionCapability.Maximum(role)))+"\n"+ProfessionCapability.Title(role,Mathf.Min(g,ProfessionCapability.Maximum(role))),"",TooltipTone.Neutral));}
          // Unsupported roles leave toolButtons null, which Refresh checks before use.
          if(CivilianToolDistributor2D.Supports(role))toolButtons[rowIndex]=Action(card,new Vector2(85,22),new Vector2(499,y),"",()=>{tools?.Toggle(role);Refresh();});
        }
        // This panel closes before the militia panel opens, so only one panel is active at a time.
        var military = Action(card,new Vector2(150,28),new Vector2(-275,183),GameLocalization.Get("population.military"),() => { Close(); MilitaryPopulationPanel2D.Open(); });
        military.name = "Open Militia Population";
        notice=Label(card,new Vector2(970,30),new Vector2(0,-190),GameLocalization.Get("workforce.help"),13);var close=Action(card,new Vector2(32,28),new Vector2(555,183),"×",Close);close.name = "Close Workforce Matrix";
        UI.SettlementBottomPanelLayout.Drawer(card,420f);
        gameObject.AddComponent<GameTooltipController>().Configure(canvas,font);
        }
        public static string RoleName(VillageLaborRole role)=>GameLocalization.Get("village."+role.ToString().ToLowerInvariant());
        /// <summary>
        /// Only a successful change requests an autosave, 0.75 s later. The panel refreshes either
        /// way so it matches the manager's state.
        /// </summary>
        void Adjust(VillageLaborRole role,int grade,bool increase){if(workforce==null)return;if(increase?workforce.TryIncrease(role,grade):workforce.TryDecrease(role,grade))GameSave.CampaignSaveController.RequestAutosave(0.75f);Refresh();}
        /// <summary>
        /// Grade eligibility is recomputed before the summary is filled, so headers show current
        /// population and idle counts per grade.
        /// </summary>
        void Refresh(){if(workforce==null)return;workforce.RefreshGradeEligibility();workforce.FillGradeSummary(grades);summary.text=PopulationText.Summary(workforce.IdlePopulation);for(int g=0;g<4;g++){headers[g].text=GameLocalization.Format("workforce.header",g+1,grades.Population[g],grades.Idle[g]);domesticCounts[g].text=grades.Domestic[g].ToString();}
          // A cell shows "—" when the grade is below the required level and nobody is assigned. It
          // shows "have/active" when some workers are absent, so 3 assigned with 1 absent gives
          // "3/2". Plus needs the required level, an available role, an idle worker of that grade,
          // and the farming or husbandry research for those roles. Minus needs at least one active
          // worker. The tool button needs the distributor and iron_tools research.
          for(int r=0;r<Roles.Length;r++){VillageLaborRole role=Roles[r];for(int g=0;g<4;g++){int have=grades.Assigned[(int)role,g],active=have-grades.Absent[(int)role,g];counts[r,g].text=g+1<HouseholdLiving.RequiredLevel(role)&&have==0?"—":active==have?have.ToString():have+"/"+active;plus[r,g].interactable=g+1>=HouseholdLiving.RequiredLevel(role)&&grades.AvailableRoles[(int)role]&&grades.Idle[g]>0&&(role!=VillageLaborRole.Farmer||ResearchProgression.Unlocked("basic_farming"))&&(role!=VillageLaborRole.Shepherd||ResearchProgression.Unlocked("animal_husbandry"));minus[r,g].interactable=active>0;}if(toolButtons[r]!=null){toolButtons[r].interactable=tools!=null&&PrototypeAccess.ResearchAvailable("iron_tools");toolButtons[r].GetComponentInChildren<TextMeshProUGUI>().text=!toolButtons[r].interactable?GameLocalization.Get("workforce.tools_locked"):CivilianToolDistributor2D.Enabled(role)?GameLocalization.Get("workforce.tools_on"):GameLocalization.Get("workforce.tools_off");}}
          // Falls back to the general help text when the manager has no grade notice.
          notice.text = string.IsNullOrEmpty(workforce.LastGradeNotice)?GameLocalization.Get("workforce.help"):workforce.LastGradeNotice; }
        RectTransform Box(Transform parent,Vector2 size,Vector2 position,Color color)=> UI.SettlementPanelWidgets.Box(parent,size,position,color,"Panel");
        TextMeshProUGUI Label(Transform parent,Vector2 size,Vector2 position,string text,int fontSize)=> UI.SettlementPanelWidgets.Label(parent,font,size,position,text,fontSize,TextAlignmentOptions.Center,"Text");
        /// <summary>
        /// All buttons share the same padding, brown fill and child names, and use the resolved
        /// font.
        /// </summary>
        Button Action(Transform parent,Vector2 size,Vector2 position,string text,UnityEngine.Events.UnityAction callback)=> UI.SettlementPanelWidgets.Button(parent,font,size,position,text,callback,new Vector2(4f,2f),new Color(.65f,.48f,.25f),"Panel","Text");
    }
}
