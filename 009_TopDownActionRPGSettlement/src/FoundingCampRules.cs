/*
 * Holds the serializable save data for a camp's founding phase and the static rules that read and
 * update it. NewCampaign creates the starting state. ConstructionSpeed speeds up the first
 * cottages, storehouse and well until they exist or the camp is settled. Day and StableFood keep
 * and query one food receipt per day. These rules change the state object they are given, so
 * callers pass the same FoundingCampState instance to each call.
 */
using System.Collections.Generic;
using System.Linq;

namespace TopDownActionRPG.Settlement
{
    [System.Serializable]
    public sealed class FoundingDayReceipt
    {
        public int day;
        public int foodDelivered;
        public bool needsMet;
    }

    [System.Serializable]
    public sealed class FoundingCampState
    {
        public int version;
        public bool suppliesIssued;
        public bool anchorInitialized;
        public bool warehouseCommissioned;
        public bool settled;
        public bool invitationIssued;
        public bool openingConstructionFinished;
        public float x;
        public float y;
        public int waterRemaining;
        public int arrivalDay;
        public int shelterGraceUntilDay;
        public int peaceUntilDay;
        public List<FoundingDayReceipt> days = new List<FoundingDayReceipt>();
        public List<FoundingConstructionState> construction = new List<FoundingConstructionState>();
        public List<FoundingCargoState> cargo = new List<FoundingCargoState>();
    }

    [System.Serializable]
    public sealed class FoundingMaterialAmount
    {
        public string itemId;
        public int quantity;
    }

    [System.Serializable]
    public sealed class FoundingConstructionState
    {
        public string siteId;
        public List<FoundingMaterialAmount> delivered = new List<FoundingMaterialAmount>();
    }

    [System.Serializable]
    public sealed class FoundingCargoState
    {
        public string residentId;
        public string siteId;
        public string itemId;
        public int quantity;
        public float x, y;
    }

    public static class FoundingCampRules
    {
        public const int Population = 12;
        public const int Adults = 9;
        public const int Children = 3;
        /// <summary>
        /// Adults eat 2 and children 1, so this is 9 * 2 + 3 = 21 food per day.
        /// </summary>
        public const int DailyFood = Adults * 2 + Children;
        public const int OpeningConstructionSpeed = 4;
        /// <summary>
        /// Entries at the same index describe one family; the adult entries sum to Adults (9) and
        /// the child entries to Children (3).
        /// </summary>
        public static readonly int[] FamilyAdults = { 3, 2, 4 };
        public static readonly int[] FamilyChildren = { 1, 2, 0 };

        public static FoundingCampState NewCampaign()
        {
            // ConstructionSpeed boosts only version 1 states; every other field keeps its default,
            // with flags false and lists empty.
            return new FoundingCampState
            {
                version = 1,
                arrivalDay = 1,
                shelterGraceUntilDay = 3,
                peaceUntilDay = 7,
                waterRemaining = 36
            };
        }

        public static int InitialQuantity(string itemId)
        {
            switch (itemId)
            {
                case "resource_wood": return 48; case "resource_stone": return 24;
                case "ration_dried_meat": return 63;
                // One named seed per founder.
                case "seed_carrot": return Population;
                // Any item not listed, including a null id, starts at zero.
                default: return 0;
            }
        }

        public static int ConstructionSpeed(FoundingCampState state, string buildingId, int homes, int warehouses, int wells)
        {
            // Every building builds at normal speed for a missing state, a non-version-1 state, or
            // once openingConstructionFinished is set.
            if (state == null || state.version != 1 || state.openingConstructionFinished) return 1;

            // The flag is set on the first call after the camp is settled or after three homes,
            // one warehouse and one well exist, so this method stops giving the boost even if
            // buildings are later lost.
            if (state.settled || (homes >= 3 && warehouses >= 1 && wells >= 1))
            {
                state.openingConstructionFinished = true;
                return 1;
            }
            // Only a building type still below its quota gets speed 4; for example, a cottage with
            // homes = 2 gets 4, and with homes = 3 gets 1.
            if ((buildingId == "building_wooden_cottage" && homes < 3) ||
                (buildingId == "building_storehouse" && warehouses < 1) ||
                (buildingId == "building_well" && wells < 1)) return OpeningConstructionSpeed;
            return 1;
        }

        public static FoundingDayReceipt Day(FoundingCampState state, int day)
        {
            if (state.days == null) state.days = new List<FoundingDayReceipt>();
            // An existing receipt for the day is returned as is, so repeated calls share one entry
            // and days are not duplicated.
            var found = state.days.FirstOrDefault(d => d.day == day);
            if (found != null) return found;
            found = new FoundingDayReceipt { day = day };
            state.days.Add(found);
            return found;
        }

        public static bool StableFood(FoundingCampState state, int day, int dailyFood)
        {
            // Only the two days before day are checked, not day itself, and a missing receipt for
            // either makes the result false.
            var dayBefore = state.days?.FirstOrDefault(d => d.day == day - 2);
            var yesterday = state.days?.FirstOrDefault(d => d.day == day - 1);
            // The sum is widened to long before comparing; with dailyFood 21, deliveries of 20 and
            // 22 total 42 and pass.
            return dayBefore != null && dayBefore.needsMet && yesterday != null && yesterday.needsMet &&
                (long)dayBefore.foodDelivered + yesterday.foodDelivered >= 2L * dailyFood;
        }
    }
}
