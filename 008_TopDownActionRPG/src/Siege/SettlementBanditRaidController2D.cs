/*
 * Runs the settlement side of the bandit threat. Update calls Synchronize every half second, and
 * so does each battle resolution; Synchronize advances the threat and clearing rules against a
 * minute clock built from the settlement clock, and saves only when something changed. CanClear
 * and TryClear send the garrison out: TryClear opens a pending expedition and marches the troops
 * to a planned entrance. SynchronizeClearing then waits for them to gather, sends them off, and
 * later unloads recovered goods and completes the expedition. An arriving raid starts a defense
 * battle automatically when no other battle is running. Nothing acts until the Start coroutine has
 * found its battle, clock and company.
 */
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.WorldMap;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.Siege
{
    [DisallowMultipleComponent]
    public sealed class SettlementBanditRaidController2D : MonoBehaviour
    {
        /// <summary>
        /// ready is true only when Start found both clock and company; CanClear, Synchronize,
        /// TryBeginDefense and Update do nothing until it is set.
        /// </summary>
        private SettlementClock2D clock; private SettlementMeleeController2D battle; private VillageCompanyManager2D company; private bool ready;
        /// <summary>
        /// behavior is built in Start and fed each battle tick; nextCheck is the unscaled time
        /// before which Update skips Synchronize.
        /// </summary>
        private BanditRaidBehavior behavior; private float nextCheck;
        public bool CanClear(out string reason)
        {
            // A reason is set before each group of checks, so the key left on return names the
            // first group that failed; success leaves an empty string.
            reason = "bandit.clear_busy";
            if (!ready || Camp == null || Camp.cleared || BanditThreatRules.Active(Camp) || BanditClearingRules.Active(Camp) ||
                CampaignSession.State.pendingExpedition != null || CampaignSession.State.siege.HasScheduledAttack || CampaignSession.State.siege.inProgress) return false;
            reason = "bandit.clear_muster";
            // The garrison must already stand in a command-only battle, with nobody still
            // mobilizing and at least one garrison fighter.
            if (!battle.IsRunning || !battle.State.commandOnly || battle.State.mobilizingUnitIds.Count > 0 || battle.Count(SettlementMeleeTeam.Garrison) == 0) return false;
            reason = "";
            return true;
        }
        public bool TryClear(out string reason)
        {
            if (!CanClear(out reason)) return false;
            var grid = FindAnyObjectByType<TopDownActionRPG.Combat.DynamicNavigationGrid2D>();
            var landing = new CaravanSitePlanner(); landing.Prepare(grid, battle.State.rallyPoint);
            var road = RegionalRoadNetwork.Point(Camp.approach[0]);
            var last = Camp.approach;
            // inward points from the last approach point to the first; TryEntrance uses it to
            // place the entrance around the rally point.
            var inward = road - RegionalRoadNetwork.Point(last[last.Count - 1]);
            if (!landing.TryEntrance(inward, out var entrance)) { reason = "bandit.no_entry"; return false; }
            // Only living garrison agents are listed, so the squad matches the troops that will
            // march out.
            var ids = battle.Director.Agents.Where(a => a.State.team == SettlementMeleeTeam.Garrison && battle.Director.Alive(a)).Select(a => a.State.unitId).ToArray();
            var expedition = CampaignSession.BeginPendingExpedition(Camp.id, "SettlementSandbox", 0, Camp.seed, ids);
            // A null expedition means the session refused to start one, and this is reported as
            // busy; Camp.clearing is written only after the expedition exists.
            if (expedition == null) { reason = "bandit.clear_busy"; return false; }
            Camp.clearing = new BanditClearingState { id = expedition.expeditionId, entrance = entrance };
            battle.MoveTroops(entrance, inward, null, false, false);
            FindAnyObjectByType<WorldMapController2D>()?.Close(); CampaignSession.RecordPopulationChanged(); CampaignSaveController.RequestAutosave();
            return true;
        }
        public void CancelClearing()
        {
            // Cancelling is allowed only while the squad is still gathering; later phases are left
            // untouched.
            if (Camp?.clearing == null || Camp.clearing.phase != BanditClearingPhase.Departing) return;
            CampaignSession.CancelPendingExpedition(); Camp.clearing = null; battle.Disband(); CampaignSaveController.RequestAutosave();
        }
        private bool SynchronizeClearing()
        {
            var trip = Camp?.clearing; if (trip == null) return false;
            // changed records whether the rules or this method altered state, so Synchronize can
            // decide whether to autosave.
            bool changed = BanditClearingRules.Advance(Camp, Now);
            if (trip.phase == BanditClearingPhase.Departing)
            {
                // If the muster battle ended or turned into real fighting during gathering, the
                // trip is dropped.
                if (!battle.IsRunning || !battle.State.commandOnly) { CancelClearing(); return true; }
                // Gathered means no pending status text, and no living garrison agent that is
                // heading more than 3 units from the entrance (squared 9) or is still more than
                // 0.6 units from its own destination (squared 0.36).
                bool gathered = battle.Status.Length <= 0 && !battle.Director.Agents.Any(a => a.State.team == SettlementMeleeTeam.Garrison && battle.Director.Alive(a) &&
                    (((a.State.destination - trip.entrance).sqrMagnitude > 9f) || ((a.State.destination - a.Fighter.Feet).sqrMagnitude > 0.36f)));
                if (!gathered) return changed;
                // The journey starts from the current minute, which is when gathering finished,
                // not when TryClear ran.
                battle.DepartExpedition(); trip.phase = BanditClearingPhase.Outbound; trip.journey = BanditClearingRules.Journey(trip.id, Camp, Now, false); CampaignSession.RecordPopulationChanged(); return true;
            }
            if (trip.phase != BanditClearingPhase.Unloading) return changed;
            var logistics = FindAnyObjectByType<VillageLogisticsService2D>();
            // Walking backwards lets RemoveAt drop a lot without shifting the lots still to visit.
            // Expired lots are discarded. The rest become piles placed right of the entrance at 0,
            // 0.25 or 0.5 units by i % 3 (lot 4 lands at 0.25), dropped from 0.65 units above it.
            for (int i = trip.recovered.Count - 1; i >= 0; i--)
            {
                var lot = trip.recovered[i];
                if (TopDownActionRPG.Food.FoodStorage.Expired(lot.expiresOnDay)) { trip.recovered.RemoveAt(i); changed = true; continue; }
                var item = CampaignSession.FindItemDefinition(lot.itemId);
                if (item != null && logistics.TryCreatePile(item, lot.quantity, trip.entrance + Vector2.right * (i % 3) * 0.25f, harvestedFoodQuantity: 0, expiresOnDay: lot.expiresOnDay, animateMerge: true, dropOrigin: trip.entrance + Vector2.up * 0.65f)) { trip.recovered.RemoveAt(i); changed = true; }
            }
            // Lots that were not placed keep the trip in Unloading, and the next pass retries them
            // before any unit is released.
            if (trip.recovered.Count > 0) return changed;
            var expedition = CampaignSession.State.pendingExpedition;
            // Each returning soldier leaves local combat; a soldier whose resident serves as
            // militia is flagged to return when ready.
            foreach (string unitId in expedition.squadUnitIds)
            {
                var unit = CampaignSession.State.FindUnit(unitId); if (unit == null) continue;
                unit.inLocalCombat = false;
                var resident = VillagePopulation.Find(unit.residentId);
                if (resident?.population.service == ResidentServiceState.Militia) unit.returnWhenReady = true;
            }
            // Setting resultCommitted also lets Defenders count these units again.
            expedition.resultCommitted = true; CampaignSession.CompletePendingExpedition(); trip.phase = BanditClearingPhase.Completed;
            FindAnyObjectByType<VillageSoldierPresentationController2D>()?.SynchronizeNow(); CampaignSession.RecordPopulationChanged();
            return true;
        }
        public bool EnterCamp()
        {
            // Entering is valid only once the trip has Arrived; the settlement is captured before
            // a possible scene change.
            var trip = Camp?.clearing; if (trip == null || trip.phase != BanditClearingPhase.Arrived) return false;
            GetComponent<SettlementStateCoordinator>()?.Capture();
            trip.defenders = Camp.garrison; trip.phase = BanditClearingPhase.Fighting;
            // An empty camp is won without loading a scene: a resolved away victory is written,
            // its ledger entry is committed, and the clearing is resolved in place.
            if (trip.defenders == 0)
            {
                CampaignSession.State.settlementMelee = new SettlementMeleeState { encounterId = trip.id, resolved = true, awayBattle = true, victory = true };
                CampaignBattleLedger.Find(CampaignSession.State, trip.id).committed = true;
                BanditClearingRules.Resolve(CampaignSession.State, Now); CampaignSaveController.RequestAutosave();
                return true;
            }
            StartCoroutine(LoadCamp()); return true;
        }
        private IEnumerator LoadCamp()
        {
            // Waiting one frame lets EnterCamp return before the load begins; the autosave runs
            // once the BanditCamp scene has loaded.
            yield return null;
            SceneManager.LoadSceneAsync("BanditCamp").completed += _ => CampaignSaveController.RequestAutosave();
        }
        public bool IsReady => ready; public BanditCampState Camp => CampaignSession.State.worldMap.banditCamp;
        /// <summary>
        /// Minutes since the start of day 1: day 3 at minute 600 gives 2 * 1440 + 600 = 3480.
        /// </summary>
        public double Now => (clock.CurrentDay - 1) * 1440d + clock.MinuteOfDay;
        private IEnumerator Start()
        {
            // Start waits for the state coordinator, if one is present, to restore, and for the
            // battle controller to exist and report ready, so the rules never run against
            // unrestored state.
            var coordinator = GetComponent<SettlementStateCoordinator>();
            while (coordinator != null && !coordinator.HasRestored) yield return null;
            battle = GetComponent<SettlementMeleeController2D>(); while (battle?.IsReady != true) yield return null;
            clock = FindAnyObjectByType<SettlementClock2D>(); company = FindAnyObjectByType<VillageCompanyManager2D>();
            // Without a clock or company the component stays inactive and never subscribes to
            // battle events.
            ready = clock != null && company != null;
            if (!ready) yield break;
            battle.Resolved += OnResolved; behavior = new BanditRaidBehavior(battle);
            battle.BattleTicked += TickRaid;
            Synchronize();
        }
        /// <summary>
        /// Defenders are roster units that can join the defense with a supported weapon, excluding
        /// the squad of a pending expedition whose result is not yet committed.
        /// </summary>
        private CampaignUnitState[] Defenders() => CampaignSession.Roster.Where(u => SettlementMeleeController2D.CanJoinDefense(u) && SettlementMeleeController2D.SupportedWeapon(u) && (CampaignSession.State.pendingExpedition == null || CampaignSession.State.pendingExpedition.resultCommitted || !CampaignSession.State.pendingExpedition.squadUnitIds.Contains(u.unitId))).ToArray();
        public int DefendableCount()
        {
            int fighting = Defenders().Length;
            // With both research items, recruitable militia are added, capped by the best kit
            // count among militia archetypes: 4 fighters, 3 recruitable and at most 5 kits give 4
            // + min(3, 5) = 7.
            if (!SettlementResearch.Has("militia_training") || !SettlementResearch.Has("weapon_making")) return fighting;
            int kits = company.RecruitDefinitions.Where(VillageMilitaryService.IsMilitiaArchetype).Select(company.AvailableEquipmentKits).DefaultIfEmpty(0).Max();
            return fighting + Mathf.Min(VillageMilitaryService.Recruitable, kits);
        }
        public void Synchronize()
        {
            if (!ready || SettlementFoundingCamp.Peace) return;
            var state = CampaignSession.State; var map = state.worldMap; map.EnsureInitialized(state.campaignId);
            BanditThreatRules.Ensure(map, BanditThreatSettingsAsset.Rules);
            bool changed = BanditThreatRules.Resolve(Camp, state.settlementMelee, Now);
            // The busy flag is (an uncommitted pending expedition) or (a running battle that is
            // not command-only), because && binds tighter than ||.
            changed |= BanditThreatRules.Advance(map, state.siege, Now, DefendableCount(),
                state.pendingExpedition != null && !state.pendingExpedition.resultCommitted || (battle.IsRunning && !battle.State.commandOnly), BanditThreatSettingsAsset.Rules);
            changed |= SynchronizeClearing();
            // An arrived raid starts its defense automatically unless a siege or a real battle is
            // already running.
            if (Camp?.raid?.phase == BanditRaidPhase.Arrived && !otherBattle()) TryBeginDefense(out _);
            if (changed) CampaignSaveController.RequestAutosave();
        }
        public bool TryBeginDefense(out string reason)
        {
            reason = "bandit.not_arrived";
            var raid = Camp?.raid; if (!ready || raid == null || raid.phase != BanditRaidPhase.Arrived) return false;
            if (CampaignSession.State.siege?.inProgress == true || (battle.IsRunning && !battle.State.commandOnly)) { reason = "melee.busy"; return false; }
            var defenders = Defenders();
            var grid = FindAnyObjectByType<TopDownActionRPG.Combat.DynamicNavigationGrid2D>();
            var targetPoint = FindAnyObjectByType<VillageLogisticsService2D>().DeliveryPosition;
            // leg points from the raid's final route point back to the one before it, so the
            // entrance is sought on the side the raiders approach from.
            var leg = RegionalRoadNetwork.Point(raid.journey.route[raid.journey.route.Count - 2]) - RegionalRoadNetwork.Point(raid.journey.route[raid.journey.route.Count - 1]);
            var landing = new CaravanSitePlanner(); landing.Prepare(grid, targetPoint);
            if (!landing.TryEntrance(leg, out var entrance)) { reason = "bandit.no_entry"; return false; }
            var settings = BanditThreatSettingsAsset.Rules;
            // One deployment is built per raid member, each a two-hand sword user with the shared
            // settings' health, speed and damage.
            var enemyPlan = Enumerable.Range(0, raid.members).Select(i => new SettlementEnemyDeployment { Style = RigidWeaponStyle.TwoHandSword, MaximumHealth = settings.enemyHealth,
                Speed = settings.enemySpeed, Damage = settings.enemyDamage }).ToArray();
            // The batch is ended in finally, so an early false from BeginDefense still closes it;
            // the autosave below runs only on success.
            CampaignSession.BeginChangeBatch();
            try
            {
                if (!battle.BeginDefense(defenders.Select(u => u.unitId), raid.members, entrance, out reason, fromSiege: false, deployment: enemyPlan, raiding: true))
                    return false;
                // Moving the raid to Fighting before the nested Synchronize keeps that call from
                // starting this defense again.
                raid.encounterId = battle.State.encounterId; raid.phase = BanditRaidPhase.Fighting; raid.exit = entrance;
                FindAnyObjectByType<WorldMapController2D>()?.CloseForBattle();
                FindAnyObjectByType<TopDownActionRPG.Commander.CommanderController2D>()?.SetCamera(entrance, 1.1f);
                Synchronize(); CampaignSession.RecordPopulationChanged();
            }
            finally { CampaignSession.EndChangeBatch(); }
            CampaignSaveController.RequestAutosave();
            return true;
        }
        /// <summary>
        /// The outcome flag is ignored; Synchronize reads the result from session state.
        /// </summary>
        private void OnResolved(bool a) => Synchronize();
        private bool otherBattle() => CampaignSession.State.siege?.inProgress == true || (battle.IsRunning && !battle.State.commandOnly);
        private void TickRaid(float dt) { behavior?.Tick(Camp?.raid, dt); }
        private void Update()
        {
            // Synchronize runs at most twice per unscaled second, and not while delta time is
            // zero.
            if (!ready || Time.deltaTime <= 0f || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.5f; Synchronize();
        }
        private void OnDestroy() { if (battle != null) { battle.Resolved -= OnResolved; battle.BattleTicked -= TickRaid; } }
    }
}
