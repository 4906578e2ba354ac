namespace TopDownActionRPG.Combat.Turns
{
    /// <summary>
    /// One fighter on the turn grid. TurnBattle reads and writes the plan fields (target, approach,
    /// detour, guard) as it acts; TurnUnitSave keeps every one of them.
    /// </summary>
    public sealed class TurnUnit
    {
        public TurnUnit(int id, int team, Cell position, TurnGear weapon, TurnGear shield, int maximumHealth)
        {
            Id = id;
            Team = team;
            Position = position;
            Weapon = weapon;
            Shield = shield;
            MaximumHealth = maximumHealth;
            Health = maximumHealth;
        }

        public int Id { get; }
        /// <summary>0 = allies, 1 = enemies.</summary>
        public int Team { get; }
        public TurnGear Weapon { get; }
        /// <summary>Null when the unit carries no shield.</summary>
        public TurnGear Shield { get; }
        public int MaximumHealth { get; }
        public Cell Position { get; set; }
        public int Health { get; set; }
        public float ArmorMultiplier { get; set; } = 1f;
        public Cell Facing { get; set; }
        /// <summary>-1 means no target; ids start at 0.</summary>
        public int TargetId { get; set; } = -1;
        public int BlockedTurns { get; set; }
        public int NextSweepRound { get; set; }
        public TurnAction? LastAction { get; set; }
        public bool GuardSpent { get; set; }
        public bool Guarding { get; set; }
        public bool Detouring { get; set; }
        public Cell? Approach { get; set; }
        public Cell? LastStep { get; set; }
        public bool Withdrawing { get; set; }
        public bool Escaped { get; set; }
        public Cell Exit { get; set; }

        /// <summary>
        /// A unit that left the field counts as gone, so it no longer acts, blocks a cell or keeps
        /// its team in the battle.
        /// </summary>
        public bool Alive => Health > 0 && !Escaped;
        /// <summary>
        /// Weapon speed plus the shield's (a heavy shield's is negative): a broad sword (2) with a
        /// square shield (-1) acts with 1.
        /// </summary>
        public int Initiative => Weapon.Speed + (Shield?.Speed ?? 0);
        /// <summary>
        /// Ids are shown from 1, matching the "turn.ally" / "turn.enemy" texts.
        /// </summary>
        public string Name => (Team == 0 ? "友军" : "敌军") + (Id + 1);

        /// <summary>
        /// A sweep at round 3 stores NextSweepRound 5, so the next one is ready from round 5.
        /// </summary>
        public bool SweepReady(int round) => Weapon.CanSweep && round >= NextSweepRound;
    }
}
