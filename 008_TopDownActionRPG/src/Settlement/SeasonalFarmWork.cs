/*
 * Simulates village labour off-screen and keeps a per-day campaign ledger of completed village
 * work. SeasonalFarmWork.Advance moves each farmer through a greedy loop: pick the best reachable
 * plot offer, reserve it, deduct travel time, spend labour, try to complete the plot, release it,
 * and repeat until time runs out. VillageDailyWorkSettlement2D is added to the FarmDayCycle2D
 * object on scene load if none exists. It counts completions in the ledger, derives daily quotas,
 * and caps sawing against the lumberjacks' shift. On DayEnding it settles forestry, mining and
 * construction, resets live workers, raises DayWorkSettled, rolls the ledger to the next day and
 * requests an autosave. VillageInteractionPoint2D marks a position and draws it as an editor
 * gizmo.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Farming;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public static class SeasonalFarmWork
    {
        /// <summary>
        /// Returns the minutes each farmer used, travel included, keyed by worker; only workers
        /// assigned the Farmer role get an entry. The dictionary is empty when minutes is zero or
        /// negative, on a siege day, or when no work board stockpile is found.
        /// </summary>
        public static Dictionary<VillagerBrain2D, float> Advance(int day, float minutes, VillagerBrain2D[] workers,
            VillageWorkforceManager2D workforce, VillageWorkEfficiencyService2D efficiency,
            VillageDailyWorkSettlement2D daily, ProductionAccessMap access)
        {
            Dictionary<VillagerBrain2D, float> progress = new Dictionary<VillagerBrain2D, float>();
            if (minutes <= 0f || CampaignSession.IsSiegeDay(day)) return progress;
            // The null-conditional turns a missing work board into a null stockpile, which ends
            // the call early.
            ItemInventory2D stockpile = UnityEngine.Object.FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
            if (stockpile == null) return progress;
            // The ordinal sort by WorkTargetId fixes the scan order, so plots that tie on both
            // priority and distance resolve to the same plot on every run.
            FarmPlotWorkProvider2D[] plots = UnityEngine.Object.FindObjectsByType<FarmPlotWorkProvider2D>()
                .OrderBy(p => p.WorkTargetId, System.StringComparer.Ordinal).ToArray();
            foreach (VillagerBrain2D worker in workers)
            {
                if (!(workforce.TryGetAssignedRole(worker, out VillageLaborRole role) && role == VillageLaborRole.Farmer)) continue;
                float remaining = minutes;
                // Starts at the worker's transform, then moves to each completed offer's position
                // so later travel is measured from there.
                Vector2 position = worker.transform.position;
                // The 0.001 threshold stops the loop on floating-point residue instead of starting
                // work with a few microseconds left.
                while (remaining > 0.001f)
                {
                    FarmPlotWorkProvider2D selected = null;
                    VillageWorkOffer offer = default;
                    foreach (FarmPlotWorkProvider2D plot in plots)
                    {
                        if (!plot.TryGetOffer(worker, worker.Definition, stockpile, position, out VillageWorkOffer candidate)) continue;
                        // With no daily settlement component the day gate is skipped;
                        // CanPerformRealtime ignores the work type and only rejects siege days.
                        if (daily != null && !daily.CanPerformRealtime(candidate.WorkType)) continue;
                        if (!access.CanReach(position, candidate.Position)) continue;
                        // A higher priority wins; at equal priority the nearer offer wins. On an
                        // exact distance tie the strict less-than keeps the earlier plot in sorted
                        // order.
                        if (selected == null || candidate.Priority > offer.Priority ||
                            candidate.Priority == offer.Priority && Vector2.Distance(position, candidate.Position) < Vector2.Distance(position, offer.Position))
                        {
                            selected = plot; offer = candidate;
                        }
                    }
                    // Leaves the loop with the unspent time still in remaining when nothing is
                    // selectable or the reservation is refused.
                    if (selected == null || !selected.TryReserve(worker, offer)) break;
                    // Travel costs 5 minutes per world unit, so a plot 3 units away takes 15
                    // minutes. The clamp means a long walk only exhausts the time, after which no
                    // labour can be spent.
                    remaining = Mathf.Max(0f, remaining - Vector2.Distance(position, offer.Position) * 5f);
                    // Uses the labour that one minute of this worker's time yields for this work
                    // type; without an efficiency service, one minute gives one labour minute.
                    float laborPerMinute = efficiency != null
                        ? efficiency.CalculateLaborMinutesForWorkSpan(worker, offer.WorkType, 1f)
                        : 1f;
                    float remainingLabor = Mathf.Max(0f, selected.RequiredLaborMinutes - selected.AccumulatedLaborMinutes);
                    // Spends either what the plot still needs or what the time allows. With 30
                    // minutes left, 2 labour per minute and 40 labour still needed, it spends 40,
                    // uses 20 minutes and keeps 10.
                    float spentLabor = Mathf.Min(remainingLabor, remaining * laborPerMinute);
                    selected.SetWorkProgress(offer.WorkType, selected.AccumulatedLaborMinutes + spentLabor);
                    // Converts the labour back into minutes; the 0.001 floor keeps a zero rate
                    // from dividing by zero.
                    remaining -= spentLabor / Mathf.Max(0.001f, laborPerMinute);
                    position = offer.Position;
                    // The tolerance absorbs float error when labour exactly covers the need.
                    // Short-circuiting means TryComplete is attempted only when enough labour was
                    // applied.
                    bool completed = spentLabor + 0.001f >= remainingLabor && selected.TryComplete(worker, offer, stockpile);
                    // The reservation is released whether or not the plot completed, so partial
                    // progress stays on the plot for later workers.
                    selected.Release(worker);
                    if (!completed) break;
                    // Progress is cleared only after a successful completion, and only completed
                    // plots reach the daily ledger.
                    selected.ClearWorkProgress();
                    daily?.RecordCompletedWork(offer.WorkType);
                }
                // A worker who found no work on the first pass gets 0.
                progress[worker] = minutes - remaining;
            }
            return progress;
        }
    }

    /// <summary>
    /// The negative execution order runs this component's OnEnable and Start before scripts at the
    /// default order.
    /// </summary>
    [DefaultExecutionOrder(-70)]
    [DisallowMultipleComponent]
    public sealed class VillageDailyWorkSettlement2D : MonoBehaviour
    {
        /// <summary>
        /// The Min attributes limit inspector input; the quota code also clamps each value to at
        /// least 1.
        /// </summary>
        [Header("Base Daily Quotas Per Assigned Villager")]
        [SerializeField, Min(1)] private int farmPlotsPerFarmer = 10;
        [SerializeField, Min(1)] private int treesPerLumberjack = 1;
        [SerializeField, Min(1)] private int saplingsPerLumberjack = 2;
        [SerializeField, Min(1)] private int miningActionsPerMiner = 5;
        /// <summary>
        /// These references may be left unassigned; ResolveReferences fills any that are null by
        /// searching the scene.
        /// </summary>
        [SerializeField] private FarmDayCycle2D dayCycle;
        [SerializeField] private VillageWorkforceManager2D workforce;
        [SerializeField] private VillageWorkBoard2D workBoard;
        [SerializeField] private VillageWorkEfficiencyService2D efficiency;

        /// <summary>
        /// Raised with the ending day after settlement and the live reset but before the ledger
        /// rolls over, so handlers still read that day's counts.
        /// </summary>
        public event System.Action<int> DayWorkSettled;

        /// <summary>
        /// Removing the handler before adding it keeps a single registration. The direct call
        /// covers the scene that is already active when this runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterSceneHook()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= EnsureDailySettlement;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += EnsureDailySettlement;
            EnsureDailySettlement(UnityEngine.SceneManagement.SceneManager.GetActiveScene(), UnityEngine.SceneManagement.LoadSceneMode.Single);
        }

        /// <summary>
        /// Does nothing when the scene has no day cycle or already has a settlement component.
        /// </summary>
        private static void EnsureDailySettlement(UnityEngine.SceneManagement.Scene _, UnityEngine.SceneManagement.LoadSceneMode __)
        {
            FarmDayCycle2D cycle = UnityEngine.Object.FindAnyObjectByType<FarmDayCycle2D>();
            if (cycle == null || UnityEngine.Object.FindAnyObjectByType<VillageDailyWorkSettlement2D>() != null) return;
            // A second controller is invalid: daily output must settle once.
            cycle.gameObject.AddComponent<VillageDailyWorkSettlement2D>();
        }

        /// <summary>
        /// Resolving and subscribing again in Start can pick up objects not found at OnEnable.
        /// Subscribe removes before adding, so the repeated call never doubles the handler.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            Subscribe();
        }
        private void Start()
        {
            ResolveReferences();
            Subscribe();
            EnsureLedgerForCurrentDay();
        }
        /// <summary>
        /// Only the day-end subscription is undone; resolved references are kept for the next
        /// enable.
        /// </summary>
        private void OnDisable()
        {
            if (dayCycle != null) dayCycle.DayEnding -= HandleDayEnding;
        }

        /// <summary>
        /// Depends only on whether the campaign settlement's current day is a siege day; the work
        /// type is not consulted.
        /// </summary>
        public bool CanPerformRealtime(VillageWorkType workType) =>
            !CampaignSession.IsSiegeDay(CampaignSession.Settlement.day);

        /// <summary>
        /// Resolves references first so the quota reflects the current workforce. Without a
        /// workforce manager it returns the quota of a default budget.
        /// </summary>
        public int GetDailyQuota(VillageWorkType workType)
        {
            ResolveReferences();
            return CalculateQuota(workType);
        }

        // Re-reads the ledger before every gradual sawing slice so workers cannot
        // overtake the lumberjacks' remaining shift for the day.
        public float LimitProductionLabor(VillagerBrain2D worker, VillageWorkType type, float labor)
        {
            // Outside estimation, and for any type other than SawWood, the requested labour passes
            // through unchanged.
            if (!VillageDebugDayAdvance.IsEstimating || type != VillageWorkType.SawWood) return labor;
            ResolveReferences();
            VillageDailyWorkLedgerState ledger = EnsureLedgerForCurrentDay();
            if (CampaignSession.IsSiegeDay(ledger.day) || workforce == null) return 0f;
            float shift = ShiftMinutes;
            // unitLabor is the trees one lumberjack is expected to chop per shift: the
            // per-lumberjack quota times the supply multiplier, the forestry bonus (floored at
            // 0.1) and the tool multiplier.
            float unitLabor = Mathf.Max(1, treesPerLumberjack) * (efficiency != null ? efficiency.SupplyMultiplier
                * Mathf.Max(0.1f, 1f + efficiency.GetTechnologyBonus(VillageWorkCategory.Forestry)) : 1f);
            unitLabor *= CivilianToolDistributor2D.RoleMultiplier(workforce, VillageLaborRole.Lumberjack);
            // Converts trees chopped beyond the carried-over remainder into shift minutes. With a
            // 600-minute shift, unitLabor 1, 2 trees chopped and a 0.5 remainder, chopping has
            // used 900 minutes.
            float choppingCommitment = Mathf.Max(0f, ledger.treesChopped - ledger.choppingRemainder)
                * shift / Mathf.Max(0.001f, unitLabor);
            // Continuing the example, two lumberjacks have 1200 minutes, so 300 remain after
            // subtracting chopping and any sawing already recorded.
            float free = workforce.GetAssignedCount(VillageLaborRole.Lumberjack) * shift - choppingCommitment - ledger.sawingShiftMinutes;
            // Free minutes become labour at this worker's rate; the result never exceeds the
            // request and is never negative.
            return Mathf.Min(labor, Mathf.Max(0f, free) * ProductionRate(worker));
        }

        /// <summary>
        /// Stores sawing as shift minutes, dividing by the same rate that LimitProductionLabor
        /// multiplies by, so the two stay in matching units.
        /// </summary>
        public void RecordProductionLabor(VillagerBrain2D worker, VillageWorkType type, float labor)
        {
            if (VillageDebugDayAdvance.IsEstimating && type == VillageWorkType.SawWood && labor > 0f)
                EnsureLedgerForCurrentDay().sawingShiftMinutes += labor / Mathf.Max(0.001f, ProductionRate(worker));
        }

        /// <summary>
        /// The workday length in minutes, defaulting to hours 8 to 18 (600 minutes) without an
        /// efficiency service, and never below 1.
        /// </summary>
        private float ShiftMinutes => Mathf.Max(1, ((efficiency != null ? efficiency.WorkdayEndHour : 18) - (efficiency != null ? efficiency.WorkdayStartHour : 8)) * 60);
        /// <summary>
        /// Without an efficiency service the rate is the inverse of the role's work-duration
        /// multiplier, floored at 0.01 to avoid dividing by zero.
        /// </summary>
        private float ProductionRate(VillagerBrain2D worker) => efficiency != null
            ? efficiency.CalculateLaborMinutesForWorkSpan(worker, VillageWorkType.SawWood, 1f)
            : 1f / Mathf.Max(0.01f, worker.Definition.Role.WorkDurationMultiplier);
        /// <summary>
        /// Going through EnsureLedgerForCurrentDay means a day change resets the counters before
        /// this increment. Work types without a case are not counted.
        /// </summary>
        public void RecordCompletedWork(VillageWorkType workType)
        {
            VillageDailyWorkLedgerState ledger = EnsureLedgerForCurrentDay();
            switch (workType)
            {
                case VillageWorkType.TillSoil: ledger.farmPlotsTilled++; break;
                case VillageWorkType.Plant: ledger.farmPlotsPlanted++; break;
                case VillageWorkType.Water: ledger.farmPlotsWatered++; break;
                case VillageWorkType.Harvest: ledger.farmPlotsHarvested++; break;
                case VillageWorkType.ChopWood: ledger.treesChopped++; break;
                case VillageWorkType.PlantTree: ledger.treesPlanted++; break;
                case VillageWorkType.MineStone: ledger.stoneMiningActions++; break;
                case VillageWorkType.SmeltMetal: ledger.smeltingActions++; break;
                case VillageWorkType.ForgeEquipment: ledger.forgingActions++; break;
            }
        }

        /// <summary>
        /// Settlement runs only while estimating, with a workforce and a stockpile, but the live
        /// reset, event, ledger roll-over and autosave happen on every day end.
        /// </summary>
        private void HandleDayEnding(int endingDay)
        {
            ResolveReferences();
            VillageDailyWorkLedgerState ledger = EnsureLedgerForDay(endingDay);
            ItemInventory2D stockpile = workBoard != null ? workBoard.Stockpile : null;
            if (VillageDebugDayAdvance.IsEstimating && workforce != null && stockpile != null)
            {
                SettleForestry(stockpile, ledger);
                SettleMining(stockpile, ledger);
                SettleConstruction(endingDay);
                // Runs after the three settlements so the remainders reflect capacity left after
                // the night's work; ResetLedger leaves the remainders for the next day.
                CarryFractionalCapacity(ledger);
            }
            ResetLiveWork();
            DayWorkSettled?.Invoke(endingDay);
            ResetLedger(ledger, endingDay + 1);
            CampaignSaveController.RequestAutosave(0f);
        }

        /// <summary>
        /// Only trees with an active work order are candidates, taken bottom to top and then left
        /// to right.
        /// </summary>
        private void SettleForestry(ItemInventory2D stockpile, VillageDailyWorkLedgerState ledger)
        {
            TreeWorkProvider2D[] trees = UnityEngine.Object.FindObjectsByType<TreeWorkProvider2D>()
                .Where(provider => provider != null && provider.Tree != null && provider.Tree.CurrentWorkOrder != ResourceWorkOrder.None)
                .OrderBy(provider => provider.transform.position.y).ThenBy(provider => provider.transform.position.x).ToArray();
            int quota = CalculateQuota(VillageWorkType.ChopWood);
            // Starting at the day's chopped count lets live chopping count toward the quota. With
            // quota 3 and 1 tree already chopped, at most 2 more are processed.
            for (int i = ledger.treesChopped; i < quota; i++)
            {
                // A felling order needs a tree an automated worker can harvest; a clearing order
                // needs a standing tree. Other orders are skipped.
                TreeWorkProvider2D tree = trees.FirstOrDefault(candidate => candidate.Tree.CurrentWorkOrder switch
                {
                    ResourceWorkOrder.Fell => candidate.Tree.CanAutomatedWorkerHarvest,
                    ResourceWorkOrder.ClearVegetation => candidate.Tree.IsStanding,
                    _ => false
                });
                if (tree == null) break;
                bool produced = tree.Tree.CurrentWorkOrder == ResourceWorkOrder.ClearVegetation
                    ? tree.Tree.TryClearVegetation(stockpile, tree.transform.position)
                    : tree.Tree.TryHarvestInto(stockpile, tree.transform.position);
                // The first failed harvest or clearing ends forestry settlement for the day.
                if (!produced) break;
                ledger.treesChopped++; tree.ClearWorkProgress();
            }
        }

        /// <summary>
        /// Every miner starts with the workday minutes still left on the settlement clock. Unlike
        /// farming, the first acceptable reachable mine is taken, in order of preference bonus and
        /// then height, with no priority comparison or quota limit.
        /// </summary>
        private void SettleMining(ItemInventory2D stockpile, VillageDailyWorkLedgerState ledger)
        {
            if (workforce == null || efficiency == null) return;
            float remaining = efficiency.GetRemainingWorkMinutes(UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>());
            ProductionAccessMap access = new ProductionAccessMap(UnityEngine.Object.FindAnyObjectByType<DynamicNavigationGrid2D>());
            MineWorkProvider2D[] mines = UnityEngine.Object.FindObjectsByType<MineWorkProvider2D>().OrderByDescending(p => p.PreferenceBonus).ThenBy(p => p.transform.position.y).ToArray();
            foreach (VillagerBrain2D miner in workforce.GetWorkersSnapshot().Where(w => w.IsAssignedTo(VillageLaborRole.Miner)))
            {
                float time = remaining; Vector2 position = miner.transform.position;
                while (time > 0.001f)
                {
                    MineWorkProvider2D source = null; VillageWorkOffer offer = default;
                    foreach (MineWorkProvider2D candidateSource in mines)
                        if (candidateSource.TryGetOffer(miner, miner.Definition, stockpile, position, out VillageWorkOffer candidateOffer) && access.CanReach(position, candidateOffer.Position)) { source = candidateSource; offer = candidateOffer; break; }
                    if (source == null || !source.TryReserve(miner, offer)) break;
                    time = Mathf.Max(0, time - Vector2.Distance(position, offer.Position) * 5f);
                    float laborPerMinute = efficiency.CalculateLaborMinutesForWorkSpan(miner, offer.WorkType, 1f);
                    float remainingLabor = Mathf.Max(0f, source.RequiredLaborMinutes - source.AccumulatedLaborMinutes);
                    float spentLabor = Mathf.Min(remainingLabor, time * laborPerMinute);
                    source.SetWorkProgress(offer.WorkType, source.AccumulatedLaborMinutes + spentLabor);
                    time -= spentLabor / Mathf.Max(0.001f, laborPerMinute);
                    position = offer.Position;
                    bool completed = spentLabor + 0.001f >= remainingLabor && source.TryComplete(miner, offer, stockpile);
                    source.Release(miner);
                    if (!completed) break;
                    source.ClearWorkProgress();
                    // Each completed mining action raises the ledger count. Partial labour stays
                    // on the mine because its progress is cleared only after completion.
                    ledger.stoneMiningActions++;
                }
            }
        }

        /// <summary>
        /// Skipped on siege days. Only unfinished, unpaused sites are worked, highest priority
        /// first and then by building instance id.
        /// </summary>
        private void SettleConstruction(int endingDay)
        {
            if (workforce == null || efficiency == null || CampaignSession.IsSiegeDay(endingDay)) return;
            float remaining = efficiency.GetRemainingWorkMinutes(UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>());
            ProductionAccessMap access = new ProductionAccessMap(UnityEngine.Object.FindAnyObjectByType<DynamicNavigationGrid2D>());
            ConstructionSite2D[] sites = UnityEngine.Object.FindObjectsByType<ConstructionSite2D>()
                .Where(site => !site.IsComplete && !site.IsWorkPaused).OrderByDescending(site => site.WorkPriority).ThenBy(site => site.Building?.InstanceId).ToArray();
            foreach (VillagerBrain2D builder in workforce.GetWorkersSnapshot().Where(w => w.IsAssignedTo(VillageLaborRole.Builder)))
            {
                float time = remaining; Vector2 position = builder.transform.position;
                // Each builder visits each site at most once in this order, taking one offer per
                // site until the time runs out.
                foreach (ConstructionSite2D site in sites)
                {
                    if (time <= 0.001f) break;
                    if (site.TryGetOffer(builder, builder.Definition, workBoard.Stockpile, position, out VillageWorkOffer offer) &&
                        access.CanReach(position, offer.Position) && site.TryReserve(builder, offer))
                    {
                        time = Mathf.Max(0, time - Vector2.Distance(position, offer.Position) * 5f);
                        float laborPerMinute = efficiency.CalculateLaborMinutesForWorkSpan(builder, VillageWorkType.Build, 1f);
                        // Labour is capped at the site's remaining need, and time is refunded from
                        // the amount the site reports as actually applied.
                        float actuallyDone = site.AddLaborMinutes(Mathf.Min(site.RemainingLaborMinutes, time * laborPerMinute), true);
                        time -= actuallyDone / Mathf.Max(0.001f, laborPerMinute);
                        position = offer.Position; site.Release(builder);
                    }
                }
            }
        }

        private int CalculateQuota(VillageWorkType workType)
        {
            return CalculateBudget(workType).Quota;
        }

        /// <summary>
        /// Farming types share the farmer count, plot quota and farming remainder. Production types
        /// use one worker at int.MaxValue per worker with neutral multipliers, passing whether the
        /// ledger day is not a siege day. Unlisted types return a default budget.
        /// </summary>
        private DailyWorkBudget CalculateBudget(VillageWorkType workType)
        {
            if (workforce == null) return default;
            VillageDailyWorkLedgerState ledger = EnsureLedgerForCurrentDay();
            VillageLaborRole role; int perUnit; float carryover;
            switch (workType)
            {
                case VillageWorkType.TillSoil:
                case VillageWorkType.Plant:
                case VillageWorkType.Water:
                case VillageWorkType.Harvest:
                    role = VillageLaborRole.Farmer; perUnit = Mathf.Max(1, farmPlotsPerFarmer); carryover = ledger.farmingRemainder; break;
                case VillageWorkType.ChopWood:
                    role = VillageLaborRole.Lumberjack; perUnit = Mathf.Max(1, treesPerLumberjack); carryover = ledger.choppingRemainder; break;
                case VillageWorkType.PlantTree:
                    role = VillageLaborRole.Lumberjack; perUnit = Mathf.Max(1, saplingsPerLumberjack); carryover = ledger.plantingTreesRemainder; break;
                case VillageWorkType.MineStone:
                    role = VillageLaborRole.Miner; perUnit = Mathf.Max(1, miningActionsPerMiner); carryover = ledger.miningRemainder; break;
                case VillageWorkType.Build:
                case VillageWorkType.BurnCharcoal:
                case VillageWorkType.SmeltMetal:
                case VillageWorkType.ForgeEquipment:
                case VillageWorkType.Haul:
                case VillageWorkType.Research:
                case VillageWorkType.MakeClothing:
                case VillageWorkType.VegetationClearing:
                case VillageWorkType.SawWood:
                case VillageWorkType.MakeFurniture:
                case VillageWorkType.Cook:
                    return DailyWorkBudget.Calculate(1, int.MaxValue, 1f, 1f, 0f, !CampaignSession.IsSiegeDay(ledger.day));
                default: return default;
            }
            // Without an efficiency service, an active food shortage halves supply.
            float supplyMultiplier = efficiency != null
                ? efficiency.SupplyMultiplier
                : (CampaignSession.IsInitialized && CampaignSession.Settlement.foodShortageActive ? 0.5f : 1f);
            float technologyMultiplier = efficiency != null ? 1f + efficiency.GetTechnologyBonus(VillageWorkEfficiencyService2D.ResolveCategory(workType)) : 1f;
            // Sawing time scales down forestry capacity. With 2 loggers, a 600-minute shift and
            // 300 sawing minutes, the factor is 1 - 300/1200 = 0.75; with no loggers it is 0.
            if (role == VillageLaborRole.Lumberjack)
            {
                int regularLoggers = workforce.GetAssignedCount(role);
                // Shift minutes already spent sawing reduce the lumberjacks'
                // remaining forestry capacity for the day.
                supplyMultiplier *= regularLoggers > 0
                    ? Mathf.Clamp01(1f - ledger.sawingShiftMinutes / (regularLoggers * ShiftMinutes))
                    : 0f;
            }
            // The technology multiplier is floored at 0.1 in the call below, so a large negative
            // bonus cannot zero out the budget.
            technologyMultiplier *= CivilianToolDistributor2D.RoleMultiplier(workforce, role);
            return DailyWorkBudget.Calculate(workforce.GetAssignedCount(role), perUnit, supplyMultiplier,
                Mathf.Max(0.1f, technologyMultiplier), carryover, !CampaignSession.IsSiegeDay(ledger.day));
        }

        /// <summary>
        /// The Water budget stands in for all four farming types because they share the same role,
        /// per-worker quota and carryover.
        /// </summary>
        private void CarryFractionalCapacity(VillageDailyWorkLedgerState ledger)
        {
            ledger.farmingRemainder = CalculateBudget(VillageWorkType.Water).Remainder;
            ledger.choppingRemainder = CalculateBudget(VillageWorkType.ChopWood).Remainder;
            ledger.plantingTreesRemainder = CalculateBudget(VillageWorkType.PlantTree).Remainder;
            ledger.miningRemainder = CalculateBudget(VillageWorkType.MineStone).Remainder;
        }

        /// <summary>
        /// Types tracked in the ledger return their counter, untracked production types return 0,
        /// and any other value returns int.MaxValue.
        /// </summary>
        private static int GetCompletedCount(VillageDailyWorkLedgerState ledger, VillageWorkType workType)
        {
            switch (workType)
            {
                case VillageWorkType.TillSoil: return ledger.farmPlotsTilled;
                case VillageWorkType.Plant: return ledger.farmPlotsPlanted;
                case VillageWorkType.Water: return ledger.farmPlotsWatered;
                case VillageWorkType.Harvest: return ledger.farmPlotsHarvested;
                case VillageWorkType.ChopWood: return ledger.treesChopped;
                case VillageWorkType.PlantTree: return ledger.treesPlanted;
                case VillageWorkType.MineStone: return ledger.stoneMiningActions;
                case VillageWorkType.SmeltMetal: return ledger.smeltingActions;
                case VillageWorkType.ForgeEquipment: return ledger.forgingActions;
                case VillageWorkType.Build: return 0;
                case VillageWorkType.BurnCharcoal: return 0;
                case VillageWorkType.Haul: return 0;
                case VillageWorkType.Research: return 0;
                case VillageWorkType.MakeClothing: return 0;
                case VillageWorkType.VegetationClearing: return 0;
                case VillageWorkType.MakeFurniture: return 0;
                case VillageWorkType.Cook: return 0;
                case VillageWorkType.SawWood: return 0;
                default: return int.MaxValue;
            }
        }

        // Free every live claimant at day end so tonight's work can never also
        // complete tomorrow.
        private void ResetLiveWork()
        {
            foreach (VillagerBrain2D worker in UnityEngine.Object.FindObjectsByType<VillagerBrain2D>()) worker?.ResetForDayAdvance();
        }

        /// <summary>
        /// Prefers the day cycle's current day and falls back to the campaign settlement's day.
        /// </summary>
        private VillageDailyWorkLedgerState EnsureLedgerForCurrentDay()
        {
            return EnsureLedgerForDay(dayCycle != null ? dayCycle.CurrentDay : CampaignSession.Settlement.day);
        }

        /// <summary>
        /// Creates the ledger on first use. Asking for a different day wipes all counters, so
        /// callers must pass the day they mean.
        /// </summary>
        private static VillageDailyWorkLedgerState EnsureLedgerForDay(int day)
        {
            SettlementState settlement = CampaignSession.Settlement;
            if (settlement.dailyWorkLedger == null) settlement.dailyWorkLedger = new VillageDailyWorkLedgerState();
            if (settlement.dailyWorkLedger.day != day) ResetLedger(settlement.dailyWorkLedger, day);
            return settlement.dailyWorkLedger;
        }

        /// <summary>
        /// The day is clamped to at least 1. The four remainder fields are not reset, so carried
        /// capacity survives the roll-over.
        /// </summary>
        private static void ResetLedger(VillageDailyWorkLedgerState ledger, int day)
        {
            ledger.day = Mathf.Max(1, day);
            ledger.farmPlotsTilled = 0; ledger.farmPlotsPlanted = 0; ledger.farmPlotsWatered = 0; ledger.farmPlotsHarvested = 0;
            ledger.treesChopped = 0; ledger.sawingShiftMinutes = 0f; ledger.treesPlanted = 0; ledger.stoneMiningActions = 0;
            ledger.smeltingActions = 0; ledger.forgingActions = 0;
        }

        /// <summary>
        /// Only null fields are filled, so references set in the inspector are kept.
        /// </summary>
        private void ResolveReferences()
        {
            if (dayCycle == null) dayCycle = UnityEngine.Object.FindAnyObjectByType<FarmDayCycle2D>();
            if (workforce == null) workforce = UnityEngine.Object.FindAnyObjectByType<VillageWorkforceManager2D>();
            if (workBoard == null) workBoard = UnityEngine.Object.FindAnyObjectByType<VillageWorkBoard2D>();
            if (efficiency == null) efficiency = UnityEngine.Object.FindAnyObjectByType<VillageWorkEfficiencyService2D>();
        }

        private void Subscribe()
        {
            if (dayCycle == null) return;
            dayCycle.DayEnding -= HandleDayEnding;
            dayCycle.DayEnding += HandleDayEnding;
        }
    }

    /// <summary>
    /// ExecuteAlways lets the component work in edit mode as well as play mode.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class VillageInteractionPoint2D : MonoBehaviour
    {
        /// <summary>
        /// Defaults to a cyan marker of radius 0.1.
        /// </summary>
        [SerializeField] private Color gizmoColor = new Color(0.1f, 0.9f, 1f, 1f);
        [SerializeField, Min(0.02f)] private float gizmoRadius = 0.1f;

        public Vector2 Position => transform.position;

        /// <summary>
        /// Applies the same 0.02 minimum radius that the inspector attribute enforces.
        /// </summary>
        public void Configure(Color color, float radius = 0.1f)
        {
            gizmoColor = color;
            gizmoRadius = Mathf.Max(0.02f, radius);
        }

        /// <summary>
        /// Draws a wire sphere with a cross whose arms reach 1.5 times the radius; the radius is
        /// clamped again in case the serialized value bypassed the attribute.
        /// </summary>
        private void OnDrawGizmos()
        {
            float radius = Mathf.Max(0.02f, gizmoRadius);
            Vector3 center = transform.position;
            Gizmos.color = gizmoColor;
            Gizmos.DrawWireSphere(center, radius);
            Gizmos.DrawLine(center + Vector3.left * radius * 1.5f, center + Vector3.right * radius * 1.5f);
            Gizmos.DrawLine(center + Vector3.down * radius * 1.5f, center + Vector3.up * radius * 1.5f);
        }
    }
}
