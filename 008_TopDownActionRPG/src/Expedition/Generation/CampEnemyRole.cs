/*
 * Enumerates the roles an enemy can take within a generated camp.
 */
using UnityEngine;

namespace TopDownActionRPG.Expedition.Generation
{
    public enum CampEnemyRole
    {
        Guard,
        Patrol,
        CampActivity,
        Boss,
        LeaderRetainer
    }
}
