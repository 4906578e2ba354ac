/*
 * Declares the settlement melee orders, position kinds and target scopes, and in the combat
 * namespace the reward tiers, team battle outcomes and rigid weapon styles.
 */
using UnityEngine;
using TopDownActionRPG.Items;
using TopDownActionRPG.Loot;
using TopDownActionRPG.Combat.Commands;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Combat.Turns;

namespace TopDownActionRPG.Settlement
{
    public enum SettlementMeleeOrder { Engage, Hold, Move, Retreat, Formation, Withdraw }
    public enum MeleePositionKind { None, Contact, Waiting }
    public enum MeleeTargetScope { None, InReach, AheadInReach, Any }
}

namespace TopDownActionRPG.Combat
{
    public enum EnemyCombatRewardTier { Regular, Elite, Warlord }
    /// <summary>
    /// InProgress is value 0, the default.
    /// </summary>
    public enum TeamBattleOutcome { InProgress, AlliesWon, EnemiesWon, Draw }
    public enum RigidWeaponStyle { SwordShield, TwoHandSword, Spear }
}
