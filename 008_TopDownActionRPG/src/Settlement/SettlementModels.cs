/*
 * Defines settlement enums for building tools, immigrant groups, militia depot steps, seasons,
 * zones, road surfaces, soldier routes, work search results and villager activity.
 */
namespace TopDownActionRPG.Settlement
{
    public enum BuildingToolMode { Build, Demolish, Move }

    public enum ImmigrantGroupKind { Settlers, Farmers, Refugees, ReformedBandits }

    /// <summary>
    /// The issue steps (helmet, armor, weapons, ready) come first, then the return steps, where
    /// weapons go back before the helmet and armor come off.
    /// </summary>
    public enum MilitiaDepotStep
    {
        None,
        ToIssue,
        Helmet,
        Armor,
        Weapons,
        Ready,
        ToReturn,
        ReturnWeapons,
        RemoveHelmet,
        RemoveArmor,
        ReturnArmor
    }

    public enum SettlementSeason { Spring, Summer, Autumn, Winter }

    public enum SettlementZoneType { VillageBuild, Farmland, Forest, Quarry, Road, Protected }

    public enum VillageRoadSurface { None, Dirt, Stone }

    public enum VillageSoldierRouteKind { Patrol, Recovery }

    public enum VillageWorkSearchResult { Pending, NoWork, Claimed }

    public enum VillagerActivityState
    {
        Idle,
        Travelling,
        Working,
        Wandering,
        AmbientTravelling,
        AmbientWorking
    }
}
