/*
 * Keeps settlement villagers' in-house or outdoor state in step with alerts, sieges, combat and
 * the sleep schedule. It creates itself in the settlement scene, then gathers residents from the
 * workforce manager and reconciles them into households over the habitable homes.
 * ApplyDayPresentation then decides, per resident, whether they are sheltered and where. Day,
 * clock, housing and home-destroyed events drive these refreshes. Shelters taken during an alert
 * are stored on population records, and coroutines later let residents out one by one with small
 * staggered delays.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// The negative execution order runs Awake before default-order components, so Active is
    /// already set when they start.
    /// </summary>
    [DefaultExecutionOrder(-35)]
    [DisallowMultipleComponent]
    public sealed class VillageHousingLifecycle2D : MonoBehaviour
    {
        /// <summary>
        /// Only a scene with exactly this name gets an instance created by InstallForSettlement.
        /// </summary>
        private const string SettlementScene = "SettlementSandbox";
        private static readonly Unity.Profiling.ProfilerMarker HousingMarker = new("Villagers.Housing");
        /// <summary>
        /// Holds the most recently awakened instance; OnDestroy clears it only while it still
        /// points at this one.
        /// </summary>
        public static VillageHousingLifecycle2D Active { get; private set; }
        /// <summary>
        /// True only for a running settlement melee that is not command-only, an away battle or
        /// diagnostic.
        /// </summary>
        public bool CombatShelterActive { get { var melee = TopDownActionRPG.Campaign.CampaignSession.State.settlementMelee; return melee != null && melee.active && !melee.commandOnly && !melee.awayBattle && !melee.diagnostic; } }
        public bool AlertActive => siegeShelterActive || CombatShelterActive || TopDownActionRPG.Campaign.CampaignSession.Settlement.villageAlert;
        public int AlertPopulation => System.Linq.Enumerable.Count(residents, r => r != null);
        public int ShelteredPopulation => System.Linq.Enumerable.Count(residents, r => r != null && r.IsSheltered);
        /// <summary>
        /// A resident with no VillagerBrain2D yields a null id here and so counts as stranded
        /// whenever it is outside.
        /// </summary>
        public int StrandedPopulation => System.Linq.Enumerable.Count(residents, r => r != null && !r.IsSheltered && string.IsNullOrEmpty(r.GetComponent<VillagerBrain2D>()?.AlertHomeId));

        /// <summary>
        /// Habitable homes sorted by InstanceId, rebuilt by every AssignHomes call, even a nested
        /// one, and scanned by TryAlertHome.
        /// </summary>
        private readonly List<PlacedBuilding2D> alertHomes = new();
        [SerializeField] private TopDownActionRPG.Farming.FarmDayCycle2D dayCycle;
        [SerializeField] private SettlementClock2D clock;
        [SerializeField] private VillageHousingManager2D housing;
        [SerializeField] private VillagePopulationManager2D population;
        [SerializeField] private TopDownActionRPG.Combat.DynamicNavigationGrid2D navigation;
        /// <summary>
        /// Shared search; SafeShelterPath reads the Path left by the search TryAlertHome just ran,
        /// so the two must run in that order.
        /// </summary>
        private readonly TopDownActionRPG.World.Navigation.GridPathSearch shelterSearch = new();
        private readonly List<VillageResident2D> residents = new();
        private readonly List<TopDownActionRPG.Buildings.Defense.DefenseStructure2D> subscribedHomes = new();
        /// <summary>
        /// Residents whose home was destroyed during a siege; AssignHomes leaves them homeless and
        /// sleep-time sheltering skips them until the siege flag is set or cleared again.
        /// </summary>
        private readonly HashSet<string> evacuatedResidentIds = new();
        private bool siegeShelterActive;
        /// <summary>
        /// Reentrancy guard so a nested AssignHomes does not reconcile households again while one
        /// reconciliation is running.
        /// </summary>
        private bool assigningHouseholds;
        private Coroutine morningEmergenceRoutine;
        [SerializeField, Range(0,23)] private int sleepHour = 21;
        [SerializeField, Range(0,23)] private int wakeHour = 7;

        private void Awake() { Active = this; }
        private void OnDestroy() { if (Active == this) Active = null; }
        public void ToggleAlert()
        {
            // Combat keeps AlertActive true on its own, so a manual toggle could not turn the
            // alert off.
            if (CombatShelterActive) return;
            // Flips the combined state: if only a siege holds the alert, value becomes false and
            // both the saved flag and the siege flag are cleared.
            var value = !AlertActive;
            TopDownActionRPG.Campaign.CampaignSession.Settlement.villageAlert = value;
            if (!value) siegeShelterActive = false;
            // Stops a pending release so it cannot let out residents whom the refresh below
            // shelters again.
            if (alertEmergence != null) { StopCoroutine(alertEmergence); alertEmergence = null; }
            RefreshHousing();
            if (!AlertActive) ReleaseAlertShelters();
            TopDownActionRPG.GameSave.CampaignSaveController.RequestAutosave(0.75f);
        }
        public void RefreshCombatShelter()
        {
            RefreshHousing();
            if (!AlertActive) ReleaseAlertShelters();
        }
        private void ReleaseAlertShelters()
        {
            if (alertEmergence != null) StopCoroutine(alertEmergence);
            alertEmergence = StartCoroutine(EmergeFromAlert());
        }
        private Coroutine alertEmergence;
        /// <summary>
        /// Iterates a copy because refreshes during the waits rebuild residents. It stops at once
        /// if an alert resumes. Sleeping residents lose their alert shelter id but stay inside, so
        /// the daily schedule takes them over.
        /// </summary>
        private IEnumerator EmergeFromAlert()
        {
            foreach (var resident in residents.ToArray())
            {
                if (AlertActive) break;
                if (resident == null) continue;
                var record = VillagePopulation.Find(resident.ResidentId);
                if (string.IsNullOrEmpty(record?.population.alertShelterId)) continue;
                record.population.alertShelterId = null;
                if (VillageDailyRoutine.IsSleepingTime(clock, resident)) continue;
                resident.SetSheltered(false, resident.transform.position);
                // Staggered wait: for a hash remainder of 3 the delay is 0.08 + 3 × 0.02 = 0.14
                // seconds.
                yield return new WaitForSeconds(.08f + (PopulationRules.StableHash(resident.ResidentId) % 7) * .02f);
            }
            alertEmergence = null;
        }

        /// <summary>
        /// Picks the reachable habitable home with the lowest score: squared distance to its door,
        /// plus 10000 unless it is the preferred home. A preferred door 120 units away scores
        /// 14400, so another door 10 units away (100 + 10000) still beats it. Returns false without
        /// a navigation grid.
        /// </summary>
        public bool TryAlertHome(VillagerBrain2D worker, string preferred, out PlacedBuilding2D selected)
        {
            selected = null;
            ResolveReferences();
            if (navigation == null) return false;
            var origin = (Vector2)worker.transform.position;
            var best = float.PositiveInfinity;
            foreach (var home in alertHomes)
            {
                if (home == null || !IsHabitableHome(home)) continue;
                var door = VillageDailyRoutine.Door(home);
                var score = (door - origin).sqrMagnitude + (home.InstanceId == preferred ? 0 : 10000);
                // Skips the costly path search for any candidate that could not improve on the
                // best score so far.
                if (score >= best) continue;
                int start = navigation.FindNearestWalkableIndex(origin, 3), goal = navigation.FindNearestWalkableIndex(door, 3);
                // A negative index means no walkable cell lies within the search radius of that
                // point.
                if (start < 0 || goal < 0) continue;
                shelterSearch.Begin(navigation, start, goal);
                // A search that has not succeeded within this step budget counts as unreachable.
                shelterSearch.Step(Mathf.Min(navigation.CellCount, 16384));
                if (!shelterSearch.Success || !SafeShelterPath(origin)) continue;
                best = score;
                selected = home;
                // Stops scanning once the preferred home is accepted.
                if (home.InstanceId == preferred) break;
            }
            return selected != null;
        }
        /// <summary>
        /// Only while a melee is running: rejects the path if any cell lies closer to a living team
        /// 1 agent than min(2.5 units, just under the agent's current distance to the villager). An
        /// agent 1.5 units away gives a squared limit of 2.25 − 0.2 = 2.05, so cells within about
        /// 1.43 units of it fail.
        /// </summary>
        private bool SafeShelterPath(Vector2 origin)
        {
            var director = SettlementMeleeController2D.Active;
            if (director?.IsRunning != true) return true;
            foreach (var agent in director.Director.Agents)
                if (agent.State.team == 1 && director.Director.Alive(agent))
                {
                    var enemyD = (agent.Fighter.Feet - origin).sqrMagnitude;
                    foreach (var cell in shelterSearch.Path)
                        if ((navigation.GetCellCenter(cell) - agent.Fighter.Feet).sqrMagnitude < Mathf.Min(6.25f, enemyD - .2f)) return false;
                }
            return true;
        }
        /// <summary>
        /// Arguments are passed in the order sheltered, total, stranded.
        /// </summary>
        public string AlertSummary => TopDownActionRPG.Localization.GameLocalization.Format("alert.summary", ShelteredPopulation, AlertPopulation, StrandedPopulation);
        private int locateIndex;
        /// <summary>
        /// Each call moves the camera to the next unsheltered resident; the list is rebuilt every
        /// time, so the cycle can shift as people go in or out.
        /// </summary>
        public void LocateUnsheltered()
        {
            var people = residents.Where(r => r != null && !r.IsSheltered).ToArray();
            if (people.Length == 0) return;
            var target = people[locateIndex++ % people.Length];
            FindAnyObjectByType<TopDownActionRPG.Commander.CommanderController2D>()?.SetCamera(target.transform.position, 1.1f);
        }
        public int SleepHour => sleepHour;
        public int WakeHour => wakeHour;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterSceneInstaller()
        {
            // Removing first keeps a single subscription if this runs more than once.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallForActiveSettlement()
        {
            InstallForSettlement(SceneManager.GetActiveScene());
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode _)
        {
            InstallForSettlement(scene);
        }

        private static void InstallForSettlement(Scene scene)
        {
            if (scene.name != SettlementScene || FindAnyObjectByType<VillageHousingLifecycle2D>() != null) { return; }
            new GameObject("Village Housing Lifecycle").AddComponent<VillageHousingLifecycle2D>();
        }

        /// <summary>
        /// Waits one frame before resolving references. Residents must be gathered before
        /// AssignHomes reconciles them, and events are subscribed only after the first
        /// presentation.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            yield return null;
            ResolveReferences();
            RefreshResidents();
            AssignHomes();
            population?.CaptureAfterWorkforceChange();
            // Restores siege sheltering from saved campaign state.
            siegeShelterActive = TopDownActionRPG.Campaign.CampaignSession.State.siege?.inProgress == true;
            ApplyDayPresentation(dayCycle != null ? dayCycle.CurrentDay : TopDownActionRPG.Campaign.CampaignSession.Settlement.day);
            Subscribe();
            // Lets out residents still holding an alert shelter from a saved alert.
            if (!AlertActive) ReleaseAlertShelters();
        }

        private void OnDisable()
        {
            if (morningEmergenceRoutine != null) { StopCoroutine(morningEmergenceRoutine); morningEmergenceRoutine = null; }
            Unsubscribe();
        }

        /// <summary>
        /// Rebuilds residents, re-reconciles homes, re-applies presentation, then notifies the
        /// housing manager, in that order.
        /// </summary>
        public void RefreshHousing()
        {
            RefreshResidents();
            AssignHomes();
            ApplyDayPresentation(dayCycle != null ? dayCycle.CurrentDay : TopDownActionRPG.Campaign.CampaignSession.Settlement.day);
            housing?.NotifyHousingChanged();
        }
        public void EnterSiegeShelter() { siegeShelterActive = true; evacuatedResidentIds.Clear(); RefreshHousing(); }
        public void ExitSiegeShelter() { siegeShelterActive = false; evacuatedResidentIds.Clear(); RefreshHousing(); if (!AlertActive) ReleaseAlertShelters(); }

        /// <summary>
        /// Fills only missing references with scene lookups, so serialized assignments take
        /// priority.
        /// </summary>
        private void ResolveReferences()
        {
            if (dayCycle == null) dayCycle = FindAnyObjectByType<TopDownActionRPG.Farming.FarmDayCycle2D>();
            if (clock == null) clock = FindAnyObjectByType<SettlementClock2D>();
            if (housing == null) housing = FindAnyObjectByType<VillageHousingManager2D>();
            if (population == null) population = FindAnyObjectByType<VillagePopulationManager2D>();
            if (navigation == null) navigation = FindAnyObjectByType<TopDownActionRPG.Combat.DynamicNavigationGrid2D>();
        }


        /// <summary>
        /// Sorted by resident id so household reconciliation sees a stable order; workers without a
        /// VillageResident2D are dropped, and a missing workforce manager gives an empty list.
        /// </summary>
        private void RefreshResidents()
        {
            residents.Clear();
            residents.AddRange(
                (FindAnyObjectByType<VillageWorkforceManager2D>()?.GetWorkersSnapshot() ?? System.Array.Empty<VillagerBrain2D>())
                    .Select(worker => worker.GetComponent<VillageResident2D>())
                    .Where(value => value != null)
                    .OrderBy(value => value.EnsureIdentity()));
        }

        /// <summary>
        /// Reconciles saved households against current residents and home capacities, then writes
        /// each household's home back to residents and roster. Duplicate home InstanceIds would
        /// make ToDictionary throw.
        /// </summary>
        private void AssignHomes()
        {
            var habitableHomes = FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Include)
                .Where(IsHabitableHome).OrderBy(home => home.InstanceId).ToList();
            alertHomes.Clear(); alertHomes.AddRange(habitableHomes);
            if (assigningHouseholds) return;
            assigningHouseholds = true;
            try
            {
                var workforce = FindAnyObjectByType<VillageWorkforceManager2D>();
                VillageHouseholds.Reconcile(TopDownActionRPG.Campaign.CampaignSession.State.villagePopulation,
                    residents.Select(resident =>
                    {
                        var brain = resident.GetComponent<VillagerBrain2D>();
                        return new TopDownActionRPG.Campaign.VillageResidentState { residentId = resident.EnsureIdentity(), profileId = resident.IdleDefinition?.VillagerId, homeBuildingInstanceId = resident.HomeBuildingInstanceId, laborRole = workforce != null && workforce.TryGetAssignedRole(brain, out var role) ? role.ToString() : "", x = resident.transform.position.x, y = resident.transform.position.y };
                    }).ToArray(), habitableHomes.ToDictionary(home => home.InstanceId, home => home.HousingCapacity));
                // Expects each resident id in at most one household and every resident in some
                // household; duplicates or a missing id make the dictionary build or the lookup
                // below throw.
                var membership = VillageHouseholds.All.SelectMany(h => h.memberIds.Select(id => (id, h))).ToDictionary(pair => pair.id, pair => pair.h);
                foreach (var resident in residents)
                    resident.AssignHome(siegeShelterActive && evacuatedResidentIds.Contains(resident.ResidentId) ? "" : membership[resident.ResidentId].homeBuildingInstanceId);
                foreach (var member in TopDownActionRPG.Campaign.CampaignSession.Roster.Where(member => member != null))
                    member.homeBuildingInstanceId = VillageHouseholds.FindMember(member.residentId)?.homeBuildingInstanceId ?? "";
                workforce?.RefreshDomesticReservations();
            }
            finally { assigningHouseholds = false; }
            // Runs after the guard is released so home destruction is tracked for the new list.
            SubscribeToHomes(habitableHomes);
        }

        /// <summary>
        /// Hands out the first home with capacity left and decrements it: with remaining {A:0, B:2}
        /// it returns B and leaves B at 1. Returns an empty string when all are full.
        /// </summary>
        private static string TakeFirstFreeHome(IReadOnlyList<PlacedBuilding2D> homes, IDictionary<string, int> remaining)
        {
            foreach (var home in homes)
            {
                if (!remaining.TryGetValue(home.InstanceId, out var left) || left <= 0) continue;
                remaining[home.InstanceId] = left - 1;
                return home.InstanceId;
            }
            return string.Empty;
        }

        /// <summary>
        /// Decides each resident's sheltered state. During an alert it keeps or records alert
        /// shelters. Otherwise it applies sleep, siege, arrival and domestic rules.
        /// </summary>
        private void ApplyDayPresentation(int day)
        {
            using var _ = HousingMarker.Auto();
            residents.RemoveAll(resident => resident == null);
            var homesById = FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Include)
                .Where(IsHabitableHome).ToDictionary(home => home.InstanceId);
            foreach (var resident in residents)
            {
                var record = VillagePopulation.Find(resident.ResidentId);
                if (AlertActive)
                {
                    // Adopts the home a resident is already inside as its alert shelter.
                    if (resident.IsSheltered && record != null && string.IsNullOrEmpty(record.population.alertShelterId))
                        record.population.alertShelterId = resident.HomeBuildingInstanceId;
                    if (!string.IsNullOrEmpty(record?.population.alertShelterId))
                    {
                        // A recorded shelter that is no longer a habitable home is dropped and the
                        // resident is put outside.
                        if (homesById.ContainsKey(record.population.alertShelterId)) resident.SetSheltered(true, resident.transform.position);
                        else { record.population.alertShelterId = null; resident.SetSheltered(false, resident.transform.position); }
                    }
                    continue;
                }
                // Alert shelters decide room and movement; the daily schedule resumes once it ends.
                if (!string.IsNullOrEmpty(record?.population.alertShelterId)) continue;
                bool shouldSleep = siegeShelterActive || VillageDailyRoutine.IsSleepingTime(clock, resident);
                bool pendingArrival = VillagePopulation.Find(resident.ResidentId)?.population.arriving == true;
                bool isDomestic = VillageHouseholds.IsDomestic(resident.ResidentId);
                // Arriving and domestic residents are always kept outside.
                if (pendingArrival || isDomestic)
                {
                    if (resident.IsSheltered) { resident.SetSheltered(false, resident.transform.position); }
                    continue;
                }
                if (shouldSleep && evacuatedResidentIds.Contains(resident.ResidentId)) continue;
                Vector2 position = resident.transform.position;
                PlacedBuilding2D home = null;
                if (!string.IsNullOrWhiteSpace(resident.HomeBuildingInstanceId) &&
                    homesById.TryGetValue(resident.HomeBuildingInstanceId, out home))
                {
                    // Sheltered residents keep their spot; residents outside use their home's door
                    // as the shelter position.
                    position = resident.IsSheltered ? resident.transform.position : GetDoorPosition(home);
                }
                bool hasHabitableHome = !string.IsNullOrWhiteSpace(resident.HomeBuildingInstanceId) &&
                                        homesById.ContainsKey(resident.HomeBuildingInstanceId);
                var brain = resident.GetComponent<VillagerBrain2D>();
                // Counts as upkeep if already inside, or resting at home within half the footprint
                // diagonal plus 2 units; a 3×4 footprint allows 4.5 units.
                bool homeUpkeepMode = resident.IsSheltered || (hasHabitableHome && brain?.IsRestingAtHome == true &&
                    Vector2.Distance(resident.transform.position, home.transform.position) <= home.Definition.Footprint.magnitude * .5f + 2f);
                // Outside sieges and estimation runs, a resident away from home at bedtime stays
                // outside until it is resting near its home.
                resident.SetSheltered(
                    shouldSleep && hasHabitableHome && ((siegeShelterActive || VillageDebugDayAdvance.IsEstimating) || homeUpkeepMode),
                    position);
            }
        }

        private static Vector2 GetDoorPosition(PlacedBuilding2D home)
        {
            return VillageDailyRoutine.Door(home);
        }

        /// <summary>
        /// A home must be registered, operational, have a definition with positive housing
        /// capacity, and not be a destroyed defense structure.
        /// </summary>
        private static bool IsHabitableHome(PlacedBuilding2D building)
        {
            if (building == null || !building.IsRegistered || !building.IsOperational ||
                building.Definition == null || building.Definition.HousingCapacity <= 0) { return false; }
            var structure = building.GetComponent<TopDownActionRPG.Buildings.Defense.DefenseStructure2D>();
            return structure == null || !structure.IsDestroyed;
        }

        /// <summary>
        /// Detaches every earlier handler first; the -= before += keeps one subscription per
        /// structure.
        /// </summary>
        private void SubscribeToHomes(IEnumerable<PlacedBuilding2D> homes)
        {
            foreach (var old in subscribedHomes) if (old != null) old.Destroyed -= HandleHomeDestroyed;
            subscribedHomes.Clear();
            foreach (var home in homes)
            {
                var structure = home.GetComponent<TopDownActionRPG.Buildings.Defense.DefenseStructure2D>();
                if (structure == null) continue;
                structure.Destroyed -= HandleHomeDestroyed; structure.Destroyed += HandleHomeDestroyed;
                subscribedHomes.Add(structure);
            }
        }

        /// <summary>
        /// During a siege, occupants of the destroyed home are marked evacuated, made homeless and
        /// sent to flee from its door away from the nearest threat. The 80×80 rect is used when
        /// there is no grid. Housing is refreshed either way.
        /// </summary>
        private void HandleHomeDestroyed(TopDownActionRPG.Buildings.Defense.DefenseStructure2D structure)
        {
            var home = structure != null ? structure.GetComponent<PlacedBuilding2D>() : null;
            if (siegeShelterActive && home != null)
            {
                string homeId = home.InstanceId;
                Vector2 door = GetDoorPosition(home);
                Vector2 threat = ResolveNearestThreat(door);
                var bounds = navigation != null ? navigation.WorldBounds : new Rect(0, 0, 80, 80);
                foreach (var occupant in residents.Where(value => value != null && value.HomeBuildingInstanceId == homeId))
                {
                    evacuatedResidentIds.Add(occupant.EnsureIdentity());
                    occupant.AssignHome(string.Empty);
                    occupant.BeginSiegeEvacuation(door, threat, bounds);
                }
            }
            RefreshHousing();
        }
        private static Vector2 ResolveNearestThreat(Vector2 position)
        {
            var nearest = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(Object.FindObjectsByType<TopDownActionRPG.Siege.SettlementSiegeAssaultAgent2D>(FindObjectsInactive.Exclude), agent => agent != null && agent.IsAlive), agent => Vector2.SqrMagnitude((Vector2)agent.transform.position - position)));
            // With no living assault agent, a point one unit left of the position still gives the
            // evacuation a direction.
            return nearest != null ? (Vector2)nearest.transform.position : position + Vector2.left;
        }

        private void HandleHousingInventoryChanged()
        {
            RefreshResidents(); AssignHomes();
            population?.CaptureAfterWorkforceChange();
        }

        /// <summary>
        /// During an alert, or when the hour is outside [wakeHour, sleepHour), presentation is
        /// applied at once. With hours 7 and 21, hour 6 goes directly and hour 8 plays the morning
        /// emergence.
        /// </summary>
        private void HandleDayAdvanced(int day)
        {
            RefreshResidents(); AssignHomes();
            population?.CaptureAfterWorkforceChange();
            housing?.NotifyHousingChanged();
            if (morningEmergenceRoutine != null) StopCoroutine(morningEmergenceRoutine);
            if (AlertActive || clock == null || clock.Hour < wakeHour || clock.Hour >= sleepHour) { morningEmergenceRoutine = null; ApplyDayPresentation(day); return; }
            morningEmergenceRoutine = StartCoroutine(PlayMorningEmergence());
        }
        /// <summary>
        /// Puts every homed, non-domestic resident inside at its door, waits a frame, then lets
        /// them out 0.06 real seconds apart. Residents without a habitable home are simply set
        /// outside.
        /// </summary>
        private IEnumerator PlayMorningEmergence()
        {
            var homesById = FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Include).Where(IsHabitableHome).ToDictionary(home => home.InstanceId);
            var waking = new List<(VillageResident2D resident, Vector2 door)>();
            foreach (var resident in residents)
            {
                if (resident == null || VillageHouseholds.IsDomestic(resident.ResidentId)) continue;
                if (string.IsNullOrWhiteSpace(resident.HomeBuildingInstanceId) || !homesById.TryGetValue(resident.HomeBuildingInstanceId, out var home)) { resident?.SetSheltered(false, resident.transform.position); continue; }
                // The remainder 0..4 minus 2 times 0.12 spreads doors from −0.24 to 0.24 units;
                // remainder 4 shifts 0.24 to the right.
                float offset = ((uint)resident.EnsureIdentity().GetHashCode() % 5 - 2f) * .12f;
                var door = GetDoorPosition(home) + Vector2.right * offset;
                resident.SetSheltered(true, door); waking.Add((resident, door));
            }
            yield return null;
            foreach (var (resident, door) in waking)
                if (resident != null)
                {
                    resident.SetSheltered(false, door);
                    // Realtime waits keep the stagger going even when the game time scale is zero.
                    yield return new WaitForSecondsRealtime(.06f);
                }
            morningEmergenceRoutine = null;
        }
        /// <summary>
        /// Falls back to day 1 when no clock is resolved.
        /// </summary>
        private void HandleTimeChanged(SettlementClock2D _) { ApplyDayPresentation(clock != null ? clock.CurrentDay : 1); }

        /// <summary>
        /// Each handler is removed before being added so repeated calls never double-subscribe.
        /// </summary>
        private void Subscribe()
        {
            if (dayCycle != null) { dayCycle.DayAdvanced -= HandleDayAdvanced; dayCycle.DayAdvanced += HandleDayAdvanced; }
            if (clock != null) { clock.TimeChanged -= HandleTimeChanged; clock.TimeChanged += HandleTimeChanged; }
            if (housing != null) { housing.Changed -= HandleHousingInventoryChanged; housing.Changed += HandleHousingInventoryChanged; }
        }

        /// <summary>
        /// Also detaches every home-destruction handler and forgets those structures.
        /// </summary>
        private void Unsubscribe()
        {
            if (dayCycle != null) dayCycle.DayAdvanced -= HandleDayAdvanced;
            if (clock != null) clock.TimeChanged -= HandleTimeChanged;
            if (housing != null) housing.Changed -= HandleHousingInventoryChanged;
            foreach (var structure in subscribedHomes) if (structure != null) structure.Destroyed -= HandleHomeDestroyed;
            subscribedHomes.Clear();
        }
    }
}
