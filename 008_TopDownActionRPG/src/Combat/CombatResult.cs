/*
 * Enumerates combat factions, damage and attack outcomes, and melee hit shapes.
 */
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    public enum CombatFaction { Neutral, Player, Enemy }
    public enum DamageResult { Ignored, Blocked, Damaged, Killed }
    public enum AttackOutcome { None, Miss, Hit, Blocked, Killed }
    public enum MeleeHitShape { Capsule, Box, Circle }
}
