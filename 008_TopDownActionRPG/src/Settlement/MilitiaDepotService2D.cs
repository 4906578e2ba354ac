/*
 * Moves militia soldiers between the settlement storehouse and their posts. BeginRefit and
 * RequestReturn put a MilitiaDepotState on the unit. Tick, called each frame with the unit's
 * navigation and transform, then walks it to a free spot beside the storehouse delivery position
 * and steps it through timed equip or hand-in stages. During a visit, wornMask tells IsWorn which
 * slots count as worn; outside a visit every slot does. A return ends in CompleteReturn, which
 * demobilizes the unit and hides its actor.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Formation offsets are in the rally point's local space, so moving or rotating the object
    /// moves the whole formation with it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ExpeditionRallyPoint2D : MonoBehaviour
    {
        [SerializeField] private Vector2[] localFormationPositions = {
            new(-1.35f, -1.4f), new(-0.45f, -1.4f), new(0.45f, -1.4f), new(1.35f, -1.4f)
        };
        public int PositionCount => localFormationPositions?.Length ?? 0;
        public Vector2 GetWorldPosition(int index)
        {
            // With no positions configured, every index maps to the rally point itself. Otherwise
            // out-of-range indexes clamp to the first or last slot, so index 7 with four slots
            // returns slot 3.
            if (PositionCount == 0) return transform.position;
            int resolved = Mathf.Clamp(index, 0, PositionCount - 1);
            return transform.TransformPoint(localFormationPositions[resolved]);
        }

        /// <summary>
        /// A null array becomes empty rather than null, which leaves PositionCount at 0 and sends
        /// GetWorldPosition to its origin fallback.
        /// </summary>
        public void Configure(Vector2[] positions) => localFormationPositions = positions ?? System.Array.Empty<Vector2>();
    }

    /// <summary>
    /// Holds per-unit progress through a depot visit. x/y track the actor's latest position,
    /// stationX/Y the chosen standing spot and depotX/Y the delivery position that spot was chosen
    /// for. retry is a cooldown in seconds before the next station search, contact marks that the
    /// current stage's mid-point effect has run, and wornMask holds one bit per slot as built by
    /// Bit.
    /// </summary>
    [System.Serializable]
    public sealed class MilitiaDepotState
    {
        public MilitiaDepotStep step; public float elapsed; public float x, y, stationX, stationY, depotX, depotY, retry;
        public bool hasStation, contact, waitingStorage, waitingWarehouse; public int wornMask;
        /// <summary>
        /// None and Ready both count as idle, so a finished visit leaves the state in place but no
        /// longer drives the unit.
        /// </summary>
        public bool Active => step != MilitiaDepotStep.None && step != MilitiaDepotStep.Ready;
        public bool Walking => step == MilitiaDepotStep.ToIssue || step == MilitiaDepotStep.ToReturn;
    }

    public static class MilitiaDepotService
    {
        /// <summary>
        /// Length in seconds of each equip or hand-in stage; the item change happens at 65% of it,
        /// about 0.75 s.
        /// </summary>
        public const float Duration = 1.15f;
        private static SettlementClock2D clock;
        private static VillageLogisticsService2D logistics;
        private static VillageWorkBoard2D board;

        /// <summary>
        /// Clears the cached scene lookups so that a new play session without a domain reload
        /// searches the scene again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { clock = null; logistics = null; board = null; }

        /// <summary>
        /// Slot enum value n maps to bit n, so slot 2 gives 0b100.
        /// </summary>
        public static int Bit(CampaignEquipmentSlot slot) => 1 << (int)slot;
        /// <summary>
        /// Without an active visit every slot reads as worn; during a visit only slots whose bit is
        /// set in wornMask do.
        /// </summary>
        public static bool IsWorn(CampaignUnitState unit, CampaignEquipmentSlot slot) => unit?.depot?.Active != true || (unit.depot.wornMask & Bit(slot)) != 0;
        public static void BeginIssue(CampaignUnitState unit, Vector2 origin, int wornMask = 0)
        {
            // Replaces any earlier depot state outright. elapsed starts at 0, so the first stage
            // runs its skip check on arrival.
            unit.depot = new MilitiaDepotState { step = MilitiaDepotStep.ToIssue, x = origin.x, y = origin.y, wornMask = wornMask };
        }

        /// <summary>
        /// Returns true whenever a visit is running after the call, including one already in
        /// progress. Starting a new one needs an operational storehouse and a presentation proxy
        /// for the unit.
        /// </summary>
        public static bool BeginRefit(CampaignUnitState unit)
        {
            if (unit.inLocalCombat) return false;
            if (unit.depot?.Active == true) return true;
            if (Object.FindAnyObjectByType<VillageLogisticsService2D>()?.HasOperationalStorehouse != true) return false;
            var proxies = Object.FindAnyObjectByType<VillageSoldierPresentationController2D>();
            if (proxies == null || !proxies.TryGetProxy(unit.unitId, out VillageSoldierProxy2D proxy)) return false;
            // Slots the unit already has filled start as worn, so only missing pieces go through
            // the equip stages.
            int wornMask = unit.equipment.slots.Where(s => s != null).Aggregate(0, (bits, s) => bits | Bit(s.slot));
            BeginIssue(unit, proxy.transform.position, wornMask);
            // Before walking to the depot, the unit leaves its rally and the expedition squad
            // list.
            proxy.CancelRally();
            CampaignSession.State.expeditionSquadUnitIds.Remove(unit.unitId);
            return true;
        }

        public static bool RequestReturn(string unitId, out string reason)
        {
            if (!VillageMilitaryService.CanDemobilize(unitId, out reason)) return false;
            var unit = CampaignSession.State.FindUnit(unitId);
            if (unit.depot?.Active == true) { reason = GameLocalization.Get("depot.already_busy"); return false; }
            var proxies = Object.FindAnyObjectByType<VillageSoldierPresentationController2D>();
            // Without a proxy the call fails and keeps whatever reason CanDemobilize left.
            if (proxies == null || !proxies.TryGetProxy(unitId, out VillageSoldierProxy2D proxy)) return false;
            // An active training session is marked as returning and off its station, so training
            // and depot do not both claim the unit.
            if (unit.training?.active == true) { unit.training.returning = true; unit.training.atStation = false; }
            // Sets the bits for slot values 0 to 5, so the unit counts as fully worn until
            // RemoveArmor clears the armor bit.
            unit.depot = new MilitiaDepotState { step = MilitiaDepotStep.ToReturn, x = proxy.transform.position.x, y = proxy.transform.position.y, wornMask = 0b111111 };
            CampaignSession.State.expeditionSquadUnitIds.Remove(unitId); proxy.CancelRally(); CampaignSession.RecordPopulationChanged();
            reason = GameLocalization.Get("depot.returning"); return true;
        }

        public static void TryPendingReturn(CampaignUnitState unit)
        {
            // Deferred returns start only for a unit in normal condition, outside local combat and
            // not already visiting the depot. The flag stays set until RequestReturn succeeds, so
            // later calls try again.
            if (unit == null || !unit.returnWhenReady || unit.depot?.Active == true || unit.condition != CampaignUnitCondition.Normal || unit.inLocalCombat) return;
            if (RequestReturn(unit.unitId, out _)) unit.returnWhenReady = false;
        }
        /// <summary>
        /// A storehouse wait outranks a storage wait, which outranks the stage text. A null unit,
        /// no depot state, None or Ready all show depot.ready.
        /// </summary>
        public static string Status(CampaignUnitState unit) => unit?.depot?.waitingWarehouse == true ? GameLocalization.Get("depot.no_warehouse") :
            unit?.depot?.waitingStorage == true ? GameLocalization.Get("depot.storage_blocked") : GameLocalization.Get((unit?.depot?.step) switch
            {
                MilitiaDepotStep.ToIssue => "depot.to_issue", MilitiaDepotStep.ToReturn => "depot.returning", MilitiaDepotStep.Helmet or MilitiaDepotStep.Armor => "depot.armor",
                MilitiaDepotStep.Weapons => "depot.weapons", MilitiaDepotStep.ReturnWeapons => "depot.return_weapons",
                MilitiaDepotStep.RemoveHelmet or MilitiaDepotStep.RemoveArmor => "depot.remove_armor", MilitiaDepotStep.ReturnArmor => "depot.return_armor", _ => "depot.ready"
            });

        /// <summary>
        /// Returns false only when the unit has no active visit. Every other path returns true,
        /// even when the unit just stands still this frame.
        /// </summary>
        public static bool Tick(CampaignUnitState unit, VillagerNavigationAgent2D navigation, DynamicNavigationGrid2D grid, UnitFacing2D facing, Transform actor, float dt)
        {
            var state = unit.depot; if (state?.Active != true) return false;
            state.x = actor.position.x; state.y = actor.position.y;
            if (clock == null) clock = Object.FindAnyObjectByType<SettlementClock2D>();
            // A zero frame time, a stopped clock or a zero internal time scale freeze the visit in
            // place without advancing any timers.
            if (dt <= 0 || (clock != null && (!clock.TimePasses || clock.InternalTimeScale <= 0))) { navigation.Stop(); return true; }
            if (logistics == null) logistics = Object.FindAnyObjectByType<VillageLogisticsService2D>();
            if (board == null) board = Object.FindAnyObjectByType<VillageWorkBoard2D>();
            var inventory = board != null ? board.Stockpile : null;
            if (logistics == null || inventory == null) { navigation.Stop(); return true; }
            // Without an operational storehouse the unit stands still while Status reports the
            // warehouse wait.
            state.waitingWarehouse = !logistics.HasOperationalStorehouse;
            if (state.waitingWarehouse) { navigation.Stop(); return true; }
            Vector2 depot = logistics.DeliveryPosition;
            state.retry = Mathf.Max(0, state.retry - dt);
            // A station chosen for an earlier delivery position is dropped once the depot has
            // moved more than about 0.32 units (squared distance 0.1).
            if (state.hasStation && (depot - new Vector2(state.depotX, state.depotY)).sqrMagnitude > .1f) state.hasStation = false;
            if (!state.hasStation)
            {
                // A failed search waits out the one-second retry, so each unit searches the
                // perimeter at most once per second.
                if (state.retry > 0) { navigation.Stop(); return true; }
                state.retry = 1f;
                // A candidate must lie on a walkable grid cell at the unit's body offset. It must
                // also stay at least 0.65 units from the station of any other unit that is in an
                // active visit.
                if (!VillageWorkPoseUtility.TryResolvePerimeterPose(depot, new Vector2(1.1f, .25f), .4f, .7f, actor.position, grid, 4, out Vector2 candidate, out _,
                    c => (grid == null || (grid.TryWorldToIndex(c + navigation.NavigationBodyOffset, out int i) && grid.IsWalkable(i))) && !CampaignSession.State.roster.Any(u =>
                        u != unit && u.depot is { Active: true, hasStation: true } && (c - new Vector2(u.depot.stationX, u.depot.stationY)).sqrMagnitude < 0.65f * 0.65f)))
                { navigation.Stop(); return true; }
                // A spot that passes the filter but cannot be reached from the actor is rejected
                // as well, and the search runs again after the cooldown.
                if (!HaulRouting.CanReach(grid, (Vector2)actor.position + navigation.NavigationBodyOffset, candidate + navigation.NavigationBodyOffset)) { navigation.Stop(); return true; }
                state.stationX = candidate.x; state.stationY = candidate.y; state.depotX = depot.x; state.depotY = depot.y; state.hasStation = true;
            }
            Vector2 target = new(state.stationX, state.stationY);
            if (!navigation.IsAtWorkPosition(target)) { navigation.TickDestination(target); facing?.SetAimDirection(navigation.MotionDirection); return true; }
            navigation.Stop(); facing?.SetAimDirection(depot - target);
            // Arriving turns the walk into the first stage: Helmet when issuing, RemoveHelmet when
            // returning.
            if (state.Walking) SetStep(state, state.step == MilitiaDepotStep.ToIssue ? MilitiaDepotStep.Helmet : MilitiaDepotStep.RemoveHelmet);
            // Stages are skipped only at their very start (elapsed 0). Each skip advances to the
            // next enum value, except that ReturnWeapons jumps to ReturnArmor. Helmet and
            // RemoveHelmet always skip. Armor skips when no armor is assigned or it is already
            // worn, and Weapons skips when every main- or off-hand slot is worn.
            while (state.elapsed <= 0 && SkipStep(unit, state))
                SetStep(state, state.step == MilitiaDepotStep.ReturnWeapons ? MilitiaDepotStep.ReturnArmor : state.step + 1);
            if (state.step == MilitiaDepotStep.Ready) { state.hasStation = false; CampaignSession.RecordEquipmentChanged(); return true; }
            // A unit with nothing equipped has nothing to hand back, so the return completes
            // without waiting for the stage timer.
            if (state.step == MilitiaDepotStep.ReturnArmor && unit.equipment.slots.Count == 0) { CompleteReturn(unit, state, actor); return true; }
            state.elapsed = Mathf.Min(Duration, state.elapsed + dt);
            // A stage's one-off effect fires once, when elapsed passes 65% of Duration; contact
            // keeps it from repeating.
            if (!state.contact && state.elapsed >= Duration * .65f)
            {
                // If the weapons cannot be stocked, contact stays false, so the hand-in is retried
                // every tick while Status shows the storage wait.
                if (state.step == MilitiaDepotStep.ReturnWeapons && !ReturnItems(unit, inventory, false)) { state.waitingStorage = true; return true; }
                // ReturnArmor finishes the visit here and so never reaches the stage timer below.
                if (state.step == MilitiaDepotStep.ReturnArmor) { CompleteReturn(unit, state, actor); return true; }
                if (state.step == MilitiaDepotStep.Armor) state.wornMask |= Bit(CampaignEquipmentSlot.Armor);
                if (state.step == MilitiaDepotStep.Weapons) state.wornMask |= 0b111111;
                if (state.step == MilitiaDepotStep.RemoveArmor) state.wornMask &= ~Bit(CampaignEquipmentSlot.Armor);
                state.waitingStorage = false; state.contact = true; CampaignSession.RecordEquipmentChanged();
            }
            // After the full Duration the next stage begins with elapsed reset to 0; reaching
            // Ready frees the station for other units.
            if (state.elapsed >= Duration)
            {
                SetStep(state, state.step == MilitiaDepotStep.ReturnWeapons ? MilitiaDepotStep.ReturnArmor : state.step + 1);
                if (state.step == MilitiaDepotStep.Ready) { state.hasStation = false; CampaignSession.RecordEquipmentChanged(); }
            }
            return true;
        }

        private static bool Assigned(CampaignUnitState unit, CampaignEquipmentSlot slot) => !string.IsNullOrEmpty(unit.equipment?.GetItemId(slot));
        /// <summary>
        /// The resident record takes the unit's last position. If Demobilize fails, the actor stays
        /// active with the storage wait flagged, and the next tick calls this again because contact
        /// is still false.
        /// </summary>
        private static void CompleteReturn(CampaignUnitState unit, MilitiaDepotState state, Transform actor)
        {
            var resident = VillagePopulation.Find(unit.residentId);
            if (resident != null) { resident.x = state.x; resident.y = state.y; }
            if (VillageMilitaryService.Demobilize(unit.unitId, out _)) actor.gameObject.SetActive(false); else state.waitingStorage = true;
        }

        private static bool SkipStep(CampaignUnitState unit, MilitiaDepotState state) => state.step switch
        {
            MilitiaDepotStep.Helmet => true, MilitiaDepotStep.Armor => !Assigned(unit, CampaignEquipmentSlot.Armor) || IsWorn(unit, CampaignEquipmentSlot.Armor),
            MilitiaDepotStep.Weapons => unit.equipment.slots.Where(s => s.slot is CampaignEquipmentSlot.MainHand or CampaignEquipmentSlot.OffHand).All(s => IsWorn(unit, s.slot)),
            MilitiaDepotStep.RemoveHelmet => true, MilitiaDepotStep.RemoveArmor => !Assigned(unit, CampaignEquipmentSlot.Armor), _ => false
        };
        private static void SetStep(MilitiaDepotState state, MilitiaDepotStep step) { state.step = step; state.elapsed = 0; state.contact = false; }

        /// <summary>
        /// With armor false this picks every non-armor slot, because the filter compares (slot ==
        /// Armor) with the flag. Each slot yields one item, and an unknown item id aborts before
        /// anything moves. The exchange runs inside a change batch that is closed in finally, and
        /// its callback removes the handed-in slots from the unit.
        /// </summary>
        private static bool ReturnItems(CampaignUnitState unit, ItemInventory2D inventory, bool armor)
        {
            var slots = unit.equipment.slots.Where(s => s != null && s.slot == CampaignEquipmentSlot.Armor == armor).ToArray();
            var bag = slots.Select(s => new ItemAmount(CampaignSession.FindItemDefinition(s.itemId), 1)).ToArray();
            if (bag.Any(i => i.item == null)) return false;
            CampaignSession.BeginChangeBatch();
            try { return inventory.TryExchangeTransaction(System.Array.Empty<ItemAmount>(), bag, () => { foreach (var slot in slots) unit.equipment.slots.Remove(slot); CampaignSession.RecordEquipmentChanged(); return true; }); }
            finally { CampaignSession.EndChangeBatch(); }
        }
    }

    /// <summary>
    /// RequestReturn sets returning and clears atStation when a training unit heads for the depot.
    /// </summary>
    [System.Serializable]
    public sealed class MilitiaTrainingState
    {
        public string groundId; public int slot; public float x, y, sessionMinute;
        public bool active, atStation, returning;
    }
}
