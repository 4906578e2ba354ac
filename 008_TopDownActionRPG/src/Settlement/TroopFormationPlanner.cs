namespace TopDownActionRPG.Settlement
{
    using System.Collections.Generic;
    using System.Linq;
    using TopDownActionRPG.Combat;
    using UnityEngine;

    // Fire Emblem-style line: swords and axes in front, spear reserve behind,
    // with enough spacing for the rigid melee bodies to remain readable.
    public static class TroopFormationPlanner
    {
        /// <summary>
        /// Returns one slot per agent. An empty list gives an empty result.
        /// </summary>
        public static Dictionary<MeleeAgent, Vector2> Plan(IReadOnlyList<MeleeAgent> agents, Vector2 center, Vector2 facing, bool formation)
        {
            var result = new Dictionary<MeleeAgent, Vector2>();
            if (agents.Count == 0) return result;
            // A facing shorter than 0.1 falls back to facing right.
            if (facing.sqrMagnitude < 0.01f) facing = Vector2.right;
            facing.Normalize();
            var across = new Vector2(-facing.y, facing.x);
            // Units nearest the center pick first, each taking the closest
            // free slot, so different bodies always get different spots.
            void SlotNearest(List<MeleeAgent> units, List<Vector2> places)
            {
                // Ties break by id so the result is repeatable. The greedy choice is not globally
                // shortest. Each list has exactly as many places as units, so a place is always
                // left.
                foreach (MeleeAgent unit in units.OrderBy(a => (a.Fighter.Feet - center).sqrMagnitude).ThenBy(a => a.State.id))
                {
                    int nearest = 0;
                    for (int i = 1; i < places.Count; i++)
                        if ((places[i] - unit.Fighter.Feet).sqrMagnitude < (places[nearest] - unit.Fighter.Feet).sqrMagnitude) nearest = i;
                    result[unit] = places[nearest];
                    places.RemoveAt(nearest);
                }
            }
            // Slots sit 0.85 apart and are centred. For count 3, the offsets are -0.85, 0 and
            // 0.85.
            List<Vector2> Slots(int count, float depth) =>
                Enumerable.Range(0, count).Select(i => center + across * ((i - (count - 1) * 0.5f) * 0.85f) + facing * depth).ToList();
            // Sword and axe men keep together in the front rank; spearmen
            // form a second rank behind them.
            List<MeleeAgent> front = agents.Where(a => a.Fighter.Style != RigidWeaponStyle.Spear)
                .OrderBy(a => a.Fighter.Style == default(RigidWeaponStyle) ? 0 : 1).ThenBy(a => a.State.id).ToList();
            List<MeleeAgent> spears = agents.Where(a => a.Fighter.Style == RigidWeaponStyle.Spear).OrderBy(a => a.State.id).ToList();
            if (formation)
            {
                // The ranks split 0.36 ahead and behind only when both groups exist. Otherwise
                // there is one line through the centre.
                bool spearRank = front.Count > 0 && spears.Count > 0;
                SlotNearest(front, Slots(front.Count, spearRank ? 0.36f : 0f));
                SlotNearest(spears, Slots(spears.Count, spearRank ? -0.36f : 0f));
            }
            else
            {
                // Without a formation, spread the men over a roughly square
                // block of shoulder-wide slots; depth runs away from the heading.
                int width = Mathf.CeilToInt(Mathf.Sqrt(agents.Count));
                int rows = Mathf.CeilToInt((float)agents.Count / width);
                List<Vector2> places = Enumerable.Range(0, agents.Count).Select(i =>
                    center + across * ((i % width - (Mathf.Min(width, agents.Count - i / width * width) - 1) * 0.5f) * 0.85f)
                        - facing * ((i / width - (rows - 1) * 0.5f) * 0.8f)).ToList();
                SlotNearest(agents.ToList(), places);
            }
            return result;
        }
    }
}
