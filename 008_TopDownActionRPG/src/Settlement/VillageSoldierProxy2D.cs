/*
 * Moves one garrison soldier around the village. Rallying overrides everything else. Then the
 * depot and training services may take control, and otherwise the soldier walks its route, pausing
 * at each waypoint. The controller calls Configure to set condition-based speed, tint, appearance
 * and placement. Rally methods are called from outside. CapturePosition writes the current
 * position back to the campaign unit so a later Configure can respawn there.
 */
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(UnitMotor2D), typeof(VillagerNavigationAgent2D))]
    public sealed class VillageSoldierProxy2D : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer spriteRenderer;
        [SerializeField] private UnitMotor2D motor;
        [SerializeField] private UnitFacing2D facing;
        [SerializeField] private VillagerNavigationAgent2D navigation;
        [SerializeField, Min(0.1f)] private float normalSpeed = 2.35f;
        /// <summary>
        /// A light injury multiplies movement speed by this factor.
        /// </summary>
        [SerializeField, Range(0.1f, 1f)] private float lightInjurySpeed = 0.7f;
        /// <summary>
        /// Dwell ranges are pauses in seconds at each waypoint, picked at random between x and y.
        /// </summary>
        [SerializeField] private Vector2 normalDwellRange = new Vector2(0.7f, 1.8f);
        [SerializeField] private Vector2 lightInjuryDwellRange = new Vector2(1.8f, 3.2f);

        private string unitId;
        private CampaignUnitCondition condition;
        private VillageSoldierPatrolRoute2D route;
        private int waypointIndex;
        private float dwellUntil;
        private bool configured;
        private CampaignUnitState unit;
        private DynamicNavigationGrid2D grid;
        private bool rallying;
        private bool rallyArrived;
        private Vector2 rallyDestination;

        public string UnitId => unitId;
        public CampaignUnitCondition Condition => condition;
        public bool IsRallying => rallying;
        public bool HasReachedRallyPoint => rallying && rallyArrived;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnDisable()
        {
            navigation?.Stop();
        }

        private void Update()
        {
            if (!configured || navigation == null) return;
            if (rallying)
            {
                if (!rallyArrived)
                {
                    // Once arrival is reported, the soldier stops ticking until
                    // UpdateRallyDestination moves the target or CancelRally ends the rally.
                    rallyArrived = navigation.TickDestination(rallyDestination);
                    facing?.SetAimDirection(navigation.MotionDirection);
                }
                return;
            }
            // While either service reports that it is driving the soldier, patrolling is skipped
            // for this frame.
            MilitiaDepotService.TryPendingReturn(unit);
            if (MilitiaDepotService.Tick(unit, navigation, grid, facing,
                transform, Time.deltaTime))
            {
                return;
            }
            if (MilitiaTrainingService.Tick(unit, navigation, grid, facing, transform))
            {
                return;
            }
            // Severely injured soldiers stand still.
            if (route == null || condition == CampaignUnitCondition.SevereInjury)
            {
                navigation.Stop();
                return;
            }
            if (Time.time < dwellUntil || route.WaypointCount == 0)
            {
                navigation.Stop();
                return;
            }

            Vector2 waypoint = route.GetWaypoint(waypointIndex);
            bool arrived = navigation.TickDestination(waypoint);
            facing?.SetAimDirection(navigation.MotionDirection);
            if (!arrived) return;

            // Advances to the next waypoint, wrapping round the route, then pauses for a random
            // time in the dwell range. The Max calls keep the range valid when x is negative or y
            // is below x. With a light injury the pause is 1.8 to 3.2 s.
            waypointIndex = (waypointIndex + 1) % route.WaypointCount;
            Vector2 dwell = condition == CampaignUnitCondition.LightInjury
                ? lightInjuryDwellRange : normalDwellRange;
            dwellUntil = Time.time + Random.Range(
                Mathf.Max(0f, dwell.x), Mathf.Max(dwell.x, dwell.y));
        }

        /// <summary>
        /// Invalid arguments leave the proxy unconfigured and stopped. The change flags are
        /// computed before the fields are overwritten, so placement happens only on first
        /// configuration, a condition change, a route change, or when the controller has just
        /// created the proxy.
        /// </summary>
        public void Configure(
            CampaignUnitState state,
            CampaignUnitArchetypeDefinition definition,
            VillageSoldierPatrolRoute2D assignedRoute,
            DynamicNavigationGrid2D navigationGrid,
            int stableOffset,
            bool placeAtRoute)
        {
            if (state == null || definition == null || assignedRoute == null)
            {
                configured = false;
                navigation?.Stop();
                return;
            }
            ResolveReferences();
            bool conditionChanged = !configured || condition != state.condition;
            bool routeChanged = route != assignedRoute;
            bool gridChanged = !configured || grid != navigationGrid;
            unitId = state.unitId;
            unit = state;
            grid = navigationGrid;
            condition = state.condition;
            route = assignedRoute;
            gameObject.name = $"Village Soldier - {unitId}";

            if (motor != null)
            {
                motor.Configure(GetComponent<Rigidbody2D>(), normalSpeed);
                motor.SetActionSpeedMultiplier(condition == CampaignUnitCondition.LightInjury
                    ? lightInjurySpeed : 1f);
            }
            // Navigation is configured again only on first setup or when the grid changes.
            if (gridChanged) navigation?.Configure(motor, navigationGrid, 0.22f);

            if (spriteRenderer != null)
            {
                spriteRenderer.color = condition switch
                {
                    CampaignUnitCondition.LightInjury => new Color(1f, 0.86f, 0.72f, 1f),
                    CampaignUnitCondition.SevereInjury => new Color(0.72f, 0.72f, 0.72f, 1f),
                    _ => Color.white
                };
            }
            RealtimeSoldierRig2D appearance = GetComponent<RealtimeSoldierRig2D>();
            if (appearance == null) appearance = gameObject.AddComponent<RealtimeSoldierRig2D>();
            if (!appearance.Configure(state))
            {
                Debug.LogError("Soldier appearance catalog is unavailable.", this);
            }

            if (placeAtRoute || conditionChanged || routeChanged)
            {
                // The start index comes from the stable id hash. For example, offset 10 on a
                // 4-waypoint route starts at waypoint 2.
                waypointIndex = route.WaypointCount > 0 ? Mathf.Abs(stableOffset) % route.WaypointCount : 0;
                // A newly created proxy spawns at its active depot, then its active training spot,
                // then its saved village position, and otherwise at its start waypoint. A
                // reconfigured proxy stays where it is.
                Vector2 spawn = placeAtRoute ? state.depot?.Active == true
                    ? new Vector2(state.depot.x, state.depot.y)
                    : state.training?.active == true ? new Vector2(state.training.x, state.training.y)
                    : state.villagePositionValid ? new Vector2(state.villageX, state.villageY)
                    : route.GetWaypoint(waypointIndex) : (Vector2)transform.position;
                navigation?.AlignAt(spawn);
                // After aligning on the start point, the soldier targets the next waypoint so it
                // does not first walk to where it already stands.
                if (condition != CampaignUnitCondition.SevereInjury && route.WaypointCount > 1)
                    waypointIndex = (waypointIndex + 1) % route.WaypointCount;
            }
            if (placeAtRoute || conditionChanged || routeChanged)
                dwellUntil = Time.time + .2f + Mathf.Abs(stableOffset) % 7 * .17f;
            configured = true;
        }

        /// <summary>
        /// Only configured units whose campaign state allows deployment can rally. Clearing the
        /// dwell time lets patrol resume at once after the rally ends.
        /// </summary>
        public void BeginRally(Vector2 destination)
        {
            if (!configured || unit?.CanDeploy != true) return;
            rallyDestination = destination;
            rallyArrived = false;
            rallying = true;
            dwellUntil = 0f;
            motor?.SetActionSpeedMultiplier(condition == CampaignUnitCondition.LightInjury
                ? lightInjurySpeed : 1f);
            navigation?.Stop();
        }

        public void CapturePosition()
        {
            if (!configured || unit == null) return;
            unit.villagePositionValid = true;
            unit.villageX = transform.position.x;
            unit.villageY = transform.position.y;
        }

        /// <summary>
        /// Starts a rally when none is running. A new destination less than 0.2 units away (squared
        /// 0.04) is ignored, so arrival is not reset for small shifts.
        /// </summary>
        public void UpdateRallyDestination(Vector2 destination)
        {
            if (!configured) return;
            if (!rallying)
            {
                BeginRally(destination);
                return;
            }
            if ((rallyDestination - destination).sqrMagnitude <= .04f) return;
            rallyDestination = destination;
            rallyArrived = false;
        }

        /// <summary>
        /// After a rally the soldier pauses 0.5 s before returning to its patrol.
        /// </summary>
        public void CancelRally()
        {
            rallying = false;
            rallyArrived = false;
            navigation?.Stop();
            dwellUntil = Time.time + .5f;
        }

        private void ResolveReferences()
        {
            if (spriteRenderer == null)
                spriteRenderer = GetComponent<SpriteRenderer>();
            if (motor == null)
                motor = GetComponent<UnitMotor2D>();
            if (facing == null)
                facing = GetComponent<UnitFacing2D>();
            if (navigation == null)
                navigation = GetComponent<VillagerNavigationAgent2D>();
        }
    }
}
