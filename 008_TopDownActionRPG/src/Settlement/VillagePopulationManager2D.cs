/*
 * Keeps a village's scene villagers in step with the campaign's saved population. On first Start
 * it rebuilds actors from saved residents, or creates the founders and their families for a new
 * campaign, then writes the scene back into the save. Later it admits immigrant groups, adds
 * children to families and re-syncs actors when residents leave or return. Every change runs
 * inside a restoring flag and the workforce's Begin/EndPopulationChange bracket, so workforce and
 * housing events are ignored until the change is complete. Spawning goes through TrySpawnResident,
 * which cycles through the valid resident profiles in turn.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Owns fixed village villager profiles and limited off-map recruitment.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    [DisallowMultipleComponent]
    public sealed class VillagePopulationManager2D : MonoBehaviour
    {
        /// <summary>
        /// Founding size for a normal new campaign; RestorePopulation uses 12 instead when a
        /// founding camp is active.
        /// </summary>
        private const int FounderVillagerCount = 11;

        [Header("Population")]
        [SerializeField] private VillageWorkforceManager2D workforce;
        [SerializeField] private VillageHousingManager2D housing;
        /// <summary>
        /// Prefab and definition pairs. Entries whose IsValid is false are skipped when spawning.
        /// </summary>
        [SerializeField] private VillageResidentProfile[] residentProfiles = Array.Empty<VillageResidentProfile>();
        [SerializeField] private Transform residentParent;

        [Header("Resident Services")]
        [SerializeField] private VillageWorkBoard2D workBoard;
        [SerializeField] private SettlementClock2D clock;
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;

        [Header("Recruitment")]
        [SerializeField] private ItemInventory2D inventory;
        [SerializeField] private ItemDefinition recruitmentFood;
        /// <summary>
        /// Centre of the random spawn area used when no entry point is given.
        /// </summary>
        [SerializeField] private Vector2 arrivalPoint = new Vector2(11.50f, 16f);
        /// <summary>
        /// Radius of that spawn area. Configure also keeps it at 0.1 or more.
        /// </summary>
        [SerializeField, Min(0.1f)] private float arrivalSpread = 1.5f;
        [SerializeField, Min(1)] private int recruitmentFoodCost = 3;

        /// <summary>
        /// Round-robin cursor into residentProfiles. TryAdmitResidents restores it when a group is
        /// rolled back.
        /// </summary>
        private int nextProfileIndex;
        /// <summary>
        /// Set on the first RestorePopulation. SynchronizeActors and HandlePopulationChanged do
        /// nothing before it is set.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Re-entry guard. While it is true, population change events are ignored and no new
        /// admission, child or sync can start.
        /// </summary>
        private bool restoring;
        /// <summary>True when this scene created the founding population for a fresh campaign.</summary>
        public bool CreatedFounders { get; private set; }

        public event Action Changed;
        public int RecruitmentFoodCost => 0;
        public Vector2 ArrivalLocation => arrivalPoint;
        /// <summary>
        /// True only when every valid profile prefab carries all four villager components that
        /// TrySpawnResident needs, so a spawn cannot fail for lack of them.
        /// </summary>
        public bool CanAdmitResidents =>
            workforce != null && HasResidentProfile() &&
            residentProfiles.Where(p => p.IsValid).All(p => p.Prefab.GetComponent<UnitMotor2D>() != null &&
            p.Prefab.GetComponent<VillagerNavigationAgent2D>() != null && p.Prefab.GetComponent<VillagerSpriteAnimator2D>() != null &&
            p.Prefab.GetComponent<VillagerBrain2D>() != null);
        public ItemDefinition RecruitmentFood => recruitmentFood;
        public int CurrentFood => FoodInventoryService.GetTotalFood(inventory, recruitmentFood);
        public bool HasHousing => workforce != null && housing != null && housing.HasFreeHousing;
        /// <summary>
        /// Needs a pending immigrant group in SettlementImmigration. Housing is not checked here.
        /// </summary>
        public bool CanRecruit => CanAdmitResidents && SettlementImmigration.State?.pending != null;

        public string RecruitmentStatus
        {
            get
            {
                // Missing profiles are reported before applicants, because no group could be
                // spawned anyway.
                if (!HasResidentProfile()) return GameLocalization.Get("village.no_profiles");
                var pending = SettlementImmigration.State?.pending;
                return pending == null ? GameLocalization.Get("immigration.no_applicants")
                    : GameLocalization.Format("immigration.waiting", pending.count);
            }
        }

        /// <summary>
        /// Replaces every dependency at runtime. It unsubscribes from the old housing and inventory
        /// before the fields change and subscribes to the new ones afterwards, so no handler is
        /// left on a stale object.
        /// </summary>
        public void Configure(
            VillageWorkforceManager2D workforceManager,
            VillageHousingManager2D housingManager,
            VillageResidentProfile[] profiles,
            Transform actorsParent,
            Vector2 spawnPoint,
            float spawnSpread,
            VillageWorkBoard2D board,
            SettlementClock2D settlementClock,
            DynamicNavigationGrid2D grid,
            ItemInventory2D villageInventory,
            ItemDefinition food,
            int foodCost)
        {
            Unsubscribe();
            workforce = workforceManager;
            housing = housingManager;
            residentProfiles = profiles ?? Array.Empty<VillageResidentProfile>();
            residentParent = actorsParent;
            arrivalPoint = spawnPoint;
            arrivalSpread = Mathf.Max(0.1f, spawnSpread);
            workBoard = board;
            clock = settlementClock;
            navigationGrid = grid;
            inventory = villageInventory;
            recruitmentFood = food;
            recruitmentFoodCost = Mathf.Max(1, foodCost);
            Subscribe();
        }

        /// <summary>
        /// Start runs the restore once. OnEnable and OnDisable only manage the event hooks, so
        /// disabling and enabling again does not respawn anyone.
        /// </summary>
        private void OnEnable() => Subscribe();
        private void Start() => RestorePopulation();
        private void OnDisable() => Unsubscribe();

        /// <summary>Accepts the pending immigrant group through the scene's immigration controller.</summary>
        public bool TryRecruit(out string reason)
        {
            // The actual acceptance belongs to the immigration controller. If none is found, the
            // call fails with the no-applicants message.
            var immigration = FindAnyObjectByType<SettlementImmigrationController2D>();
            reason = GameLocalization.Get("immigration.no_applicants");
            return immigration != null && immigration.TryAccept(false, out reason);
        }

        /// <summary>Commits a group only after all actors, homes and schedules exist. Failure is rolled back.</summary>
        public bool TryAdmitResidents(int count, Action commitReceipt, int children = 0, Vector2? entryPoint = null)
        {
            EnsureInitialized();
            // Group size must be 1 to 6. A call made while another change is running is refused.
            if (restoring || !CanAdmitResidents || count < 1 || count > 6) return false;
            var admitted = new List<VillagerBrain2D>();
            // Saved so a failed spawn partway through can put the profile rotation back where it
            // was.
            int nextProfile = nextProfileIndex;
            bool committed = false;
            restoring = true;
            workforce.BeginPopulationChange();
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // With an entry point, each member is placed by ImmigrationEntryPlanner
                    // relative to those already admitted, so the group gathers near the entry.
                    // Without one, TrySpawnResident picks a random arrival cell.
                    Vector2? groupPoint = entryPoint == null ? null : (Vector2?)ImmigrationEntryPlanner.GroupPosition(navigationGrid, entryPoint.Value, admitted.Select(w => (Vector2)w.transform.position));
                    // Returning here leaves committed false, so the finally block destroys
                    // everyone spawned so far.
                    if (!TrySpawnResident(out var brain, groupPoint))
                        return false;
                    admitted.Add(brain);
                }

                // Children are capped so at least two members stay adults. For count 4 the cap is
                // 2, and for count 1 or 2 it is 0.
                children = Mathf.Clamp(children, 0, Mathf.Max(0, count - 2));
                for (int i = 0; i < admitted.Count; i++)
                {
                    var resident = admitted[i].GetComponent<VillageResident2D>();
                    var state = new VillageResidentState { residentId = resident.EnsureIdentity(), profileId = resident.IdleDefinition.VillagerId, x = admitted[i].transform.position.x, y = admitted[i].transform.position.y };
                    // Children are the last members of the group. For example, with 4 admitted and
                    // 2 children, indices 2 and 3 become children.
                    if (i >= admitted.Count - children)
                        state.population = new ResidentPopulationState { age = ResidentAgeStage.Child, adultOnDay = CampaignSession.Settlement.day + PopulationSettingsAsset.Rules.childhoodDays };
                    if (entryPoint != null)
                    {
                        // Arriving residents record the village arrival point, not their own entry
                        // position.
                        state.population.arriving = true;
                        state.population.arrivalX = arrivalPoint.x;
                        state.population.arrivalY = arrivalPoint.y;
                    }
                    CampaignSession.State.villagePopulation.residents.Add(state);
                    resident.ApplyPopulationAppearance(state.population);
                }
                VillagePopulation.Invalidate();
                // The receipt runs before committed is set. If it throws, the whole group is
                // rolled back, including its resident records.
                commitReceipt?.Invoke();
                // All members of the group become a single household.
                VillageHouseholds.Add(CampaignSession.State.villagePopulation, admitted.Select(worker => worker.GetComponent<VillageResident2D>().EnsureIdentity()));
                committed = true;
                return true;
            }
            finally
            {
                if (!committed)
                {
                    foreach (var worker in admitted)
                    {
                        // The rollback removes saved records by resident id as well as the actors,
                        // because records may already have been added before the failure.
                        CampaignSession.State.villagePopulation.residents.RemoveAll(r => r.residentId == worker.GetComponent<VillageResident2D>()?.ResidentId);
                        workforce.RemoveWorker(worker);
                        worker.gameObject.SetActive(false);
                        Destroy(worker.gameObject);
                    }
                    nextProfileIndex = nextProfile;
                }
                restoring = false;
                workforce.EndPopulationChange();
                // Housing is refreshed only after a successful commit, and only after the
                // workforce change bracket has closed.
                if (committed) FindAnyObjectByType<VillageHousingLifecycle2D>()?.RefreshHousing();
            }
        }

        private void RestorePopulation()
        {
            // Runs at most once. Without a workforce, initialized stays false, so
            // EnsureInitialized can try again later.
            if (initialized || workforce == null) return;
            initialized = true;
            // Founders are created only when no save was loaded and the population lifecycle was
            // never set up.
            bool createFounders = !CampaignSession.HasLoadedState && !CampaignSession.State.villagePopulation.lifecycleInitialized;
            CreatedFounders = createFounders;
            int foundingTarget = SettlementFoundingCamp.Active ? 12 : FounderVillagerCount;
            var saved = CampaignSession.EnsureVillagePopulation(foundingTarget);
            if (createFounders)
            {
                saved.totalPopulation = foundingTarget;
                // A fresh campaign starts from an empty resident list, so the counts below fall
                // back to totalPopulation.
                saved.residents.Clear();
                saved.households.Clear();
                VillagePopulation.Invalidate();
            }
            foreach (var resident in saved.residents)
                if (resident.population == null) resident.population = new ResidentPopulationState();
            var living = saved.residents.Where(r => r.population.IsAlive && r.population.service == ResidentServiceState.Civilian).ToArray();
            // With saved residents, the target is the number of living civilians, so dead or away
            // residents get no actor. Otherwise it is the stored total, for example 11 founders.
            int target = saved.residents.Count > 0 ? living.Length : saved.totalPopulation;
            restoring = true;
            try
            {
                // Excess workers are removed from the end of the snapshot. The loop stops if a
                // removal is refused, so it cannot spin forever.
                while (workforce.TotalPopulation > target)
                {
                    var brain = workforce.GetWorkersSnapshot().LastOrDefault();
                    if (brain == null || !workforce.RemoveWorker(brain)) break;
                    brain.gameObject.SetActive(false);
                    Destroy(brain.gameObject);
                }
                // Spawning stops at the target or at the first failed spawn.
                while (workforce.TotalPopulation < target && TrySpawnResident(out _)) { }
                RestoreResidentPositions(living);
                RestoreRoles(saved);
            }
            finally { restoring = false; }
            // Writes the spawned actors back into the save, so the founder code below finds a
            // resident record for each actor.
            CapturePopulation();
            if (createFounders && SettlementFoundingCamp.Active)
            {
                CampaignSession.State.roster.Clear();
                CampaignSession.State.expeditionSquadUnitIds.Clear();
                var all = saved.residents.ToArray();
                // Adults are taken from index 0 upward and children from index 9 upward, so each
                // family gets the next unused residents of each kind.
                int adult = 0, child = 9;
                for (int family = 0; family < FoundingCampRules.FamilyAdults.Length; family++)
                {
                    var ids = new System.Collections.Generic.List<string>();
                    for (int i = 0; i < FoundingCampRules.FamilyAdults[family]; i++) ids.Add(all[adult++].residentId);
                    for (int i = 0; i < FoundingCampRules.FamilyChildren[family]; i++)
                    {
                        var person = all[child++];
                        person.population.age = ResidentAgeStage.Child;
                        person.population.adultOnDay = CampaignSession.Settlement.day + PopulationSettingsAsset.Rules.childhoodDays;
                        person.laborRole = "";
                        ids.Add(person.residentId);
                        // First throws if no actor has this resident id, so every child here must
                        // have a spawned actor.
                        var worker = workforce.GetWorkersSnapshot().First(w => w.GetComponent<VillageResident2D>()?.ResidentId == person.residentId);
                        worker.GetComponent<VillageResident2D>().ApplyPopulationAppearance(person.population);
                        // Children hold no labour role, so any job given during restore is
                        // cleared.
                        workforce.TryClearAssignment(worker);
                    }
                    VillageHouseholds.Add(saved, ids);
                }
                VillagePopulation.Invalidate();
            }
            else if (createFounders)
            {
                CampaignSession.State.roster.Clear();
                CampaignSession.State.expeditionSquadUnitIds.Clear();
                // In the normal founding the eleventh resident becomes the child.
                var child = saved.residents[10];
                child.population.age = ResidentAgeStage.Child;
                child.population.adultOnDay = CampaignSession.Settlement.day + PopulationSettingsAsset.Rules.childhoodDays;
                child.laborRole = string.Empty;
                VillagePopulation.Invalidate();
                var childWorker = workforce.GetWorkersSnapshot().First(w => w.GetComponent<VillageResident2D>()?.ResidentId == child.residentId);
                childWorker.GetComponent<VillageResident2D>().ApplyPopulationAppearance(child.population);
                workforce.TryClearAssignment(childWorker);
                var initial = saved.residents.Take(10).Select(r => r.residentId).ToList();
                // The child is slotted in at position 2 of the first ten ids. With ids r0 to r9
                // the order becomes r0, r1, child, r2 and so on, and FounderFamilySizes then cuts
                // that list into households in order.
                initial.Insert(2, child.residentId);
                int offset = 0;
                foreach (int size in PopulationRules.FounderFamilySizes)
                {
                    VillageHouseholds.Add(saved, initial.Skip(offset).Take(size));
                    offset += size;
                }
            }
            saved.lifecycleInitialized = true;
            // Starts the lifecycle clock at the current day if it was never set.
            if (saved.lastLifecycleDay <= 0) saved.lastLifecycleDay = CampaignSession.Settlement.day;
            // Listeners are notified once, after the restore and founder setup are complete.
            Changed?.Invoke();
        }

        /// <summary>
        /// Rebuilds job assignments in two passes: exact per-resident roles from the save, then
        /// extra assignments until each role's saved count is reached.
        /// </summary>
        private void RestoreRoles(VillagePopulationState saved)
        {
            // Clears all assignments first, so stale roles from spawning or an earlier state do
            // not survive.
            foreach (var worker in workforce.GetWorkersSnapshot())
                workforce.TryClearAssignment(worker);
            if (saved.residents != null && saved.residents.Any(resident => resident != null && !string.IsNullOrWhiteSpace(resident.laborRole)))
            {
                // Maps resident id to actor. If an id appears twice, the first actor keeps the
                // role.
                var workersById = workforce.GetWorkersSnapshot().Where(worker => worker != null)
                    .Select(worker => (Worker: worker, Resident: worker.GetComponent<VillageResident2D>()))
                    .Where(pair => pair.Resident != null && !string.IsNullOrWhiteSpace(pair.Resident.ResidentId))
                    .GroupBy(pair => pair.Resident.ResidentId)
                    .ToDictionary(group => group.Key, group => group.First().Worker);
                foreach (var resident in saved.residents)
                {
                    // Role names are parsed case-insensitively. Unknown names are skipped.
                    if (resident != null && workersById.TryGetValue(resident.residentId, out var worker) &&
                        Enum.TryParse(resident.laborRole, true, out VillageLaborRole role))
                        workforce.TryAssignWorker(worker, role, true);
                }
            }
            var roles = new[] { VillageLaborRole.Farmer, VillageLaborRole.Lumberjack, VillageLaborRole.Miner, VillageLaborRole.Blacksmith, VillageLaborRole.Builder, VillageLaborRole.Scholar };
            var counts = new[] { saved.farmers, saved.lumberjacks, saved.miners, saved.blacksmiths, saved.builders, saved.scholars };
            for (int i = 0; i < roles.Length; i++)
                while (workforce.GetAssignedCount(roles[i]) < counts[i] && workforce.TryIncrease(roles[i])) { }
        }

        private bool TrySpawnResident(out VillagerBrain2D brain, Vector2? entryPoint = null)
        {
            brain = null;
            // The profile cursor has already advanced even if a later step fails. Callers that
            // need rollback save and restore it.
            if (!TryGetNextProfile(out var profile))
                return false;

            var instance = Instantiate(
                profile.Prefab,
                entryPoint ?? FindArrivalPosition(),
                Quaternion.identity,
                residentParent);
            // The numeric suffix is the population count plus one at spawn time. It is not a
            // stable id.
            instance.name = "Villager " + profile.Definition.DisplayName + " " + (workforce.TotalPopulation + 1);
            var motor = instance.GetComponent<UnitMotor2D>();
            var navigation = instance.GetComponent<VillagerNavigationAgent2D>();
            var animator = instance.GetComponent<VillagerSpriteAnimator2D>();
            brain = instance.GetComponent<VillagerBrain2D>();
            // A prefab without all four components is destroyed and reported as failed, not half
            // configured.
            if (motor == null || navigation == null || animator == null || brain == null)
            {
                Destroy(instance);
                brain = null;
                return false;
            }

            navigation.Configure(motor, navigationGrid, 0.22f);
            brain.Configure(profile.Definition, workBoard, clock, navigation, animator);
            var resident = instance.GetComponent<VillageResident2D>();
            // The resident component is added when the prefab lacks one, so every spawned villager
            // can carry an identity and a home.
            if (resident == null) resident = instance.AddComponent<VillageResident2D>();
            // Each spawn gets a new runtime id. Callers that restore a saved resident replace it
            // through RestoreIdentity.
            resident.Configure(profile.Definition, profile.Prefab.GetComponent<VillagerSpriteAnimator2D>(), CampaignSession.AllocateRuntimeId("resident"));
            // If the workforce rejects the worker, the actor is destroyed so no unregistered
            // villager stays in the scene.
            if (!workforce.AddWorker(brain))
            {
                Destroy(instance);
                brain = null;
                return false;
            }
            return true;
        }

        /// <summary>Creates and registers a child into an existing family at an authored age boundary.</summary>
        public bool TryAddChild(VillageHouseholdState family, int day, int childhoodDays)
        {
            // Refuses while another population change is running.
            if (family == null || restoring)
                return false;
            restoring = true;
            workforce.BeginPopulationChange();
            try
            {
                if (!TrySpawnResident(out var worker))
                    return false;
                var resident = worker.GetComponent<VillageResident2D>();
                string id = resident.EnsureIdentity();
                var state = new VillageResidentState
                {
                    residentId = id, profileId = resident.IdleDefinition.VillagerId, homeBuildingInstanceId = family.homeBuildingInstanceId,
                    x = worker.transform.position.x, y = worker.transform.position.y,
                    population = new ResidentPopulationState { age = ResidentAgeStage.Child, adultOnDay = day + childhoodDays }
                };
                CampaignSession.State.villagePopulation.residents.Add(state);
                VillagePopulation.Invalidate();
                // The id is added to the family's member list and the child takes the family's
                // home, so households and housing agree.
                family.memberIds.Add(id);
                VillageHouseholds.Invalidate();
                resident.AssignHome(family.homeBuildingInstanceId);
                resident.ApplyPopulationAppearance(state.population);
                return true;
            }
            finally
            {
                restoring = false;
                workforce.EndPopulationChange();
                // The finally block captures and refreshes housing even when the spawn failed, so
                // the save always reflects the scene.
                CapturePopulation();
                FindAnyObjectByType<VillageHousingLifecycle2D>()?.RefreshHousing();
            }
        }

        /// <summary>Reconciles scene actors with residents leaving for expeditions and returning.</summary>
        public void SynchronizeActors(string returningId = null, Vector2? returnPosition = null)
        {
            // Ignored before the first restore and while another change is running.
            if (!initialized || restoring) return;
            restoring = true;
            workforce.BeginPopulationChange();
            try
            {
                foreach (var actor in workforce.GetWorkersSnapshot())
                {
                    var traits = VillagePopulation.Traits(actor);
                    // Actors whose saved traits say dead or not civilian, for example away on
                    // service, are removed from the scene.
                    if (traits != null && (!traits.IsAlive || traits.service != ResidentServiceState.Civilian))
                    {
                        workforce.RemoveWorker(actor);
                        actor.gameObject.SetActive(false);
                        Destroy(actor.gameObject);
                    }
                    else actor.GetComponent<VillageResident2D>()?.ApplyPopulationAppearance(traits);
                }
                // Resident ids still present after removals. Saved civilians not in this set get a
                // new actor.
                var present = new HashSet<string>(workforce.GetWorkersSnapshot().Select(w => w.GetComponent<VillageResident2D>()?.ResidentId));
                // ToArray takes a copy, so spawning and capturing cannot change the list while it
                // is being enumerated.
                foreach (var saved in CampaignSession.State.villagePopulation.residents.ToArray())
                {
                    if (!saved.population.IsAlive || saved.population.service != ResidentServiceState.Civilian || present.Contains(saved.residentId)) continue;
                    // Only the returning resident is placed at the given position. Others spawn at
                    // a random arrival cell.
                    if (TrySpawnResident(out var actor, saved.residentId == returningId ? returnPosition : null))
                    {
                        var resident = actor.GetComponent<VillageResident2D>();
                        // The fresh runtime id from spawning is replaced by the saved id, so
                        // records and households still match.
                        resident.RestoreIdentity(saved.residentId);
                        resident.AssignHome(saved.homeBuildingInstanceId);
                        resident.ApplyPopulationAppearance(saved.population);
                        // This parse is case-sensitive, unlike the one in RestoreRoles.
                        if (Enum.TryParse(saved.laborRole, out VillageLaborRole role))
                            workforce.TryAssignWorker(actor, role, true);
                    }
                }
            }
            finally { restoring = false; workforce.EndPopulationChange(); CapturePopulation(); }
            FindAnyObjectByType<VillageHousingLifecycle2D>()?.RefreshHousing();
        }

        private Vector2 FindArrivalPosition()
        {
            // Picks a random point within arrivalSpread of the arrival point. With the defaults,
            // that is within 1.5 units of (11.5, 16).
            Vector2 origin = arrivalPoint + UnityEngine.Random.insideUnitCircle * arrivalSpread;
            // Snaps to the nearest walkable cell with a search limit of 8. If there is no grid or
            // no cell is found, the raw random point is used.
            int index = navigationGrid != null ? navigationGrid.FindNearestWalkableIndex(origin, 8) : -1;
            return index >= 0 ? navigationGrid.GetCellCenter(index) : origin;
        }

        private bool TryGetNextProfile(out VillageResidentProfile profile)
        {
            if (residentProfiles != null)
            {
                // Scans at most one full cycle from the cursor, skipping invalid profiles. An
                // empty array skips the loop, so the modulo never divides by zero.
                for (int offset = 0; offset < residentProfiles.Length; offset++)
                {
                    int index = (nextProfileIndex + offset) % residentProfiles.Length;
                    if (residentProfiles[index].IsValid)
                    {
                        profile = residentProfiles[index];
                        // For example, with 3 profiles, cursor 1 and profile 1 invalid, profile 2
                        // is chosen and the cursor wraps to 0.
                        nextProfileIndex = (index + 1) % residentProfiles.Length;
                        return true;
                    }
                }
            }
            profile = default;
            return false;
        }

        private bool HasResidentProfile()
        {
            if (residentProfiles == null)
                return false;
            foreach (var profile in residentProfiles)
                if (profile.IsValid)
                    return true;
            return false;
        }

        private void EnsureInitialized()
        {
            if (!initialized)
                RestorePopulation();
        }

        /// <summary>
        /// Handles workforce and housing events outside managed changes. It saves the scene, then
        /// notifies listeners.
        /// </summary>
        private void HandlePopulationChanged()
        {
            if (!initialized || restoring)
                return;
            CapturePopulation();
            Changed?.Invoke();
        }

        /// <summary>
        /// Public entry the workforce can call after it changes. It is subject to the same
        /// initialized and restoring guards.
        /// </summary>
        public void CaptureAfterWorkforceChange() => HandlePopulationChanged();

        /// <summary>
        /// Builds one saved record per scene worker, then keeps saved residents that have no actor,
        /// such as those away, so they are not lost from the save.
        /// </summary>
        private void CapturePopulation()
        {
            if (workforce == null)
                return;
            var workers = workforce.GetWorkersSnapshot();
            var scene = new VillageResidentState[workers.Length];
            var sceneIds = new HashSet<string>();
            for (int i = 0; i < workers.Length; i++)
            {
                var worker = workers[i];
                var resident = worker.GetComponent<VillageResident2D>();
                // A repeated id on a second actor is replaced with a fresh one, so every record in
                // the scene has a unique id.
                if (resident != null && !sceneIds.Add(resident.EnsureIdentity()))
                    resident.RestoreIdentity(CampaignSession.AllocateRuntimeId("resident"));
                string role = string.Empty;
                if (workforce.TryGetAssignedRole(worker, out var assigned))
                    role = assigned.ToString();
                scene[i] = new VillageResidentState
                {
                    population = VillagePopulation.Traits(worker) ?? new ResidentPopulationState(),
                    residentId = resident != null ? resident.EnsureIdentity() : CampaignSession.AllocateRuntimeId("resident"),
                    profileId = resident?.IdleDefinition != null ? resident.IdleDefinition.VillagerId : string.Empty,
                    laborRole = role,
                    homeBuildingInstanceId = resident != null ? resident.HomeBuildingInstanceId : string.Empty,
                    x = worker.transform.position.x,
                    y = worker.transform.position.y
                };
            }
            var scenePresence = new HashSet<string>(scene.Select(r => r.residentId));
            // Scene records come first. Off-scene records follow in their saved order.
            scene = scene.Concat(CampaignSession.State.villagePopulation.residents.Where(r => !scenePresence.Contains(r.residentId))).ToArray();
            CampaignSession.SetVillagePopulation(
                scene.Count(VillagePopulation.IsLiving),
                workforce.GetAssignedCount(VillageLaborRole.Farmer),
                workforce.GetAssignedCount(VillageLaborRole.Lumberjack),
                workforce.GetAssignedCount(VillageLaborRole.Miner),
                scene,
                blacksmiths: workforce.GetAssignedCount(VillageLaborRole.Blacksmith),
                builders: workforce.GetAssignedCount(VillageLaborRole.Builder),
                scholars: workforce.GetAssignedCount(VillageLaborRole.Scholar));
            // Invalidated after the save is replaced, so lookups such as Traits read the new
            // records.
            VillagePopulation.Invalidate();
        }

        /// <summary>Captures current scene residents before the authoritative location changes scenes.</summary>
        public void CaptureForSceneTransition()
        {
            // Makes sure the population was restored before capture, so an early transition cannot
            // save an empty scene over the real population.
            EnsureInitialized();
            CapturePopulation();
        }

        /// <summary>
        /// Pairs each saved resident with an actor and moves it to the saved position. Each actor
        /// is used at most once.
        /// </summary>
        private void RestoreResidentPositions(IReadOnlyList<VillageResidentState> savedResidents)
        {
            if (savedResidents == null || savedResidents.Count == 0)
                return;
            var available = new List<VillagerBrain2D>(workforce.GetWorkersSnapshot().Where(resident => resident != null));
            foreach (var saved in savedResidents)
            {
                if (saved == null || available.Count == 0)
                    continue;
                // Matching order is: same resident id, then same profile, then any remaining
                // actor.
                var target = available.FirstOrDefault(worker => string.Equals(worker.GetComponent<VillageResident2D>()?.ResidentId, saved.residentId, StringComparison.Ordinal))
                    ?? available.FirstOrDefault(worker => string.Equals(worker.GetComponent<VillageResident2D>()?.IdleDefinition?.VillagerId, saved.profileId, StringComparison.Ordinal))
                    ?? available[0];
                available.Remove(target);
                target.GetComponent<VillageResident2D>()?.RestoreIdentity(saved.residentId);
                target.GetComponent<VillageResident2D>()?.AssignHome(saved.homeBuildingInstanceId);
                target.GetComponent<VillageResident2D>()?.ApplyPopulationAppearance(saved.population);
                var position = new Vector2(saved.x, saved.y);
                // The rigidbody is moved and its velocity cleared as well as the transform, so
                // physics does not carry the villager off or put it back.
                var body = target.GetComponent<Rigidbody2D>();
                if (body != null)
                {
                    body.position = position;
                    body.linearVelocity = Vector2.zero;
                }
                // The transform's own z value is kept.
                target.transform.position = new Vector3(position.x, position.y, target.transform.position.z);
            }
        }

        /// <summary>
        /// Removing a handler before adding it keeps OnEnable and Configure, which both call this,
        /// from registering the same handler twice.
        /// </summary>
        private void Subscribe()
        {
            // The workforce is handed this manager to report its changes to. Unsubscribe clears it
            // by passing null.
            if (workforce != null) workforce.ConfigurePopulationPersistence(this);
            if (housing != null)
            {
                housing.Changed -= HandlePopulationChanged;
                housing.Changed += HandlePopulationChanged;
            }
            if (inventory != null)
            {
                inventory.Changed -= HandleInventoryChanged;
                inventory.Changed += HandleInventoryChanged;
            }
        }

        private void Unsubscribe()
        {
            if (workforce != null) workforce.ConfigurePopulationPersistence(null);
            if (housing != null)
                housing.Changed -= HandlePopulationChanged;
            if (inventory != null)
                inventory.Changed -= HandleInventoryChanged;
        }

        /// <summary>
        /// Inventory changes only raise Changed, so listeners can refresh values such as
        /// CurrentFood. They do not save the population.
        /// </summary>
        private void HandleInventoryChanged(ItemDefinition item, int quantity) => Changed?.Invoke();
    }
}
