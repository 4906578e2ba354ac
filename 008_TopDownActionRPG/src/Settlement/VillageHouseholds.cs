/*
 * Keeps the village's household list consistent with its residents and answers lookups by member,
 * domestic resident or home building. Lookups read three dictionaries that RefreshIndex rebuilds
 * lazily when the population object, the frame or the campaign revision changes, and the mutating
 * methods call Invalidate so the next lookup rebuilds. Normalize repairs stored households and Add
 * creates one. Reconcile merges scene residents into the registry, normalizes, groups unclaimed
 * living residents into new households by home building, then assigns homes and domestic
 * residents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
public static class VillageHouseholds
{
    /// <summary>
    /// Member id to household; when an id appears in several households, the first in list order
    /// wins, and the other two indexes follow the same rule.
    /// </summary>
    private static readonly Dictionary<string,VillageHouseholdState> members = new();
    private static readonly Dictionary<string,VillageHouseholdState> domestic = new();
    private static readonly Dictionary<string,VillageHouseholdState> homes = new();
    private static VillagePopulationState indexedPopulation;
    /// <summary>
    /// Time.frameCount is never negative, so -1 here forces the next lookup to rebuild.
    /// </summary>
    private static int indexedFrame = -1;
    private static long indexedRevision = -1;

    public static IReadOnlyList<VillageHouseholdState> All => CampaignSession.State.villagePopulation.households;
    public static bool IsDomestic(string residentId) => FindDomestic(residentId) != null;
    /// <summary>
    /// A null growth counts as zero reserved beds, so 2 members with 1 reserved bed need 3 beds.
    /// </summary>
    public static int BedDemand(VillageHouseholdState household) => household.memberIds.Count + (household.growth?.ReservedBeds ?? 0);
    public static void Invalidate() => indexedFrame = -1;
    private static void RefreshIndex()
    {
        var population = CampaignSession.State.villagePopulation;
        var frame = Time.frameCount;
        var revision = CampaignSession.State.revision;
        // The cached indexes hold only while the population object, the frame and the revision all
        // match the last build.
        if (ReferenceEquals(population, indexedPopulation) && frame == indexedFrame && revision == indexedRevision) return;
        indexedPopulation = population;
        indexedFrame = frame;
        indexedRevision = revision;
        members.Clear();
        domestic.Clear();
        homes.Clear();
        foreach (var household in population.households)
        {
            if (household == null) continue;
            foreach (var id in household.memberIds)
                if (!string.IsNullOrEmpty(id) && !members.ContainsKey(id)) members.Add(id, household);
            if (!string.IsNullOrEmpty(household.domesticResidentId) && !domestic.ContainsKey(household.domesticResidentId)) domestic.Add(household.domesticResidentId, household);
            if (!string.IsNullOrEmpty(household.homeBuildingInstanceId) && !homes.ContainsKey(household.homeBuildingInstanceId)) homes.Add(household.homeBuildingInstanceId, household);
        }
    }
    private static VillageHouseholdState Find(Dictionary<string,VillageHouseholdState> index, string id)
    {
        // Empty ids and an uninitialized session return null before any index is built.
        if (string.IsNullOrEmpty(id) || !CampaignSession.IsInitialized) return null;
        RefreshIndex();
        return index.TryGetValue(id, out var household) ? household : null;
    }
    public static VillageHouseholdState FindMember(string id) => Find(members, id);
    public static VillageHouseholdState FindDomestic(string id) => Find(domestic, id);
    public static VillageHouseholdState FindHome(string id) => Find(homes, id);
    public static void Normalize(VillagePopulationState population)
    {
        Invalidate();
        population.households ??= new();
        population.legacyProfessionResidents ??= new();
        // Residents without an id are dropped, and for a repeated id the first resident is kept.
        var people = (population.residents ?? new()).Where(r => r != null && !string.IsNullOrEmpty(r.residentId)).GroupBy(r => r.residentId).ToDictionary(g => g.Key, g => g.First());
        var claimed = new HashSet<string>();
        var ids = new HashSet<string>();
        // ids.Add fails on a repeat, so only the first household with a given id survives.
        population.households.RemoveAll(h => h == null || string.IsNullOrEmpty(h.householdId) || !ids.Add(h.householdId));
        foreach (var household in population.households)
        {
            HouseholdSupplies.Normalize(household);
            // A member stays only if it exists, is living and was not already claimed by an
            // earlier household, so a resident listed twice stays with the first household.
            household.memberIds = (household.memberIds ?? new()).Where(id => people.TryGetValue(id, out var resident) && VillagePopulation.IsLiving(resident) && claimed.Add(id)).ToList();
            // The domestic resident must be a current member.
            if (!household.memberIds.Contains(household.domesticResidentId)) household.domesticResidentId = null;
            household.lastSupplyDay = Math.Max(0, household.lastSupplyDay);
            household.suppliedMembers = Math.Clamp(household.suppliedMembers, 0, household.memberIds.Count);
        }
        // Households emptied by the member filter are removed.
        population.households.RemoveAll(h => h.memberIds.Count == 0);
    }
    public static VillageHouseholdState Add(VillagePopulationState population, IEnumerable<string> members, string home = null)
    {
        Invalidate();
        population.households ??= new();
        population.legacyProfessionResidents ??= new();
        var household = new VillageHouseholdState
        {
            householdId = CampaignSession.AllocateRuntimeId("household", true),
            homeBuildingInstanceId = home ?? "",
            memberIds = members.Distinct().ToList()
        };
        // An empty household is still returned but never stored.
        if (household.memberIds.Count > 0) population.households.Add(household);
        Invalidate();
        return household;
    }
    public static void Reconcile(VillagePopulationState population, IReadOnlyList<VillageResidentState> residents, IReadOnlyDictionary<string,int> homes)
    {
        var registry = population.residents.ToDictionary(r => r.residentId);
        foreach (var resident in residents)
            if (registry.TryGetValue(resident.residentId, out var pooled)) resident.population = pooled.population;
        var sceneIds = new HashSet<string>(residents.Select(r => r.residentId));
        // The merged list puts scene residents first, then registry residents not present in the
        // scene.
        population.residents = residents.Concat(registry.Values.Where(r => !sceneIds.Contains(r.residentId))).ToList();
        VillagePopulation.Invalidate();
        residents = population.residents.Where(VillagePopulation.IsLiving).ToArray();
        Normalize(population);
        // Residents already placed by Normalize are excluded from the new grouping.
        var claimed = new HashSet<string>(population.households.SelectMany(h => h.memberIds));
        foreach (var building in residents.Where(r => !claimed.Contains(r.residentId))
                     .OrderBy(r => r.residentId, StringComparer.Ordinal).GroupBy(r => r.homeBuildingInstanceId ?? ""))
        {
            var group = building.ToList();
            // Buildings missing from homes default to 3 places, and a capacity of zero or less is
            // treated as 1.
            var capacity = homes.TryGetValue(building.Key, out var value) ? value : 3;
            // With 7 unclaimed residents and capacity 3, this creates households of 3, 3 and 1,
            // taken in ordinal id order.
            for (var i = 0; i < group.Count; i += Math.Max(1, capacity))
                Add(population, group.Skip(i).Take(Math.Max(1, capacity)).Select(r => r.residentId), building.Key);
        }
        var people = residents.ToDictionary(r => r.residentId);
        var occupied = new HashSet<string>();
        foreach (var family in population.households)
        {
            // A home is kept only if it is known, fits the member count and no earlier household
            // holds it; otherwise it is cleared.
            if (!homes.TryGetValue(family.homeBuildingInstanceId ?? "", out var capacity) || capacity < family.memberIds.Count || !occupied.Add(family.homeBuildingInstanceId ?? "")) family.homeBuildingInstanceId = "";
            var adults = family.memberIds.Where(id => people[id].population.CanWork).ToArray();
            // The domestic resident is replaced if it is not a working member, or is brandt while
            // another adult exists; the choice puts non-brandt first, then members with no labor
            // role, then ordinal id, and is null when there are no working members.
            if (!adults.Contains(family.domesticResidentId) || family.domesticResidentId == CampaignSession.Story.brandtResidentId && adults.Length > 1)
                family.domesticResidentId = adults.OrderBy(id => id == CampaignSession.Story.brandtResidentId ? 1 : 0).ThenBy(id => string.IsNullOrEmpty(people[id].laborRole) ? 0 : 1).ThenBy(id => id, StringComparer.Ordinal).FirstOrDefault();
        }
        foreach (var family in population.households.Where(h => string.IsNullOrEmpty(h.homeBuildingInstanceId)))
            if (homes.Where(h => !occupied.Contains(h.Key) && h.Value >= BedDemand(family)).OrderBy(h => h.Value).ThenBy(h => h.Key, StringComparer.Ordinal).FirstOrDefault().Key is { } id)
            {
                family.homeBuildingInstanceId = id;
                occupied.Add(id);
            }
        // Supplies are initialized only after homes and members are final.
        foreach (var household in population.households) HouseholdSupplies.Initialize(household);
        Invalidate();
    }
}
}
