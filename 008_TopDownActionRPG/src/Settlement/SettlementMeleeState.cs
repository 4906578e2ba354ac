/*
 * Defines the saved data for a settlement battle: an enemy deployment record, each fighter's
 * serialized participant entry, and the overall battle state stored on the campaign. `Normalize`
 * runs on that state: it creates missing lists, then throws `InvalidDataException` on any invalid
 * preparation, participant or turn data instead of repairing it. An empty turn save left in a
 * non-turn battle is dropped. For a turn battle, each restored turn unit's id must index a
 * participant of the same team. Finally every roster unit's `inLocalCombat` flag is recomputed
 * from `Owns`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Combat.Turns;

namespace TopDownActionRPG.Settlement
{
    public sealed class SettlementEnemyDeployment
    {
        public GameObject Source;
        public int Wave;
        public RigidWeaponStyle Style;
        public float MaximumHealth, Speed, Damage;
        public int Experience = 5;
    }

    [Serializable]
    public sealed class SettlementMeleeParticipant
    {
        /// <summary>
        /// When `unitId` is set, `Normalize` requires it to equal `id` and the team to be 0.
        /// </summary>
        public string id, unitId;
        /// <summary>0 = defender, 1 = attacker.</summary>
        public int team;
        public int wave;
        /// <summary>0-2 healthy rounds remaining after a battlefield sweep.</summary>
        public int sweepRecoveryRounds;
        public bool escaped;
        public SettlementMeleeOrder order;
        public Vector2 destination, orderFacing, engagementCenter;
        public float engagementRadius;
        public RigidWeaponStyle style;
        public float maximumHealth, speed, damage;
        public int experienceReward = 5;
        /// <summary>
        /// Must be present with a finite position and health, or the save is rejected.
        /// </summary>
        public RigidMeleeSnapshot combat;
        public CampaignUnitState visual;
        public float armorMultiplier = 1;

    }

    [Serializable]
    public sealed class SettlementMeleeState
    {
        public string encounterId;
        public bool active, diagnostic, fromSiege, resolved, victory, commandOnly, disbandRequested, raiding, awayBattle, externalResultOwner;
        public bool turnBased, preparing;
        /// <summary>
        /// Must be finite and not negative; `preparing` may not be combined with `commandOnly`,
        /// `awayBattle` or `turnBased`.
        /// </summary>
        public float preparationSeconds;
        public Vector2 turnOrigin;
        public float turnCellSize = 1;
        /// <summary>
        /// Turn units refer to participants by list index, so participant order must stay stable
        /// while this is set.
        /// </summary>
        public TurnBattleSave turns;
        public int raidGoodsLost;
        public bool rallyFormation;
        public int wave;
        public Vector2 rallyPoint, rallyFacing = Vector2.right, retreatPoint;
        public List<string> mobilizingUnitIds = new List<string>();
        public float previousClockScale = 1;
        public List<SettlementMeleeParticipant> participants = new List<SettlementMeleeParticipant>();

        /// <summary>
        /// True only for a defender whose unit id matches, in an active non-diagnostic battle.
        /// </summary>
        public bool Owns(string id) => active && !diagnostic && !string.IsNullOrEmpty(id)
            && participants.Any(p => p.team == 0 && p.unitId == id);

        public static void Normalize(CampaignState campaign)
        {
            // A campaign with no battle state gets a fresh, inactive one.
            var melee = campaign.settlementMelee ?? (campaign.settlementMelee = new SettlementMeleeState());
            melee.participants ??= new List<SettlementMeleeParticipant>();
            if (!float.IsFinite(melee.preparationSeconds) || melee.preparationSeconds < 0 || melee.preparing && (melee.commandOnly || melee.awayBattle || melee.turnBased))
                throw new InvalidDataException("Invalid village battle preparation");
            melee.mobilizingUnitIds ??= new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // More than 128 participants makes the save invalid.
            bool valid = melee.participants.Count <= 128;
            // Any single bad participant, duplicate id, or defender whose unit is missing from the
            // campaign in an active battle invalidates the whole save.
            foreach (var p in melee.participants)
                if (p == null || p.sweepRecoveryRounds < 0 || p.sweepRecoveryRounds > 2 || string.IsNullOrEmpty(p.id) || !seen.Add(p.id) || p.combat == null || !float.IsFinite(p.combat.position.x) || !float.IsFinite(p.combat.position.y) || !float.IsFinite(p.combat.health) || !float.IsFinite(p.maximumHealth) || p.maximumHealth <= 0 || !float.IsFinite(p.speed) || p.speed <= 0 || !float.IsFinite(p.damage) || p.damage <= 0 || !float.IsFinite(p.armorMultiplier) || p.team < 0 || p.team > 1 || !float.IsFinite(p.engagementRadius) || p.engagementRadius < 0 || !float.IsFinite(p.engagementCenter.x) || !float.IsFinite(p.engagementCenter.y) || (!string.IsNullOrEmpty(p.unitId) && (p.id != p.unitId || p.team != 0) || melee.active && !melee.diagnostic && p.team == 0 && campaign.FindUnit(p.unitId) == null)) valid = false;
            if (!valid) throw new InvalidDataException("Invalid saved settlement encounter; refusing to discard participants or equipment.");
            // A default-shaped turn save (0×0, round 0, no units) in a non-turn battle is treated
            // as no turn battle at all.
            if (!melee.turnBased && melee.turns is { width: 0, height: 0, round: 0 } && (melee.turns.units?.Count ?? 0) == 0) melee.turns = null;
            if (melee.turns != null)
            {
                if (melee.commandOnly || !melee.turnBased || !float.IsFinite(melee.turnCellSize) || melee.turnCellSize <= 0
                    || !float.IsFinite(melee.turnOrigin.x) || !float.IsFinite(melee.turnOrigin.y))
                    throw new InvalidDataException("Invalid turn encounter boundary");
                // Restores the turn battle only to check that each unit's id is a valid
                // participant index with a matching team.
                var turnBattle = TurnBattle.Restore(melee.turns);
                foreach (var unit in turnBattle.Units)
                    if (unit.Id < 0 || unit.Id >= melee.participants.Count || unit.Team != melee.participants[unit.Id].team)
                        throw new InvalidDataException("Turn participant identity changed");
            }
            // A null roster is treated as empty; flags are set both on and off, so stale combat
            // markers are cleared.
            foreach (var u in campaign.roster ?? new List<CampaignUnitState>()) u.inLocalCombat = melee.Owns(u.unitId);
        }
    }
}
