/*
 * Defines research content, the campaign state that records it, and the rules that turn completed
 * research into gameplay effects. SettlementResearch loads ResearchDefinition assets once into an
 * id-sorted list. TryStart spends a definition's costs from an inventory and marks it completed
 * inside the exchange callback. Completed ids live in the campaign's SettlementResearchState,
 * which Has and the multiplier, yield and hauling helpers query without the prototype override,
 * while Unlocked and CanStartInCurrentMode let the override bypass them. Normalize repairs loaded
 * state, and MigrateLegacyIronworking grants ironworking to saves that already show iron
 * production.
 */
using System.Linq;using TopDownActionRPG.Campaign;using TopDownActionRPG.Farming;using TopDownActionRPG.Interaction;using TopDownActionRPG.Items;using TopDownActionRPG.Presentation;using UnityEngine;
namespace TopDownActionRPG.Settlement{

public static class ResearchBooks{
public const string Newspaper="knowledge_newspaper",Magazine="knowledge_magazine",Novel="knowledge_novel",Thesis="knowledge_thesis";
public static readonly string[] ItemIds={Newspaper,Magazine,Novel,Thesis};
}
[CreateAssetMenu(menuName="Top-Down RPG/Settlement/Research")]
public sealed class ResearchDefinition:ScriptableObject{
 [SerializeField]string researchId;[SerializeField]string prerequisiteId;[SerializeField]ResearchBranch branch;[SerializeField,Range(1,4)]int minimumLaborLevel=2;[SerializeField,Min(0)]int treeTier;[SerializeField]string[] additionalPrerequisiteIds=System.Array.Empty<string>();[SerializeField]ItemAmount[] costs=System.Array.Empty<ItemAmount>();[SerializeField,Min(1)]float laborMinutes=600f;
/// <summary>
/// Clamped because ConfigureTree can write any level past the inspector Range; a stored 7 reads as
/// 4.
/// </summary>
public int MinimumLaborLevel=>Mathf.Clamp(minimumLaborLevel,1,4);public string PrerequisiteId=>prerequisiteId;public ResearchBranch Branch=>branch;public ResearchCategory Category=>CategoryOf(branch);
/// <summary>
/// Any branch not listed for Food or Crafts falls into Society.
/// </summary>
public static ResearchCategory CategoryOf(ResearchBranch value)=>value switch{ResearchBranch.Agriculture or ResearchBranch.Foraging or ResearchBranch.Hunting or ResearchBranch.Preservation or ResearchBranch.Husbandry=>ResearchCategory.Food,ResearchBranch.Industry or ResearchBranch.Logistics or ResearchBranch.Woodwork or ResearchBranch.Textiles or ResearchBranch.Construction=>ResearchCategory.Crafts,_=>ResearchCategory.Society};
public int TreeTier=>Mathf.Max(0,treeTier);
/// <summary>
/// The primary id comes first, then the additional ones; blanks and duplicates are dropped, so a
/// definition with none yields an empty sequence.
/// </summary>
public System.Collections.Generic.IEnumerable<string>PrerequisiteIds=>new[]{prerequisiteId}.Concat(additionalPrerequisiteIds??System.Array.Empty<string>()).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct();
public bool CanStartInCurrentMode=>PrototypeAccess.CanUse(PrerequisiteMet);
/// <summary>
/// All over an empty sequence is true, so a definition without prerequisites always counts as met.
/// </summary>
public bool PrerequisiteMet=>PrerequisiteIds.All(SettlementResearch.Has);
public string ResearchId=>researchId;
/// <summary>
/// Only trapping and hunting_gear fill format arguments from the subsistence rules, passing each
/// rule value for false and then true; every other id uses the plain localized text.
/// </summary>
public string EffectDescription{get{var key="research."+researchId+"_effect";var w=SubsistenceSettingsAsset.Rules;return researchId switch{"trapping"=>TopDownActionRPG.Localization.GameLocalization.Format(key,w.HuntingHandlingMinutes(false),w.HuntingHandlingMinutes(true)),"hunting_gear"=>TopDownActionRPG.Localization.GameLocalization.Format(key,w.MeatYield(false),w.LeatherYield(false),w.MeatYield(true),w.LeatherYield(true)),_=>TopDownActionRPG.Localization.GameLocalization.Get(key)};}}public ItemAmount[]Costs=>costs;public float LaborMinutes=>Mathf.Max(1,laborMinutes);
/// <summary>
/// Leaves branch, tier, level and prerequisites untouched; ConfigureTree sets those.
/// </summary>
public void Configure(string id,ItemAmount[] inputs,float minutes){researchId=id;costs=inputs;laborMinutes=minutes;}
/// <summary>
/// The first prerequisite goes to prerequisiteId and the rest to the additional list; null or empty
/// input leaves both empty.
/// </summary>
public void ConfigureTree(ResearchBranch category,int tier,int level,params string[]prerequisites){branch=category;treeTier=tier;minimumLaborLevel=level;prerequisiteId=prerequisites?.FirstOrDefault()??string.Empty;additionalPrerequisiteIds=prerequisites?.Skip(1).ToArray()??System.Array.Empty<string>();}
}

public static class ResearchProgression{
 public const string Farming="basic_farming",Husbandry="animal_husbandry",Gardening="gardening",Woodwork="wood_processing",Furniture="furniture_making",FineWoodwork="fine_woodwork",Weaving="wool_weaving",Tailoring="fine_tailoring",HideWorking="hide_working",ResearchMethods="research_methods",PublicReading="public_reading";
 /// <summary>
 /// Goes through PrototypeAccess, so with the override every id reads as unlocked here, unlike
 /// SettlementResearch.Has.
 /// </summary>
 public static bool Unlocked(string id)=>PrototypeAccess.ResearchAvailable(id);
 /// <summary>
 /// Pumpkin and flax also need gardening; a null crop needs only farming.
 /// </summary>
 public static bool CanGrow(CropDefinition crop)=>Unlocked(Farming)&&(crop==null||(crop.CropId!="crop_pumpkin"&&crop.CropId!="crop_flax")||Unlocked(Gardening));
 /// <summary>
 /// Uses Has, so bonuses need real completion; with research_methods done, research work runs at
 /// 1.15 times.
 /// </summary>
 public static float LaborMultiplier(VillageWorkType type)=>type switch{VillageWorkType.Research=>SettlementResearch.Has(ResearchMethods)?1.15f:1f,VillageWorkType.MakeFurniture=>SettlementResearch.Has(FineWoodwork)?1.2f:1f,VillageWorkType.MakeClothing=>SettlementResearch.Has(Tailoring)?1.2f:1f,_=>1f};
 /// <summary>
 /// Never below one day, so a baseline of 1 stays 1 with breeding researched.
 /// </summary>
 public static int BreedingDays(int baseline)=>System.Math.Max(1,baseline-(SettlementResearch.Has("animal_breeding")?1:0));
 /// <summary>
 /// The granted flag is set only inside the exchange callback, so a failed exchange or a missing
 /// seed item leaves it clear for a later call.
 /// </summary>
 public static void TryGrantSeeds(ItemInventory2D inventory){var state=SettlementResearch.State;if(state==null||state.starterSeedsGranted||!SettlementResearch.Has(Farming)||inventory==null)return;
  var seed=CropCatalog.Load()?.Find("crop_carrot")?.SeedItem;
  if(seed!=null)inventory.TryExchangeTransaction(System.Array.Empty<ItemAmount>(),new[]{new ItemAmount(seed,12)},()=>state.starterSeedsGranted=true);}
}

public sealed class ResearchWorkstation2D:MonoBehaviour,IInteractable2D
{
 /// <summary>
 /// A workstation with no PlacedBuilding2D component counts as operational.
 /// </summary>
 public bool IsReady=>isActiveAndEnabled && (GetComponent<PlacedBuilding2D>()?.IsOperational??true);
 public UnityEngine.Transform InteractionTransform=>transform;
 public int InteractionPriority=>24;
 public InteractionOption GetInteraction(PlayerInteractor2D interactor)=>new(TopDownActionRPG.Localization.GameLocalization.Get("research.books"),IsReady);
 /// <summary>
 /// The books interaction opens the production panel for this object's ProductionWorkstation2D.
 /// </summary>
 public bool TryInteract(PlayerInteractor2D interactor){if(!IsReady)return false;ProductionPanel2D.Open(GetComponent<ProductionWorkstation2D>());return true;}
}

[System.Serializable]
public sealed class ResearchProjectState
{
 public string researchId;
 public float requiredMinutes,progressMinutes;
 public bool paused;
 /// <summary>
 /// Item ids and quantities taken when the project began, handed back by TryCancel.
 /// </summary>
 public System.Collections.Generic.List<CampaignItemState>paidInputs=new();
}

[System.Serializable]
public sealed class SettlementResearchState
{
 /// <summary>
 /// Completed research ids; Normalize strips blanks and duplicates.
 /// </summary>
 public System.Collections.Generic.List<string>completed=new();
 public bool starterSeedsGranted;
 /// <summary>
 /// Null when no project is under way.
 /// </summary>
 public ResearchProjectState active;
}

public static class SettlementResearch
{
 public const string SeedSelection="seed_selection";
 public const string ImprovedHauling="improved_hauling";
 public const string BasicIronworking="basic_ironworking";
 public const string Publishing="publishing";
 public const string LiteraryStudies="literary_studies";
 public const string AcademicMethods="academic_methods";
 public const string AdvancedLogistics="advanced_logistics";
 /// <summary>
 /// Filled lazily by Definitions and cleared by Reset.
 /// </summary>
 static ResearchDefinition[] definitions;
 public static void MigrateLegacyIronworking(TopDownActionRPG.Campaign.CampaignState campaign)
 {
  // Any one sign counts: a furnace or blacksmith building, iron ingots in the stockpile, a
  // smelting queue or order holding a batch, or a completed build_furnace task.
  bool old=campaign?.placedBuildings!=null&&campaign.placedBuildings.Any(x=>x!=null&&(x.buildingId=="building_furnace"||x.buildingId=="building_blacksmith"))
   ||campaign?.stockpile!=null&&campaign.stockpile.Any(x=>x!=null&&x.itemId=="material_iron_ingot"&&x.quantity>0)
   ||campaign?.settlement?.productionQueues!=null&&campaign.settlement.productionQueues.Any(x=>x!=null&&(x.recipeId=="recipe_smelt_iron"||(x.orders!=null&&x.orders.Any(o=>o!=null&&o.recipeId=="recipe_smelt_iron"&&o.batch!=null))))
   ||campaign?.tasks!=null&&campaign.tasks.Any(x=>x!=null&&x.completed&&x.taskId=="build_furnace");
  if(!old)return;
  (campaign.research??=new SettlementResearchState()).completed??=new();
  // The Contains check keeps repeated migrations from adding the id twice.
  if(!campaign.research.completed.Contains(BasicIronworking))campaign.research.completed.Add(BasicIronworking);
 }
 /// <summary>
 /// Ordinal sort by id gives an order independent of asset load order.
 /// </summary>
 public static System.Collections.Generic.IReadOnlyList<ResearchDefinition>Definitions=>definitions??=ArtResources.LoadAll<ResearchDefinition>("Research").OrderBy(x=>x.ResearchId,System.StringComparer.Ordinal).ToArray();
 /// <summary>
 /// Clears the cache at subsystem registration so a new play session reloads definitions instead of
 /// reusing the last array.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]static void Reset(){definitions=null;}
 /// <summary>
 /// Creates research state on first access in an initialized session; returns null before that.
 /// </summary>
 public static SettlementResearchState State => CampaignSession.IsInitialized ? CampaignSession.State.research??=new() : null;
 /// <summary>
 /// Both reduce to a session being initialized, whatever the override says.
 /// </summary>
 public static bool NormallyAvailable=>CampaignSession.IsInitialized;public static bool Available=>CampaignSession.IsInitialized && PrototypeAccess.CanUse(NormallyAvailable);
 /// <summary>
 /// Scans every loaded workstation on each call.
 /// </summary>
 public static bool HasOperationalStudy=>UnityEngine.Object.FindObjectsByType<ResearchWorkstation2D>().Any(x=>x.IsReady);
 public static bool Has(string id){var s=State;return s!=null&&s.completed?.Contains(id)==true;}
 /// <summary>
 /// Bonus is 15% of the crop's maximum yield, rounded, at least 1; a maximum of 20 gives 3, and an
 /// unknown crop still gives 1.
 /// </summary>
 public static int HarvestBonus(string cropId)=>Has(SeedSelection)?Mathf.Max(1,Mathf.RoundToInt((CropCatalog.Load()?.Find(cropId)?.MaximumYield??0)*.15f)):0;
 /// <summary>
 /// Advanced logistics replaces the improved multiplier rather than stacking; baseline 4 with
 /// advanced gives 12, and baseline 0 is treated as 1.
 /// </summary>
 public static int HaulingCapacity(int baseline)=>Mathf.Max(1,baseline)*(Has(AdvancedLogistics)?3:Has(ImprovedHauling)?2:1);
 public static bool TryStart(ResearchDefinition definition,ItemInventory2D inventory)
 {
  // Rejects definitions outside the loaded list and ids already completed.
  var state=State;if(!Available||state==null||inventory==null||definition==null||!definition.CanStartInCurrentMode||!Definitions.Contains(definition)||Has(definition.ResearchId))return false;
  // Every cost must name an item with a positive quantity; an empty cost array passes.
  if(definition.Costs==null||definition.Costs.Any(x=>x.item==null||x.quantity<=0))return false;
  // The id is recorded and the campaign revision bumped only after the inventory exchange
  // succeeds.
  return inventory.TryExchange(definition.Costs,System.Array.Empty<ItemAmount>(),()=>{(state.completed??=new()).Add(definition.ResearchId);CampaignSession.State.revision++;});
 }
 public static bool TryCancel(ItemInventory2D inventory)
 {
  var s=State;if(s?.active==null||inventory==null)return false;
  var inputs=s.active.paidInputs.Select(x=>new ItemAmount(ResolveItem(x.itemId),x.quantity)).ToArray();
  // The refund aborts entirely if any paid item id cannot be resolved, leaving the project active.
  if(inputs.Any(x=>x.item==null))return false;
  // The project is cleared only once the refund lands in the inventory.
  return inventory.TryExchange(System.Array.Empty<ItemAmount>(),inputs,()=>{s.active=null;CampaignSession.State.revision++;});
 }
 /// <summary>
 /// Lookup order is campaign items, then items named in research costs, then the production
 /// catalog; null if none match.
 /// </summary>
 static ItemDefinition ResolveItem(string id)=>CampaignSession.FindItemDefinition(id)??Definitions.SelectMany(x=>x.Costs).Select(x=>x.item).FirstOrDefault(x=>x!=null&&x.ItemId==id)??ProductionCatalog.Load()?.FindItem(id);
 public static void Normalize(SettlementResearchState state)
 {
  state.completed=(state.completed??new()).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().ToList();
  var contract=state.active;if(contract==null)return;
  contract.paidInputs??=new();
  // A contract with neither id nor inputs is dropped.
  if(string.IsNullOrWhiteSpace(contract.researchId)&&contract.paidInputs.Count==0){state.active=null;return;}
  // A known, uncompleted project with valid paid inputs is completed outright and cleared.
  if(!state.completed.Contains(contract.researchId)&&Definitions.Any(d=>d.ResearchId==contract.researchId)&&contract.paidInputs.Count>0&&contract.paidInputs.All(p=>p!=null&&!string.IsNullOrEmpty(p.itemId)&&p.quantity>0)){state.completed.Add(contract.researchId);state.active=null;return;}
  // A missing or invalid duration resets to 600 minutes and pauses the project.
  if(!float.IsFinite(contract.requiredMinutes)||contract.requiredMinutes<=0){contract.requiredMinutes=600f;contract.paused=true;}
  // Progress is held within the duration: 700 of 600 becomes 600, and NaN becomes 0.
  contract.progressMinutes=float.IsFinite(contract.progressMinutes)
   ?Mathf.Clamp(contract.progressMinutes,0f,contract.requiredMinutes)
   :0f;
  // A project whose id is already completed stays paused.
  if(state.completed.Contains(contract.researchId))contract.paused=true;
 }
}
}
