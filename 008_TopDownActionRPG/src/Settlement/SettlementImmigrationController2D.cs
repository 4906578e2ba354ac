/*
 * Connects the scene's population, housing, upkeep, clock and stockpile to the shared immigration
 * state. Start waits until the state coordinator has restored, caches those components and
 * subscribes to the clock. Synchronize then advances the immigration state on each clock change
 * and every half second of unscaled time. TryAccept checks every gate again and builds a food and
 * seed payment. It then nests the stockpile exchange, the resident admission and the resolution of
 * the immigration state inside one another. While this runs, the admitting flag makes Synchronize
 * and Reject do nothing. The remaining properties feed the immigration panel.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class SettlementImmigrationController2D : MonoBehaviour
    {
        [SerializeField] private GameObject waitingVisitorPrefab;
        private VillagePopulationManager2D population;
        private VillageHousingManager2D housing;
        private SettlementDailyUpkeep2D upkeep;
        private SettlementClock2D clock;
        private ItemInventory2D inventory;
        /// <summary>
        /// ready is set once, in Start. admitting is true only for the duration of a TryAccept
        /// exchange.
        /// </summary>
        private bool ready, admitting;
        private float nextSync;
        /// <summary>
        /// Starts 10 s in the past, so the first read of HasConnectedEntry runs the route query
        /// immediately.
        /// </summary>
        private float routeCheckedAt = -10f;
        private bool hasEntry;
        public int ArrivingCount => VillagePopulation.Living.Count(p => p.population.arriving);
        /// <summary>
        /// Falls back to the saved campaign day when the scene has no clock.
        /// </summary>
        public int Day => clock ? clock.CurrentDay : CampaignSession.Settlement.day;
        /// <summary>
        /// Builds a new snapshot on every read. Missing housing or upkeep count as zero, and
        /// reserved beds are summed over all households.
        /// </summary>
        public SettlementLivingConditions Conditions => new SettlementLivingConditions(VillagePopulation.Total, housing?.HousingCapacity ?? 0, upkeep?.CurrentFood ?? 0, upkeep?.CurrentDailyRequirement ?? 0,
            SettlementHeating.HasShortage(CampaignSession.Settlement, Day),
            VillageHouseholds.All.Sum(h => h.growth?.ReservedBeds ?? 0));
        public void Configure(GameObject prefab) { waitingVisitorPrefab = prefab; }
        // Determines whether entry is navigable; not a costly pathfinding query every dialog frame.
        public bool HasConnectedEntry { get {
            if (population == null) { return false; }
            // Runs the route query at most once per unscaled second, so the cached answer can be
            // up to one second old.
            if (Time.unscaledTime - routeCheckedAt >= 1f) { routeCheckedAt = Time.unscaledTime; hasEntry = ImmigrationEntryPlanner.TryFind(FindAnyObjectByType<DynamicNavigationGrid2D>(), population.ArrivalLocation, out _); }
            return hasEntry; } }
        /// <summary>
        /// The missing-home reason takes priority over the route reason. The result is empty only
        /// when both checks pass.
        /// </summary>
        public string AdmissionBlockReason => !WaitingHouseholdHasHome ? GameLocalization.Get("household.need_empty_home") : (HasConnectedEntry ? "" : GameLocalization.Get("arrival.no_route"));
        /// <summary>
        /// Every gate must hold: components found, no admission in progress, an empty home big
        /// enough for the group, room for residents, a connected entry and a pending group.
        /// </summary>
        public bool CanAccept => ready && !admitting && WaitingHouseholdHasHome && population.CanAdmitResidents && HasConnectedEntry && SettlementImmigration.State?.pending != null;
        /// <summary>
        /// Both of these are false when no group is pending.
        /// </summary>
        public bool RequiresAdmissionConfirmation => SettlementImmigration.State?.pending is { } group && Conditions.Risky(group);
        public bool WaitingHouseholdHasHome => SettlementImmigration.State?.pending is { } group && housing != null && housing.HasEmptyHome(group.count);

        private IEnumerator Start()
        {
            var coordinator = FindAnyObjectByType<SettlementStateCoordinator>();
            // Waits frame by frame until a restore finishes; if the scene has no coordinator, it
            // continues at once.
            while (coordinator != null && !coordinator.HasRestored) { yield return null; }
            population = FindAnyObjectByType<VillagePopulationManager2D>();
            housing = FindAnyObjectByType<VillageHousingManager2D>();
            upkeep = FindAnyObjectByType<SettlementDailyUpkeep2D>();
            clock = FindAnyObjectByType<SettlementClock2D>();
            inventory = FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
            // Only population and inventory are required. Housing, upkeep and clock may be null,
            // and the properties above check them for null.
            ready = population != null && inventory != null;
            // Each time change resynchronizes; OnDestroy removes the handler.
            if (clock != null) { clock.TimeChanged += OnTime; }
            Synchronize();
        }

        private void OnTime(SettlementClock2D _) { Synchronize(); }
        private void OnDestroy() { if (clock != null) { clock.TimeChanged -= OnTime; } }

        public void Synchronize() {
            // Skips while admitting, so the state is not advanced between the admission steps.
            if (!ready || !CampaignSession.IsInitialized || admitting) { return; }
            var state = CampaignSession.State;
            // Creates the immigration state on first use, for example in a campaign that has none
            // yet.
            state.immigration ??= new SettlementImmigrationState();
            // While a founding camp is active, nothing advances until its invitation has been
            // issued.
            if (SettlementFoundingCamp.Active && !SettlementFoundingCamp.State.invitationIssued) { return; }
            SettlementImmigration.Advance(SettlementImmigration.State, Day, false,
                PrototypeAccess.CanUse(CampaignSession.Settlement.seasonStartDay > 0), Conditions.Attractive, SettlementFoundingCamp.Active);
        }

        private void Update() {
            if (!ready) { return; }
            if (Time.unscaledTime >= nextSync) { nextSync = Time.unscaledTime + 0.5f; Synchronize(); }
        }

        public bool TryAccept(bool confirmRisk, out string reason)
        {
            // Synchronizes first, so the checks below see the pending group for the current day.
            Synchronize();
            reason = GameLocalization.Get("immigration.failed");
            // The generic failure text is replaced by the specific block reason only when the
            // controller is ready and a group is actually waiting.
            if (!CanAccept) { if (ready && SettlementImmigration.State?.pending != null) { reason = AdmissionBlockReason; } return false; }
            var state = SettlementImmigration.State;
            var group = state.pending;
            // Captured before admission, so Resolve later receives the attractiveness from before
            // the newcomers count.
            var conditions = Conditions;
            if (RequiresAdmissionConfirmation && !confirmRisk) { reason = GameLocalization.Get("immigration.confirm_risk"); return false; }
            var commander = FindAnyObjectByType<CommanderController2D>();
            // In tactical mode the attempt fails with the generic reason.
            if (commander != null && commander.IsTactical) { return false; }
            // Runs a fresh route query instead of using the cached flag, because the entrance
            // itself is needed for the admission.
            if (!ImmigrationEntryPlanner.TryFind(FindAnyObjectByType<DynamicNavigationGrid2D>(), population.ArrivalLocation, out var entrance)) { reason = GameLocalization.Get("arrival.no_route"); return false; }
            var payment = new List<ItemAmount>();
            // Zero amounts are left out of the payment.
            if (group.food > 0) { payment.Add(new ItemAmount(CampaignSession.FindItemDefinition("produce_carrot"), group.food, 0)); }
            if (group.seeds > 0) { payment.Add(new ItemAmount(CampaignSession.FindItemDefinition("seed_carrot"), group.seeds, 0)); }
            // Fails without a specific reason if either item definition cannot be found.
            if (payment.Any(x => x.item == null)) { return false; }
            // The finally block clears the flag even when the transaction throws.
            admitting = true;
            try
            {
                // The exchange receives nothing and removes the payment. Its callback admits the
                // residents at the entrance, and the admission's callback resolves the group as
                // accepted.
                var accepted = inventory.TryExchangeTransaction(System.Array.Empty<ItemAmount>(), payment, () => population.TryAdmitResidents(group.count, () =>
                {
                    // If Resolve reports that the receipt no longer matches the group, this throws
                    // InvalidOperationException instead of returning.
                    if (!SettlementImmigration.Resolve(state, group.id, Day, true, conditions.Attractive)) { throw new System.InvalidOperationException("Immigration receipt changed during admission."); }
                }, group.children, entrance));
                reason = GameLocalization.Get(accepted ? "immigration.accepted" : "immigration.failed");
                return accepted;
            }
            finally { admitting = false; }
        }

        public void Reject() {
            Synchronize();
            var state = SettlementImmigration.State;
            // Does nothing during an admission or when no group is waiting.
            if (admitting || state?.pending == null) { return; }
            SettlementImmigration.Resolve(state, state.pending.id, Day, false, Conditions.Attractive);
        }

        /// <summary>
        /// Moves the camera to the first arriving villager found, using 1 as the second SetCamera
        /// argument.
        /// </summary>
        public void Focus() { var arriving = FindObjectsByType<VillagerBrain2D>().FirstOrDefault(w => w.IsArriving); if (arriving != null) { FindAnyObjectByType<CommanderController2D>()?.SetCamera((Vector2)arriving.transform.position, 1f); } }
        /// <summary>
        /// Checks in order: a waiting group, then villagers in transit, then a scheduled next
        /// arrival day, and otherwise the locked text.
        /// </summary>
        public string StatusText => SettlementImmigration.State?.pending is { } group ? GameLocalization.Format("immigration.waiting", group.count) : ArrivingCount > 0 ? GameLocalization.Format("arrival.count", ArrivingCount) : SettlementImmigration.State?.nextArrivalDay > 0 ? GameLocalization.Format("immigration.next", SettlementImmigration.State.nextArrivalDay) : GameLocalization.Get("immigration.locked");
    }
}
