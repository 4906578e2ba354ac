/*
 * Serializable food data saved with the campaign: FoodLot is one quantity of an item with its
 * expiry age day, and FoodStorageState holds the age clock, the last calendar day seen, today's
 * spoilage and the lot list.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Settlement.Production;

namespace TopDownActionRPG.Food
{
    [Serializable]
    public sealed class FoodLot
    {
        public string itemId;
        public int quantity;
        /// <summary>
        /// An expiry of 0 or less means the lot never expires.
        /// </summary>
        public int expiresOnDay;

        public FoodLot Copy()
        {
            return new FoodLot { itemId = itemId, quantity = quantity, expiresOnDay = expiresOnDay };
        }
    }

    [Serializable]
    public sealed class FoodStorageState
    {
        public int ageDay;
        public int lastCalendarDay;
        public int spoiledToday;
        public List<FoodLot> lots = new List<FoodLot>();
    }
}
