using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.WorldMap;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Drives the raiders (team 1): looting the stockpile, fighting team 0 and withdrawing.
    /// </summary>
    internal sealed class BanditRaidBehavior
    {
        private readonly SettlementMeleeController2D battle;
        private readonly DynamicNavigationGrid2D grid;
        private readonly VillageLogisticsService2D logistics;
        private readonly ItemInventory2D stock;
        private readonly BanditRaidSettings settings;
        public BanditRaidBehavior(SettlementMeleeController2D battle)
        {
            this.battle = battle;
            grid = UnityEngine.Object.FindAnyObjectByType<DynamicNavigationGrid2D>();
            logistics = UnityEngine.Object.FindAnyObjectByType<VillageLogisticsService2D>();
            stock = UnityEngine.Object.FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
            settings = BanditThreatSettingsAsset.Rules;
        }
        public void Tick(BanditRaidState raid, float dt)
        {
            // Acts only in the Fighting phase of the running raid with the matching encounter id.
            // A null raid also returns.
            if (!battle.IsRunning || !battle.State.raiding || raid?.phase != BanditRaidPhase.Fighting || battle.State.encounterId != raid.encounterId) return;
            raid.localSeconds += dt;
            int dead = 0, living = 0;
            bool carriedGoodsUnavailable = true;
            // Recomputed each tick as the unexpired cargo still held by escaped raiders.
            battle.State.raidGoodsLost = 0;
            foreach (MeleeAgent unit in battle.Director.Agents)
            {
                if (unit.State.team != 1) continue;
                BanditRaiderState r = raid.raiders.Find(x => x.participantId == unit.State.id);
                if (r == null) raid.raiders.Add(r = new BanditRaiderState { participantId = unit.State.id });
                // Repeats every tick for the dead. Drop removes the lots it places, so later calls
                // only retry leftovers.
                if (unit.Fighter.Health.IsDead) { dead++; Drop(r, unit.Fighter.Feet); }
                else if (unit.State.escaped) battle.State.raidGoodsLost += r.cargo.Where(c => !FoodStorage.Expired(c.expiresOnDay)).Sum(c => c.quantity);
                else { living++; carriedGoodsUnavailable &= r.cargo.Count > 0 || r.fleeing; }
            }
            // At least one loss is required; 5 members at a fraction of 0.4 need 2 dead. A missing
            // stockpile or storehouse also triggers withdrawal, which is never cleared here.
            if (living > 0 && (carriedGoodsUnavailable || dead >= Mathf.Max(1, Mathf.CeilToInt(raid.members * settings.retreatLossFraction)) || raid.localSeconds >= settings.maximumLocalSeconds || stock == null || logistics?.HasOperationalStorehouse != true))
                raid.withdrawing = true;
            foreach (MeleeAgent unit in battle.Director.Agents)
            {
                if (unit.State.team != 1 || !battle.Director.Alive(unit)) continue;
                BanditRaiderState r = raid.raiders.Find(x => x.participantId == unit.State.id);
                // Spoiled lots go first, so a raider holding only spoiled goods returns to
                // looting.
                r.cargo.RemoveAll(c => FoodStorage.Expired(c.expiresOnDay));
                unit.Fighter.Motor.SetLocomotionSpeedMultiplier(r.cargo.Count > 0 ? 0.82f : 1f);
                if (unit.Fighter.Health.Normalized <= settings.fleeHealthFraction) r.fleeing = true;
                if (raid.withdrawing || r.fleeing || r.cargo.Count > 0) { Withdraw(unit, r, raid.exit); continue; }
                // The raider's own attacking, blocking or hurt state also counts as a threat.
                bool threat = ThreatNearby(unit, out Vector2 responseCenter) || unit.Fighter.IsAttacking || unit.Fighter.IsBlocking || Time.time < unit.Fighter.HurtUntil;
                if (threat)
                {
                    r.loadingSeconds = 0f;
                    // The anchor is fixed on the first reaction. Straying past pursuitRadius from
                    // it, or chasing beyond pursuitSeconds, turns attacking into holding.
                    if (!r.reacting) { r.reacting = true; r.combatAnchor = responseCenter; r.chaseSeconds = 0f; }
                    r.quietSeconds = 0f; r.chaseSeconds += dt;
                    bool disengage = (unit.Fighter.Feet - r.combatAnchor).sqrMagnitude > settings.pursuitRadius * settings.pursuitRadius || r.chaseSeconds > settings.pursuitSeconds;
                    Order(unit, disengage ? SettlementMeleeOrder.Hold : SettlementMeleeOrder.Engage, unit.Fighter.Feet);
                    unit.State.engagementCenter = r.combatAnchor;
                    unit.State.engagementRadius = settings.pursuitRadius;
                    continue;
                }
                // After the threat ends, the raider holds for quietSeconds before looting again.
                if (r.reacting)
                {
                    r.quietSeconds += dt;
                    Order(unit, SettlementMeleeOrder.Hold, unit.Fighter.Feet);
                    if (r.quietSeconds < settings.quietSeconds) continue;
                    r.reacting = false; r.chaseSeconds = r.quietSeconds = 0f;
                }
                unit.State.engagementRadius = 0f;
                Loot(unit, r, dt);
            }
        }
        /// <summary>
        /// True when a living villager is within awarenessRadius of the raider, attacking it, or
        /// within awarenessRadius of a nearby ally. Only the ally case moves responseCenter to the
        /// pair's midpoint.
        /// </summary>
        private bool ThreatNearby(MeleeAgent raider, out Vector2 responseCenter)
        {
            responseCenter = raider.Fighter.Feet;
            float r2 = settings.awarenessRadius * settings.awarenessRadius;
            foreach (MeleeAgent villager in battle.Director.Agents)
            {
                if (villager.State.team != 0 || !battle.Director.Alive(villager)) continue;
                Vector2 toRaider = villager.Fighter.Feet - raider.Fighter.Feet;
                if (toRaider.sqrMagnitude <= r2 || (villager.Fighter.Target == raider.Fighter && villager.Fighter.IsAttacking)) return true;
                foreach (MeleeAgent ally in battle.Director.Agents)
                    if (ally != raider && ally.State.team == 1 && battle.Director.Alive(ally) &&
                        (ally.Fighter.Feet - raider.Fighter.Feet).sqrMagnitude < settings.assistanceRadius * settings.assistanceRadius &&
                        (villager.Fighter.Feet - ally.Fighter.Feet).sqrMagnitude <= r2)
                    {
                        responseCenter = (raider.Fighter.Feet + ally.Fighter.Feet) * .5f;
                        return true;
                    }
            }
            return false;
        }
        private void Loot(MeleeAgent a, BanditRaiderState r, float dt)
        {
            // The loot point is re-resolved when it is missing, more than 5 units from the
            // delivery point, or the raider is blocked. Candidates must be reachable and at least
            // 0.8 units from other raiders' destinations; finding none makes the raider flee.
            if (!r.hasLootPoint || (r.lootPoint - logistics.DeliveryPosition).sqrMagnitude > 25f || a.Blocked)
            {
                r.hasLootPoint = VillageWorkPoseUtility.TryResolvePerimeterPose(
                    logistics.DeliveryPosition, new Vector2(1.1f, .25f), .4f, .8f, a.Fighter.Feet,
                    grid, 4, out r.lootPoint, out _,
                    point => HaulRouting.CanReach(grid, a.Fighter.Feet, point + Vector2.up * .06f) &&
                        !battle.Director.Agents.Any(other => other != a && other.State.team == 1 && battle.Director.Alive(other) &&
                            (other.State.destination - point).sqrMagnitude < .64f));
                r.loadingSeconds = 0f;
                if (!r.hasLootPoint) { r.fleeing = true; return; }
            }
            Vector2 offset = a.Fighter.Feet - r.lootPoint;
            // Being within about 0.28 units counts as arrived.
            if (offset.sqrMagnitude > .08f) { r.loadingSeconds = 0f; Order(a, SettlementMeleeOrder.Move, r.lootPoint); return; }
            Order(a, SettlementMeleeOrder.Hold, r.lootPoint);
            // Combat here pauses loading without resetting it.
            if (a.Fighter.IsAttacking || a.Fighter.IsBlocking || Time.time < a.Fighter.HurtUntil) return;
            r.loadingSeconds += dt; if (r.loadingSeconds < settings.loadingSeconds) return;
            var foods = FoodInventoryService.ResolveFoodItems(null);
            // Food is taken first, up to carryingCapacity (at least 1), then wood, then stone.
            // With nothing to take, the raider flees.
            ItemAmount[] receipt = FoodInventoryService.Plan(stock, Mathf.Max(1, settings.carryingCapacity), foods);
            if (receipt.Length == 0)
            {
                ItemDefinition available = new[] { CampaignSession.FindItemDefinition("resource_wood"), CampaignSession.FindItemDefinition("resource_stone") }
                    .FirstOrDefault(item => item != null && stock.GetCount(item) > 0);
                receipt = available == null ? Array.Empty<ItemAmount>() : new[] { new ItemAmount(available, Mathf.Min(settings.carryingCapacity, stock.GetCount(available))) };
            }
            if (receipt.Length == 0) { r.fleeing = true; return; }
            stock.TryExchange(receipt, null, () => { foreach (ItemAmount taken in receipt) r.cargo.Add(new FoodLot { itemId = taken.item.ItemId, quantity = taken.quantity, expiresOnDay = taken.expiresOnDay }); });
            r.loadingSeconds = 0f;
        }
        private void Withdraw(MeleeAgent a, BanditRaiderState r, Vector2 exit)
        {
            r.loadingSeconds = 0f;
            r.reacting = false;
            a.State.engagementRadius = 0f;
            // An existing withdraw destination is kept, so a rerouted exit isn't replaced by the
            // raid exit.
            if (a.State.order == SettlementMeleeOrder.Withdraw) exit = a.State.destination;
            // When blocked, the raider drops its cargo and picks the nearest inset edge midpoint
            // that meets three conditions: a walkable cell within 3, at least 1 unit from the
            // current exit, and reachable. If none qualifies, the exit stays.
            if (a.Blocked)
            {
                if (r.cargo.Count > 0) Drop(r, a.Fighter.Feet);
                Rect bounds = grid.WorldBounds; Vector2 center = bounds.center;
                foreach (Vector2 perimeter in new[] { new Vector2(bounds.xMin + 1f, center.y), new Vector2(bounds.xMax - 1f, center.y), new Vector2(center.x, bounds.yMin + 1f), new Vector2(center.x, bounds.yMax - 1f) }.OrderBy(p => (p - a.Fighter.Feet).sqrMagnitude))
                {
                    int cell = grid.FindNearestWalkableIndex(perimeter, 3); if (cell < 0) continue;
                    Vector2 candidate = grid.GetCellCenter(cell) - Vector2.up * .06f;
                    if ((candidate - exit).sqrMagnitude < 1f) continue;
                    if (!HaulRouting.CanReach(grid, a.Fighter.Feet, candidate + Vector2.up * .06f)) continue;
                    exit = candidate; break;
                }
            }
            Order(a, SettlementMeleeOrder.Withdraw, exit);
        }
        private void Order(MeleeAgent a, SettlementMeleeOrder order, Vector2 point)
        {
            bool movingDestination = order == SettlementMeleeOrder.Move || order == SettlementMeleeOrder.Withdraw;
            // A repeated order is ignored; for Move and Withdraw the point must also be within 0.1
            // units. OrderChanged runs before the fields change.
            if (a.State.order == order && (!movingDestination || (a.State.destination - point).sqrMagnitude < 0.01f)) return;
            battle.Director.OrderChanged(a);
            // A point at the feet gives a zero facing.
            a.State.order = order; a.State.destination = point; a.State.orderFacing = (point - a.Fighter.Feet).normalized;
        }
        internal void Drop(BanditRaiderState r, Vector2 feet)
        {
            for (int i = r.cargo.Count - 1; i >= 0; i--)
            {
                FoodLot lot = r.cargo[i]; ItemDefinition item = CampaignSession.FindItemDefinition(lot.itemId);
                if (FoodStorage.Expired(lot.expiresOnDay)) { r.cargo.RemoveAt(i); continue; }
                // Golden-angle spacing at 0.48 units spreads lots around the feet, and each pile
                // moves 35% further out when that cell is walkable. Lots without a definition, or
                // whose pile fails, stay in cargo.
                float angle = i * 2.399963f; Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * .48f;
                int cell = grid.FindNearestWalkableIndex(feet + offset, 3); Vector2 spot = cell >= 0 ? grid.GetCellCenter(cell) : feet;
                if (cell >= 0 && grid.TryWorldToIndex(spot + offset * .35f, out int cell2) && grid.IsWalkable(cell2)) spot += offset * .35f;
                if (item != null && logistics.TryCreatePile(item, lot.quantity, spot, null, 0, lot.expiresOnDay, true, feet + Vector2.up * .65f)) r.cargo.RemoveAt(i);
            }
        }
    }
}
