/*
 * Picks a recognized dish for a household's lunch from the meals logged for that day, then stamps
 * each serving with quality, recipe and family. Plan sets meal.recipeId and BindServings reads it,
 * so Plan should run first for the servings to reflect the current dish.
 */
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Campaign;

namespace TopDownActionRPG.Settlement.Governance
{
    public readonly struct Citizen
    {
        public readonly string Id, Family, Name;
        /// <summary>
        /// A null name falls back to the id.
        /// </summary>
        public Citizen(string id, string family, string name = null) { Id = id; Family = family; Name = name ?? id; }
    }
    public readonly struct CookingIngredient
    {
        public readonly string ItemId;
        public readonly int Amount;
        public CookingIngredient(string id, int amount) { ItemId = id; Amount = amount; }
    }

    public static class HouseholdCooking
    {
        // Once the meal has been cooked, the recognized dish and the servings
        // already bound to it are kept.
        public static void Plan(VillageHouseholdState family, HouseholdLunchState meal)
        {
            if (meal.phase > 0) return;
            var day = family.living.days.FirstOrDefault(d => d.day == meal.day)?.meals;
            int units = day?.Sum(r => r.amount) ?? 0;
            // The summed amount is the only change check, so a different mix of items with the
            // same total is not recognized again.
            if (units == meal.recipeFoodUnits) return;
            meal.recipeFoodUnits = units;
            var dish = day == null ? null : LordshipRules.Recognize(LordshipContent.Catalog, day.Select(r => new CookingIngredient(r.itemId, r.amount)));
            meal.recipeId = dish?.id;
        }
        public static RecipeDefinition Recipe(string id) => LordshipContent.Catalog.recipes.FirstOrDefault(r => r.id == id);
        public static void BindServings(VillageHouseholdState family, HouseholdLunchState meal)
        {
            var recipe = Recipe(meal.recipeId);
            var day = family.living.days.FirstOrDefault(d => d.day == meal.day)?.meals;
            foreach (var serving in meal.foodReceipts)
            {
                if (meal.phase > 0 && !string.IsNullOrEmpty(serving.recipeId)) continue;
                // A serving is matched to its source by resident first, and only then by item id.
                var source = day?.FirstOrDefault(r => r.residentId == serving.residentId) ?? day?.FirstOrDefault(r => r.itemId == serving.itemId);
                // Hearty gives 3, meat 2, the garden plate 1, anything else 0. For example, a meat
                // source under a recipe of quality 1 ends up at max(2, 1) = 2.
                int quality = source != null && source.hearty ? 3 : source != null && source.meat ? 2 : source?.itemId == "meal_garden_plate" ? 1 : 0;
                serving.quality = Mathf.Max(quality, recipe?.quality ?? 0);
                serving.recipeId = recipe?.id;
                // The recipe id takes precedence over the source's family, which takes precedence
                // over the value the serving already has.
                serving.family = recipe?.id ?? source?.family ?? serving.family;
            }
        }
    }
}
