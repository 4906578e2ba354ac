/*
 * Runs a grid battle between teams 0 and 1, one unit action at a time. Callers add units and
 * walls, then alternate BeginRound, which builds the round's turn queue, with Step, which takes
 * the next living actor. For that actor, Act withdraws, sweeps, strikes, moves or guards, and Step
 * returns the result as a TurnEvent. Movement comes from a Dijkstra search over orthogonal steps
 * that aims for a cell from which CanAttack succeeds, and ResolveHit applies damage and shields.
 * Capture and Restore convert the whole state, including the pending queue, to and from
 * TurnBattleSave.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopDownActionRPG.Combat.Turns
{
    // Deterministic rules core.
    public sealed class TurnBattle
    {
        /// <summary>
        /// A MaximumRounds of zero disables the round limit, since Finished only checks it when it
        /// is positive.
        /// </summary>
        public readonly int Width, Height, MaximumRounds; public readonly HashSet<Cell> Walls = new HashSet<Cell>();
        /// <summary>
        /// Units are never removed, so dead units stay listed. order holds the ids still due to act
        /// this round, front first.
        /// </summary>
        private readonly List<TurnUnit> units = new List<TurnUnit>(); private readonly Queue<int> order = new Queue<int>();
        public TurnBattle(int width, int height, int maximumRounds = 60) { Width = width; Height = height; MaximumRounds = maximumRounds; }
        public IReadOnlyList<TurnUnit> Units => units;
        public int Round { get; private set; }
        public bool RoundActive { get; private set; }
        /// <summary>
        /// The battle ends when a team has no living unit, or when the round limit is reached and
        /// that round has fully played out. An empty battle never counts as finished.
        /// </summary>
        public bool Finished => units.Count > 0 && (!units.Any(u => u.Alive && u.Team == 0) || !units.Any(u => u.Alive && u.Team == 1) || (MaximumRounds > 0 && Round >= MaximumRounds && !RoundActive));
        /// <summary>
        /// Returns -2 while running, 0 or 1 when only that team has survivors, and -1 for a draw,
        /// such as both teams alive at the round limit.
        /// </summary>
        public int Winner => !Finished ? -2 : units.Any(u => u.Alive && u.Team == 0) && !units.Any(u => u.Alive && u.Team == 1) ? 0 : units.Any(u => u.Alive && u.Team == 1) && !units.Any(u => u.Alive && u.Team == 0) ? 1 : -1;
        public IReadOnlyList<int> PendingOrder => order.ToArray();
        public TurnUnit Find(int id) => units.FirstOrDefault(u => u.Id == id);
        /// <summary>
        /// Only living units occupy a cell, so fallen units never block movement or placement.
        /// </summary>
        public TurnUnit At(Cell cell) => units.FirstOrDefault(u => u.Alive && u.Position == cell);
        public bool InBounds(Cell c) => c.X >= 0 && c.Y >= 0 && c.X < Width && c.Y < Height;
        public bool Open(Cell c) => InBounds(c) && !Walls.Contains(c) && At(c) == null;
        /// <summary>
        /// Rejects a unit placed out of bounds, on a wall or on a living unit, or one whose id is
        /// already used, even by a dead unit.
        /// </summary>
        public void Add(TurnUnit unit) { if (!Open(unit.Position) || Find(unit.Id) != null) throw new ArgumentException("Occupied cell or duplicate unit ID"); units.Add(unit); }

        public TurnBattleSave Capture()
        {
            // Walls are stored as sorted row-major indexes y*Width+x, which Restore reverses with
            // modulo and division.
            return new TurnBattleSave { width = Width, height = Height, maximumRounds = MaximumRounds, round = Round, roundActive = RoundActive, walls = Walls.Select(c => c.Y * Width + c.X).OrderBy(i => i).ToList(), order = order.ToList(), units = units.Select(u => {
                var g = new TurnUnitSave { id = u.Id, team = u.Team, x = u.Position.X, y = u.Position.Y, fx = u.Facing.X, fy = u.Facing.Y, health = u.Health, maximumHealth = u.MaximumHealth, armor = u.ArmorMultiplier, target = u.TargetId, blocked = u.BlockedTurns, nextSweepRound = u.NextSweepRound };
                // A null last action is saved as -1, which Restore turns back into null.
                g.lastAction = u.LastAction is null ? -1 : (int)u.LastAction;
                g.guardSpent = u.GuardSpent;
                g.guarding = u.Guarding;
                g.detouring = u.Detouring;
                g.withdrawing = u.Withdrawing;
                g.escaped = u.Escaped;
                g.exitX = u.Exit.X;
                g.exitY = u.Exit.Y;
                g.hasApproach = u.Approach.HasValue;
                g.approachX = u.Approach?.X ?? 0;
                g.approachY = u.Approach?.Y ?? 0;
                g.hasLastStep = u.LastStep.HasValue;
                g.lastX = u.LastStep?.X ?? 0;
                g.lastY = u.LastStep?.Y ?? 0;
                g.weapon = TurnGearSave.Capture(u.Weapon);
                g.hasShield = u.Shield != null;
                g.shield = TurnGearSave.Capture(u.Shield);
                return g;
            }).ToList() }; }
        public static TurnBattle Restore(TurnBattleSave saved)
        {
            // Limits each side of the grid to 1..512 and the units to 256, and forbids duplicate
            // queued ids. It also requires a round to be active exactly when actors are still
            // queued, which is the state Step maintains.
            if (saved == null || saved.width < 1 || saved.height < 1 || saved.width > 512 || saved.height > 512 || saved.round < 0 || saved.maximumRounds < 0 || saved.units == null || saved.units.Count > 256 || saved.order == null || saved.walls == null || saved.order.Distinct().Count() != saved.order.Count || saved.roundActive != saved.order.Count > 0) throw new ArgumentException("Invalid saved turn battle");
            var battle = new TurnBattle(saved.width, saved.height, saved.maximumRounds);
            // With width 10, index 23 decodes to cell (3,2). Indexes outside the grid throw.
            foreach (int i in saved.walls) { if (i < 0 || i >= battle.Width * battle.Height) throw new ArgumentException("Invalid wall"); battle.Walls.Add(new Cell(i % battle.Width, i / battle.Width)); }
            foreach (TurnUnitSave u in saved.units)
            {
                // Health must lie in 0..maximumHealth and team must be 0 or 1. Armor must be a
                // finite positive factor, and lastAction must be -1 or one of four action codes.
                if (u == null || u.weapon == null || u.health < 0 || u.health > u.maximumHealth || u.team < 0 || u.team > 1 || u.blocked < 0 || u.nextSweepRound < 0 || float.IsNaN(u.armor) || float.IsInfinity(u.armor) || u.armor <= 0 || u.lastAction < -1 || u.lastAction > 3) throw new ArgumentException("Invalid saved turn unit");
                var unit = new TurnUnit(u.id, u.team, new Cell(u.x, u.y), u.weapon.Restore(), u.hasShield ? u.shield?.Restore() : null, u.maximumHealth) { Health = u.health, ArmorMultiplier = u.armor, Facing = new Cell(u.fx, u.fy), TargetId = u.target, BlockedTurns = u.blocked, NextSweepRound = u.nextSweepRound, LastAction = u.lastAction >= 0 ? (TurnAction?)u.lastAction : null, GuardSpent = u.guardSpent, Guarding = u.guarding, Detouring = u.detouring, Approach = u.hasApproach ? new Cell(u.approachX, u.approachY) : (Cell?)null, LastStep = u.hasLastStep ? new Cell(u.lastX, u.lastY) : (Cell?)null, Withdrawing = u.withdrawing, Escaped = u.escaped, Exit = new Cell(u.exitX, u.exitY) };
                // Unlike Add, this lets a restored dead unit share a cell; only living units must
                // hold distinct cells.
                if (!battle.InBounds(unit.Position) || battle.Walls.Contains(unit.Position) || battle.Find(unit.Id) != null || unit.Alive && battle.At(unit.Position) != null) throw new ArgumentException("Invalid saved occupancy");
                battle.units.Add(unit);
            }
            // Every queued id must name a restored unit, because Step dereferences Find without a
            // null check.
            foreach (int i in saved.order) { if (battle.Find(i) == null) throw new ArgumentException("Unknown pending actor"); battle.order.Enqueue(i); }
            // Round and RoundActive are set directly, so play resumes mid-round without calling
            // BeginRound.
            battle.Round = saved.round; battle.RoundActive = saved.roundActive; return battle;
        }

        /// <summary>
        /// Holds a search result: the first cell to enter, the cell aimed at, and the path cost to
        /// that cell.
        /// </summary>
        private readonly struct Route
        {
            public readonly Cell Step, Goal; public readonly int Cost;
            public Route(Cell step, Cell goal, int cost) { Step = step; Goal = goal; Cost = cost; }
        }
        /// <summary>
        /// The eight unit directions are in circular order, so index±1 mod 8 gives the two flanking
        /// directions.
        /// </summary>
        private static readonly Cell[] SweepDirections = { new Cell(1, 0), new Cell(1, 1), new Cell(0, 1), new Cell(-1, 1), new Cell(-1, 0), new Cell(-1, -1), new Cell(0, -1), new Cell(1, -1) };
        public static Cell[] SweepCells(Cell origin, Cell facing)
        {
            // For facing (1,0), which is index 0, the arc is origin plus (1,-1), (1,0) and (1,1).
            int index = Array.IndexOf(SweepDirections, facing); if (index < 0) throw new ArgumentException("Sweep needs an eight-way facing");
            return new[] { origin + SweepDirections[(index + 7) % 8], origin + SweepDirections[index], origin + SweepDirections[(index + 1) % 8] };
        }
        /// <summary>
        /// Tries all eight arcs and hits every target in the best one if it holds at least two
        /// attackable enemies. If no arc qualifies, it returns false before changing anything.
        /// </summary>
        private bool TrySweep(TurnUnit unit, TurnUnit preferred, out TurnEvent result)
        {
            result = null; TurnUnit[] best = null; Cell direction = unit.Facing;
            foreach (Cell candidate in SweepDirections)
            {
                TurnUnit[] targets = SweepCells(unit.Position, candidate).Select(At).Where(t => t != null && CanAttack(unit, unit.Position, t)).ToArray();
                // More targets wins. On a tie, the arc containing the preferred target wins, then
                // the unit's current facing. Otherwise the earlier arc in SweepDirections order is
                // kept.
                if (targets.Length >= 2 && (best == null || targets.Length > best.Length || (targets.Length == best.Length && ((targets.Contains(preferred) && !best.Contains(preferred)) || (targets.Contains(preferred) == best.Contains(preferred) && candidate == unit.Facing && direction != unit.Facing))))) { best = targets; direction = candidate; }
            }
            if (best == null) return false;
            // The primary target is the preferred one if it is in the arc; otherwise it is the
            // enemy straight ahead, then the weakest, then the lowest id.
            TurnUnit primary = best.Contains(preferred) ? preferred : best.OrderBy(t => t.Position == unit.Position + direction ? 0 : 1).ThenBy(t => t.Health).ThenBy(t => t.Id).First();
            // Puts the sweep on cooldown for two rounds and clears pathing state, since the unit
            // engaged instead of moving.
            unit.Facing = direction; unit.TargetId = primary.Id; unit.Approach = null; unit.BlockedTurns = 0; unit.Detouring = false; unit.NextSweepRound = Round + 2;
            result = new TurnEvent { Kind = TurnAction.Attack, Sweeping = true, Actor = unit.Id, Target = primary.Id, From = unit.Position, To = primary.Position, Facing = direction };
            // The primary takes full damage and the others 70 percent, and each hit runs its own
            // shield check.
            foreach (TurnUnit target in best) result.Hits.Add(ResolveHit(unit, target, target == primary ? 1f : .7f));
            // The single-target fields describe the primary hit, while the text totals all hits.
            TurnHit d = result.Hit(primary.Id); result.Damage = d.Damage; result.Absorbed = d.Absorbed; result.Killed = d.Killed;
            result.Text = $"{unit.Name} 横扫 {best.Length} 人 · 伤害 {result.Hits.Sum(h=>h.Damage)} / 格挡 {result.Hits.Sum(h=>h.Absorbed)}"; return true;
        }
        private static TurnHit ResolveHit(TurnUnit attacker, TurnUnit target, float multiplier)
        {
            // Projects the attacker's offset onto the target's facing: front is the dot product
            // and side the cross product. For a target facing (1,0), offset (1,1) gives front 1
            // and side -1, so the hit is frontal; offset (0,1) gives front 0, so it is not.
            Cell offset = attacker.Position - target.Position; int front = offset.X*target.Facing.X + offset.Y*target.Facing.Y, side = offset.X*target.Facing.Y - offset.Y*target.Facing.X;
            bool frontal = front > 0 && Math.Abs(side) <= front;
            // Uses Math.Round's default ties-to-even and never goes below 1. Weapon damage 10 at
            // multiplier 0.7 with armor 1 gives 7.
            int damage = Math.Max(1, (int)Math.Round(attacker.Weapon.Damage*multiplier*target.ArmorMultiplier));
            // A shield stops only frontal hits, once per round, and adds 2 while guarding. It
            // always lets at least 1 damage through, so a 1-damage hit blocks nothing and leaves
            // the shield unspent.
            int blocked = target.Shield != null && !target.GuardSpent && frontal ? Math.Min(damage-1, target.Shield.Block+(target.Guarding?2:0)) : 0;
            if (blocked > 0) target.GuardSpent = true;
            int final = damage - blocked; target.Health = Math.Max(0, target.Health - final);
            return new TurnHit { Target = target.Id, Position = target.Position, Damage = final, Absorbed = blocked, Killed = !target.Alive };
        }
        public bool CanAttack(TurnUnit attacker, Cell from, TurnUnit target)
        {
            // from can differ from the attacker's position, which lets route searches test
            // candidate attack cells.
            if (!attacker.Alive || target == null || !target.Alive || target.Team == attacker.Team) return false;
            // Adjacent targets are attackable unless they are diagonal and both corner cells are
            // walls. Only spears reach further: two cells straight along a row or column, past a
            // middle cell that is neither a wall nor held by a living enemy.
            Cell offset = target.Position-from; int dx=Math.Abs(offset.X), dy=Math.Abs(offset.Y); if (dx==0&&dy==0) return false; if (dx<=1&&dy<=1) return dx==0||dy==0||(!Walls.Contains(new Cell(from.X+offset.X,from.Y))||!Walls.Contains(new Cell(from.X,from.Y+offset.Y))); if (attacker.Weapon.Kind!=GearKind.Spear||dx+dy!=2||dx!=0&&dy!=0) return false; Cell between=new Cell(from.X+offset.X/2,from.Y+offset.Y/2); if (Walls.Contains(between)) return false; TurnUnit blocker=At(between); return blocker==null||blocker.Team==attacker.Team;
        }
        public void BeginRound()
        {
            // Guard flags expire here, which makes shield blocks and the guard bonus last one
            // round.
            if (RoundActive||Finished) throw new InvalidOperationException("Round is active or battle has ended"); Round++; order.Clear(); foreach (var u in units) { u.GuardSpent=false; u.Guarding=false; }
            // Groups act by descending Initiative, and within a group the two teams alternate.
            foreach (var group in units.Where(u=>u.Alive).GroupBy(u=>u.Initiative).OrderByDescending(g=>g.Key))
            {
                // Team 0 leads odd rounds and team 1 even ones. In round 2, a group with team 0
                // units A and B and team 1 unit C acts C, A, B, because an empty lane is skipped.
                var lanes=new[]{Lane(0), Lane(1)}; int side=(Round-1)%2;
                while(lanes[0].Count+lanes[1].Count>0){ if(lanes[side].Count>0) order.Enqueue(lanes[side].Dequeue().Id); side=1-side; }
                // Units that can already strike go first, then those nearer an enemy, then the
                // lower id.
                Queue<TurnUnit> Lane(int team)=>new Queue<TurnUnit>(group.Where(u=>u.Team==team).OrderBy(u=> TargetFrom(u,u.Position)==null ? 1 : 0).ThenBy(NearestEnemyDistance).ThenBy(u=>u.Id));
            }
            RoundActive=order.Count>0;
        }
        public TurnEvent Step()
        {
            while(RoundActive)
            {
                // Ends the round once the queue drains or a team is wiped out.
                if(order.Count==0||Finished){order.Clear();RoundActive=false;return null;}
                // Skips units that died after the queue was built, so every returned event is a
                // real action.
                var unit=Find(order.Dequeue()); if(!unit.Alive) continue; var result=Act(unit); unit.LastAction=result.Kind;
                // Closing the round right after its last action lets Finished apply the round
                // limit and lets BeginRound run without an extra null Step.
                if(order.Count==0||Finished){RoundActive=false;order.Clear();}
                return result;
            }
            return null;
        }
        /// <summary>
        /// Prefers the current target, then the lowest health, then the nearest, then the lowest
        /// id.
        /// </summary>
        private TurnUnit TargetFrom(TurnUnit unit,Cell point)=>units.Where(t=>CanAttack(unit,point,t)).OrderBy(t=>t.Id==unit.TargetId?0:1).ThenBy(t=>t.Health).ThenBy(t=>point.Distance(t.Position)).ThenBy(t=>t.Id).FirstOrDefault();
        private int NearestEnemyDistance(TurnUnit unit)=>units.Where(t=>t.Alive&&t.Team!=unit.Team).Select(t=>unit.Position.Distance(t.Position)).DefaultIfEmpty(int.MaxValue).Min();
        /// <summary>
        /// Reduces an offset to an eight-way step: from (2,2) to (5,1) gives (1,-1).
        /// </summary>
        private static Cell Direction(Cell from,Cell to){Cell delta=to-from;return new Cell(Math.Sign(delta.X),Math.Sign(delta.Y));}
        private bool FindStep(TurnUnit unit,out Cell step)
        {
            // Plans toward the current target first, passing through allies unless the unit is
            // already detouring around them.
            step=unit.Position; TurnUnit target=Find(unit.TargetId); Route? route=target!=null&&target.Alive?BuildRoute(unit,target,!unit.Detouring):null;
            // A failed detour is dropped and replanned normally before another target is sought.
            if(route==null&&unit.Detouring){unit.Detouring=false; route=target!=null&&target.Alive?BuildRoute(unit,target,true):null;}
            // Falls back to the cheapest reachable enemy, which may change TargetId.
            if(route==null) route=ChooseRoute(unit,true,out target);
            // With no reachable enemy, pathing memory resets and Act guards instead.
            if(route==null){unit.TargetId=-1;unit.Approach=null;unit.BlockedTurns=0;return false;}
            unit.TargetId=target.Id;unit.Approach=route.Value.Goal;
            // The step can be an ally's cell, because the route may pass through allies.
            if(Open(route.Value.Step)){step=route.Value.Step;unit.BlockedTurns=0;return true;}
            // Wait briefly when the ideal lane is occupied, then route around allies.
            unit.BlockedTurns++;if(unit.BlockedTurns<=1)return false;
            // On the second blocked turn, plans a route that treats allies as obstacles. If none
            // exists, BlockedTurns keeps rising and the detour is retried on later blocked turns.
            var around=ChooseRoute(unit,false,out target);if(around==null)return false;unit.TargetId=target.Id;unit.Approach=around.Value.Goal;unit.Detouring=true;unit.BlockedTurns=0;step=around.Value.Step;return true;
        }
        private Route? ChooseRoute(TurnUnit unit,bool throughAllies,out TurnUnit target)
        {
            // Keeps the strictly cheapest route over enemies in id order, so ties go to the lower
            // id, and the current target gets a 2-point discount.
            target=null;Route? best=null;int bestFull=int.MaxValue;
            foreach(TurnUnit candidate in units.Where(t=>t.Alive&&t.Team!=unit.Team).OrderBy(t=>t.Id))
            {
                // Skips hopeless searches: an enemy 5 cells away estimates (5-2)*10-2 = 28, which
                // is skipped if the best adjusted cost is already below that.
                int separated=Math.Max(0,unit.Position.Distance(candidate.Position)-2)*10-2;if(separated>bestFull)continue;
                Route? found=BuildRoute(unit,candidate,throughAllies);if(found==null)continue;
                int full=found.Value.Cost-(candidate.Id==unit.TargetId?2:0);if(full<bestFull){target=candidate;best=found;bestFull=full;}
            }
            return best;
        }
        /// <summary>
        /// Goal cells are those from which CanAttack succeeds. The approach discount applies only
        /// while chasing the same target.
        /// </summary>
        private Route? BuildRoute(TurnUnit unit,TurnUnit target,bool throughAllies)=>BuildRoute(unit,target.Position,c=>CanAttack(unit,c,target),throughAllies,unit.TargetId==target.Id);
        private Route? BuildRoute(TurnUnit unit,Cell target,Func<Cell,bool> legalGoal,bool throughAllies,bool preferApproach)
        {
            Cell start=unit.Position;
            var cost=new Dictionary<Cell,int>{[start]=0};var came=new Dictionary<Cell,Cell>();
            var created=new Dictionary<Cell,int>{[start]=0};int serial=0;
            // The comparer reads only cost and serial. Since each cell keeps a unique serial,
            // entries never collide and equal costs pop in discovery order.
            var queue=new SortedSet<(int cost,int serial,Cell cell)>(Comparer<(int cost,int serial,Cell cell)>.Create((a,b)=>a.cost!=b.cost?a.cost.CompareTo(b.cost):a.serial.CompareTo(b.serial)));
            queue.Add((0,0,start));var fixedCells=new HashSet<Cell>();
            // Runs until every reachable cell is settled, with no early exit.
            while(queue.Count>0)
            {
                var current=queue.Min;queue.Remove(current);var at=current.cell;fixedCells.Add(at);
                foreach(Cell neighbor in NeighborsToward(at,target,unit.LastStep)) if(InBounds(neighbor)&&!Walls.Contains(neighbor)&&!fixedCells.Contains(neighbor))
                {
                    // Enemies always block, and allies block unless throughAllies is set.
                    TurnUnit occupant=At(neighbor);if(occupant!=null&&occupant!=unit&&(!throughAllies||occupant.Team!=unit.Team))continue;
                    // Each step costs 10, plus 6 to pass an ally, or 30 if that ally last
                    // attacked.
                    int next=cost[at]+10+(occupant==null||occupant==unit?0:occupant.LastAction==TurnAction.Attack?30:6);
                    // A cheaper cost replaces the queued entry but keeps the cell's first serial.
                    // An equal cost keeps the first parent found, which favours the order
                    // NeighborsToward gives.
                    if(!cost.TryGetValue(neighbor,out int old)||old>next){if(created.TryGetValue(neighbor,out int previousSerial))queue.Remove((old,previousSerial,neighbor));else created[neighbor]=++serial;cost[neighbor]=next;came[neighbor]=at;queue.Add((next,created[neighbor],neighbor));}
                }
            }
            Cell? goal=null;int goalScore=int.MaxValue;
            // Excludes the start so the route always moves. The remembered approach cell gets a
            // 2-point discount to keep plans steady.
            foreach(Cell cell in cost.Keys)
            if(cell!=start&&legalGoal(cell)){int score=cost[cell]-(preferApproach&&unit.Approach==cell?2:0);if(score<goalScore){goal=cell;goalScore=score;}}
            // Walks predecessors back from the goal to the first cell entered from the start.
            if(goal==null)return null;Cell step=goal.Value;while(came[step]!=start)step=came[step];return new Route(step,goal.Value,cost[goal.Value]);
        }
        private static IEnumerable<Cell> NeighborsToward(Cell cell,Cell target,Cell? lastStep)
        {
            // Puts the axis with the larger remaining distance first: from (0,0) toward (3,1) the
            // order is (1,0), (0,1), (0,-1), (-1,0).
            Cell delta=target-cell;Cell xStep=new Cell(delta.X>=0?1:-1,0),yStep=new Cell(0,delta.Y>=0?1:-1);
            var directions=Math.Abs(delta.X)>=Math.Abs(delta.Y)?new[]{xStep,yStep,new Cell(0,-yStep.Y),new Cell(-xStep.X,0)}:new[]{yStep,xStep,new Cell(-xStep.X,0),new Cell(0,-yStep.Y)};
            // The stable sort then ranks cells by closeness to the target, and among equals it
            // prefers repeating the last step.
            return directions.Select(d=>cell+d).OrderBy(c=>c.Distance(target)).ThenBy(c=>lastStep.HasValue&&c-cell==lastStep.Value?0:1);
        }
        private TurnEvent Act(TurnUnit unit)
        {
            // A withdrawing unit ignores enemies: it escapes on its exit cell, otherwise steps
            // toward the exit, otherwise guards.
            if(unit.Withdrawing)
            {
                if(unit.Position==unit.Exit){unit.Escaped=true;return new TurnEvent{Kind=TurnAction.Escape,Actor=unit.Id,From=unit.Position,To=unit.Position,Text=unit.Name+"  脱离战斗"};}
                // Routes around every unit, so the step is always free and needs no Open check.
                var route=BuildRoute(unit,unit.Exit,c=>c==unit.Exit,false,false);
                if(route!=null){Cell from=unit.Position;unit.Position=route.Value.Step;unit.LastStep=Direction(from,unit.Position);unit.Facing=unit.LastStep.Value;return new TurnEvent{Kind=TurnAction.Move,Actor=unit.Id,From=from,To=unit.Position,Text=unit.Name+"  撤退"};}
                unit.Guarding=true;return new TurnEvent{Kind=TurnAction.Guard,Actor=unit.Id,From=unit.Position,To=unit.Position,Text=unit.Name+"  等待退路"};
            }
            TurnUnit attackTarget=TargetFrom(unit,unit.Position);
            if(attackTarget!=null)
            {
                // If no arc holds two targets, the single strike below still happens.
                if(unit.SweepReady(Round)&&TrySweep(unit,attackTarget,out TurnEvent sweep))return sweep;
                // Engaging clears pathing memory so a later move replans from scratch.
                unit.Facing=Direction(unit.Position,attackTarget.Position); unit.TargetId=attackTarget.Id; unit.Approach=null; unit.BlockedTurns=0; unit.Detouring=false; TurnHit hit=ResolveHit(unit,attackTarget,1f);
                var attack=new TurnEvent{Kind=TurnAction.Attack,Actor=unit.Id,Target=attackTarget.Id,From=unit.Position,To=attackTarget.Position,Facing=unit.Facing,Damage=hit.Damage,Absorbed=hit.Absorbed,Killed=hit.Killed,Text=$"{unit.Name} → {attackTarget.Name}  {(hit.Absorbed>0?$"格挡 {hit.Absorbed} · ":"")}伤害 {hit.Damage}{(hit.Killed?" · 倒下":"")}"};
                attack.Hits.Add(hit); return attack;
            }
            // LastStep and Facing feed later searches, which prefer straight paths.
            if(FindStep(unit,out Cell step)){Cell old=unit.Position;unit.LastStep=Direction(old,step);unit.Facing=unit.LastStep.Value;unit.Position=step;return new TurnEvent{Kind=TurnAction.Move,Actor=unit.Id,From=old,To=step,Text=$"{unit.Name}  {old} → {step}"}; }
            // The guard bonus lasts until the next BeginRound. The unit faces its target, or else
            // the nearest living enemy.
            unit.Guarding=true; TurnUnit faced=Find(unit.TargetId)??units.Where(u=>u.Alive&&u.Team!=unit.Team).OrderBy(u=>unit.Position.Distance(u.Position)).ThenBy(u=>u.Id).FirstOrDefault();
            if(faced!=null)unit.Facing=Direction(unit.Position,faced.Position);
            // BlockedTurns decides whether the text says the unit is waiting for a lane or holding
            // position.
            return new TurnEvent{Kind=TurnAction.Guard,Actor=unit.Id,From=unit.Position,To=unit.Position,Text=unit.Name+"  "+(unit.BlockedTurns>0?"等待前方让路":"守住阵线")};
        }
    }
}
