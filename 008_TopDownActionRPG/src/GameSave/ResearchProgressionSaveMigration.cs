/*
 * Grants research that an existing save already shows evidence of, such as placed buildings, farm
 * plots, pens holding sheep, stockpiled items or earlier research. Grants skip ids already
 * completed. Some rules also grant a prerequisite: furniture making adds wood processing, and wool
 * weaving adds animal husbandry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;

namespace TopDownActionRPG.GameSave
{
    public static class ResearchProgressionSaveMigration
    {
        public static void Migrate(CampaignState state)
        {
            if (state == null)
                return;
            state.research ??= new Settlement.SettlementResearchState();
            state.research.completed ??= new List<string>();
            // Any one sign is enough, and a null list counts as no evidence.
            if (HasBuilding("building_farm_plot") || state.settlement?.farmPlots?.Count > 0 ||
                HasItem("seed_carrot", "seed_radish", "seed_pumpkin", "resource_flax") ||
                state.research.completed.Contains("seed_selection"))
                Grant("basic_farming");
            if (state.livestock?.pens?.Any(p => p.sheep?.Count > 0) == true ||
                HasBuilding("building_pasture_gate", "building_pasture_sign", "building_chicken_coop",
                    "building_pasture_barn", "building_sheep_pen") ||
                HasItem("resource_wool", "food_milk", "food_eggs"))
                Grant("animal_husbandry");
            if (HasBuilding("building_sawmill") || HasItem("resource_wood_plank") ||
                state.research.completed.Contains("iron_tools"))
                Grant("wood_processing");
            if (HasBuilding("building_carpenter") || HasItem("goods_household_furniture") ||
                state.research.completed.Contains("village_hospitality"))
            {
                Grant("wood_processing");
                Grant("furniture_making");
            }
            if (HasItem("resource_wool", "goods_wool_clothing"))
            {
                Grant("animal_husbandry");
                Grant("wool_weaving");
            }

            void Grant(string id)
            {
                if (!state.research.completed.Contains(id))
                    state.research.completed.Add(id);
            }

            // True when any placed building matches any listed id. A missing building list gives
            // false.
            bool HasBuilding(params string[] ids)
            {
                return state.placedBuildings?.Any(f => f != null && ids.Contains(f.buildingId)) == true;
            }

            // Only stockpile lines with a positive quantity count as owning the item.
            bool HasItem(params string[] ids)
            {
                return state.stockpile?.Any(l => l != null && l.quantity > 0 && ids.Contains(l.itemId)) == true;
            }
        }
    }
}
