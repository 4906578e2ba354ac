using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    // What households physically hold (designs/settlement/households.md
    // "Household supplies"). Food is drawn from the communal storehouse at the
    // daily cycle and served per resident at this household's diet tier
    // (FamilyFoodBudget.ForResident).
    public static class HouseholdSupplies
    {
        // Food held by every household, in its pantry or being carried, regardless of
        // where anyone is standing.
        public static int TotalFood
        {
            get
            {
                // Zero until a session exists. Counts only unexpired units, at home and carried.
                return CampaignSession.IsInitialized
                    ? VillageHouseholds.All.Sum(
                        h => FoodCount(h.supplies.food) + FoodCount(h.supplies.carriedFood))
                    : 0;
            }
        }

        public static void Normalize(VillageHouseholdState home)
        {
            // Created first, because the Normalize calls below read these members.
            home.supplies ??= new HouseholdSupplyState();
            home.living ??= new HouseholdLivingState();
            HouseholdLivingRules.Normalize(home.living);
            var s = home.supplies;
            HouseholdClothing.Normalize(home);
            // Rebuilt as new lists; null becomes empty.
            s.food = Clean(s.food);
            s.carriedFood = Clean(s.carriedFood);
            s.drinks = Math.Max(0, s.drinks);
            s.books = Math.Max(0, s.books);
            s.carriedDrinks = Math.Max(0, s.carriedDrinks);
            s.carriedBooks = Math.Max(0, s.carriedBooks);
            s.furniture = Math.Max(0, s.furniture);
            s.carriedFurniture = Math.Max(0, s.carriedFurniture);
            s.water = Math.Max(0, s.water);
            s.wood = Math.Max(0, s.wood);
            s.carriedWater = Math.Max(0, s.carriedWater);
            s.carriedWood = Math.Max(0, s.carriedWood);
            HouseholdLunch.Normalize(home);
        }

        // Drops missing, empty or unnamed lots.
        static List<FoodLot> Clean(List<FoodLot> lots) =>
            (lots ?? new List<FoodLot>()).Where(l => l != null && l.quantity > 0 && !string.IsNullOrEmpty(l.itemId)).ToList();

        public static bool HasCargo(VillageHouseholdState h) =>
            h.supplies.carriedDrinks > 0 || h.supplies.carriedBooks > 0 ||
            h.supplies.carriedFurniture > 0 ||
            h.supplies.carriedFood.Count > 0 ||
            h.supplies.carriedWater > 0 || h.supplies.carriedWood > 0 ||
            h.supplies.carriedClothes > 0 ||
            h.supplies.carriedGarments.Count > 0;

        // Units of wholesome food in a lot list - what the family can eat.
        public static int FoodCount(IEnumerable<FoodLot> lots)
        {
            int total = 0;
            // Fast path for lists without an enumerator. Both branches count the same unexpired
            // units.
            if (lots is IReadOnlyList<FoodLot> asList)
            {
                for (int i = 0; i < asList.Count; i++)
                {
                    if (!FoodStorage.Expired(asList[i].expiresOnDay))
                        total += asList[i].quantity;
                }
            }
            else
            {
                foreach (var l in lots)
                {
                    if (!FoodStorage.Expired(l.expiresOnDay))
                        total += l.quantity;
                }
            }
            return total;
        }

        public static bool AtHome(VillageHouseholdState h) =>
            SettlementFoundingCamp.CampPantry(h) ||
            (!string.IsNullOrEmpty(h.homeBuildingInstanceId) &&
             h.supplies.storageHomeId == h.homeBuildingInstanceId);

        public static void Initialize(VillageHouseholdState h)
        {
            Normalize(h);
            var s = h.supplies;
            // Normalize runs on every call; the rest runs only once per household.
            if (s.initialized) return;
            s.initialized = true;
            // The camp keeps the pantry on the opening day, like its heating.
            s.startsOnDay = SettlementFoundingCamp.Active
                ? CampaignSession.Settlement.day
                : CampaignSession.Settlement.day + 1;
            s.storageHomeId = h.homeBuildingInstanceId;
            // A supper may already have been served tonight: adopt that night's
            // diners so the family does not eat twice in one evening.
            var dining = CampaignSession.State.dining;
            // lastSupplyDay 0 marks a household never supplied. Only such a household adopts
            // tonight's diners.
            if (h.lastSupplyDay == 0 && dining != null)
            {
                h.lastSupplyDay = dining.supperDay;
                h.suppliedMembers = h.memberIds.Count(id => dining.diners.Contains(id));
            }
        }

        // Lots that have gone bad are thrown away - food does not accumulate
        // forever. Returns how many units were lost.
        public static int RemoveSpoiled(VillageHouseholdState h)
        {
            int removed = 0;
            foreach (var lots in new[] { h.supplies.food, h.supplies.carriedFood })
            {
                // Sum before RemoveAll; in the other order the loss would always be 0.
                removed += lots.Where(l => FoodStorage.Expired(l.expiresOnDay)).Sum(l => l.quantity);
                lots.RemoveAll(l => FoodStorage.Expired(l.expiresOnDay));
            }
            return removed;
        }

        // Feeds up to `requested` residents from the household's own pantry, spending each
        // resident's day of wholesome food plus one cask of water. Returns how many were
        // actually fed - the shortfall is not papered over. Only runs at home.
        public static int Consume(VillageHouseholdState h, int requested)
        {
            return Consume(h, requested, out _, out _, CampaignSession.Settlement.day);
        }

        static int Consume(VillageHouseholdState h, int requested,
            out int hearty, out int foodPaid, int rationDay, int offset = 0)
        {
            hearty = foodPaid = 0;
            var s = h.supplies;
            // Away from home nothing is eaten and no meal is recorded.
            if (!AtHome(h)) return 0;
            // The day's provision mode: every meal served is recorded on it.
            var mode = HouseholdLivingRules.Day(h.living, rationDay,
                FamilyFoodBudget.Required(h, rationDay), h.memberIds.Count);
            var history = HouseholdDiet.History(h, rationDay);
            int moved = 0;
            int available = FoodCount(s.food);
            foreach (var residentId in h.memberIds.Skip(offset).Take(Math.Max(0, requested)))
            {
                // One day's food at this household's diet tier plus a cask of water.
                int needed = FamilyFoodBudget.ForResident(residentId, rationDay);
                // Stops at the first resident who cannot be fed. Residents later in memberIds go
                // unserved even if their own need would fit.
                if (s.water <= 0) break;
                if (available < needed) break;
                bool hadHeartyMeal = false;
                // Soonest-to-spoil lots first; lots that never spoil last.
                for (int meal = 0; meal < needed; meal++)
                {
                    // Re-sorted for every meal because quantities drop as meals are taken.
                    // expiresOnDay 0 sorts as int.MaxValue, so those lots go last.
                    var order = s.food.Where(l => l.quantity > 0 && !FoodStorage.Expired(l.expiresOnDay))
                        .OrderBy(l => l.expiresOnDay == 0 ? int.MaxValue : l.expiresOnDay).ToArray();
                    string itemId = HouseholdDiet.Choose(
                        order.Select(l => l.itemId), history, h.living.SupplyLevel);
                    // Takes from the soonest-to-spoil lot of the chosen item. Choose must return
                    // one of the offered ids, otherwise First throws.
                    order.First(l => l.itemId == itemId).quantity--;
                    available--;
                    foodPaid++;
                    var receipt = HouseholdDiet.Describe(itemId);
                    receipt.residentId = residentId;
                    mode.meals.Add(receipt);
                    history.Add(receipt);
                    // A resident counts once toward hearty if any of their meals was hearty.
                    hadHeartyMeal |= receipt.hearty;
                }
                // A cask of water per resident (design/settlement/households.md
                // "Household supplies").
                s.water--;
                moved++;
                if (hadHeartyMeal) hearty++;
            }
            // Emptied lots are dropped only after every resident is served, so lot references in
            // the sort stay valid.
            s.food.RemoveAll(l => l.quantity == 0);
            return moved;
        }

        // Settles every household for the new day at dawn: households needing care are
        // provisioned straight from the storehouse, then each day's ration is served.
        // Returns the food units paid for the day's rations.
        public static int SettleMorning(int day)
        {
            int moved = 0;
            foreach (var h in VillageHouseholds.All)
            {
                Initialize(h);
                // Yesterday is evaluated before today's mode is opened.
                HouseholdLivingRules.Evaluate(h.living, day - 1);
                // The new day's provision mode is opened here; serving only records on it.
                HouseholdLivingRules.Day(h.living, day,
                    FamilyFoodBudget.Required(h, day), h.memberIds.Count);
                HouseholdClothing.Equip(h, day);
                var s = h.supplies;
                if (VillagePopulation.Counts(h).NeedsCare)
                {
                    // The stockpile may be absent. Then nothing is drawn, but water is still
                    // topped up.
                    var stockpile = UnityEngine.Object.FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
                    // Only the wholesome shortfall against the day's requirement is requested,
                    // never less than 0.
                    int needed = Math.Max(0, FamilyFoodBudget.Required(h, day) - FoodCount(s.food));
                    var plan = HouseholdDiet.Plan(h, stockpile, needed);
                    if (stockpile != null && plan.Length > 0)
                        stockpile.TryExchangeTransaction(plan, System.Array.Empty<ItemAmount>(), () =>
                        {
                            s.food.AddRange(plan.Select(p =>
                                new FoodLot { itemId = p.item.ItemId, quantity = p.quantity, expiresOnDay = p.expiresOnDay }));
                            return true;
                        });
                    // Water is a cask each.
                    s.water = Math.Max(s.water, h.memberIds.Count);
                }
                EnsureDailyRation(h, day);
                // Includes food prepaid at last night's supper, not only food eaten this morning.
                moved += s.rationFoodPaid;
            }
            // Runs once, after every household has been settled.
            UnityEngine.Object.FindAnyObjectByType<VillageWorkforceManager2D>()?.RefreshGradeEligibility();
            return moved;
        }
        // The day's whole-household ration: residents not served by last night's supper
        // are fed from the pantry; with topUp, a later call fills the group up to its
        // full size. Returns residents served today.
        public static int EnsureDailyRation(VillageHouseholdState h, int day, bool topUp = false)
        {
            var s = h.supplies;
            if (s.rationDay != day)
            {
                // Supper only counts when it was last night. The Min guards against a household
                // that has shrunk since then.
                int previous = h.lastSupplyDay == day - 1
                    ? Math.Min(h.memberIds.Count, h.suppliedMembers) : 0;
                // A brand-new village's day 1 outside the camp: nobody held prepaid
                // food for today, so the whole household counts as served.
                s.rationServed = !SettlementFoundingCamp.Active
                    && day == 1 && CampaignSession.Settlement.lastUpkeepDay == 1
                    ? h.memberIds.Count : previous;
                // Residents served at last night's supper count with the food it
                // prepaid; a fully served household with nothing recorded counts
                // its whole need.
                s.rationFoodPaid = previous > 0
                    ? (s.prepaidRationDay == day ? s.prepaidFoodPaid
                        : FamilyFoodBudget.ForMembers(h, day, previous, 0)) : 0;
                // For example, a household served in full whose supper recorded no food paid (day
                // 1 outside the camp) books FamilyFoodBudget.Required instead of 0.
                if (s.rationServed == h.memberIds.Count && s.rationFoodPaid == 0)
                    s.rationFoodPaid = FamilyFoodBudget.Required(h, day);
                if (s.rationServed < h.memberIds.Count)
                {
                    // The offset skips the first rationServed members. Served residents are taken
                    // to be a prefix of memberIds in list order.
                    s.rationServed += Consume(h, h.memberIds.Count - s.rationServed,
                        out _, out int more, day, s.rationServed);
                    s.rationFoodPaid += more;
                }
                s.rationDay = day;
            }
            else if (topUp && s.rationServed < h.memberIds.Count)
            {
                int moved = Consume(h, h.memberIds.Count - s.rationServed,
                    out _, out int paid, day, s.rationServed);
                s.rationFoodPaid += paid;
                s.rationServed += moved;
                // If today's upkeep already ran, count the added food with it so
                // the shortage reflects what was eaten.
                var village = CampaignSession.Settlement;
                // Top-ups after upkeep are added to the day's consumption, clamped to what was
                // required, and the shortage flag is recomputed.
                if (village.lastUpkeepDay == day)
                {
                    village.lastFoodConsumed = Math.Min(
                        village.lastFoodRequired, village.lastFoodConsumed + paid);
                    village.foodShortageActive = village.lastFoodConsumed < village.lastFoodRequired;
                }
            }
            return s.rationServed;
        }

        // Dusk: everyone home gets supper, and tomorrow's ration is already paid. Idempotent
        // per day - set before the work, so a save mid-serving cannot serve twice.
        public static bool ServeSupper(int day)
        {
            var dining = CampaignSession.State.dining;
            // The day is marked before any household is served, so a second call for the same day,
            // or a save taken mid-serving, cannot serve twice.
            if (day <= dining.supperDay) return false;
            dining.supperDay = day;
            // Per night: the counts describe tonight's meal only.
            dining.mealsServed = dining.heartyMealsServed = 0;
            // Who sat down is per night too.
            dining.diners.Clear();
            foreach (var h in VillageHouseholds.All)
            {
                Initialize(h);
                // Supper pays tomorrow's ration: each resident's own need at that
                // day's tier.
                h.suppliedMembers = Consume(h, h.memberIds.Count, out int hearty, out int foodPaid,
                    day + 1);
                h.lastSupplyDay = day;
                h.supplies.prepaidRationDay = day + 1;
                h.supplies.prepaidFoodPaid = foodPaid;
                dining.heartyMealsServed += hearty;
                dining.mealsServed += h.suppliedMembers;
            }
            return true;
        }

        // Loads what the household lacks from the storehouse to carry home: food, firewood,
        // clothing, furniture, and at higher living levels drinks and books. All-or-nothing.
        public static bool Pickup(VillageHouseholdState h, ItemInventory2D stockpile)
        {
            // The carried fields are overwritten below, not added to, so loading is refused while
            // anything is still carried.
            if (HasCargo(h)) return false;
            var s = h.supplies;
            // Food up to the household's pantry target.
            var food = HouseholdDiet.Plan(h, stockpile, Math.Max(0,
                FamilyFoodBudget.PantryTarget(h, CampaignSession.Settlement.day) - FoodCount(s.food)));
            // Firewood for two days of heating, at least one unit a day.
            var wood = CampaignSession.FindItemDefinition("resource_wood");
            // FuelPerHome 3 with 2 wood held wants 2*3-2 = 4. It wants at least 2 in total even
            // when fuel per home is 0, and never more than the stockpile holds.
            int woodWanted = Math.Min(
                Math.Max(0, 2 * Math.Max(1, SettlementHeating.FuelPerHome(
                    CampaignSession.Settlement, CampaignSession.Settlement.day)) - s.wood),
                stockpile.GetCount(wood));
            var clothing = CampaignSession.FindItemDefinition("goods_basic_clothing");
            int clothesWanted = Math.Min(
                HouseholdClothing.Need(h, CampaignSession.Settlement.day), stockpile.GetCount(clothing));
            // Furniture as the home still needs it (HouseholdLiving.FurnitureNeeded).
            var furnitureItem = CampaignSession.FindItemDefinition("goods_household_furniture");
            int furnitureWanted = Math.Min(
                HouseholdLiving.FurnitureNeeded(h), stockpile.GetCount(furnitureItem));
            // Drinks and books are only wanted from supply level 4.
            var drinkItem = CampaignSession.FindItemDefinition("drink_strawberry_wine");
            var bookItem = CampaignSession.FindItemDefinition("goods_cultural_volume");
            int drinks = h.living.SupplyLevel < 4 ? 0 : Math.Min(
                Math.Max(0, 2 * ((h.memberIds.Count + 2) / 3) - s.drinks),
                stockpile.GetCount(drinkItem));
            int books = h.living.SupplyLevel < 4 ? 0 : Math.Min(
                Math.Max(0, 1 - s.books), stockpile.GetCount(bookItem));
            var amounts = food.ToList();
            if (drinks > 0) amounts.Add(new ItemAmount(drinkItem, drinks));
            if (books > 0) amounts.Add(new ItemAmount(bookItem, books));
            if (furnitureWanted > 0) amounts.Add(new ItemAmount(furnitureItem, furnitureWanted));
            if (clothesWanted > 0) amounts.Add(new ItemAmount(clothing, clothesWanted));
            if (woodWanted > 0) amounts.Add(new ItemAmount(wood, woodWanted));
            // Nothing to load: the stockpile is left untouched.
            if (amounts.Count == 0) return false;
            // The cargo is recorded only inside the callback, so a failed exchange leaves the
            // household unchanged. Water and garments are not loaded here.
            return stockpile.TryExchangeTransaction(amounts, Array.Empty<ItemAmount>(), () =>
            {
                s.carriedFood = food.Select(l => new FoodLot
                {
                    itemId = l.item.ItemId, quantity = l.quantity, expiresOnDay = l.expiresOnDay
                }).ToList();
                s.carriedDrinks = drinks;
                s.carriedBooks = books;
                s.carriedWood = woodWanted;
                s.carriedClothes = clothesWanted;
                s.carriedFurniture = furnitureWanted;
                return true;
            });
        }

        // Puts everything carried into the pantry at the given spot, which becomes the
        // household's storage.
        public static void Unload(VillageHouseholdState h, Vector2 position)
        {
            var s = h.supplies;
            s.drinks += s.carriedDrinks; s.books += s.carriedBooks;
            s.carriedDrinks = s.carriedBooks = 0;
            s.food.AddRange(s.carriedFood); s.carriedFood.Clear();
            s.furniture += s.carriedFurniture; s.carriedFurniture = 0;
            s.clothes += s.carriedClothes; s.carriedClothes = 0;
            s.garments.AddRange(s.carriedGarments); s.carriedGarments.Clear();
            s.wood += s.carriedWood; s.water += s.carriedWater;
            s.carriedWood = s.carriedWater = 0;
            // Becoming the home's storage is what makes AtHome true for non-camp households.
            s.storageHomeId = h.homeBuildingInstanceId;
            s.storageX = position.x; s.storageY = position.y;
            // Put new clothes on at once: the wear ladder measures from the day
            // they were worn, never the day they reached the pantry.
            HouseholdClothing.Equip(h, CampaignSession.Settlement.day);
        }

        // Dawn: sets each household's heating need in whole wood, carrying the fraction
        // over so none is lost to rounding; households at home burn their own wood for it.
        public static void SettleHeat(int day)
        {
            var village = CampaignSession.Settlement;
            var ordered = VillageHouseholds.All
                .Where(h => h.supplies.initialized && day >= h.supplies.startsOnDay).ToArray();
            if (ordered.Length == 0) return;
            // ToDictionary throws on a duplicate InstanceId, so operational housing ids must be
            // unique.
            var buildings = SettlementSceneIndex.Buildings
                .Where(b => b.IsOperational && b.HousingCapacity > 0)
                .ToDictionary(b => b.InstanceId);
            foreach (var h in ordered)
            {
                var s = h.supplies;
                // The need is set once per day. A later call the same day only burns toward the
                // unpaid remainder.
                if (day > s.fuelDay)
                {
                    float areaShare = buildings.TryGetValue(
                        h.homeBuildingInstanceId ?? "", out var building)
                        ? SettlementHeating.FuelPerHome(village, day) * building.HeatingMultiplier
                        : 0f;
                    // The fraction carries from day to day. For example, a share of 1.4 plus a
                    // carried 0.7 gives 2.1, so 2 is required and 0.1 carries on. Without a known
                    // home the share is 0, but the carried fraction still counts.
                    double fresh = (double)areaShare + s.fractionalFuel;
                    s.fuelRequired = (int)Math.Floor(fresh);
                    s.fractionalFuel = (float)(fresh - s.fuelRequired);
                    s.fuelDay = day;
                    s.fuelPaid = 0;
                }
                if (AtHome(h))
                {
                    int burned = Math.Min(s.wood, Math.Max(0, s.fuelRequired - s.fuelPaid));
                    s.wood -= burned;
                    s.fuelPaid += burned;
                }
            }
            // Only after every household has burned its wood: the day's culture
            // use and living conditions.
            foreach (var h in ordered)
            {
                HouseholdCulture.Consume(h, day);
                HouseholdLiving.Observe(h, day,
                    buildings.ContainsKey(h.homeBuildingInstanceId ?? ""));
            }
            var heat = village.heating;
            // Yesterday's streak carries on only if the last settle was yesterday and it ended
            // short. heat.required and heat.consumed still hold yesterday's totals here because
            // they are overwritten below.
            int unheatedDays = heat.lastDay == day - 1 && heat.required > heat.consumed
                ? heat.unheatedDays : 0;
            // Counts once per day, capped at 3. A repeat call on the same day keeps the count, and
            // the reset below can still clear it.
            if (day > heat.lastDay)
                heat.unheatedDays = Math.Min(3, unheatedDays + 1);
            heat.lastDay = day;
            heat.required = ordered.Sum(h => h.supplies.fuelRequired);
            heat.consumed = ordered.Sum(h => h.supplies.fuelPaid);
            // A fully heated day clears the streak, including the increment just made.
            if (heat.consumed >= heat.required) heat.unheatedDays = 0;
        }
    }
}
