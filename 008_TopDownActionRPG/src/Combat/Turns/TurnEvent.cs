using System.Collections.Generic;
using System.Linq;

namespace TopDownActionRPG.Combat.Turns
{
    /// <summary>
    /// What one actor did in one step. An attack lists every unit it struck in Hits; the
    /// single-target fields mirror the primary hit.
    /// </summary>
    public sealed class TurnEvent
    {
        public TurnAction Kind { get; set; }
        public bool Sweeping { get; set; }
        public int Actor { get; set; }
        public int Target { get; set; }
        public Cell From { get; set; }
        public Cell To { get; set; }
        public Cell Facing { get; set; }
        public int Damage { get; set; }
        public int Absorbed { get; set; }
        public bool Killed { get; set; }
        public string Text { get; set; }
        public List<TurnHit> Hits { get; } = new List<TurnHit>();

        /// <summary>
        /// The hit on that unit, or null when this event did not strike it.
        /// </summary>
        public TurnHit Hit(int target) => Hits.FirstOrDefault(hit => hit.Target == target);
    }

    public sealed class TurnHit
    {
        public int Target { get; set; }
        public Cell Position { get; set; }
        public int Damage { get; set; }
        public int Absorbed { get; set; }
        public bool Killed { get; set; }
    }
}
