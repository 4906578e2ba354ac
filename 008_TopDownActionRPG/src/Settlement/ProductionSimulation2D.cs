/*
 * Advances settlement production whenever the clock on the same GameObject reports elapsed time.
 * In normal play every active station only ticks its timers by the whole duration. On
 * fast-forward, stations are sorted by id and workers by resident identity, so allocation is
 * repeatable. Seasonal farm work is settled first. Time is then walked in steps of at most one
 * hour, and in workday hours outside siege days each station takes eligible workers of its
 * required role, whose scaled hours advance its queue head.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Settlement.Production;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
public sealed class ProductionSimulation2D : MonoBehaviour
{
    private SettlementClock2D clock;
    private readonly List<ProductionWorkstation2D> stations = new List<ProductionWorkstation2D>();
    /// <summary>
    /// Ordinal comparison keeps the station order independent of culture settings.
    /// </summary>
    private static readonly Comparison<ProductionWorkstation2D> StationOrder = (left, right) => StringComparer.Ordinal.Compare(left.StationId, right.StationId);
    private readonly HashSet<VillagerBrain2D> usedWorkers = new HashSet<VillagerBrain2D>();
    /// <summary>
    /// Without a SettlementClock2D on this GameObject nothing subscribes and production never
    /// advances.
    /// </summary>
    private void OnEnable() { clock = GetComponent<SettlementClock2D>(); if (clock != null) clock.ProductionTimeAdvanced += Advance; }
    private void OnDisable() { if (clock != null) clock.ProductionTimeAdvanced -= Advance; }
    private void Advance(int day, float from, float duration, bool fastForward)
    {
        ProductionWorkstation2D.CollectActiveStations(stations);
        // With no stations, fast-forward still continues so seasonal farm work is settled.
        if (stations.Count == 0 && !fastForward) return;
        if (!fastForward) { foreach (var station in stations) if (station != null) station.TickTimed(duration); return; }
        stations.Sort(StationOrder);
        foreach (var station in stations) station.InvalidateStaffingCache();
        var workforce = UnityEngine.Object.FindAnyObjectByType<VillageWorkforceManager2D>();
        var efficiency = UnityEngine.Object.FindAnyObjectByType<VillageWorkEfficiencyService2D>();
        var dailySettlement = UnityEngine.Object.FindAnyObjectByType<VillageDailyWorkSettlement2D>();
        var access = new ProductionAccessMap(UnityEngine.Object.FindAnyObjectByType<DynamicNavigationGrid2D>());
        // Ordering by identity string means earlier workers get first pick of stations in every
        // step; if the workforce manager is absent the list is empty, so the later uses of
        // workforce are never reached.
        var workers = workforce != null ? workforce.GetWorkersSnapshot().Where(x => workforce.CanWork(x)).OrderBy(x => x.GetComponent<VillageResident2D>()?.EnsureIdentity(), StringComparer.Ordinal).ToArray() : Array.Empty<VillagerBrain2D>();
        foreach (var worker in workers) worker.ResetForDayAdvance();
        // Per-worker farm hours, computed from the whole span's overlap with the workday, which
        // defaults to 8 to 18.
        var seasonalWorked = SeasonalFarmWork.Advance(day, (float)ProductionWorkWindow.Overlap(from, duration, efficiency != null ? efficiency.WorkdayStartHour : 8, efficiency != null ? efficiency.WorkdayEndHour : 18), workers, workforce, efficiency, dailySettlement, access);
        var remaining = duration;
        while (remaining > 0f)
        {
            var current = duration - remaining + from;
            // Example: from 7.5 with duration 2.5 gives steps of 1, 1 and 0.5 starting at 7.5, 8.5
            // and 9.5.
            var step = Mathf.Min(1f, remaining);
            foreach (var station in stations) if (station != null) station.TickTimed(step);
            var start = efficiency != null ? efficiency.WorkdayStartHour : 8;
            var end = efficiency != null ? efficiency.WorkdayEndHour : 18;
            var hours = (float)ProductionWorkWindow.Overlap(current, step, start, end);
            // Stations have already ticked, so timed processes run even when no labor is applied.
            if (hours <= 0f || CampaignSession.IsSiegeDay(day)) { remaining -= step; continue; }
            usedWorkers.Clear();
            foreach (var station in stations)
            {
                if (station == null) continue;
                var allocated = 0;
                foreach (var worker in workers)
                {
                    if (allocated >= station.MaxConcurrentWorkers) break;
                    if (worker == null || usedWorkers.Contains(worker)) continue;
                    // Workday hours already elapsed in this span; while they are below a worker's
                    // farm hours, that worker stays on the farm.
                    var dailyUsed = ProductionWorkWindow.Overlap(from, current - from, start, end);
                    if (seasonalWorked.TryGetValue(worker, out var farmWorked) && dailyUsed < farmWorked) continue;
                    if (!workforce.TryGetAssignedRole(worker, out var role) || role != station.RequiredWorkerRole) continue;
                    if (!station.TryGetOffer(worker, worker.Definition, null, worker.transform.position, out var offer) || !access.CanReach(worker.transform.position, offer.Position)) continue;
                    // A WorkDurationMultiplier of 2 halves the output, the 0.01 floor avoids
                    // division by zero, and the technology factor never drops below 0.1.
                    var efficiencyMultiplier = 1f / Mathf.Max(0.01f, worker.Definition.Role.WorkDurationMultiplier) * (efficiency != null ? efficiency.SupplyMultiplier * Mathf.Max(0.1f, 1f + efficiency.GetTechnologyBonus(VillageWorkCategory.Production)) : 1f) * ProfessionCapability.Efficiency(worker) * CivilianToolDistributor2D.Multiplier(worker, offer.WorkType);
                    var availableHours = dailySettlement != null ? dailySettlement.LimitProductionLabor(worker, offer.WorkType, hours * efficiencyMultiplier) : hours * efficiencyMultiplier;
                    var used = station.Queue.AdvanceHead(ProductionProcessKind.ActiveWork, availableHours, WorkContributorKind.Villager, true, out _);
                    dailySettlement?.RecordProductionLabor(worker, offer.WorkType, (float)used);
                    // A worker who contributed nothing stays free for later stations and does not
                    // count toward MaxConcurrentWorkers.
                    if (used <= 0d) continue;
                    usedWorkers.Add(worker);
                    allocated++;
                }
            }
            remaining -= step;
        }
    }

}
}
