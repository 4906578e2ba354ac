/*
 * Spawns and drives a three-member visiting trade party and its stall from the saved
 * CaravanVisitState. The constructor reuses saved member records, adds any missing ones near the
 * saved trade position or the entrance, instantiates one prefab per member and builds the stall
 * with two cargo sprites. Callers move the party through TickTravel, TickUnload, TickStay and
 * TickPacking, and Capture writes actor positions and animation flags back. Index i always pairs
 * actors[i] with state.members[i], so both lists must keep the same order and length. Dispose
 * destroys the spawned objects but leaves the member records in the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class CaravanParty2D
    {
        sealed class Actor { public GameObject root; public VillagerNavigationAgent2D navigation; public VillagerSpriteAnimator2D animator; }
        /// <summary>
        /// Member positions are root positions, while grid lookups and the site use feet positions.
        /// Feet = root + FootOffset, so the offset is added before grid queries and subtracted when
        /// a target is set.
        /// </summary>
        static readonly Vector2 FootOffset = new(-0.03f, 0.65f);
        readonly CaravanVisitState state;
        readonly DynamicNavigationGrid2D grid;
        readonly System.Random random;
        readonly List<Actor> actors = new();
        readonly List<Vector2> trail = new();
        readonly List<SpriteRenderer> cargo = new();
        GameObject stall;
        public int Count => actors.Count;
        public CaravanParty2D(Transform owner, GameObject prefab, GameObject stallPrefab, DynamicNavigationGrid2D navigation, SettlementTradeState trade, TradeCatalog catalog)
        {
            // The seed is derived from the visit number, so a reloaded visit replays the same
            // wandering choices. For example, visit 2 gives 2*7919+37 = 15875.
            state = trade.localVisit; grid = navigation; random = new(state.visit * 7919 + 37);
            // Holds the feet points of members already placed, so GroupPosition spreads each newly
            // created member away from the earlier ones.
            var occupied = new List<Vector2>();
            for (int i = 0; i < CaravanVisitRules.PartySize; i++)
            {
                // Only members missing from the saved list are created. Saved members keep their
                // stored position across reloads.
                if (i >= state.members.Count)
                {
                    // A saved trade position is snapped to a walkable cell with search argument 4.
                    // If none is found, or no position was saved, the entrance is used.
                    var desired = state.entrance; if (trade.positionSaved) { int cell = grid.FindNearestWalkableIndex(new Vector2(trade.x, trade.y) + FootOffset, 4); if (cell >= 0) desired = grid.GetCellCenter(cell); }
                    var point = ImmigrationEntryPlanner.GroupPosition(grid, desired, occupied);
                    state.members.Add(new() { position = point - FootOffset, target = point - FootOffset });
                }
                var member = state.members[i]; occupied.Add(member.position + FootOffset);
                var root = UnityEngine.Object.Instantiate(prefab, member.position, Quaternion.identity, owner);
                // These three-entry arrays give each index its role, so PartySize must stay at
                // most 3.
                root.name = $"Caravan {state.visit} / " + new[] { "Merchant", "Porter", "Guard" }[i];
                var actor = new Actor { root = root, navigation = root.GetComponent<VillagerNavigationAgent2D>(), animator = root.GetComponent<VillagerSpriteAnimator2D>() };
                // The visitor look is chosen per role. The carried icon is the first catalog good
                // that has an item, or null when there is none.
                actor.navigation.Configure(root.GetComponent<UnitMotor2D>(), grid, 0.32f); actor.animator.ConfigureVisitor(new[] { 5, 6, 3 }[i], catalog.Goods.FirstOrDefault(g => g.item != null)?.item.Icon); actors.Add(actor);
            }
            // Seeds the breadcrumb trail, so trail[^1] in TickTravel always exists.
            trail.Add(state.members[0].position);
            // The trigger collider matches the planner's reserved 5x4 footprint and the placement
            // blocker keeps buildings off it. Its 0.2 upward offset cancels the stall's 0.2
            // downward shift in RefreshStall, which centers the collider on the site.
            stall = UnityEngine.Object.Instantiate(stallPrefab, owner); stall.name = "Caravan Trading Stall"; var solid = stall.AddComponent<BoxCollider2D>(); solid.isTrigger = true; solid.size = CaravanSitePlanner.ReservedSize; solid.offset = Vector2.up * 0.2f; stall.AddComponent<BuildPlacementBlocker2D>();
            for (int i = 0; i < 2; i++) { var goods = new GameObject("Merchant Cargo " + i); goods.transform.SetParent(stall.transform, false); var renderer = goods.AddComponent<SpriteRenderer>(); renderer.sortingOrder = 500; goods.AddComponent<TopDownSpriteSorter>().Configure(renderer); goods.transform.localPosition = new Vector2(i == 0 ? -2 : 2, -1); goods.transform.localScale = Vector3.one * 0.6f; cargo.Add(renderer); }
            RefreshStall(trade, catalog);
        }
        public void RefreshStall(SettlementTradeState trade, TradeCatalog catalog)
        {
            // The stall shows only once a site is chosen and while the party is neither waiting,
            // entering, exiting nor complete.
            bool visible = state.siteChosen && state.stage is not (CaravanVisitStage.WaitingForSite or CaravanVisitStage.Entering or CaravanVisitStage.Exiting or CaravanVisitStage.Complete);
            stall.transform.position = state.site + Vector2.down * 0.2f; stall.SetActive(visible);
            // Takes the first two stocked items that have an icon. With fewer than two, the
            // remaining cargo sprites become null and draw nothing.
            var stock = trade.merchantStock.Where(s => s.quantity > 0 && catalog.Find(s.itemId)?.item?.Icon != null).Take(2).ToArray();
            // During unloading, cargo i appears only after member i (merchant or porter) has
            // delivered. In every other stage both renderers are enabled.
            for (int i = 0; i < cargo.Count; i++) { cargo[i].sprite = i < stock.Length ? catalog.Find(stock[i].itemId).item.Icon : null; cargo[i].enabled = state.stage != CaravanVisitStage.Unloading || state.members[i].delivered; }
        }
        public void Stop() { foreach (var actor in actors) actor.navigation.Stop(); }
        public bool TickTravel(Vector2 feetTarget)
        {
            // Leader arrival is kept separately because done is then ANDed with each follower's
            // result.
            bool done = actors[0].navigation.TickDestination(feetTarget - FootOffset);
            bool leaderDone = done;
            var feet = (Vector2)actors[0].root.transform.position;
            // The leader's root position is appended when it has moved more than 0.4 units (the
            // square root of 0.16) from the last point. The list is capped at 96 points by
            // dropping the oldest.
            if ((feet - trail[^1]).sqrMagnitude > 0.16f) trail.Add(feet);
            if (trail.Count > 96) trail.RemoveAt(0);
            for (int i = 1; i < actors.Count; i++)
            {
                var point = trail[0]; float distance = 0;
                // Walks back from the newest point, adding segment lengths until i*1.15 is
                // reached. Follower 1 trails about 1.15 units behind and follower 2 about 2.3. On
                // a shorter trail the point stops at the oldest entry.
                for (int j = trail.Count - 1; j > 0; j--) { distance += Vector2.Distance(trail[j], trail[j - 1]); point = trail[j - 1]; if (distance >= i * 1.15f) break; }
                var offset = i == 1 ? new Vector2(-1, -0.8f) : new Vector2(1, -0.8f);
                // Once the leader has arrived, followers leave the trail for flanking slots:
                // back-left for 1 and back-right for 2. Each slot is snapped to a reachable cell
                // and converted back to root space.
                if (leaderDone) point = Reachable(feetTarget + offset) - FootOffset;
                // Within 0.5 units a follower counts as arrived and its agent is stopped instead
                // of ticked.
                bool arrived = Vector2.Distance((Vector2)actors[i].root.transform.position, point) <= 0.5f;
                if (arrived) actors[i].navigation.Stop(); else arrived = actors[i].navigation.TickDestination(point);
                // The result is true only when the leader and every follower have arrived.
                done &= arrived;
            }
            return done;
        }
        public bool TickUnload(double now)
        {
            bool allDone = true;
            for (int i = 0; i < actors.Count; i++)
            {
                var member = state.members[i];
                if (!member.delivered)
                {
                    if (actors[i].navigation.TickDestination(Stand(i)))
                    {
                        // A nextDecision of 0 or less means unset. The first arrival schedules
                        // delivery at now+5 for the merchant, +11 for the porter and +17 for the
                        // guard.
                        if (member.nextDecision <= 0) member.nextDecision = now + 5 + i * 6;
                        if (now >= member.nextDecision) { member.delivered = true; member.nextDecision = 0; }
                    }
                    // Only undelivered members are ANDed in, so members already delivered leave
                    // allDone true.
                    allDone &= member.delivered;
                }
                else actors[i].navigation.Stop();
            }
            return allDone;
        }
        public void TickStay(double now, bool resting)
        {
            for (int i = 0; i < actors.Count; i++)
            {
                var actor = actors[i]; var member = state.members[i];
                // A new goal is chosen only when the timer expires. Records reset to 0 start
                // immediately.
                if (now >= member.nextDecision)
                {
                    // Base slots: the merchant sits 1 unit below the site and the others sit 1.8
                    // units to its left or right.
                    var desired = state.site + new Vector2(i == 0 ? 0 : i == 1 ? -1.8f : 1.8f, -1);
                    if (i > 0 && !resting)
                    {
                        float angle = (float)random.NextDouble() * Mathf.PI * 2;
                        // When not resting, the porter wanders up to 1.2 units and the guard up to
                        // 2.5 in a random direction. The merchant never wanders.
                        desired += new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (i == 2 ? 2.5f : 1.2f);
                    }
                    member.target = Reachable(desired) - FootOffset;
                    // random.Next(10,45) yields 10 to 44. The porter, not resting, therefore waits
                    // 15+10+3 = 28 to 62, and the merchant, resting, waits 60 to 94.
                    member.nextDecision = now + (resting ? 50 : 15) + random.Next(10, 45) + i * 3;
                }
                // After arrival, each member faces the next one, with the last member wrapping to
                // the first.
                if (actor.navigation.TickDestination(member.target)) actor.animator.FaceSocialTowards((Vector2)actors[(i + 1) % actors.Count].root.transform.position - (Vector2)actor.root.transform.position);
            }
        }
        public bool TickPacking()
        {
            bool done = true;
            for (int i = 0; i < actors.Count; i++) done &= actors[i].navigation.TickDestination(Stand(i));
            return done;
        }
        /// <summary>
        /// Root-space standing slots spaced 1.6 units apart, 1 unit below the site, used for
        /// unloading and packing.
        /// </summary>
        Vector2 Stand(int i) => state.site + new Vector2(i == 0 ? 0 : i == 1 ? -1.6f : 1.6f, -1) - FootOffset;
        /// <summary>
        /// Returns a feet-space point: the nearest walkable cell within search argument 3, kept
        /// only if HaulRouting.CanReach finds a route from the site. Otherwise the site itself is
        /// used.
        /// </summary>
        Vector2 Reachable(Vector2 desired) { int index = grid.FindNearestWalkableIndex(desired, 3); var point = index >= 0 ? grid.GetCellCenter(index) : state.site; return HaulRouting.CanReach(grid, state.site, point) ? point : state.site; }
        public void Capture()
        {
            // Merchant and porter show as carrying while entering, waiting or exiting, and while
            // unloading until they have delivered.
            for (int i = 0; i < actors.Count; i++) { var actor = actors[i]; state.members[i].position = actor.root.transform.position; actor.animator.SetCarrying(i < 2 && (state.stage is CaravanVisitStage.Entering or CaravanVisitStage.WaitingForSite or CaravanVisitStage.Exiting || state.stage == CaravanVisitStage.Unloading && !state.members[i].delivered)); actor.animator.SetMotion(actor.navigation.PresentationDirection, actor.navigation.CurrentSpeed); }
        }
        public void Dispose()
        {
            // The null checks skip roots that Unity has already destroyed.
            foreach (var actor in actors) if (actor.root != null) UnityEngine.Object.Destroy(actor.root);
            if (stall != null) UnityEngine.Object.Destroy(stall);
            actors.Clear();
        }
    }
}
