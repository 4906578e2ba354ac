/*
 * Defines a serializable item stack for initial inventories and the phase enums for world-map
 * caravans, bandit raids and bandit clearing missions.
 */
using System;
using Campaign=TopDownActionRPG.Campaign.CampaignState;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Items
{
    [Serializable]
    public struct InitialItemStack
    {
        public ItemDefinition item;
        /// <summary>
        /// The Min attribute keeps the value at 1 or more only in the Unity Inspector; assignments
        /// from code are not checked.
        /// </summary>
        [Min(1)] public int quantity;
    }
}

namespace TopDownActionRPG.WorldMap
{
    public enum WorldCaravanPhase
    {
        Inbound,
        Local,
        Returning,
        Complete,
        Lost
    }

    public enum BanditRaidPhase
    {
        Inbound,
        Arrived,
        Fighting,
        Resolved,
        Returning
    }

    public enum BanditClearingPhase
    {
        Departing,
        Outbound,
        Arrived,
        Fighting,
        Returning,
        Unloading,
        Completed
    }
}
