/*
 * Holds rectangular world zones, each tagged with a zone type. It answers whether a point or a
 * rectangle lies in a zone of a given type. A building's footprint is allowed only when it fits
 * wholly inside one zone of the building's placement zone type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [Serializable]
    public struct SettlementZoneDefinition
    {
        [SerializeField] private string displayName;
        [SerializeField] private SettlementZoneType type;
        [SerializeField] private Rect bounds;

        /// <summary>
        /// A null name falls back to the type name; DisplayName also falls back for blank names set
        /// through serialization.
        /// </summary>
        public SettlementZoneDefinition(string name, SettlementZoneType zoneType, Rect worldBounds)
        {
            displayName = name ?? zoneType.ToString();
            type = zoneType;
            bounds = worldBounds;
        }

        public string DisplayName =>
            string.IsNullOrWhiteSpace(displayName) ? type.ToString() : displayName;
        public SettlementZoneType Type => type;
        public Rect Bounds => bounds;
        public bool Contains(Vector2 point) => bounds.Contains(point);
        /// <summary>
        /// Edges compare inclusively, so an area exactly equal to the zone bounds counts as inside.
        /// </summary>
        public bool Contains(Rect area) =>
            area.xMin >= bounds.xMin && area.xMax <= bounds.xMax &&
            area.yMin >= bounds.yMin && area.yMax <= bounds.yMax;
    }

    [DisallowMultipleComponent]
    public sealed class SettlementZoneMap2D : MonoBehaviour
    {
        [SerializeField] private SettlementZoneDefinition[] zones = Array.Empty<SettlementZoneDefinition>();
        public IReadOnlyList<SettlementZoneDefinition> Zones => zones;

        public void Configure(SettlementZoneDefinition[] definitions) =>
            zones = definitions ?? Array.Empty<SettlementZoneDefinition>();

        public bool Contains(SettlementZoneType type, Vector2 point)
        {
            foreach (SettlementZoneDefinition zone in zones)
                if (zone.Type == type && zone.Contains(point)) return true;
            return false;
        }

        /// <summary>
        /// The area must fit inside a single zone, so a footprint spanning two touching zones of
        /// the same type returns false.
        /// </summary>
        public bool Contains(SettlementZoneType type, Rect area)
        {
            foreach (SettlementZoneDefinition zone in zones)
                if (zone.Type == type && zone.Contains(area)) return true;
            return false;
        }

        /// <summary>
        /// Merges every zone of the type into one bounding rect, gaps included: zones (0,0,10,5)
        /// and (12,3,4,4) give the rect from (0,0) to (16,7). It returns false with a default rect
        /// when no zone matches.
        /// </summary>
        public bool TryGetBounds(SettlementZoneType type, out Rect bounds)
        {
            bounds = default;
            bool found = false;
            foreach (SettlementZoneDefinition zone in zones)
            {
                if (zone.Type != type) continue;
                bounds = found ? Union(bounds, zone.Bounds) : zone.Bounds;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// A null building is never allowed.
        /// </summary>
        public bool AllowsBuilding(BuildingDefinition building, Rect footprintBounds) =>
            building != null && Contains(building.PlacementZone, footprintBounds);

        private static Rect Union(Rect left, Rect right)
        {
            float xMin = Mathf.Min(left.xMin, right.xMin);
            float yMin = Mathf.Min(left.yMin, right.yMin);
            float xMax = Mathf.Max(left.xMax, right.xMax);
            float yMax = Mathf.Max(left.yMax, right.yMax);
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }
    }
}
