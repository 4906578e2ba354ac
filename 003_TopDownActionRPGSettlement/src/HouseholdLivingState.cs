/*
 * Tracks each household's living level from per-day diet and comfort records. Day creates or
 * updates the record for one day, and Evaluate walks every day not yet checked, testing it with
 * NeedsSatisfied. Four failed days in a row lower the level by one. Evaluate also prunes records
 * older than the four-day window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopDownActionRPG.Settlement {
    [Serializable] public sealed class HouseholdLivingState {
        public int level = 1; public int target = 1; public int qualifyingDays; public int shortageDays; public int lastEvaluatedDay;
        public int manualVersion;
        public bool prepareUpgrade;
        public int happiness = 50;
        /// <summary>
        /// Level plus one when an upgrade is being prepared, capped at 4; for example level 4 with
        /// prepareUpgrade gives 4.
        /// </summary>
        public int SupplyLevel => Math.Min(4,level+(prepareUpgrade?1:0));
        public List<HouseholdDietDay> days = new();
    }
    [Serializable] public sealed class HouseholdDietDay {
        public int day; public int required; public int childFoodCredits; public int people;
        public bool legacyFoodUnits; public int People=>people<=0?required:people; public bool housed; public bool heated; public bool clothed; public bool furnished; public int drinks; public int culture; public int Served=>meals.Sum(x=>x.amount);
        public List<HouseholdFoodReceipt> meals = new();
    }
    [Serializable] public sealed class HouseholdFoodReceipt {
        public string itemId; public string residentId; public string family; public int amount;
        public bool staple; public bool vegetable; public bool meat; public bool hearty;
    }
    public static class HouseholdLivingRules {
        public const int WindowDays=4, GraceDays=4;
        /// <summary>
        /// A record with manualVersion 0 is migrated only once: prepareUpgrade comes from the old
        /// target, the counters reset, and target is then always rebuilt from SupplyLevel.
        /// </summary>
        public static void Normalize(HouseholdLivingState s){s.level=Math.Clamp(s.level,1,4);if(s.manualVersion==0){s.prepareUpgrade=s.target>s.level;s.qualifyingDays=0;s.happiness=50;s.manualVersion=1;}s.target=s.SupplyLevel;s.happiness=Math.Clamp(s.happiness,0,100);s.days??=new();s.days.RemoveAll(d=>d==null||d.day<=0);foreach(var d in s.days){d.meals??=new();d.meals.RemoveAll(m=>m==null||m.amount<=0);}}
        /// <summary>
        /// Required and people only grow, so repeated calls for one day keep the largest head
        /// counts. Legacy records keep their stored required value.
        /// </summary>
        public static HouseholdDietDay Day(HouseholdLivingState s,int day,int members,int people=0){Normalize(s);var d=s.days.FirstOrDefault(x=>x.day==day);if(d==null){d=new HouseholdDietDay{day=day};s.days.Add(d);}if(!d.legacyFoodUnits)d.required=Math.Max(d.required,members);d.people=Math.Max(d.people,people);return d;}
        /// <summary>
        /// Covers the four days ending at endDay; endDay 10 gives days 7 to 10.
        /// </summary>
        public static HouseholdDietDay[] History(HouseholdLivingState s,int endDay)=>s.days.Where(d=>d.day>endDay-WindowDays&&d.day<=endDay).ToArray();
        /// <summary>
        /// Returns 1 unless the window holds exactly four records, then the highest level from 4
        /// down to 2 that they support.
        /// </summary>
        public static int Sustainable(HouseholdLivingState s,int endDay){var days=History(s,endDay);if(days.Length!=WindowDays)return 1;for(int l=4;l>=2;l--)if(Supports(days,l))return l;return 1;}
        /// <summary>
        /// For level 3 and above, with 16 servings required in total, two staple families must each
        /// supply at least 4, and so must meat and vegetables.
        /// </summary>
        public static bool FoodSupports(HouseholdDietDay[] days,int level){if(days.Length==0||days.Any(d=>d.required<=0||d.Served<d.required||!d.housed||!d.heated))return false;if(level<3)return true;int total=days.Sum(d=>d.required);var meals=days.SelectMany(d=>d.meals).ToArray();bool hearty=meals.Where(m=>m.staple).GroupBy(m=>m.family).Count(g=>g.Sum(m=>m.amount)*4>=total)>=2;bool protein=meals.Where(m=>m.meat).Sum(m=>m.amount)*4>=total&&meals.Where(m=>m.vegetable).Sum(m=>m.amount)*4>=total;return hearty&&protein;}
        /// <summary>
        /// Clothing is needed from level 2, furniture from level 3, and at least one culture point
        /// across the window at level 4.
        /// </summary>
        public static bool Supports(HouseholdDietDay[] days,int level){if(!FoodSupports(days,level))return false;if(level>=2&&!days.All(d=>d.clothed))return false;if(level>=3&&!days.All(d=>d.furnished))return false;return level<4||days.Sum(d=>d.culture)>=1;}
        /// <summary>
        /// With no record for the day, fedToday is false, so the day counts as a shortage.
        /// </summary>
        public static bool NeedsSatisfied(HouseholdLivingState s,int day){var today=s.days.Where(d=>d.day==day).ToArray();var window=History(s,day);var fedToday=FoodSupports(today,1);var warm=s.level<2||today.All(d=>d.clothed);var full=s.level<3||(window.Length==WindowDays&&FoodSupports(window,s.level)&&today.All(d=>d.furnished));return fedToday&&warm&&full&&(s.level<4||window.Sum(d=>d.culture)>=1);}
        public static bool UpgradeReady(HouseholdLivingState s,int endDay){var days=History(s,endDay);return s.level<4&&days.Length==WindowDays&&Supports(days,s.level);}
        /// <summary>
        /// Shortages are capped at GraceDays, and any good day resets them. Records at or before
        /// completedDay minus 4 are then dropped.
        /// </summary>
        public static void Evaluate(HouseholdLivingState s,int completedDay){Normalize(s);if(completedDay<=s.lastEvaluatedDay)return;for(int d=s.lastEvaluatedDay+1;d<=completedDay;d++){bool ok=NeedsSatisfied(s,d);s.shortageDays=ok?0:Math.Min(GraceDays,s.shortageDays+1);if(s.level>1&&s.shortageDays>=GraceDays){s.level=Math.Max(1,s.level-1);s.shortageDays=0;s.prepareUpgrade=false;}s.lastEvaluatedDay=d;}s.target=s.SupplyLevel;s.days.RemoveAll(d=>d.day<=completedDay-WindowDays);}
    }
}
