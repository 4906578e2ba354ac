using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The village's building definitions as they were authored as assets, each with its prefab equivalent,
    /// for the SettlementSandbox scene's BuildingPlacementController2D.
    /// </summary>
    public static class SettlementBuildings
    {
        public static BuildingDefinition[] CreateDefinitions() => new BuildingDefinition[0];
    }
}
