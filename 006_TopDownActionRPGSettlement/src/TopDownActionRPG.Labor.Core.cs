/*
 * Turns a village's workers, actions per worker, supply and technology multipliers and a carried
 * fraction into a whole number of work units for one day, plus a new fraction for the next day.
 * DailyWorkBudget has a private constructor, so Calculate is the only way to create one. The
 * caller passes the returned Remainder back in on the next day. The enums below are the stored
 * codes for resource orders, labor roles, work categories and work types.
 */
using System;

#region DailyWorkBudget
namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// 确定性的每日劳动结算结果。
    /// 这是一点核心逻辑，用来统一计算整个村子一天可完成多少件与建筑和资源有关的工作。
    /// 游戏画面不会直接计算各种劳动公式，而是读取这个结果来完成真正的工作。
    /// </summary>
    public readonly struct DailyWorkBudget
    {
        /// <summary>今天可完成的固定工作数量，这部分实际完成的工作件数不会四舍五入。</summary>
        public int Quota { get; }
        /// <summary>带入次日的零头，将来可以和第二天的产出累计后再继续正常结算。</summary>
        public float Remainder { get; }

        private DailyWorkBudget(int quota, float remainder)
        {
            Quota = quota;
            Remainder = remainder;
        }

        /// <summary>
        /// NaN or infinity becomes 0, and any other value is clamped to just under 1 (1.5 becomes
        /// 0.999999), so a carried fraction can never add a whole unit on its own.
        /// </summary>
        public static float NormalizeRemainder(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Clamp(value, 0f, 1f - 0.000001f);

        public static DailyWorkBudget Calculate(int workers, int actionsPerWorker, float supplyMultiplier, float technologyMultiplier, float remainder, bool workAllowed)
        {
            remainder = NormalizeRemainder(remainder);
            // Any blocked or invalid input gives a zero quota but keeps the normalized remainder,
            // so the fraction survives a day with no work.
            if(!workAllowed || workers <= 0 || actionsPerWorker <= 0 || float.IsNaN(supplyMultiplier) || float.IsInfinity(supplyMultiplier) || float.IsNaN(technologyMultiplier) || float.IsInfinity(technologyMultiplier) || supplyMultiplier <= 0f || technologyMultiplier <= 0f)
                return new DailyWorkBudget(0, remainder);
            // Computed in double so the product cannot overflow int. Example: 3 workers × 2
            // actions × 1.5 × 1.0 + 0.4 = 9.4.
            double raw = (double)workers * actionsPerWorker * supplyMultiplier * technologyMultiplier + remainder;
            // Results at or above int.MaxValue saturate and drop the fraction.
            if(raw >= int.MaxValue)
                return new DailyWorkBudget(int.MaxValue, 0f);
            // The epsilon absorbs float error, so 8.9999999 becomes 9 rather than 8. For 9.4 the
            // quota is 9.
            int quota = (int)Math.Floor(raw + 0.000001);
            // For 9.4 this leaves 0.4. Math.Max stops a tiny negative value when the epsilon has
            // pushed the quota just above raw.
            return new DailyWorkBudget(quota, (float)Math.Max(0, raw - quota));
        }
    }
}
#endregion

#region ResourceWorkOrder
namespace TopDownActionRPG.Settlement
{
    /// <summary>资源工作命令。</summary>
    public enum ResourceWorkOrder { None = 0, Fell = 10, ClearVegetation = 20, Mine = 30, Gather = 40 }
}
#endregion

#region Village labor roles and work types
namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// 村民的劳动角色。这个枚举会作为存档字段保存，务必只能追加新角色，不要改变已有数字。
    /// </summary>
    public enum VillageLaborRole
    {
        Farmer = 0,
        Lumberjack = 1,
        Miner = 2,
        Blacksmith = 3,
        Builder = 4,
        Hauler = 5,
        Scholar = 6,
        Cook = 7,
        Shepherd = 8,
        Tailor = 9,
        Carpenter = 10,
        Gatherer = 11,
        Hunter = 12,
        Adventurer = 13,
        Warrior = 14,
        Healer = 15,
        Priest = 16,
        /// <summary>
        /// None is 17, not 0, so a default-initialized role reads as Farmer.
        /// </summary>
        None = 17,
    }

    /// <summary>劳动种类分组，规则可以只依赖稳定的劳动种类，而不是依赖角色。</summary>
    public enum VillageWorkCategory { Farming, Forestry, Mining, Production, Construction, Logistics, Research, FoodProcessing, Tending }

    /// <summary>
    /// 可持久保存的劳动指令。这个枚举会写入存档，只能添加指令种类，不能改变现有数字。
    /// </summary>
    public enum VillageWorkType
    {
        /// <summary>
        /// No member has the value 0, so default(VillageWorkType) matches no named work type.
        /// </summary>
        TillSoil = 5,
        Plant = 10,
        Water = 20,
        Harvest = 30,
        ChopWood = 40,
        PlantTree = 45,
        MineStone = 50,
        SmeltMetal = 60,              // 冶炼金属
        ForgeEquipment = 70,
        Build = 80,
        Haul = 90,
        Research = 100,
        Cook = 110,                 // 厨师：做饭
        SawWood = 120,              // 木工：把原木做成木材
        BurnCharcoal = 130,         // 炭匠：烧炭
        TendLivestock = 140,        // 牧羊人：放养/照看牲畜
        MakeClothing = 150,         // 裁缝：纺纱缝衣
        CollectSeeds = 160,         // 采集者：采集种子
        MakeFurniture = 170,        // 做家具
        VegetationClearing = 180,
        Guard = 190,
        Bonding = 200,
        BellRing = 210,
        Sanctuary = 220,
    }
}
#endregion
