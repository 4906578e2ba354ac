/*
 * Runs the settlement's lordship layer: active laws, daily family food aid and court cases between
 * villagers, all kept in the campaign state's lordship record. Every read goes through the State
 * property, which normalizes that record once per campaign state object and then advances queued
 * policies to the current day. Successful changes flag the population as changed and request an
 * autosave. A MonoBehaviour created in the settlement sandbox scene waits for save restore and
 * population setup, then polls the court at most every half second of real time while game time
 * runs.
 */
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Food;

namespace TopDownActionRPG.Settlement.Governance {
/// <summary>
/// CurrentDay prefers the scene clock, cached in liveClock, and falls back to the saved settlement
/// day. State normalizes only when the campaign state object differs from owner, so a loaded or new
/// campaign is normalized once, but policies advance on every access.
/// </summary>
public static class LordshipService{static Campaign.CampaignState owner;static SettlementClock2D liveClock;public static int CurrentDay=>(liveClock=liveClock?liveClock:Object.FindAnyObjectByType<SettlementClock2D>())?.CurrentDay??Campaign.CampaignSession.Settlement.day;public static LordshipState State{get{var c=Campaign.CampaignSession.State;var s=c.lordship??=new();if(owner!=c){LordshipRules.Normalize(s,LordshipContent.Catalog,Campaign.CampaignSession.Settlement.day);owner=c;}LordshipRules.AdvancePolicies(s,LordshipContent.Catalog,CurrentDay);return s;}}
public static LawDefinition Law(string group)=>LordshipRules.Active(State,LordshipContent.Catalog,group);
public static int WorkEndOffset=>Law("work")?.workEndOffsetHours??0;
public static float TrainingMultiplier=>Law("training")?.trainingMultiplier??1;
/// <summary>
/// The bonus applies only on the exact day aid was settled and only to families that received it;
/// any other day yields 0.
/// </summary>
public static float BirthBonus(string family,int day)=>State.aidDay==day&&State.aidedFamilies.Contains(family)?Law("family")?.birthBonus??0:0;
public static int Relationship(string a,string b)=>LordshipRules.Relationship(State,a,b);
/// <summary>
/// CanQueue returns an error key or null; the law is queued and saved only when it is null.
/// </summary>
public static bool QueueLaw(string id,out string error){int day=CurrentDay;error=LordshipRules.CanQueue(State,LordshipContent.Catalog,id,day);if(error!=null)return false;LordshipRules.Queue(State,LordshipContent.Catalog,id,day);Changed();return true;}
static void Changed(){Campaign.CampaignSession.RecordPopulationChanged();GameSave.CampaignSaveController.RequestAutosave(.75f);}
/// <summary>
/// Runs at most once per day, and the aided set is cleared before any law or food check, so a day
/// without aid also removes the previous day's birth bonus. Households are ordered by a hash of id
/// and day, so a short stockpile favours different families each day. A household qualifies when
/// its home is operational, it is at home, and it has children or at least two adults with spare
/// housing. It is skipped when the planned food falls short of the full ration. The transaction
/// takes food from the stockpile and copies each lot, with its expiry, into household supplies.
/// </summary>
public static void SettleAid(int day,bool enoughBaseFood){var state=State;if(state.aidDay>=day)return;state.aidDay=day;state.aidedFamilies.Clear();var law=Law("family");if(!enoughBaseFood||law==null||law.familyFoodPerDay<=0)return;var stockpile=Object.FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;if(stockpile==null)return;foreach(var h in VillageHouseholds.All.OrderBy(x=>LordshipRules.Hash(x.householdId+":"+day))){var c=VillagePopulation.Counts(h);var home=SettlementSceneIndex.FindBuilding(h.homeBuildingInstanceId);if(home?.IsOperational!=true||!HouseholdSupplies.AtHome(h)||c.Children==0&&(c.Adults<2||home.HousingCapacity<=c.Members))continue;var f=FoodInventoryService.Plan(stockpile,law.familyFoodPerDay,FoodInventoryService.ResolveFoodItems(null));if(f.Sum(x=>x.quantity)<law.familyFoodPerDay)continue;stockpile.TryExchangeTransaction(f,System.Array.Empty<TopDownActionRPG.Items.ItemAmount>(),()=>{h.supplies.food.AddRange(f.Select(x=>new TopDownActionRPG.Food.FoodLot{itemId=x.item.ItemId,quantity=x.quantity,expiresOnDay=x.expiresOnDay}));state.aidedFamilies.Add(h.householdId);return true;});}
}
/// <summary>
/// Nothing happens during a siege or an active melee that is not command-only. A pending case whose
/// party has died or left a household is cancelled first. A new case is rolled only when none is
/// pending and today has not been rolled, and the state is saved if a case was issued or the roll
/// day moved.
/// </summary>
public static void ObserveCourt(int day){var melee=Campaign.CampaignSession.State.settlementMelee;if(melee!=null&&melee.active&&!melee.commandOnly||Campaign.CampaignSession.State.siege?.inProgress==true)return;var s=State;var p=s.Pending;if(p!=null&&(!Present(p.partyA)||!Present(p.partyB))){p.cancelled=true;p.resolvedDay=day;s.lastResolvedDay=day;Changed();}if(s.Pending!=null||s.lastRollDay>=day)return;var citizens=CourtCitizens();var due=s.lastRollDay;if(LordshipRules.TryIssue(s,LordshipContent.Catalog,day,Campaign.CampaignSession.State.campaignId,citizens)!=null||s.lastRollDay!=due)Changed();}
/// <summary>
/// Only living civilian adults who are not arriving and belong to a household can be parties. The
/// display name uses a 1-based household index. Sorting by ordinal id keeps the list order stable
/// between calls.
/// </summary>
internal static Citizen[] CourtCitizens()=>VillagePopulation.Living.Where(p=>p.population.IsAdult&&p.population.service==ResidentServiceState.Civilian&&!p.population.arriving).Select(p=>new Citizen(p.residentId,VillageHouseholds.FindMember(p.residentId)?.householdId,Localization.GameLocalization.Format("lordship.party_name",PopulationText.ResidentName(p.residentId),VillageHouseholds.All.ToList().FindIndex(h=>h.memberIds.Contains(p.residentId))+1))).Where(p=>!string.IsNullOrEmpty(p.Family)).OrderBy(p=>p.Id,System.StringComparer.Ordinal).ToArray();
static bool Present(string id)=>(VillagePopulation.Find(id)?.population.IsAlive??false)&&VillageHouseholds.FindMember(id)!=null;
/// <summary>
/// Returns a localization key for the first failed check, or null when the choice can be applied.
/// Food is checked against the stockpile total for foodA plus foodB.
/// </summary>
public static string ChoiceError(CourtCaseState entry,CaseChoiceDefinition choice){if(entry?.Pending!=true||choice==null||!entry.choices.Contains(choice))return "lordship.unavailable";if(!Present(entry.partyA)||!Present(entry.partyB))return "lordship.parties_gone";if(choice.foodA>0&&!HouseholdSupplies.AtHome(VillageHouseholds.FindMember(entry.partyA))||choice.foodB>0&&!HouseholdSupplies.AtHome(VillageHouseholds.FindMember(entry.partyB)))return "lordship.no_pantry";if(!string.IsNullOrEmpty(choice.queueLaw)){var law=LordshipRules.CanQueue(State,LordshipContent.Catalog,choice.queueLaw,CurrentDay);if(law!=null)return law;}int cost=choice.foodA+choice.foodB;var stockpile=Object.FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;if(cost>0&&(stockpile==null||FoodInventoryService.GetTotalFood(stockpile)<cost))return "lordship.no_food";return null;}
/// <summary>
/// The planned lots are split in order: the first foodA units go to party A, the rest to B.
/// Example: foodA 3, foodB 2, lots of 2 and 3 give A 2 then 1, and B the remaining 2. apply
/// rechecks Pending, and it runs directly when no food moves, otherwise inside the stockpile
/// transaction. The change batch is closed in finally even on failure.
/// </summary>
public static bool Resolve(string caseId,string choiceId,out string error){var entry=State.cases.FirstOrDefault(x=>x.id==caseId);var choice=entry?.choices.FirstOrDefault(x=>x.id==choiceId);error=ChoiceError(entry,choice);if(error!=null)return false;int day=CurrentDay;var a=VillageHouseholds.FindMember(entry.partyA);var b=VillageHouseholds.FindMember(entry.partyB);var stockpile=Object.FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;var food=FoodInventoryService.Plan(stockpile,choice.foodA+choice.foodB,FoodInventoryService.ResolveFoodItems(null));if(food.Sum(x=>x.quantity)<choice.foodA+choice.foodB){error="lordship.no_food";return false;}Campaign.CampaignSession.BeginChangeBatch();try{System.Func<bool> apply=()=>{if(!entry.Pending)return false;int shareA=choice.foodA;foreach(var f in food){int part=Mathf.Min(shareA,f.quantity);shareA-=part;if(part>0)a.supplies.food.Add(new TopDownActionRPG.Food.FoodLot{itemId=f.item.ItemId,quantity=part,expiresOnDay=f.expiresOnDay});if(f.quantity>part)b.supplies.food.Add(new TopDownActionRPG.Food.FoodLot{itemId=f.item.ItemId,quantity=f.quantity-part,expiresOnDay=f.expiresOnDay});}VillageMood.RecordEvent(entry.partyA,TopDownActionRPG.Settlement.Mood.MoodEventKind.Judgment,entry.id+":a",choice.moodA,1,entry.partyB);VillageMood.RecordEvent(entry.partyB,TopDownActionRPG.Settlement.Mood.MoodEventKind.Judgment,entry.id+":b",choice.moodB,1,entry.partyA);if(!string.IsNullOrEmpty(choice.queueLaw))LordshipRules.Queue(State,LordshipContent.Catalog,choice.queueLaw,day);LordshipRules.Conclude(State,entry,choice,day);return true;};bool ok=food.Length==0?apply():stockpile.TryExchangeTransaction(food,System.Array.Empty<TopDownActionRPG.Items.ItemAmount>(),apply);if(!ok){error="lordship.unavailable";return false;}Changed();return true;}finally{Campaign.CampaignSession.EndChangeBatch();}}
}

/// <summary>
/// Scene-level driver that feeds the clock's day into the court check.
/// </summary>
public sealed class LordshipController2D:UnityEngine.MonoBehaviour{
 bool ready;SettlementClock2D clock;float nextCheck;
 [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
 static void Install(){UnityEngine.SceneManagement.SceneManager.sceneLoaded-=Loaded;UnityEngine.SceneManagement.SceneManager.sceneLoaded+=Loaded;Loaded(UnityEngine.SceneManagement.SceneManager.GetActiveScene(),default);}
 static void Loaded(UnityEngine.SceneManagement.Scene scene,UnityEngine.SceneManagement.LoadSceneMode mode){if(scene.name=="SettlementSandbox"&&Object.FindAnyObjectByType<LordshipController2D>()==null)new UnityEngine.GameObject("Lordship systems").AddComponent<LordshipController2D>();}
 /// <summary>
 /// Reading State here performs the first normalization. The controller stays idle if no clock
 /// exists.
 /// </summary>
 System.Collections.IEnumerator Start(){var coordinator=Object.FindAnyObjectByType<SettlementStateCoordinator>();while(coordinator!=null&&!coordinator.HasRestored)yield return null;while(!Campaign.CampaignSession.State.villagePopulation.initialized)yield return null;clock=Object.FindAnyObjectByType<SettlementClock2D>();_=LordshipService.State;ready=clock!=null;}
 /// <summary>
 /// Skips paused frames and frames with no game minutes elapsed.
 /// </summary>
 void Update(){if(ready&&UnityEngine.Time.deltaTime>0&&clock.DeltaGameMinutesThisFrame>0&&UnityEngine.Time.unscaledTime>=nextCheck){nextCheck=UnityEngine.Time.unscaledTime+.5f;LordshipService.ObserveCourt(clock.CurrentDay);}}
}
}
