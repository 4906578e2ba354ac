/*
 * Tracks a village household's living standard and its daily lunch. HouseholdLiving fills each
 * day's record with housing, heat, clothing and furniture flags and gates labor roles by research.
 * It also moves a household up a level once its home is intact and the recorded days qualify,
 * bumps the campaign revision and asks for an autosave, and builds the checklist text.
 * HouseholdLunch seeds each day's lunch from a deterministic hash of household id and day, picks
 * who gets a portion, and moves each resident from portion to delivered to eaten. The serializable
 * classes hold that lunch and supply state, and Normalize repairs it after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.UI;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public static class HouseholdLiving
    {
        public const string FurnitureItemId = "goods_household_furniture";

        /// <summary>
        /// One furniture piece per three members, rounded up: 4 members give (4 + 2) / 3 = 2, 3
        /// give 1, and an empty household needs 0.
        /// </summary>
        public static int FurnitureRequired(VillageHouseholdState h) => (h.memberIds.Count + 2) / 3;

        /// <summary>
        /// Counts shortfall only once SupplyLevel reaches 3, and treats carried furniture as
        /// already covering the need, so 5 members (need 2) with 1 stored and 1 carried need 0
        /// more.
        /// </summary>
        public static int FurnitureNeeded(VillageHouseholdState h) =>
            h.living.SupplyLevel >= 3
                ? Math.Max(0, FurnitureRequired(h) - h.supplies.furniture - h.supplies.carriedFurniture)
                : 0;

        public static void Observe(VillageHouseholdState h, int day, bool habitable)
        {
            // Gets the record for this day from the rules and sets its flags below; heat counts
            // only when fuel was recorded for this same day and fully paid.
            var d = HouseholdLivingRules.Day(
                h.living,
                day,
                FamilyFoodBudget.Required(h, day),
                h.memberIds.Count);
            d.housed = habitable && HouseholdSupplies.AtHome(h);
            d.heated = h.supplies.fuelDay == day && h.supplies.fuelPaid >= h.supplies.fuelRequired;
            d.clothed = HouseholdClothing.Covered(h, day) >= h.memberIds.Count;
            // Furniture only counts when the household is housed, so a stocked but unreachable
            // home leaves the day unfurnished.
            d.furnished = d.housed && h.supplies.furniture >= FurnitureRequired(h);
        }

        public static int RequiredLevel(VillageLaborRole role) =>
            role == VillageLaborRole.Blacksmith ? 1 : 1;

        public static bool Eligible(VillagerBrain2D worker, VillageLaborRole role) =>
            PrototypeAccess.CanUse(NormallyEligible(worker, role));

        public static bool NormallyEligible(VillagerBrain2D worker, VillageLaborRole role)
        {
            // Farmer and Shepherd roles are closed until their research is done, but only while a
            // campaign session is running; without one this check is skipped.
            if (CampaignSession.IsInitialized &&
                ((role == VillageLaborRole.Farmer && !SettlementResearch.Has("basic_farming")) ||
                 (role == VillageLaborRole.Shepherd && !SettlementResearch.Has("animal_husbandry")))) return false;
            if (RequiredLevel(role) == 1 || !CampaignSession.IsInitialized) return true;
            string id = worker?.GetComponent<VillageResident2D>()?.ResidentId;
            var pop = CampaignSession.State.villagePopulation;
            if (pop.legacyProfessionUntilDay >= CampaignSession.Settlement.day &&
                pop.legacyProfessionResidents.Contains(id + ":" + role)) return true;
            var h = VillageHouseholds.FindMember(id);
            return h != null && h.living.level >= RequiredLevel(role);
        }

        public static void Migrate(CampaignState state)
        {
            if (state?.villagePopulation == null) return;
            var p = state.villagePopulation;
            p.legacyProfessionUntilDay = (state.settlement?.day ?? 1) + 32;
            p.legacyProfessionResidents = (p.residents ?? new List<VillageResidentState>())
                .Where(r => r != null && (r.laborRole == "Blacksmith" || r.laborRole == "Scholar"))
                .Select(r => r.residentId + ":" + r.laborRole).Distinct().ToList();
            foreach (var h in p.households ?? new List<VillageHouseholdState>())
            {
                h.living ??= new HouseholdLivingState();
                // Marks the previous day as evaluated (never below 0), so the first evaluation
                // after migration starts from the current day.
                h.living.lastEvaluatedDay = Math.Max(0, (state.settlement?.day ?? 1) - 1);
            }
        }

        public static bool CanUpgrade(VillageHouseholdState h)
        {
            // Level 4 is the cap, and an empty household cannot upgrade.
            if (h == null || h.memberIds.Count == 0 || h.living.level >= 4) return false;
            var home = SettlementSceneIndex.FindBuilding(h.homeBuildingInstanceId);
            var defense = home == null ? null : home.GetComponent<DefenseStructure2D>();
            // The home must be found, operational and not destroyed; a home without a
            // DefenseStructure2D component passes the destroyed test.
            if (home == null || !home.IsOperational || defense?.IsDestroyed == true) return false;
            // Readiness is checked against the history ending yesterday, the same end day Details
            // uses.
            return HouseholdSupplies.AtHome(h) &&
                HouseholdLivingRules.UpgradeReady(h.living, CampaignSession.Settlement.day - 1);
        }

        public static bool TryUpgrade(VillageHouseholdState h)
        {
            if (!CanUpgrade(h)) return false;
            // The new level becomes the target, preparation stops and the shortage count restarts
            // at 0, so the household begins the new level with no shortage days.
            h.living.level++; h.living.prepareUpgrade = false; h.living.target = h.living.level; h.living.shortageDays = 0;
            // Worker eligibility is refreshed after the level change, if a workforce manager is
            // present in the scene.
            UnityEngine.Object.FindAnyObjectByType<VillageWorkforceManager2D>()?.RefreshGradeEligibility();
            CampaignSession.State.revision++;
            CampaignSaveController.RequestAutosave(0.75f);
            return true;
        }

        public static void SetPreparation(VillageHouseholdState h, bool value)
        {
            // Preparation can never be switched on at level 4; the target is reset to the current
            // supply level either way.
            h.living.prepareUpgrade = value && h.living.level < 4;
            h.living.target = h.living.SupplyLevel;
            CampaignSession.State.revision++;
            CampaignSaveController.RequestAutosave(0.75f);
        }

        /// <summary>
        /// The last value is the shortage days left before 4 is reached, clamped at 0; with 3
        /// shortage days it shows 1.
        /// </summary>
        public static string Summary(VillageHouseholdState h) => GameLocalization.Format("manual.summary", h.living.level, (int)Math.Round(VillageMood.Average(h.memberIds)), h.living.shortageDays, Math.Max(0, 4 - h.living.shortageDays));

        public static string Details(VillageHouseholdState h)
        {
            // Everything is judged on yesterday's record; today's entry is the list of days
            // matching that end day.
            int end = CampaignSession.Settlement.day - 1;
            var history = HouseholdLivingRules.History(h.living, end);
            var today = h.living.days.Where(d => d.day == end).ToArray();
            var rows = new List<string> { Summary(h), GameLocalization.Get("manual.current") };
            Check(GameLocalization.Get("manual.basic"), HouseholdLivingRules.FoodSupports(today, 1));
            if (h.living.level >= 2) Check(GameLocalization.Get("manual.clothing"), today.Length > 0 && today.All(d => d.clothed));
            // Diet at level 3 needs a full four-day history whose food supports level 3, and
            // furniture compares stored pieces only, not carried ones.
            if (h.living.level >= 3) { Check(GameLocalization.Get("graded.diet"), history.Length == 4 && HouseholdLivingRules.FoodSupports(history, 3)); Check(GameLocalization.Format("manual.furniture_stock", h.supplies.furniture, FurnitureRequired(h)), h.supplies.furniture >= FurnitureRequired(h)); }
            if (h.living.level >= 4) Check(GameLocalization.Get("graded.culture"), history.Sum(d => d.culture) > 0);
            rows.Add(GameLocalization.Get("graded.current_note"));
            if (h.living.level < 4)
            {
                rows.Add(GameLocalization.Format("manual.next", h.living.level + 1));
                // The next-level section appears only below level 4 and lists the history length,
                // readiness, and localized needs and rewards keyed by the next level number.
                Check(GameLocalization.Format("requirements.history", history.Length, 4), history.Length == 4);
                Check(GameLocalization.Format("manual.upgrade_current", h.living.level), HouseholdLivingRules.UpgradeReady(h.living, end));
                rows.Add(GameLocalization.Format("manual.future", h.living.level + 1, GameLocalization.Get("living.needs_" + (h.living.level + 1))));
                rows.Add(GameLocalization.Get("graded.reward_" + (h.living.level + 1)));
                rows.Add(GameLocalization.Get("manual.cost"));
            }
            return string.Join("\n", rows);
            // Local helper that appends one checklist row to rows, so every Check call adds its
            // line in call order.
            void Check(string text, bool met) => rows.Add(RequirementChecklist.Row(text, met));
        }
    }

    [Serializable] public sealed class HouseholdLunchState
    {
        /// <summary>
        /// Phase is clamped to 0–3 by Normalize; delivery and ground offers need phase 2 or higher.
        /// </summary>
        public int day, startMinute, preparationMinutes, phase;
        public float cookingMinutes, eatingUntil, companionUntil;
        public string targetId, recipeId;
        public int recipeFoodUnits;
        /// <summary>
        /// Resident id lists for the lunch stages: portioned, delivered and eaten; Normalize
        /// removes blanks and duplicates from each.
        /// </summary>
        public List<string> portions = new(), delivered = new(), eaten = new(), deferred = new();
        public List<HouseholdLunchServing> servings = new();
        public List<HouseholdMealReceipt> foodReceipts = new();
    }

    [Serializable] public sealed class HouseholdMealReceipt
    {
        public string residentId, itemId, family, recipeId;
        public int quality;
        public bool known;
    }

    [Serializable] public sealed class HouseholdLunchServing
    {
        public string residentId;
        public float until, x, y;
        public bool onGround;
    }

    [Serializable] public sealed class HouseholdLunchDish
    {
        public string residentId;
        public int day, state;
        public float x, y;

        public Vector2 Position => new(x, y);
    }

    public static class HouseholdLunch
    {
        /// <summary>
        /// FNV-1a style hash over the id's characters, with day and salt mixed into the starting
        /// value so each salt gives a separate stream for the same household and day; a null id
        /// hashes as empty.
        /// </summary>
        public static uint Hash(string id, int day, int salt = 0)
        {
            unchecked
            {
                uint h = 2166136261u ^ (uint)(day * 0x9e3779b1) ^ (uint)salt;
                foreach (var c in id ?? "") h = (h ^ c) * 16777619u;
                return h;
            }
        }

        public static void Normalize(VillageHouseholdState family)
        {
            // Repairs a loaded lunch: creates missing lists, drops entries with no resident id or
            // a non-finite end time, and clamps cooking to 0–90.
            var lunch = family.supplies.lunch ??= new();
            lunch.day = Math.Max(0, lunch.day);
            lunch.phase = Math.Clamp(lunch.phase, 0, 3);
            lunch.portions = Clean(lunch.portions);
            lunch.delivered = Clean(lunch.delivered);
            lunch.eaten = Clean(lunch.eaten);
            lunch.deferred = Clean(lunch.deferred);
            lunch.servings ??= new();
            lunch.servings.RemoveAll(s => s == null || string.IsNullOrEmpty(s.residentId) || !float.IsFinite(s.until));
            lunch.foodReceipts ??= new();
            lunch.foodReceipts.RemoveAll(r => r == null || string.IsNullOrEmpty(r.residentId));
            foreach (var serving in lunch.servings)
                if (!float.IsFinite(serving.x) || !float.IsFinite(serving.y))
                    serving.onGround = false;
            family.supplies.lunchDishes ??= new();
            // Dishes are always dropped, and a status left in a dish collecting or returning step
            // goes back to idle, so no dish errand resumes after this runs.
            family.supplies.lunchDishes.Clear();
            if (family.supplies.status is "life.collecting_dishes" or "life.returning_dishes")
                family.supplies.status = "household.delivery.idle";
            if (!float.IsFinite(lunch.cookingMinutes)) lunch.cookingMinutes = 0f;
            lunch.cookingMinutes = Mathf.Clamp(lunch.cookingMinutes, 0f, 90f);
            if (!float.IsFinite(lunch.eatingUntil)) lunch.eatingUntil = 0f;
            if (!float.IsFinite(lunch.companionUntil)) lunch.companionUntil = 0f;
        }

        static List<string> Clean(List<string> ids) => (ids ?? new()).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();

        public static HouseholdLunchState Today(VillageHouseholdState family, int day)
        {
            var s = family.supplies;
            // A new lunch is created only when the stored one belongs to another day; start is 540
            // plus 0–180 (540–720) and preparation 22–50, both fixed per household and day.
            if (s.lunch == null || s.lunch.day != day) s.lunch = new()
            {
                day = day,
                startMinute = 540 + (int)(Hash(family.householdId, day) % 181u),
                preparationMinutes = 22 + (int)(Hash(family.householdId, day, 13) % 29)
            };
            var lunch = s.lunch;
            TopDownActionRPG.Settlement.Governance.HouseholdCooking.Plan(family, lunch);
            // Portions go only to as many members as were served rations today, capped at the
            // member count, and to none if rations were for another day.
            int capable = s.rationDay == day ? Math.Min(family.memberIds.Count, s.rationServed) : 0;
            int start = family.memberIds.Count == 0 ? 0 : (int)(Hash(family.householdId, day, 31) % (uint)family.memberIds.Count);
            // Members are walked from a hash-chosen start and wrap around, so which members get
            // the limited portions changes from day to day; members who already have a portion are
            // skipped.
            for (int offset = 0; offset < capable; offset++)
            {
                string id = family.memberIds[(start + offset) % family.memberIds.Count];
                if (!lunch.portions.Contains(id) && lunch.portions.Count < capable)
                {
                    int index = lunch.portions.Count;
                    lunch.portions.Add(id);
                    var meals = family.living.days.FirstOrDefault(d => d.day == day)?.meals;
                    var receipt = meals?.FirstOrDefault(r => r.residentId == id);
                    int cursor = 0;
                    // With no receipt naming the resident, the portion index is matched against
                    // running meal amounts: amounts [2, 3] and index 3 skip the first meal (cursor
                    // becomes 2) and land in the second, since 3 < 2 + 3.
                    if (receipt == null && meals != null)
                        foreach (var candidate in meals)
                        {
                            if (index < cursor + candidate.amount) { receipt = candidate; break; }
                            cursor += candidate.amount;
                        }
                    lunch.foodReceipts.Add(new()
                    {
                        residentId = id,
                        itemId = receipt?.itemId,
                        family = receipt?.family,
                        known = receipt != null,
                        quality = receipt != null && receipt.hearty ? 3 : receipt != null && receipt.meat ? 2 :
                            receipt?.itemId == "meal_garden_plate" ? 1 : 0
                    });
                }
            }
            TopDownActionRPG.Settlement.Governance.HouseholdCooking.BindServings(family, lunch);
            return lunch;
        }

        public static bool Deliver(HouseholdLunchState meal, string id, float minute)
        {
            // Needs phase 2 or later and a portion not yet delivered; a duplicate call returns
            // false without changing anything.
            if (meal.phase < 2 || !meal.portions.Contains(id) || meal.delivered.Contains(id)) return false;
            meal.delivered.Add(id); meal.targetId = id;
            // Eating lasts 12 to 24 minutes from delivery, fixed per resident and day by the hash.
            meal.eatingUntil = minute + 12f + Hash(id, meal.day, 17) % 13;
            // An existing serving, such as one offered on the ground, is reused and taken off the
            // ground rather than duplicated.
            var serving = meal.servings.FirstOrDefault(s => s.residentId == id) ??
                          new HouseholdLunchServing { residentId = id };
            if (!meal.servings.Contains(serving)) meal.servings.Add(serving);
            serving.until = meal.eatingUntil;
            serving.onGround = false;
            return true;
        }

        public static HouseholdLunchServing GroundServing(HouseholdLunchState meal, string id)
        {
            return meal?.servings?.FirstOrDefault(s => s.residentId == id && s.onGround);
        }

        public static bool OfferOnGround(HouseholdLunchState meal, string id, Vector2 position)
        {
            // Only one ground offer per undelivered portion, and only at a finite position.
            if (meal.phase < 2 || !meal.portions.Contains(id) || meal.delivered.Contains(id) ||
                GroundServing(meal, id) != null || !float.IsFinite(position.x) || !float.IsFinite(position.y)) return false;
            meal.servings.Add(new HouseholdLunchServing { residentId = id, onGround = true, x = position.x, y = position.y });
            return true;
        }

        public static bool TakeOffered(HouseholdLunchState meal, string id, float minute)
        {
            if (GroundServing(meal, id) == null) return false;
            string previousTarget = meal.targetId;
            bool taken = Deliver(meal, id, minute);
            // Taking a ground offer delivers it but keeps the previous target, so the cook's
            // current delivery target is not redirected.
            if (previousTarget != id) meal.targetId = previousTarget;
            return taken;
        }

        public static float EatingUntil(HouseholdLunchState meal, string id)
        {
            // Uses the resident's own serving end time and falls back to the lunch-wide one set by
            // the latest delivery.
            return meal.servings?.FirstOrDefault(s => s.residentId == id)?.until ?? meal.eatingUntil;
        }
        public static bool Finish(HouseholdLunchState meal, string id)
        {
            if (!meal.delivered.Contains(id) || meal.eaten.Contains(id)) return false;
            meal.eaten.Add(id);
            if (CampaignSession.IsInitialized)
            {
                // The owning household is found by matching its lunch reference, so the mood
                // record is skipped when the lunch is not the household's current one.
                var family = VillageHouseholds.All.FirstOrDefault(h => h.supplies.lunch == meal);
                if (family != null) VillageMood.RecordMeal(family, meal, id);
            }
            return true;
        }
        /// <summary>
        /// An empty portion list never counts as complete.
        /// </summary>
        public static bool IsComplete(HouseholdLunchState meal) => meal.portions.Count > 0 && meal.portions.All(id => meal.eaten.Contains(id));
    }

    [Serializable] public sealed class HouseholdSupplyState
    {
        public int foundingHarvestCargo;
        public bool initialized;
        /// <summary>
        /// Each carried field holds goods in transit alongside its stored counterpart; furniture
        /// checks count carried pieces only when computing what is still needed.
        /// </summary>
        public int startsOnDay, water, wood, carriedWater, carriedWood, clothes, carriedClothes, clothingDay, furniture, carriedFurniture, drinks, carriedDrinks, books, carriedBooks, lastCultureDay,
            rationDay, rationServed, fuelDay, fuelRequired, fuelPaid, rationFoodPaid, prepaidRationDay, prepaidFoodPaid;
        public float fractionalFuel;
        public List<TopDownActionRPG.Food.FoodLot> food = new(), carriedFood = new();
        public List<HouseholdGarment> garments = new(), carriedGarments = new();
        public HouseholdLunchState lunch = new();
        public string storageHomeId;
        public float storageX, storageY;
        public List<HouseholdLunchDish> lunchDishes = new();
        public int returnedLunchDishes;
        /// <summary>
        /// Idle status default, the same value Normalize restores after an interrupted dish errand.
        /// </summary>
        public string status = "household.delivery.idle";
    }
}
