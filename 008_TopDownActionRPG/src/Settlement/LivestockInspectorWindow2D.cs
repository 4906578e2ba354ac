/*
 * Supports on-map livestock work. LivestockInteractionPose finds where a villager should stand to
 * handle one animal and checks whether the villager has arrived. It works in the navigation body's
 * space and converts results back to transform positions. LivestockPastureSimulation keeps a pen's
 * saved state in step with its pasture enclosure on each Synchronize call, then advances the daily
 * simulation and recovers leftover hay.
 */
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat; using TopDownActionRPG.World;using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    static class LivestockInteractionPose
    {
        public static Vector2 Offset(VillagerBrain2D worker) => worker == null ? Vector2.zero : worker.GetComponent<VillagerNavigationAgent2D>().NavigationBodyOffset;
        public static Vector2 Ground(VillagerBrain2D worker) => (Vector2)worker.transform.position + Offset(worker);
        /// <summary>
        /// Candidates are tested at positions shifted by the body offset, and the chosen pose is
        /// shifted back. A side pose at least 0.72 from the animal is tried first, then a perimeter
        /// pose below it. Each candidate must be walkable, inside the habitat unless the animal is
        /// following, free on the work board and reachable by the pen's transfer route, so with no
        /// route component nothing qualifies.
        /// </summary>
        public static bool Resolve(LivestockPen2D pen, string id, VillagerBrain2D worker, Vector2 from, VillageWorkBoard2D board, out Vector2 pose, out Vector2 facing)
        {
            pose = facing = default; var agent = pen.Agent(id); if (agent == null || agent.IsFrightened) return false;
            var route = pen.GetComponent<LivestockTransferWork2D>(); var nav = agent.Habitat.Navigation; Vector2 offset = Offset(worker);
            if (VillageWorkPoseUtility.TryResolveSidePose(agent.State.position, new(Mathf.Max(0.72f, agent.FootRadius.x + 0.35f), 0.25f), Vector2.zero,
                from + offset, nav, 2, out pose, out facing,
                p => nav.TryWorldToIndex(p, out int n) && nav.IsWalkable(n) && (agent.Following || agent.Habitat.Contains(p)) && (board == null || board.IsWorkPoseAvailable(worker, p - offset)) && route != null && route.CanReach(from + offset, p)))
            { pose -= offset; return true; }
            var result = VillageWorkPoseUtility.TryResolvePerimeterPose(agent.State.position, agent.FootRadius, .36f, .45f, from + offset, nav, 2, out pose, out facing,
                p => p.y < agent.State.position.y - .15f && nav.TryWorldToIndex(p, out int n) && nav.IsWalkable(n) && (agent.Following || agent.Habitat.Contains(p)) && (board == null || board.IsWorkPoseAvailable(worker, p - offset)) && route != null && route.CanReach(from + offset, p));
            pose -= offset; return result;
        }
        /// <summary>
        /// Arrival needs the worker at the offered position and its ground point within 1.45 of an
        /// animal that is not frightened.
        /// </summary>
        public static bool AtAnimal(LivestockPen2D pen, string id, VillagerBrain2D worker, VillageWorkOffer offer)
        { var a = pen.Agent(id); return a != null && !a.IsFrightened && worker != null && worker.IsAtWorkPosition(offer.Position) && Vector2.Distance(Ground(worker), a.State.position) <= 1.45f; }
    }
    sealed class LivestockPastureSimulation
    {
        /// <summary>
        /// Starts at -1 so the first Synchronize with an enclosure copies its cells.
        /// </summary>
        int areaRevision = -1;
        public void Synchronize(LivestockPenState state, bool legacy, PastureEnclosure2D area, TopDownActionRPG.Items.ItemInventory2D inventory)
        {
            int day = CampaignSession.Settlement.day;
            var species = LivestockSpecies.For(state);
            // A grazer's schedule starts on its first sync, and lastDay moves to today so no
            // earlier days are replayed.
            if (species.DailyGrass > 0 && state.grazingStartDay == 0) { state.grazingStartDay = day; state.lastDay = day; }
            // One-time migration that drops old feed or forage jobs and clears hunger.
            if (!state.pastureInitialized)
            {
                state.pastureInitialized = true; state.lastDay = day;
                if (state.job == "feed" || state.job == "forage") { state.job = null; state.labor = 0f; }
                foreach (var s in state.sheep) s.hungryDays = 0;
            }
            area?.Refresh(false);
            state.pastureValid = legacy || (area != null && area.Valid);
            if (!legacy) state.grassCells = area?.GrassCells ?? 0;
            state.usableCells = legacy ? 8 : area?.UsableCells ?? 0;
            // Legacy pens use fixed values. Otherwise grazers are limited by space and other
            // species by grass; for example, 12 usable cells at 3 per animal allow 4.
            state.pastureCapacity = legacy ? LivestockHusbandry.Capacity : species.DailyGrass > 0 ? state.usableCells / species.SpacePerAnimal : state.grassCells / species.GrassPerAnimal;
            if (area != null && areaRevision != area.Revision) { areaRevision = area.Revision; if (area.Valid) state.pastureCells = new(area.WalkableCells); }
            // Runs after validity and capacity are updated, because FedOnDay reads them.
            LivestockHusbandry.Advance(state, day);
            LivestockHusbandry.RecoverLegacyHay(state, inventory);
        }
    }
}
