/*
 * Runs an expedition departure. TryBegin reserves the camp departure, then a coroutine sends each
 * squad soldier's proxy to a rally point slot. It waits until they arrive or a real-time timeout
 * passes, then starts the reserved camp. If the start fails, it cancels the rallies and the
 * reservation. Disabling the component mid-sequence cancels too. A second component stores a
 * patrol route with wrap-around waypoint lookup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Expedition;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    public sealed class VillageExpeditionDepartureSequence2D : MonoBehaviour
    {
        /// <summary>
        /// Never below 0.5 seconds; Configure enforces the same floor.
        /// </summary>
        [SerializeField,Min(.5f)]private float maximumRallySeconds=5f;
        [SerializeField]private ExpeditionService expeditionService;
        [SerializeField]private VillageSoldierPresentationController2D soldierPresentation;
        private readonly List<VillageSoldierProxy2D>activeRallyingSoldiers=new List<VillageSoldierProxy2D>();
        private Coroutine activeSequence;

        /// <summary>
        /// Non-null from TryBegin until the coroutine finishes or OnDisable runs.
        /// </summary>
        public bool IsDepartureInProgress => activeSequence!=null;

        public void Configure(ExpeditionService service,VillageSoldierPresentationController2D presentation,float rallyTimeoutSeconds=5f)
        {
            expeditionService=service;soldierPresentation=presentation;maximumRallySeconds=Mathf.Max(.5f,rallyTimeoutSeconds);
        }
        public bool TryBegin(int campIndex,ExpeditionCommandTable2D preferredTable=null)
        {
            if(expeditionService==null)expeditionService=Object.FindAnyObjectByType<ExpeditionService>();
            if(soldierPresentation==null)soldierPresentation=Object.FindAnyObjectByType<VillageSoldierPresentationController2D>();
            string error=string.Empty;
            // Refuses while a sequence is running or the reservation fails, and logs only when an
            // error text came back.
            if(activeSequence!=null||expeditionService==null||!expeditionService.TryReserveCampDeparture(campIndex,out error))
            {
                if(!string.IsNullOrWhiteSpace(error))
                    Debug.LogWarning(error,this);
                return false;
            }
            activeSequence=StartCoroutine(PlayDeparture(campIndex,preferredTable));
            return true;
        }
        private void OnDisable()
        {
            if(activeSequence==null)return;
            foreach(var soldier in activeRallyingSoldiers)soldier?.CancelRally();
            activeRallyingSoldiers.Clear();
            expeditionService?.CancelReservedCampDeparture(-1);
            // Disabling stops the component's coroutines, so the field is reset to let a later
            // TryBegin start fresh.
            activeSequence=null;
        }
        private IEnumerator PlayDeparture(int campIndex,ExpeditionCommandTable2D preferredTable)
        {
            // Waits one frame before syncing proxies and reading the squad.
            yield return null;
            soldierPresentation?.SynchronizeNow();
            var rallyPoint=ResolveRallyPoint(preferredTable);
            activeRallyingSoldiers.Clear();
            var squad=TopDownActionRPG.Campaign.CampaignSession.GetExpeditionSquad();
            if(rallyPoint!=null&&soldierPresentation!=null)
            {
                // The rally slot follows the squad index, so a unit without a proxy leaves its
                // slot empty.
                for(int slot=0;slot<squad.Count;slot++)
                {
                    var unit=squad[slot];
                    if(unit!=null&&soldierPresentation.TryGetProxy(unit.unitId,out var proxy))
                    {
                        proxy.BeginRally(rallyPoint.GetWorldPosition(slot));
                        activeRallyingSoldiers.Add(proxy);
                    }
                }
            }
            // Real time keeps the timeout independent of Time.timeScale.
            float deadline=Time.realtimeSinceStartup+maximumRallySeconds;
            // Exits when no one is rallying, the deadline passes, or every non-null proxy has
            // arrived.
            while(activeRallyingSoldiers.Count>0&&Time.realtimeSinceStartup<deadline&&activeRallyingSoldiers.Any(soldier=>soldier!=null&&!soldier.HasReachedRallyPoint))
                yield return null;
            // The start is attempted even after a timeout.
            bool started=expeditionService!=null&&expeditionService.TryStartReservedCamp(campIndex);
            if(!started)
            {
                foreach(var soldier in activeRallyingSoldiers)soldier?.CancelRally();
                expeditionService?.CancelReservedCampDeparture(campIndex);
            }
            activeRallyingSoldiers.Clear();
            activeSequence=null;
        }
        /// <summary>
        /// Prefers the table's own rally point, then the active one nearest the Player-tagged
        /// object by squared distance, then the first one found.
        /// </summary>
        private ExpeditionRallyPoint2D ResolveRallyPoint(ExpeditionCommandTable2D preferredTable)
        {
            var fromTable=preferredTable!=null?preferredTable.GetComponent<ExpeditionRallyPoint2D>():null;
            if(fromTable!=null)return fromTable;
            var candidates=Object.FindObjectsByType<ExpeditionRallyPoint2D>(FindObjectsInactive.Exclude);
            if(candidates.Length==0)return null;
            var player=GameObject.FindGameObjectWithTag("Player")?.transform;
            if(player!=null)
            {
                return candidates.OrderBy(candidate=>Vector2.SqrMagnitude((Vector2)candidate.transform.position-(Vector2)player.position)).First();
            }
            return candidates[0];
        }
    }

    [DisallowMultipleComponent]
    public sealed class VillageSoldierPatrolRoute2D:MonoBehaviour
    {
        [SerializeField]private VillageSoldierRouteKind routeKind;
        [SerializeField]private Vector2[]waypoints=System.Array.Empty<Vector2>();

        public VillageSoldierRouteKind RouteKind=>routeKind;
        public int WaypointCount=>waypoints?.Length??0;
        public Vector2 GetWaypoint(int index)
        {
            // An empty route returns the object's own position.
            if(WaypointCount==0)return transform.position;
            // Wraps negative indices too. For example, with 3 waypoints, index -1 gives
            // ((-1%3)+3)%3 = 2.
            int safe=((index%WaypointCount)+WaypointCount)%WaypointCount;
            return waypoints[safe];
        }
        public void Configure(VillageSoldierRouteKind kind,Vector2[]routeWaypoints)
        {
            // A null array is replaced by an empty one, so WaypointCount stays valid.
            routeKind=kind;waypoints=routeWaypoints??System.Array.Empty<Vector2>();
        }
    }
}
