/*
 * Buckets work providers by a capability bit mask and a coarse 12-unit world cell, so a villager's
 * candidates can be gathered without asking every provider. Register files a provider under its
 * key, moving it if it was already filed; Remove takes it out and drops empty buckets; Collect
 * fills a caller-supplied list with providers whose capabilities overlap what the villager can do,
 * own-cell buckets first. Reservation and preconditions stay with the providers themselves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Census-scale drafting scans by capability and bounded spatial buckets,
    /// without replacing provider-owned reservation or precondition authority.
    /// </summary>
    public sealed class VillageWorkIndex
    {
        /// <summary>
        /// Keyed by capability mask plus cell; locations is the reverse map, so Remove can find a
        /// provider's bucket without scanning.
        /// </summary>
        private readonly Dictionary<(ulong Capabilities, Vector2Int Cell), List<IVillageWorkProvider>> cells = new Dictionary<(ulong Capabilities, Vector2Int Cell), List<IVillageWorkProvider>>();
        private readonly Dictionary<IVillageWorkProvider, (ulong Capabilities, Vector2Int Cell)> locations = new Dictionary<IVillageWorkProvider, (ulong Capabilities, Vector2Int Cell)>();
        private static readonly VillageWorkType[] Types = (VillageWorkType[])Enum.GetValues(typeof(VillageWorkType));
        private static readonly ulong TreeTypes = Mask(VillageWorkType.ChopWood, VillageWorkType.PlantTree);
        private static readonly ulong MineTypes = Mask(VillageWorkType.MineStone);
        private static readonly ulong FarmTypes = Mask(VillageWorkType.TillSoil, VillageWorkType.Plant, VillageWorkType.Water, VillageWorkType.Harvest, VillageWorkType.CollectSeeds);
        private static readonly ulong BuildTypes = Mask(VillageWorkType.Build, VillageWorkType.Haul);

        /// <summary>
        /// Each work type gets the bit at its position in Types, which follows the enum's GetValues
        /// order rather than its numeric value.
        /// </summary>
        private static ulong Mask(params VillageWorkType[] types)
        {
            ulong result = 0;
            foreach (VillageWorkType type in types)
                result |= 1UL << Array.IndexOf(Types, type);
            return result;
        }

        /// <summary>
        /// Providers of any other kind get every bit, so they match whatever mask Collect builds.
        /// </summary>
        private static ulong Capabilities(IVillageWorkProvider provider) =>
            provider is TreeWorkProvider2D ? TreeTypes :
            provider is MineWorkProvider2D ? MineTypes :
            provider is FarmPlotWorkProvider2D ? FarmTypes :
            provider is ConstructionSite2D || provider is ConstructionSupplyTrip2D ? BuildTypes :
            ulong.MaxValue;

        /// <summary>
        /// Floors each axis after dividing by 12, so (25, -1) lands in cell (2, -1) and small
        /// negative coordinates do not share cell 0.
        /// </summary>
        private static Vector2Int Cell(Vector2 p) => new Vector2Int(Mathf.FloorToInt(p.x / 12f), Mathf.FloorToInt(p.y / 12f));

        public void Register(IVillageWorkProvider provider)
        {
            // Removing first lets a moved provider be re-registered without leaving a stale entry;
            // owners that are not Components all go to cell zero.
            Remove(provider);
            var entry = (Capabilities: Capabilities(provider), Cell: provider.Owner is Component c ? Cell(c.transform.position) : Vector2Int.zero);
            locations.Add(provider, entry);
            if (!cells.TryGetValue(entry, out List<IVillageWorkProvider> list)) cells.Add(entry, list = new List<IVillageWorkProvider>());
            list.Add(provider);
        }

        public void Remove(IVillageWorkProvider provider)
        {
            if (!locations.TryGetValue(provider, out var entry)) return;
            locations.Remove(provider);
            if (cells.TryGetValue(entry, out var list))
            {
                list.Remove(provider);
                if (list.Count == 0) cells.Remove(entry);
            }
        }

        public void Collect(VillagerDefinition villager, Vector2 origin, List<IVillageWorkProvider> result, bool assignedHauler = false)
        {
            result.Clear();
            Vector2Int worker = Cell(origin);
            // CollectSeeds is always in the mask, whatever the villager can perform.
            ulong mask = Mask(VillageWorkType.CollectSeeds);
            // Bit i here matches bit i from Mask because both index into Types.
            for (int i = 0; i < Types.Length; i++) if (villager.CanPerform(Types[i])) mask |= 1UL << i;
            if (assignedHauler) mask |= Mask(VillageWorkType.Haul);
            // Two passes put providers in the worker's own cell ahead of the rest; there is no
            // further ordering by distance.
            foreach (KeyValuePair<(ulong Capabilities, Vector2Int Cell), List<IVillageWorkProvider>> entry in cells)
                if ((entry.Key.Capabilities & mask) != 0) if (entry.Key.Cell == worker) Append(entry.Value, villager, result);
            foreach (KeyValuePair<(ulong Capabilities, Vector2Int Cell), List<IVillageWorkProvider>> entry in cells)
                if ((entry.Key.Capabilities & mask) != 0) if (entry.Key.Cell != worker) Append(entry.Value, villager, result);
        }

        private static void Append(List<IVillageWorkProvider> source, VillagerDefinition villager, List<IVillageWorkProvider> result)
        {
            foreach (IVillageWorkProvider provider in source)
            {
                if (provider.Owner == null) continue;
                // Workstations whose current progress work type the villager cannot perform are
                // dropped even though their bucket mask matched.
                if (provider is ProductionWorkstation2D station && station.ProgressWorkType.HasValue && !villager.CanPerform(station.ProgressWorkType.Value)) continue;
                result.Add(provider);
            }
        }
    }
}
