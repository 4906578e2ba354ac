using TopDownActionRPG.Localization;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Command-book texts, looked up in the current language on every read. Some entries are
    /// string.Format patterns: TooltipJobOutput takes the worker count, the daily quota and its
    /// unit; TooltipHaulerFormat the hauler count and the waiting piles; VillageWorkingFormat the
    /// worker count.
    /// </summary>
    public static class SettlementCommandTextCatalog
    {
        public static string VillageRoleHauler => GameLocalization.Get("village.hauler");
        public static string VillageWorkingFormat => GameLocalization.Get("village.working");
        public static string TooltipJobOutput => GameLocalization.Get("tooltip.job_output");
        public static string TooltipFarmTasks => GameLocalization.Get("tooltip.farm_tasks");
        public static string TooltipTrees => GameLocalization.Get("tooltip.trees");
        public static string TooltipMiningActions => GameLocalization.Get("tooltip.mining_actions");
        public static string TooltipHaulerFormat => GameLocalization.Get("tooltip.hauler_format");
        public static string TooltipNoFarmer => GameLocalization.Get("tooltip.no_farmer");
        public static string TooltipNoLumber => GameLocalization.Get("tooltip.no_lumber");
        public static string TooltipNoMiner => GameLocalization.Get("tooltip.no_miner");
        public static string TooltipNoHauler => GameLocalization.Get("tooltip.no_hauler");
        public static string TooltipNoBlacksmith => GameLocalization.Get("tooltip.no_blacksmith");
        public static string TooltipNoBuilder => GameLocalization.Get("tooltip.no_builder");
        public static string TooltipVillagerWork => GameLocalization.Get("tooltip.villager_work");
        public static string TooltipNoJobInfo => GameLocalization.Get("tooltip.no_job_info");
    }
}
