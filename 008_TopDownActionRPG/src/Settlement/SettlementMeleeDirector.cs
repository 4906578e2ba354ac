/*
 * Coordinates every melee villager from one place. Add registers a fighter and routes its
 * navigation steering, terrain attack check and spear contact counting into the shared query and
 * locomotion objects. Tick runs in a fixed order: set each fighter's deployment, rebuild the
 * battle query, recount pursuers per enemy, update reservations, step each alive agent, advance
 * defense, sync physics transforms and only then resolve combat. Target choice scores enemies by
 * distance plus crowding, so pursuers tend to spread across enemies instead of all choosing the
 * closest one.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using TopDownActionRPG.Combat;

namespace TopDownActionRPG.Settlement
{
    // Shared tactical control for every melee villager: each tick rebuilds the
    // battle query, chooses one target and a reserved position, then supplies
    // local navigation steering.
    public sealed class SettlementMeleeDirector
    {
        private readonly List<MeleeAgent> agents = new List<MeleeAgent>();
        private readonly MeleeBattleQuery world;
        private readonly MeleeLocomotion locomotion;
        private readonly Stopwatch watch = new Stopwatch();
        /// <summary>
        /// Counts the alive pursuing agents that target each enemy. It is rebuilt at the start of
        /// each tick and adjusted in SelectTarget when an agent switches, so agents stepped later
        /// in the same tick see earlier switches.
        /// </summary>
        private readonly Dictionary<RigidMeleeUnit2D, int> pressure = new Dictionary<RigidMeleeUnit2D, int>();

        public SettlementMeleeDirector(DynamicNavigationGrid2D navigation,
                                       SettlementMeleeState state)
        {
            // The query receives the live agents list itself, not a copy, so agents added later
            // belong to the same list it was given.
            world = new MeleeBattleQuery(agents, navigation, state);
            Positions = new MeleePositionAllocator(world);
            locomotion = new MeleeLocomotion(world);
        }

        public IReadOnlyList<MeleeAgent> Agents { get { return agents; } }
        public MeleePositionAllocator Positions { get; }
        public int CooldownAdjustments { get; private set; }
        public int SupportContacts { get; private set; }
        public double LastTickMilliseconds { get; private set; }

        public int BlockedCount
        {
            get
            {
                // Scans all agents on every read; nothing is cached.
                int r = 0;
                foreach (MeleeAgent a in agents)
                    if (a.Blocked) r++;
                return r;
            }
        }

        public bool Deployed(MeleeAgent a) { return world.Deployed(a); }
        public bool Alive(MeleeAgent a) { return world.Alive(a); }
        public bool Walkable(Vector2 point) { return world.Walkable(point); }
        public bool ClearTerrain(Vector2 from, Vector2 to) { return world.ClearTerrain(from, to); }

        public bool CanStrikeFrom(MeleeAgent a, Vector2 point,
                                  RigidMeleeUnit2D target)
        {
            return world.CanStrikeFrom(a, point, target);
        }

        public bool FriendlyBetween(RigidMeleeUnit2D fighter, RigidMeleeUnit2D target)
        {
            // Checks the line from the fighter's current feet position.
            return world.FriendlyBetween(fighter, fighter.Feet, target);
        }

        public void Add(SettlementMeleeParticipant state,
                        RigidMeleeUnit2D fighter,
                        VillagerNavigationAgent2D navigation)
        {
            // The first decision is staggered by 0.013 seconds per agent already registered; for
            // example the tenth agent (ordinal 9) first decides 0.117 seconds after being added.
            var agent = new MeleeAgent
            {
                State = state,
                Fighter = fighter,
                Navigation = navigation,
                Ordinal = agents.Count,
                PreviousPosition = fighter.Feet,
                ProgressSampleAt = Time.time,
                NextTargetDecision = Time.time + agents.Count * 0.013f
            };
            // Seeding the scope from the current policy keeps the first SelectTarget call from
            // treating it as a scope change.
            agent.TargetScope = MeleeOrderPolicy.For(agent).TargetScope;
            Positions.Release(agent);
            agents.Add(agent);
            // The lambda captures this agent, so each navigation agent's local steering is routed
            // to locomotion for its own fighter.
            navigation.LocalSteering =
                delta => locomotion.Steer(agent, delta);
            navigation.ProgressControl = NavigationProgressControl.Caller;
            fighter.TerrainBlocksAttack = (from, to) =>
                !world.ClearTerrain(from, to);
            // Counts spear contacts where a friendly stands between the attacker and its target.
            fighter.ContactResolved += (attacker, target, blocked) =>
            {
                if (attacker.Style == RigidWeaponStyle.Spear &&
                    FriendlyBetween(attacker, target))
                    SupportContacts++;
            };
        }

        // Called after orders change so an attacker does not keep a stale
        // target, reserved position or swing.
        public void OrderChanged(MeleeAgent a)
        {
            Positions.Release(a);
            // Zeroing the decision time and the lock makes the next SelectTarget call re-score at
            // once instead of keeping the old target.
            a.NextTargetDecision = 0f;
            a.TargetLockUntil = 0f;
            a.Fighter.Target = null;
            a.Fighter.CancelAction();
            locomotion.Stop(a, true);
        }

        // Hit resolution happens only after SyncTransforms.
        public void Tick(float dt, bool preparation = false)
        {
            // A zero or negative dt skips the whole tick, and LastTickMilliseconds keeps its
            // previous value.
            if (dt <= 0f) return;
            watch.Restart();
            // Activation is set before Rebuild so the query reflects the current deployment.
            foreach (MeleeAgent a in agents)
                a.Fighter.gameObject.SetActive(world.Deployed(a));
            world.Rebuild();
            CountTargetPressure();
            Positions.Tick();
            foreach (MeleeAgent a in agents)
                if (world.Alive(a)) Step(a, preparation);
            // During preparation neither defense nor combat advances.
            if (!preparation)
                foreach (MeleeAgent a in agents)
                    if (world.Alive(a)) a.Fighter.AdvanceDefense(dt);
            Physics2D.SyncTransforms();
            // The starting agent rotates every frame so no fighter is always
            // resolved first.
            for (int i = 0; i < agents.Count; i++)
            {
                // With 4 agents and frame 10 the order is 2, 3, 0, 1. With no agents the loop body
                // never runs, so the modulo is never evaluated.
                MeleeAgent a = agents[(i + Time.frameCount) % agents.Count];
                if (!preparation && world.Alive(a))
                    a.Fighter.TickCombat(dt);
            }
            watch.Stop();
            LastTickMilliseconds = watch.Elapsed.TotalMilliseconds;
        }

        private void Step(MeleeAgent a, bool preparation)
        {
            RigidMeleeUnit2D f = a.Fighter;
            MeleeOrderPolicy policy = MeleeOrderPolicy.For(a);
            // Preparation drops targets, swings, blocks and reservations, then only moves and
            // faces the policy direction.
            if (preparation)
            {
                f.Target = null;
                if (f.IsAttacking || f.IsBlocking) f.CancelAction();
                Positions.Release(a);
                f.Face(policy.Facing);
                locomotion.Tick(a, policy, false);
                return;
            }
            // An attacking or hurt agent stands still and does not reconsider its target this
            // tick.
            if (f.IsAttacking || Time.time < f.HurtUntil)
            {
                locomotion.Stop(a, false);
                return;
            }
            bool hadTarget = SelectTarget(a, policy);
            // Assign runs only when SelectTarget returned true, which happens on a decision tick
            // and not between decisions.
            if (!policy.Pursues) Positions.Release(a);
            else if (hadTarget) Positions.Assign(a);
            f.Face(f.Target != null ? f.Target.Feet - f.Feet : policy.Facing);
            if (policy.CanGuard) f.ConsiderGuard(world.Combatants);
            if (f.IsBlocking)
            {
                locomotion.Stop(a, false);
                return;
            }
            // When a strike is possible but TryAttack fails, locomotion runs with the strike pose,
            // and any movement from that counts as a cooldown adjustment.
            bool pose = f.Target != null && world.CanStrike(a);
            if (pose && f.TryAttack())
            {
                locomotion.Stop(a, false);
                return;
            }
            locomotion.Tick(a, policy, pose);
            // The squared-magnitude threshold 0.0001 corresponds to a move input length of 0.01.
            if (pose && f.Motor.MoveInput.sqrMagnitude > 0.0001f)
                CooldownAdjustments++;
        }

        // Target pressure is rebuilt each tick from alive, pursuing agents
        // only, so it cannot drift when fighters die or change orders.
        private void CountTargetPressure()
        {
            pressure.Clear();
            foreach (MeleeAgent other in world.Agents)
            {
                if (!world.Alive(other)) continue;
                if (MeleeOrderPolicy.For(other).Pursues &&
                    other.Fighter.Target != null)
                {
                    int value;
                    pressure.TryGetValue(other.Fighter.Target, out value);
                    pressure[other.Fighter.Target] = value + 1;
                }
            }
        }

        private bool SelectTarget(MeleeAgent a, MeleeOrderPolicy policy)
        {
            RigidMeleeUnit2D f = a.Fighter;
            bool scopeChanged = a.TargetScope != policy.TargetScope;
            // A target becomes invalid when it is deactivated, dead, on the same team or no longer
            // allowed by Allowed.
            bool invalid = f.Target != null &&
                (!f.Target.gameObject.activeSelf || f.Target.Health.IsDead ||
                 f.Target.Team == f.Team || !Allowed(a, policy, f.Target));
            // Returning false means nothing was reconsidered, so the caller does not reassign a
            // position.
            if (!scopeChanged && !invalid && Time.time < a.NextTargetDecision)
                return false;
            a.TargetScope = policy.TargetScope;
            // Ordinal % 5 binds before the multiply; ordinal 7 gives 0.24 + 2 * 0.017 = 0.274
            // seconds until the next decision.
            a.NextTargetDecision = Time.time + 0.24f + a.Ordinal % 5 * 0.017f;
            RigidMeleeUnit2D previous = f.Target;
            RigidMeleeUnit2D best = null;
            float bestScore = float.PositiveInfinity;
            // A valid previous target is kept while the agent has been stalled for under 2.4
            // seconds and the target is still locked or strikable. The method still returns true,
            // so the caller reassigns the position.
            if (!scopeChanged && !invalid && previous != null && a.Stalled < 2.4f &&
                (Time.time < a.TargetLockUntil || world.CanStrike(a)))
                return true;
            foreach (MeleeAgent other in world.Agents)
            {
                RigidMeleeUnit2D c = other.Fighter;
                if (!world.Alive(other) || c.Team == f.Team ||
                    !Allowed(a, policy, c)) continue;
                int crowd;
                pressure.TryGetValue(c, out crowd);
                // Removes the agent's own count so staying on its current target does not count
                // itself as crowding.
                if (c == previous && policy.Pursues) crowd = Mathf.Max(0, crowd - 1);
                // Example: an enemy 3 units away that is the previous target with crowd 3 scores 3
                // + (3 - 1) * 0.7 - 0.8 = 3.6, then 2.1 after the reach bonus below.
                float score = Vector2.Distance(f.Feet, c.Feet) +
                              crowd * 0.7f - (c == previous ? 0.8f : 0f);
                // For every scope other than Any, Allowed already required CanStrikeFrom, so every
                // candidate under those scopes receives the 1.5 bonus.
                if (policy.TargetScope != MeleeTargetScope.Any ||
                    world.CanStrikeFrom(a, f.Feet, c)) score -= 1.5f;
                // After a long stall, prefer another nearby enemy over the
                // same contact.
                if (a.Stalled > 4f && c == previous) score += 5f;
                if (score < bestScore) { bestScore = score; best = c; }
            }
            // On a switch, pressure is moved from the old enemy to the new one, so agents stepped
            // later this tick see the change before the next recount.
            if (best != previous)
            {
                Positions.Release(a);
                if (policy.Pursues)
                {
                    int value;
                    if (previous != null && pressure.TryGetValue(previous, out value))
                        pressure[previous] = Mathf.Max(0, value - 1);
                    if (best != null)
                    {
                        pressure.TryGetValue(best, out value);
                        pressure[best] = value + 1;
                    }
                }
                // The one-second lock lets the early return above keep the new target while it
                // stays valid and the agent has been stalled for under 2.4 seconds.
                a.TargetLockUntil = Time.time + 1f;
            }
            // best stays null when no enemy passes Allowed, which clears the target.
            f.Target = best;
            return true;
        }

        private bool Allowed(MeleeAgent a, MeleeOrderPolicy policy, RigidMeleeUnit2D enemy)
        {
            // The radius is measured from engagementCenter to the enemy, not from the agent. A
            // radius of 0 or less disables the check; with radius 5, an enemy 6 units from the
            // center is rejected.
            if (policy.Pursues && a.State.engagementRadius > 0f)
            {
                Vector2 fromRally = enemy.Feet - a.State.engagementCenter;
                float limit = a.State.engagementRadius;
                if (fromRally.sqrMagnitude > limit * limit) return false;
            }
            if (policy.TargetScope == MeleeTargetScope.None) return false;
            if (policy.TargetScope == MeleeTargetScope.Any) return true;
            Vector2 offset = enemy.Feet - a.Fighter.Feet;
            // AheadInReach requires the enemy within 3 units (9 is 3 squared) and within about 81
            // degrees of Forward, since 0.15 is the cosine of roughly 81.4 degrees. An enemy
            // exactly on the agent's feet has a zero normalized offset and is rejected.
            if (policy.TargetScope == MeleeTargetScope.AheadInReach &&
                (offset.sqrMagnitude > 9f ||
                 Vector2.Dot(offset.normalized, policy.Forward) < 0.15f))
                return false;
            // Every scope that reaches this line, AheadInReach included, is finally limited to
            // enemies the query says can be struck from the current feet.
            return world.CanStrikeFrom(a, a.Fighter.Feet, enemy);
        }
    }
}
