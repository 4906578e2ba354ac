using System;
using System.Collections.Generic;

namespace TopDownActionRPG.Combat.Turns
{
    /// <summary>
    /// A turn battle as JsonUtility stores it in the campaign save: TurnBattle.Capture writes it and
    /// TurnBattle.Restore checks and reads it back.
    /// </summary>
    [Serializable]
    public sealed class TurnBattleSave
    {
        public int width, height, maximumRounds, round;
        public bool roundActive;
        /// <summary>Flat indices y * width + x.</summary>
        public List<int> walls = new List<int>();
        /// <summary>Ids still to act this round.</summary>
        public List<int> order = new List<int>();
        public List<TurnUnitSave> units = new List<TurnUnitSave>();
    }

    /// <summary>
    /// JsonUtility cannot keep a null or a nullable, so absent values travel as flags: hasShield,
    /// hasApproach, hasLastStep, and lastAction -1 for none.
    /// </summary>
    [Serializable]
    public sealed class TurnUnitSave
    {
        public int id, team, x, y, fx, fy, health, maximumHealth;
        public float armor;
        public int target, blocked, nextSweepRound, lastAction;
        public bool guardSpent, guarding, detouring, withdrawing, escaped;
        public int exitX, exitY;
        public bool hasApproach;
        public int approachX, approachY;
        public bool hasLastStep;
        public int lastX, lastY;
        public TurnGearSave weapon;
        public bool hasShield;
        public TurnGearSave shield;
    }

    [Serializable]
    public sealed class TurnGearSave
    {
        public string id, name;
        public GearKind kind;
        public int damage, speed, block;

        /// <summary>
        /// Null gear gives null; the unit's hasShield flag records that case.
        /// </summary>
        public static TurnGearSave Capture(TurnGear gear)
        {
            return gear == null ? null : new TurnGearSave { id = gear.Id, name = gear.Name, kind = gear.Kind, damage = gear.Damage, speed = gear.Speed, block = gear.Block };
        }

        public TurnGear Restore() => new TurnGear(id, name, kind, damage, speed, block, 0, 0, 0);
    }
}
