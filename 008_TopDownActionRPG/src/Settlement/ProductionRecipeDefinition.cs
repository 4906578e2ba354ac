/*
 * Describes one production recipe: its inputs and outputs, labor time, priority, research gate,
 * process kind and allowed contributors. CreateBatch checks that the recipe is valid and copies it
 * into a ProductionBatch that names items by ItemId. Configure turns a single output with a
 * quantity above one into a recipe that produces one unit. It divides the labor and inputs by that
 * quantity and keeps the original quantity in legacyOutputQuantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement.Production;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
	[CreateAssetMenu(fileName = "ProductionRecipe", menuName = "Top-Down RPG/Settlement/Production Recipe")]
	/// <summary>Exact persistent contract for one labor-taking production act.</summary>
	public sealed class ProductionRecipeDefinition : ScriptableObject
	{
		[SerializeField, Range(1,4)] int minimumLaborLevel=1;
		[SerializeField] string recipeId;
		[SerializeField] string displayName;
		[SerializeField] string requiredResearchId;
		[SerializeField] VillageWorkType workType=VillageWorkType.Build;
		[SerializeField] ItemAmount[] inputs=Array.Empty<ItemAmount>();
		[SerializeField] ItemAmount[] outputs=Array.Empty<ItemAmount>();
		[SerializeField,Min(1f)] float laborMinutes=120f;
		[SerializeField] int workPriority=70;

		// Copied into every batch so started orders keep the revision they were
		// created with.
		[SerializeField,Min(1)] int revision=1;
		[SerializeField,Min(1)] int legacyOutputQuantity=1;
		[SerializeField] ProductionProcessKind processKind=ProductionProcessKind.ActiveWork;
		[SerializeField] WorkContributorKind contributors=WorkContributorKind.Villager;

		/// <summary>
		/// The clamp applies even if the stored value was set outside the inspector range.
		/// </summary>
		public int MinimumLaborLevel=>Mathf.Clamp(minimumLaborLevel,1,4);
		/// <summary>Research requirement. Empty means this is a base recipe.</summary>
		public string RequiredResearchId=>requiredResearchId;
		/// <summary>True when no research is required or the required research is done.</summary>
		public bool IsNaturallyUnlocked=>string.IsNullOrEmpty(RequiredResearchId)||SettlementResearch.Has(RequiredResearchId);
		public bool IsResearchUnlocked=>PrototypeAccess.CanUse(IsNaturallyUnlocked);
		public int LegacyOutputQuantity=>Mathf.Max(1,legacyOutputQuantity);
		public ProductionProcessKind ProcessKind=>processKind;
		public WorkContributorKind Contributors=>contributors;

		public ProductionBatch CreateBatch()
		{
			// Returns null instead of a batch for any of these: a blank id, anything other than
			// exactly one output of quantity 1, non-finite labor minutes, an undefined process
			// kind, ActiveWork with no contributors, or any input or output with a missing item, a
			// non-positive quantity or a blank ItemId. Only one-unit recipes, such as those
			// Configure produces, can create batches.
			if(string.IsNullOrWhiteSpace(recipeId)||Outputs.Count!=1||Outputs[0].quantity!=1||
			   float.IsNaN(laborMinutes)||float.IsInfinity(laborMinutes)||
			   !Enum.IsDefined(typeof(ProductionProcessKind),processKind)||
			   (processKind==ProductionProcessKind.ActiveWork&&contributors==WorkContributorKind.None)||
			   Inputs.Concat(Outputs).Any(x=>x.item==null||x.quantity<=0||string.IsNullOrWhiteSpace(x.item.ItemId))) return null;
			// Required time comes from LaborMinutes, so it is at least 1. Items are stored by
			// ItemId string, so the batch does not depend on the asset references.
			return new ProductionBatch{recipeRevision=Mathf.Max(1,revision),processKind=processKind,
				contributors=contributors,requiredMinutes=LaborMinutes,
				inputs=Inputs.Select(x=>new ProductionAmount(x.item.ItemId,x.quantity)).ToList(),
				outputs=Outputs.Select(x=>new ProductionAmount(x.item.ItemId,x.quantity)).ToList()};
		}
		public string RecipeId=>recipeId;
		public string DisplayName=>GameLocalization.TranslateSource(string.IsNullOrWhiteSpace(displayName)?name:displayName);
		public VillageWorkType WorkType=>workType;
		public IReadOnlyList<ItemAmount> Inputs=>inputs??Array.Empty<ItemAmount>();
		public IReadOnlyList<ItemAmount> Outputs=>outputs??Array.Empty<ItemAmount>();
		public float LaborMinutes=>Mathf.Max(1f,laborMinutes);
		public int WorkPriority=>workPriority;

		public void Configure(string stableId,string recipeDisplayName,VillageWorkType type,ItemAmount[] requiredItems,ItemAmount[] producedItems,float requiredLaborMinutes,int priority,ProductionProcessKind executionKind,WorkContributorKind allowedContributors)
		{
			recipeId=stableId??string.Empty;displayName=recipeDisplayName??string.Empty;workType=type;inputs=requiredItems??Array.Empty<ItemAmount>();
			outputs=producedItems??Array.Empty<ItemAmount>();laborMinutes=Mathf.Max(1f,requiredLaborMinutes);
			// Worked example: one output of quantity 4, 120 labor minutes and 10 iron as input.
			// The result is 30 minutes, ceil(10/4) = 3 iron and an output quantity of 1. The
			// Max(1, …) keeps small inputs from rounding down to 0.
			if(outputs.Length==1&&outputs[0].quantity>1){int count=outputs[0].quantity;
				// Taking the maximum keeps the largest quantity ever configured, not the latest
				// one.
				legacyOutputQuantity=Mathf.Max(legacyOutputQuantity,count);
				laborMinutes=Mathf.Max(1f,laborMinutes/count);
				// For ChopWood recipes, any resource_wood input is dropped entirely rather than
				// scaled.
				inputs=inputs.Where(x=>type!=VillageWorkType.ChopWood||x.item?.ItemId!="resource_wood")
					.Select(x=>new ItemAmount(x.item,Mathf.Max(1,Mathf.CeilToInt(x.quantity/(float)count)),0)).ToArray();
				outputs=new[]{new ItemAmount(outputs[0].item,1,0)};}
			workPriority=priority;
			processKind=executionKind;
			// Timed recipes always get no contributors, so CreateBatch's ActiveWork contributor
			// check never rejects them.
			contributors=executionKind==ProductionProcessKind.Timed?WorkContributorKind.None:allowedContributors;
		}

		/// <summary>
		/// Chooses the process kind from the work type. Build becomes Timed, and therefore gets no
		/// contributors; every other type becomes ActiveWork with villagers.
		/// </summary>
		public void Configure(string stableId,string recipeDisplayName,VillageWorkType type,ItemAmount[] requiredItems,ItemAmount[] producedItems,float requiredLaborMinutes,int priority)
		{
			Configure(stableId,recipeDisplayName,type,requiredItems,producedItems,requiredLaborMinutes,priority,
				type==VillageWorkType.Build?ProductionProcessKind.Timed:ProductionProcessKind.ActiveWork,
				WorkContributorKind.Villager);
		}
	}
}
