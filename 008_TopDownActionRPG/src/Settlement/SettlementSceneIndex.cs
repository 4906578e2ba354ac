/*
 * Keeps static sets of registered residents and buildings, and serves them as sorted array
 * snapshots together with id lookups. Register, Remove and Invalidate only change the sets and
 * mark a dirty flag. The next read of Residents or Buildings, or the next Find call, rebuilds the
 * snapshot and the id map. A rebuild drops destroyed and inactive entries, sorts the rest by
 * entity id, and indexes ids with the first match winning. Reset empties everything at subsystem
 * registration, so nothing carries over between play sessions.
 */
using System;
using System.Collections.Generic;

namespace TopDownActionRPG.Settlement
{
    /// Ordered registry shared by daily systems. Entries are bookkeeping for scene members;
    /// callers still receive only snapshots, so iteration order cannot be mutated accidentally.
    public static class SettlementSceneIndex
    {
        /// <summary>
        /// The hash sets are the source of truth. The dictionaries, buffers and snapshot arrays are
        /// rebuilt from them and hold nothing of their own.
        /// </summary>
        private static readonly HashSet<VillageResident2D> residents = new HashSet<VillageResident2D>();
        private static readonly HashSet<PlacedBuilding2D> buildings = new HashSet<PlacedBuilding2D>();
        private static readonly Dictionary<string, VillageResident2D> residentIds = new Dictionary<string, VillageResident2D>();
        private static readonly Dictionary<string, PlacedBuilding2D> buildingIds = new Dictionary<string, PlacedBuilding2D>();
        private static readonly List<VillageResident2D> residentBuffer = new List<VillageResident2D>();
        private static readonly List<PlacedBuilding2D> buildingBuffer = new List<PlacedBuilding2D>();
        private static VillageResident2D[] residentSnapshot = Array.Empty<VillageResident2D>();
        private static PlacedBuilding2D[] buildingSnapshot = Array.Empty<PlacedBuilding2D>();
        /// <summary>
        /// The disabled flags record that the last rebuild saw a component with enabled false.
        /// While any such entry remains, every read rebuilds, even without a dirty mark.
        /// </summary>
        private static bool residentsDirty = true, buildingsDirty = true, disabledResidents, disabledBuildings;

        /// <summary>
        /// Returns the same cached array until the next rebuild, so callers should not keep it
        /// across changes.
        /// </summary>
        public static IReadOnlyList<VillageResident2D> Residents { get { RefreshResidents(); return residentSnapshot; } }
        public static IReadOnlyList<PlacedBuilding2D> Buildings { get { RefreshBuildings(); return buildingSnapshot; } }

        /// <summary>
        /// A duplicate registration is ignored by the set but still marks the list dirty.
        /// </summary>
        public static void Register(VillageResident2D resident) { residents.Add(resident); residentsDirty = true; }
        public static void Register(PlacedBuilding2D building) { buildings.Add(building); buildingsDirty = true; }
        public static void Invalidate(VillageResident2D resident) { residentsDirty = true; }
        public static void Invalidate(PlacedBuilding2D building) { buildingsDirty = true; }
        public static void Remove(VillageResident2D resident) { residents.Remove(resident); residentsDirty = true; }
        public static void Remove(PlacedBuilding2D building) { buildings.Remove(building); buildingsDirty = true; }
        /// <summary>
        /// A null or empty id returns null, as does an unknown one.
        /// </summary>
        public static VillageResident2D FindResident(string id) { RefreshResidents(); return string.IsNullOrEmpty(id) || !residentIds.TryGetValue(id, out var value) ? null : value; }
        public static PlacedBuilding2D FindBuilding(string id) { RefreshBuildings(); return string.IsNullOrEmpty(id) || !buildingIds.TryGetValue(id, out var value) ? null : value; }

        private static void RefreshResidents() {
            if (!residentsDirty && !disabledResidents) { return; }
            residentsDirty = disabledResidents = false;
            residentBuffer.Clear(); residentIds.Clear();
            // The null check drops destroyed Unity objects without removing them from the set.
            // Inactive objects stay registered but are left out of the snapshot until they become
            // active again.
            foreach (var value in residents) { if (value == null) { continue; } if (!value.enabled) { disabledResidents = true; } if (value.gameObject.activeInHierarchy) { residentBuffer.Add(value); } }
            // Sorting by entity id makes the order independent of hash set enumeration.
            residentBuffer.Sort((a, b) => a.GetEntityId().CompareTo(b.GetEntityId()));
            residentSnapshot = residentBuffer.ToArray();
            // Residents without an id are not indexed. If two share an id, the one with the lower
            // entity id wins; for example, with entity ids 5 and 9, the lookup returns 5.
            foreach (var value in residentSnapshot) { if (!string.IsNullOrEmpty(value.ResidentId) && !residentIds.ContainsKey(value.ResidentId)) { residentIds.Add(value.ResidentId, value); } }
        }

        private static void RefreshBuildings() {
            if (!buildingsDirty && !disabledBuildings) { return; }
            buildingsDirty = disabledBuildings = false;
            buildingBuffer.Clear(); buildingIds.Clear();
            // Same filtering as for residents: destroyed entries are skipped, and inactive ones
            // are kept out of the snapshot.
            foreach (var value in buildings) { if (value == null) { continue; } if (!value.enabled) { disabledBuildings = true; } if (value.gameObject.activeInHierarchy) { buildingBuffer.Add(value); } }
            buildingBuffer.Sort((a, b) => a.GetEntityId().CompareTo(b.GetEntityId()));
            buildingSnapshot = buildingBuffer.ToArray();
            // Buildings are indexed by InstanceId, and the first one in sorted order keeps a
            // duplicated id.
            foreach (var value in buildingSnapshot) { if (!string.IsNullOrEmpty(value.InstanceId) && !buildingIds.ContainsKey(value.InstanceId)) { buildingIds.Add(value.InstanceId, value); } }
        }
        /// <summary>
        /// Runs before scene load at subsystem registration. It clears the static state, which
        /// otherwise survives between play sessions when domain reload is off.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { residents.Clear(); buildings.Clear(); residentIds.Clear(); buildingIds.Clear(); residentBuffer.Clear(); buildingBuffer.Clear(); residentSnapshot = Array.Empty<VillageResident2D>(); buildingSnapshot = Array.Empty<PlacedBuilding2D>(); residentsDirty = buildingsDirty = true; disabledResidents = disabledBuildings = false; }
    }
}
