/*
 * Shows and drives an overlay panel for the settlement's military population. Open creates at most
 * one panel, and only when the commander exists, is not in tactical mode and has no modal open. It
 * then pauses game time under the panel's key. Build wires each button to a village military,
 * depot, training, raid or melee service, and each handler either closes the panel or calls
 * Refresh, which shows any outcome message. Refresh re-reads shared static state into the labels,
 * and Update also calls it every 0.3 seconds of unscaled time. Closing runs OnDisable, which
 * releases the pause and clears the static slot.
 */
using System.Linq;
using TMPro;
using TopDownActionRPG.World.Simulation;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement {
public sealed class MilitaryPopulationPanel2D : MonoBehaviour {
 /// <summary>
 /// The one open panel. IsOpen and Open's guard read it, and OnDisable clears it.
 /// </summary>
 static MilitaryPopulationPanel2D active;
 TMP_FontAsset font; TextMeshProUGUI summary,details;
 VillageCompanyManager2D company;
 CampaignUnitArchetypeDefinition militia;
 /// <summary>
 /// Toggled by its button. TryMobilize receives the negated value and then the value itself as its
 /// last two arguments.
 /// </summary>
 bool emergency;
 /// <summary>
 /// Chooses the spear or the sword archetype for militia. Only typeButton flips it.
 /// </summary>
 bool spear;
 /// <summary>
 /// Filled through the out parameters of service calls and shown, localized, as the last line of
 /// details.
 /// </summary>
 string message="";
 /// <summary>
 /// Measured in unscaled time so that refreshing continues while GameTime is paused.
 /// </summary>
 float nextRefresh;
 Button typeButton;
 Button practiceButton;
 Button alertButton;
 public static bool IsOpen=>active!=null;
 public static void Open(){
  var commander=FindAnyObjectByType<CommanderController2D>();
  if(active!=null||commander==null||commander.IsTactical||commander.IsModalOpen)return;
  active=new GameObject("Military Population Panel",typeof(RectTransform)).AddComponent<MilitaryPopulationPanel2D>();
  // Build must run before Refresh, because Refresh uses the buttons and labels Build creates.
  active.Build(); active.Refresh(); GameTime.Pause(active);
 }
 void Build(){
  company=FindAnyObjectByType<VillageCompanyManager2D>();
  // Prefers the "ally_soldier" recruit definition and falls back to the company's default. Both
  // are null when there is no company.
  militia=company?.RecruitDefinitions.FirstOrDefault(d=>d.ArchetypeId=="ally_soldier");
  if(militia is null)militia=company?.RecruitDefinition;
  font=RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
  var c=gameObject.AddComponent<Canvas>(); c.renderMode=RenderMode.ScreenSpaceOverlay; c.sortingOrder=32000;
  var scaler=gameObject.AddComponent<CanvasScaler>(); scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution=new Vector2(1120,630); gameObject.AddComponent<GraphicRaycaster>();
  var panel=SettlementPanelWidgets.Box(transform,new Vector2(1154,420),Vector2.zero,new Color(.91f,.84f,.67f)); SettlementBottomPanelLayout.Place(panel);
  Label(panel,new Vector2(400,35),new Vector2(0,180),GameLocalization.Get("population.military"),23);
  // A successful BeginMuster closes the panel. On failure, Refresh shows the message that
  // BeginMuster set.
  SettlementPanelWidgets.Button(panel,font,new Vector2(155,28),new Vector2(220,180),GameLocalization.Get("troop.muster"),()=>{var m=FindAnyObjectByType<SettlementMeleeController2D>(); if(m!=null&&m.BeginMuster(out message)){Close();return;} Refresh();},new Vector2(4,2),new Color(.65f,.48f,.25f)).name="Muster troops";
  SettlementPanelWidgets.Button(panel,font,new Vector2(180,28),new Vector2(410,180),GameLocalization.Get("melee.orders"),()=>{Close();SettlementMeleeHud2D.Open(FindAnyObjectByType<SettlementMeleeController2D>());},new Vector2(4,2),new Color(.65f,.48f,.25f));
  // When the bandit raid has arrived, this button tries to start the defense instead. Otherwise it
  // starts a diagnostic fight 10 units right of the delivery position and points the camera at the
  // participants' mean position, passing 1.1. Example: participants at (0,0) and (4,2) give (2,1).
  var practice=SettlementPanelWidgets.Button(panel,font,new Vector2(180,28),new Vector2(-410,180),GameLocalization.Get("melee.diagnostic"),()=>{var raid=FindAnyObjectByType<TopDownActionRPG.Siege.SettlementBanditRaidController2D>(); if(raid?.Camp?.raid?.phase==TopDownActionRPG.WorldMap.BanditRaidPhase.Arrived){if(raid.TryBeginDefense(out message)){Close();return;} Refresh();return;} var melee=FindAnyObjectByType<SettlementMeleeController2D>(); var logistics=FindAnyObjectByType<VillageLogisticsService2D>(); var a=logistics.DeliveryPosition+Vector2.right*10f; if(melee!=null&&melee.BeginDiagnostic(a,Vector2.right,out message)){Vector2 sum=Vector2.zero; foreach(var p in melee.State.participants)sum+=p.combat.position; sum/=melee.State.participants.Count; FindAnyObjectByType<CommanderController2D>()?.SetCamera(sum,1.1f); Close();} else Refresh();},new Vector2(4,2),new Color(.65f,.48f,.25f));
  // Starts enabled only in the sandbox. Refresh also enables it while a raid has arrived.
  practice.name="Start Settlement Practice"; practiceButton=practice; practice.interactable=VisualSandbox2D.Enabled;
  alertButton=SettlementPanelWidgets.Button(panel,font,new Vector2(180,28),new Vector2(-410,142),"",()=>{VillageHousingLifecycle2D.Active?.ToggleAlert();Refresh();},new Vector2(4,2),new Color(.65f,.48f,.25f)); alertButton.name="Village alert";
  SettlementPanelWidgets.Button(panel,font,new Vector2(180,26),new Vector2(-410,108),GameLocalization.Get("alert.locate"),()=>VillageHousingLifecycle2D.Active?.LocateUnsheltered(),new Vector2(4,2),new Color(.65f,.48f,.25f)).name="Locate unsheltered"; summary=Label(panel,new Vector2(800,100),new Vector2(95,100),"",18);
  details=Label(panel,new Vector2(1000,135),new Vector2(0,-17),"",14); details.enableAutoSizing=true; details.fontSizeMin=12f; details.fontSizeMax=14f;
  // If no militia definition is selected, both reserve buttons use "ally_soldier".
  Button(panel,new Vector2(-390,-115),"population.reserve_add",()=>{VillageMilitaryService.ChangeReserve(true,militia?.ArchetypeId ?? "ally_soldier");Refresh();});
  Button(panel,new Vector2(-130,-115),"population.reserve_remove",()=>{VillageMilitaryService.ChangeReserve(false,militia?.ArchetypeId ?? "ally_soldier");Refresh();});
  // Does nothing unless both the company and a militia definition exist.
  Button(panel,new Vector2(130,-115),"population.mobilize",()=>{if(company!=null&&militia!=null)company.TryMobilize(militia,out _,out message,!emergency,emergency);Refresh();});
  // Returns one unit per click. It takes the first roster unit that is not in active training, not
  // in an active depot stay, and whose resident serves as Militia.
  Button(panel,new Vector2(390,-115),"population.demobilize",()=>{var u=CampaignSession.Roster.FirstOrDefault(x=>x.training?.active!=true&&x.depot?.Active!=true&&VillagePopulation.Find(x.residentId)?.population.service==ResidentServiceState.Militia);if(u!=null)MilitiaDepotService.RequestReturn(u.unitId,out message);Refresh();});
  Button(panel,new Vector2(-390,-175),"population.emergency",()=>{emergency=!emergency;Refresh();});
  // Returns the first roster unit whose resident is in Regular service.
  Button(panel,new Vector2(-130,-175),"population.retire",()=>{var u=CampaignSession.Roster.FirstOrDefault(x=>VillagePopulation.Find(x.residentId)?.population.service==ResidentServiceState.Regular);if(u!=null)MilitiaDepotService.RequestReturn(u.unitId,out message);Refresh();});
  // The lookup has no fallback, so militia becomes null if the company lacks that archetype. In
  // that case Mobilize does nothing and the reserve buttons use "ally_soldier".
  typeButton=Button(panel,new Vector2(130,-175),"training.sword",()=>{spear=!spear;militia=company?.RecruitDefinitions.FirstOrDefault(d=>d.ArchetypeId==(spear?"ally_spear_militia":"ally_soldier"));message="";Refresh();});
  Button(panel,new Vector2(390,-175),"research.close",Close);
  SettlementBottomPanelLayout.Drawer(panel,420f);
 }
 void Refresh(){
  alertButton.GetComponentInChildren<TextMeshProUGUI>().text=GameLocalization.Get(VillageHousingLifecycle2D.Active?.AlertActive==true?"alert.release":"alert.begin");
  // Reserve residents are split by archetype. Any reserve archetype other than the spear one
  // counts as sword.
  int eligible=VillagePopulation.Living.Count(p=>p.population.militiaReserve&&p.population.reserveArchetype!="ally_spear_militia");
  int spearEligible=VillagePopulation.Living.Count(p=>p.population.militiaReserve&&p.population.reserveArchetype=="ally_spear_militia");
  summary.text=GameLocalization.Format("training.summary",eligible,spearEligible,VillageMilitaryService.RegisteredEligible,company?.AvailableEquipmentKits(militia)??0,MilitiaTrainingService.ActiveCount,MilitiaTrainingService.Practicing,MilitiaTrainingService.Capacity,VillagePopulation.Serving);
  // Shows the first unmet requirement in order: research, nonzero training capacity, an
  // operational storehouse, then equipment kits. If all are met it shows the schedule text. An
  // arrived raid overrides this below.
  string status=!SettlementResearch.Has("militia_training")?"training.need_research":MilitiaTrainingService.Capacity==0?"training.need_ground":FindAnyObjectByType<VillageLogisticsService2D>()?.HasOperationalStorehouse!=true?"depot.no_warehouse":(company?.AvailableEquipmentKits(militia)??0)==0?"training.need_weapons":"training.schedule";
  bool raidWarning=CampaignSession.State.worldMap.banditCamp?.raid?.phase==TopDownActionRPG.WorldMap.BanditRaidPhase.Arrived; practiceButton.interactable=raidWarning||VisualSandbox2D.Enabled; practiceButton.GetComponentInChildren<TextMeshProUGUI>().text=GameLocalization.Get(raidWarning?"bandit.defend":"melee.diagnostic"); if(raidWarning)status="bandit.prepare";
  // The lines run: status, protection, help, the diagnostic-only notice outside the sandbox, the
  // emergency notice, then the message. The message is passed through GameLocalization.Get even
  // when it is empty.
  details.text=GameLocalization.Get(status)+"\n"+GameLocalization.Get("training.protection")+"\n"+GameLocalization.Get("population.military_help")+"\n"+(VisualSandbox2D.Enabled?"":GameLocalization.Get("melee.diagnostic_only")+"\n")+(emergency?GameLocalization.Get("population.emergency_on")+"\n":"")+GameLocalization.Get(message);
  if(VillageHousingLifecycle2D.Active?.AlertActive==true)details.text+="\n"+VillageHousingLifecycle2D.Active.AlertSummary;
  typeButton.GetComponentInChildren<TextMeshProUGUI>().text=GameLocalization.Get(spear?"training.spear":"training.sword");
 }
 /// <summary>
 /// SetActive(false) runs OnDisable at once, so the static slot is cleared and the pause released
 /// before Destroy takes effect.
 /// </summary>
 public void Close(){gameObject.SetActive(false);Destroy(gameObject);}
 /// <summary>
 /// Escape closes the panel, and the labels refresh every 0.3 seconds so that outside changes
 /// appear while the panel stays open.
 /// </summary>
 void Update(){if(Keyboard.current?.escapeKey.wasPressedThisFrame==true)Close();if(Time.unscaledTime>=nextRefresh){nextRefresh=Time.unscaledTime+.3f;Refresh();}}
 void OnDisable(){GameTime.Release(this);if(active==this)active=null;}
 TextMeshProUGUI Label(Transform p,Vector2 s,Vector2 o,string t,int z)=>SettlementPanelWidgets.Label(p,font,s,o,t,z);
 Button Button(Transform p,Vector2 o,string key,UnityEngine.Events.UnityAction action)=>SettlementPanelWidgets.Button(p,font,new Vector2(235,34),o,GameLocalization.Get(key),action,new Vector2(4,2),new Color(.65f,.48f,.25f));
}
}
