/*
 * Tracks per-resident clothing wear, elite households' drink and book use, and balanced meal
 * selection for village households, and shows each occupied home's level above its building.
 * Clothing wear is charged lazily: Equip adds the days elapsed since clothingDay to assigned
 * garments and advances clothingDay. Remaining projects that pending wear, so the read-only
 * counters stay consistent between Equip calls. Meal planning feeds every chosen portion back into
 * its history before the next pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// An empty residentId marks an unassigned garment; wornDays holds only the wear already
    /// charged by Equip.
    /// </summary>
    [Serializable] public sealed class HouseholdGarment { public string residentId; public int wornDays; }
    /// <summary>Each member's own clothing has its own wear condition. Garments are
    /// replaced individually, so a spare garment covers one missing resident.</summary>
    public static class HouseholdClothing
    {
        public const string ItemId="goods_basic_clothing"; public const int WearDays=32;
        /// <summary>
        /// Repairs loaded state: negatives become zero and null or worn-out garments are dropped. A
        /// resident named twice keeps only the first garment, and carried garments lose any owner.
        /// </summary>
        public static void Normalize(VillageHouseholdState home)
        {
            var stock=home.supplies; stock.clothes=Math.Max(0,stock.clothes); stock.carriedClothes=Math.Max(0,stock.carriedClothes); stock.clothingDay=Math.Max(0,stock.clothingDay); stock.garments=Clean(stock.garments); stock.carriedGarments=Clean(stock.carriedGarments);
            var residents=new HashSet<string>(); foreach(var garment in stock.garments){ if(!string.IsNullOrEmpty(garment.residentId)&&!residents.Add(garment.residentId))garment.residentId=null;} foreach(var garment in stock.carriedGarments)garment.residentId=null;
        }
        /// <summary>
        /// The WearDays filter runs before clamping, so a garment with wornDays -5 survives as 0.
        /// </summary>
        private static List<HouseholdGarment> Clean(List<HouseholdGarment> garments)=>(garments??new List<HouseholdGarment>()).Where(g=>g!=null&&g.wornDays<WearDays).Select(g=>{g.wornDays=Math.Max(0,g.wornDays);return g;}).ToList();
        /// <summary>
        /// Assigned garments also lose the days not yet charged: wornDays 10, clothingDay 5 and day
        /// 12 give 32-10-7=15. Unassigned garments do not wear.
        /// </summary>
        public static int Remaining(HouseholdGarment g,HouseholdSupplyState s,int day)=>Math.Max(0,WearDays-g.wornDays-(!string.IsNullOrEmpty(g.residentId)&&s.clothingDay>0?Math.Max(0,day-s.clothingDay):0));
        public static int Covered(VillageHouseholdState h,int day)=>h.supplies.garments.Count(g=>h.memberIds.Contains(g.residentId)&&Remaining(g,h.supplies,day)>0);
        /// <summary>
        /// Counts unopened clothes plus usable garments not held by a current member, including
        /// garments still naming a departed resident.
        /// </summary>
        public static int Spare(VillageHouseholdState h,int day)=>h.supplies.clothes+h.supplies.garments.Count(g=>!h.memberIds.Contains(g.residentId)&&Remaining(g,h.supplies,day)>0);
        /// <summary>
        /// Need is zero below supply level 2; otherwise 5 members, 2 covered, 1 spare and 1 carried
        /// clothes need 1.
        /// </summary>
        public static int Need(VillageHouseholdState h,int day)=>h.living.SupplyLevel>=2?Math.Max(0,h.memberIds.Count-Covered(h,day)-Spare(h,day)-h.supplies.carriedClothes-h.supplies.carriedGarments.Count):0;
        public static void Equip(VillageHouseholdState h,int day)
        {
            // Wear is charged before owners are checked, so a departed resident's garment pays for
            // its last days before rejoining the spare pool. clothingDay never moves back, and
            // away from home wear is settled but nothing is assigned.
            var s=h.supplies; int elapsed=s.clothingDay>0?Math.Max(0,day-s.clothingDay):0; foreach(var g in s.garments){if(!string.IsNullOrEmpty(g.residentId))g.wornDays+=elapsed;if(!h.memberIds.Contains(g.residentId))g.residentId=null;} s.clothingDay=Math.Max(s.clothingDay,day); s.garments.RemoveAll(g=>g.wornDays>=WearDays); if(!HouseholdSupplies.AtHome(h))return;
            // An uncovered member gets the most worn spare, so older garments are used up first.
            foreach(var id in h.memberIds){bool covered=false;HouseholdGarment spare=null;foreach(var g in s.garments){if(g.residentId==id){covered=true;break;}if(string.IsNullOrEmpty(g.residentId) && (spare==null||g.wornDays>spare.wornDays))spare=g;}
                // An unopened item becomes a garment only when no spare exists; once clothes run
                // out, the remaining members in memberIds order stay uncovered.
                if(covered)continue; if(spare==null){if(s.clothes<=0)return;s.clothes--;spare=new HouseholdGarment();s.garments.Add(spare);} spare.residentId=id;}
        }
        /// <summary>
        /// Shows the fewest days left among covered garments, or 0 when none are covered.
        /// </summary>
        public static string Details(VillageHouseholdState h,int day)=>GameLocalization.Format("clothing.household",Covered(h,day),h.memberIds.Count,h.supplies.garments.Where(g=>h.memberIds.Contains(g.residentId)&&Remaining(g,h.supplies,day)>0).Select(g=>Remaining(g,h.supplies,day)).DefaultIfEmpty(0).Min(),Spare(h,day),h.supplies.carriedClothes+h.supplies.carriedGarments.Count);
    }
    /// <summary>Elite families choose both daily drink and culture at home.</summary>
    public static class HouseholdCulture
    {
        public const string ItemId="goods_cultural_volume";
        public static void Consume(VillageHouseholdState h,int day)
        {
            if(h.living.SupplyLevel<4||!HouseholdSupplies.AtHome(h)||h.memberIds.Count==0)return;
            var today=HouseholdLivingRules.Day(h.living,day,FamilyFoodBudget.Required(h,day),h.memberIds.Count); var stock=h.supplies;
            // Aims for one drink per three members, rounded up, less the drinks already logged
            // today: 5 members with 1 logged want (5+2)/3-1=1.
            int wanted=Math.Max(0,(h.memberIds.Count+2)/3-today.drinks); int used=Math.Min(stock.drinks,wanted); stock.drinks-=used; today.drinks+=used;
            // At most one book is read every four days; lastCultureDay 0 means none has been read
            // yet.
            if(stock.books>0 && (stock.lastCultureDay==0 || day-stock.lastCultureDay>=4)){stock.books--;today.culture++;stock.lastCultureDay=day;}
        }
    }
    /// <summary>Canonical diet contracts. Every eaten meal/ration records its exact roles.</summary>
    public static class HouseholdDiet
    {
        public static HouseholdFoodReceipt Describe(string id,int amount=1)
        {
            // The listed meals share a family with their base produce, so balancing treats them
            // alike; any other item is its own family.
            string family=id switch{"meal_vegetable_stew"=>"produce_carrot","meal_pumpkin_soup"=>"produce_pumpkin","meal_roasted_cauliflower"=>"produce_cabbage","meal_strawberry_preserve"=>"produce_radish",_=>id};
            bool staple=family is "produce_carrot" or "produce_pumpkin" or "produce_cabbage" or "produce_radish";
            return new HouseholdFoodReceipt{itemId=id,family=family,amount=amount,staple=staple,hearty=SettlementDining.IsMeal(TopDownActionRPG.Campaign.CampaignSession.FindItemDefinition(id)) || id=="food_cheese"||id=="food_smoked_game",vegetable=staple||id=="food_berries"||id=="ration_dried_vegetables"||id=="meal_garden_plate",meat=id=="food_wild_game"||id=="food_smoked_game"||id=="food_mutton"||id=="food_chicken"||id=="food_beef"||id=="food_pork"||id=="ration_dried_meat"};
        }
        /// <summary>
        /// Covers the four days ending at day, e.g. day 10 reads days 7 to 10.
        /// </summary>
        public static List<HouseholdFoodReceipt> History(VillageHouseholdState h,int day)=>h.living.days.Where(d=>d.day>day-4&&d.day<=day).SelectMany(d=>d.meals).Select(m=>new HouseholdFoodReceipt{itemId=m.itemId,family=m.family,amount=m.amount,staple=m.staple,meat=m.meat,vegetable=m.vegetable,hearty=m.hearty}).ToList();
        public static string Choose(IEnumerable<string> available,List<HouseholdFoodReceipt> history,int target){
            var candidates=available.Distinct().Select(id=>(id,food:Describe(id))).ToArray(); if(candidates.Length==0)return null; if(target<=1)return candidates[0].Item1;
            // Takes the two staple families eaten most in history, with ties broken by ordinal
            // name.
            var families=candidates.Where(x=>x.food.staple).Select(x=>x.food.family).Distinct().OrderByDescending(f=>history.Where(m=>m.family==f).Sum(m=>m.amount)).ThenBy(f=>f,StringComparer.Ordinal).Take(2).ToArray();
            // Lowest score wins. A family's score is its eaten amount over its share (6/16 at
            // target 3 and above, else 1/2). At target 3 and above, meat scores total meat over
            // 4/16. Everything else scores MaxValue, and ties keep candidate order. At target 3,
            // carrot history 3 scores 8 and meat history 1 scores 4, so meat wins.
            return candidates.OrderBy(x=>families.Contains(x.food.family)?history.Where(m=>m.family==x.food.family).Sum(m=>m.amount)/(target>=3?6.0/16.0:1.0/2.0):(target>=3&&x.food.meat)?history.Where(m=>m.meat).Sum(m=>m.amount)/(4.0/16.0):double.MaxValue).First().Item1;
        }
        /// <summary>Picks each portion in turn, balancing staple families and meat against recent
        /// meals and the food already stored at home.</summary>
        public static ItemAmount[] Plan(VillageHouseholdState h,ItemInventory2D stockpile,int requested){
            if(requested<=0)return Array.Empty<ItemAmount>();
            // Supply level 1 or below skips balancing.
            if(h.living.SupplyLevel<=1)return TopDownActionRPG.Food.FoodInventoryService.Plan(stockpile,requested,TopDownActionRPG.Food.FoodInventoryService.ResolveFoodItems(null));
            var candidates=TopDownActionRPG.Food.FoodInventoryService.Plan(stockpile,int.MaxValue,TopDownActionRPG.Food.FoodInventoryService.ResolveFoodItems(null)).ToList();
            // History runs to the day after the settlement's current day. Unexpired food stored at
            // home counts as eaten, steering picks toward what the household lacks.
            var history=History(h,TopDownActionRPG.Campaign.CampaignSession.Settlement.day+1); history.AddRange(h.supplies.food.Where(l=>!TopDownActionRPG.Food.FoodStorage.Expired(l.expiresOnDay)).Select(l=>Describe(l.itemId,l.quantity)));
            var selected=new List<ItemAmount>();
            while(requested-->0&&candidates.Count>0){string id=Choose(candidates.Select(l=>l.item.ItemId),history,h.living.SupplyLevel);int index=candidates.FindIndex(l=>l.item.ItemId==id);var lot=candidates[index];
                // Each pick joins history before the next choice, and its lot shrinks by one or is
                // removed; the supply level serves as the target.
                selected.Add(new ItemAmount(lot.item,1,lot.expiresOnDay));history.Add(Describe(id));if(lot.quantity==1)candidates.RemoveAt(index);else candidates[index]=new ItemAmount(lot.item,lot.quantity-1,lot.expiresOnDay);}
            // Merges single portions into one entry per item and expiry day.
            return selected.GroupBy(l=>(l.item,l.expiresOnDay)).Select(g=>new ItemAmount(g.Key.item,g.Sum(l=>l.quantity),g.Key.expiresOnDay)).ToArray();
        }
    }
    /// <summary>Renders each household's prosperity level as a small world-space marker
    /// above its home.</summary>
    public sealed class HouseholdLevelMarkers2D : UnityEngine.MonoBehaviour
    {
        private readonly System.Collections.Generic.Dictionary<string,TMPro.TextMeshPro> labels=new System.Collections.Generic.Dictionary<string,TMPro.TextMeshPro>();
        private float nextUpdate;
        private void Update()
        {
            // Polls twice a second on unscaled time, so markers still refresh at timeScale zero.
            if(UnityEngine.Time.unscaledTime<nextUpdate)return;nextUpdate=UnityEngine.Time.unscaledTime+0.5f;
            // Drops labels that were destroyed elsewhere or whose home no longer has an occupied
            // household.
            var homes=VillageHouseholds.All; foreach(var key in labels.Keys.ToArray())if(labels[key]==null||!homes.Any(h=>h.homeBuildingInstanceId==key&&h.memberIds.Count>0)){if(labels[key]!=null)Destroy(labels[key].gameObject);labels.Remove(key);}
            foreach(var home in SettlementSceneIndex.Buildings)
            {
                var state=homes.FirstOrDefault(h=>h.homeBuildingInstanceId==home.InstanceId&&h.memberIds.Count>0);if(state==null)continue;
                // Each label is built once per home, placed at the housing appearance's level
                // marker, or 1.2 units up when that component is absent.
                if(!labels.TryGetValue(home.InstanceId,out var label)){var go=new UnityEngine.GameObject("Household Level",typeof(TMPro.TextMeshPro));label=go.GetComponent<TMPro.TextMeshPro>();label.transform.SetParent(home.transform,false);label.transform.localPosition=home.GetComponent<TopDownActionRPG.Presentation.HousingAppearance2D>() is {} housing && housing != null ? (UnityEngine.Vector3)housing.LevelMarker : new UnityEngine.Vector3(0,1.2f,0);label.transform.localScale=UnityEngine.Vector3.one*0.12f;label.rectTransform.sizeDelta=new UnityEngine.Vector2(5,2.4f);TopDownActionRPG.Presentation.RuntimeFontService.Bind(label);label.fontSize=48;label.fontStyle=TMPro.FontStyles.Bold;label.textWrappingMode=TMPro.TextWrappingModes.NoWrap;label.overflowMode=TMPro.TextOverflowModes.Overflow;label.alignment=TMPro.TextAlignmentOptions.Center;label.sortingOrder=20000;label.outlineWidth=0.2f;labels.Add(home.InstanceId,label);}
                // The label turns orange while the household has shortage days.
                label.text=state.living.level.ToString();label.color=state.living.shortageDays>0?new UnityEngine.Color(1f,.6f,.25f):new UnityEngine.Color(1f,.95f,.7f);
            }
        }
    }
}
