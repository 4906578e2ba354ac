/*
 * Marks itself dirty when the campaign changes, when it is configured and when it is enabled. It
 * resynchronizes at most once per frame in LateUpdate, and also once in Start. Units away on an
 * in-progress expedition or in local combat get no proxy. Proxies of units that are no longer
 * wanted are destroyed, and surviving proxies are reconfigured on every pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Synchronises visible proxies for garrisoned soldiers.
    /// Soldiers without a unit definition or a matching patrol route stay hidden.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VillageSoldierPresentationController2D : MonoBehaviour
    {
        [SerializeField] private VillageSoldierProxy2D proxyPrefab;
        [SerializeField] private Transform proxyRoot;
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        [SerializeField] private VillageSoldierPatrolRoute2D[] routes = new VillageSoldierPatrolRoute2D[0];

        /// <summary>
        /// Keys are compared ordinally. A value may point to a destroyed object until
        /// RemoveMissingReferences or a recreation replaces it.
        /// </summary>
        private readonly Dictionary<string, VillageSoldierProxy2D> proxies
            = new Dictionary<string, VillageSoldierProxy2D>(StringComparer.Ordinal);
        private bool synchronizationQueued;

        public IReadOnlyCollection<VillageSoldierProxy2D> Proxies => proxies.Values;
        public bool TryGetProxy(string unitId, out VillageSoldierProxy2D proxy)
        {
            proxy = null;
            if (string.IsNullOrWhiteSpace(unitId) || !proxies.TryGetValue(unitId, out VillageSoldierProxy2D found)
                || found == null) return false;
            proxy = found;
            return true;
        }

        private void OnEnable()
        {
            // Event subscription and queued syncing happen only in play mode.
            if (!Application.isPlaying) return;
            CampaignSession.Changed += QueueSynchronization;
            synchronizationQueued = true;
        }

        private void Start()
        {
            if (Application.isPlaying) SynchronizeNow();
        }

        private void LateUpdate()
        {
            if (!synchronizationQueued) return;
            SynchronizeNow();
        }

        private void OnDisable()
        {
            if (Application.isPlaying) CampaignSession.Changed -= QueueSynchronization;
        }

        public void Configure(
            VillageSoldierProxy2D soldierProxyPrefab,
            Transform soldiersRoot,
            DynamicNavigationGrid2D grid,
            VillageSoldierPatrolRoute2D[] patrolRoutes)
        {
            proxyPrefab = soldierProxyPrefab;
            proxyRoot = soldiersRoot;
            navigationGrid = grid;
            routes = patrolRoutes ?? Array.Empty<VillageSoldierPatrolRoute2D>();
            if (Application.isPlaying) synchronizationQueued = true;
        }

        public void SynchronizeNow()
        {
            synchronizationQueued = false;
            // Without a prefab the pass does nothing, and existing proxies are left untouched.
            if (proxyPrefab == null) return;
            if (proxyRoot == null) proxyRoot = transform;
            if (navigationGrid == null)
                navigationGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();

            RemoveMissingReferences();
            PendingExpeditionState expedition = CampaignSession.State.pendingExpedition;
            // Only units listed on an expedition that is still in progress count as deployed.
            HashSet<string> deployed = expedition != null && expedition.status == PendingExpeditionStatus.InProgress
                ? new HashSet<string>(
                    expedition.squadUnitIds ?? new List<string>(),
                    StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (CampaignUnitState member in CampaignSession.Roster)
            {
                if (member == null || string.IsNullOrWhiteSpace(member.unitId)
                    || deployed.Contains(member.unitId) || member.inLocalCombat) continue;
                CampaignUnitArchetypeDefinition definition
                    = CampaignSession.GetUnitDefinition(member.archetypeId);
                VillageSoldierPatrolRoute2D route = ResolveRoute(member);
                if (definition == null || route == null) continue;

                wanted.Add(member.unitId);
                // The id hash gives each unit the same start waypoint and dwell stagger on every
                // pass.
                int stableOffset = GetStableHash(member.unitId);
                // A missing or destroyed proxy is recreated. created tells the proxy to place
                // itself at its starting position.
                bool created = !proxies.TryGetValue(member.unitId, out VillageSoldierProxy2D proxy)
                    || proxy == null;
                if (created)
                {
                    proxy = Instantiate(proxyPrefab, proxyRoot);
                    proxies[member.unitId] = proxy;
                }
                proxy.Configure(member, definition, route, navigationGrid, stableOffset, created);
            }

            // Iterates over a copy of the keys so entries can be removed inside the loop.
            foreach (string id in proxies.Keys.ToArray())
            {
                if (wanted.Contains(id)) continue;
                VillageSoldierProxy2D proxy = proxies[id];
                proxies.Remove(id);
                if (proxy != null) Destroy(proxy.gameObject);
            }
        }

        private void QueueSynchronization()
        {
            synchronizationQueued = true;
        }

        private VillageSoldierPatrolRoute2D ResolveRoute(CampaignUnitState member)
        {
            // Severely injured units use recovery routes and all others use patrol routes. Routes
            // without waypoints are excluded. The id hash picks the index, so a unit keeps the
            // same route while the route list is unchanged.
            VillageSoldierRouteKind desiredKind = member.condition == CampaignUnitCondition.SevereInjury
                ? VillageSoldierRouteKind.Recovery
                : VillageSoldierRouteKind.Patrol;
            VillageSoldierPatrolRoute2D[] matching = (routes ?? Array.Empty<VillageSoldierPatrolRoute2D>())
                .Where(route => route != null && route.RouteKind == desiredKind
                    && route.WaypointCount > 0)
                .ToArray();
            if (matching.Length == 0) return null;
            int index = Mathf.Abs(GetStableHash(member.unitId)) % matching.Length;
            return matching[index];
        }

        private void RemoveMissingReferences()
        {
            foreach (string id in proxies.Where(pair => pair.Value == null)
                .Select(pair => pair.Key).ToArray())
            {
                proxies.Remove(id);
            }
        }

        /// <summary>
        /// A 17/31 polynomial hash over the characters, with overflow allowed to wrap. Example: "A"
        /// gives 17·31 + 65 = 592. int.MinValue is remapped because Mathf.Abs of it stays negative.
        /// </summary>
        private static int GetStableHash(string value)
        {
            unchecked
            {
                int hash = 17;
                string text = value ?? string.Empty;
                for (int index = 0; index < text.Length; index++)
                {
                    hash = (hash * 31) + text[index];
                }
                return hash == int.MinValue ? int.MaxValue : hash;
            }
        }
    }
}
