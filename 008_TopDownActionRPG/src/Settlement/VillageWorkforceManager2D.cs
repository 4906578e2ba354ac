/*
 * Tracks which village residents hold which labor role and swaps each worker's definition and
 * animations to match. It keeps a roster of worker brains, a dictionary of current roles, and
 * per-worker snapshots of the idle look so that unassigning can put that look back. Profiles come
 * from TryGetProfile, which draws on profession resources, a runtime builder built on the warrior
 * visuals, a metalworking catalog blacksmith, or the serialized profiles. Initialize runs lazily
 * on first use and applies the starting allocations without raising events. Every later change
 * goes through NotifyChanged, which Begin/EndPopulationChange can defer, and a half-second timer
 * drops roles that no longer pass household eligibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// An order of -80 makes Unity run this Awake and Update before scripts left at the default
    /// order of 0.
    /// </summary>
    [DefaultExecutionOrder(-80)]
    [DisallowMultipleComponent]
    public sealed class VillageWorkforceManager2D : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time of the next eligibility check. It starts at 0, so the first Update runs a
        /// check at once.
        /// </summary>
        float nextGradeCheck;

        /// <summary>
        /// Per-grade counters. Index 0..3 stands for household level 1..4. The 2D arrays are
        /// indexed [role, grade], with the role cast to its integer value.
        /// </summary>
        public sealed class GradeSummary
        {
            public readonly int[] Population = new int[4];
            public readonly int[] Idle = new int[4];
            public readonly int[] Domestic = new int[4];
            /// <summary>
            /// Also counts absent residents who have a reserved return profession, so each Absent
            /// cell is part of the matching Assigned cell.
            /// </summary>
            public readonly int[,] Assigned = new int[
                Enum.GetValues(typeof(VillageLaborRole)).Length, 4];
            public readonly int[,] Absent = new int[
                Enum.GetValues(typeof(VillageLaborRole)).Length, 4];
            /// <summary>
            /// Entry i is true when TryGetProfile resolves a profile for the role with value i.
            /// </summary>
            public readonly bool[] AvailableRoles = new bool[
                Enum.GetValues(typeof(VillageLaborRole)).Length];
        }

        /// <summary>
        /// Set to the localized downgrade text whenever the eligibility check drops a role. Nothing
        /// here clears it.
        /// </summary>
        public string LastGradeNotice { get; private set; }

        void Update()
        {
            // Unscaled time keeps the check running even while Time.timeScale is 0.
            if (Time.unscaledTime < nextGradeCheck) return;
            nextGradeCheck = Time.unscaledTime + .5f;
            RefreshGradeEligibility();
        }

        /// <summary>
        /// Drops any non-domestic assignment that no longer passes HouseholdLiving.Eligible. It
        /// walks a copy because RestoreIdleProfile removes entries, and changing a dictionary while
        /// enumerating it throws. It raises one notification however many workers were dropped.
        /// </summary>
        public void RefreshGradeEligibility()
        {
            bool changed = false;
            foreach (var entry in assignments.ToArray())
            {
                if (IsDomestic(entry.Key)
                    || HouseholdLiving.Eligible(entry.Key, entry.Value)) continue;
                RestoreIdleProfile(entry.Key);
                changed = true;
                LastGradeNotice = GameLocalization.Get("workforce.downgraded");
            }
            if (changed) NotifyChanged();
        }
        /// <summary>
        /// Clears every counter first, so one summary instance can be filled again and again.
        /// Initialize makes sure the assignments exist before they are counted.
        /// </summary>
        public void FillGradeSummary(GradeSummary summary)
        {
            Initialize();
            Array.Clear(summary.Population, 0, summary.Population.Length);
            Array.Clear(summary.Idle, 0, summary.Idle.Length);
            Array.Clear(summary.Domestic, 0, summary.Domestic.Length);
            Array.Clear(summary.Assigned, 0, summary.Assigned.Length);
            Array.Clear(summary.Absent, 0, summary.Absent.Length);
            for (int i = 0; i < summary.AvailableRoles.Length; i++)
            {
                VillageLaborProfile profile;
                summary.AvailableRoles[i] = TryGetProfile(
                    (VillageLaborRole)i, out profile);
            }
            foreach (var worker in workers)
            {
                // Workers that cannot work or have no definition are left out of every bucket.
                // Grade is the household level minus one, so level 2 goes into index 1.
                if (!VillagePopulation.CanWork(worker)
                    || worker.Definition == null) continue;
                int grade = ProfessionCapability.HouseholdLevel(worker) - 1;
                summary.Population[grade]++;
                // Precedence is domestic, then assigned, then idle, so each counted worker lands
                // in exactly one of those buckets as well as in Population.
                if (IsDomestic(worker)) summary.Domestic[grade]++;
                else if (assignments.TryGetValue(worker, out var role))
                    summary.Assigned[(int)role, grade]++;
                else summary.Idle[grade]++;
            }
            // Residents away on non-civilian service who have a reserved return profession add to
            // Assigned and Absent but not to Population.
            foreach (var pending in VillagePopulation.Living
                .Where(p => p.population.service != ResidentServiceState.Civilian
                    && p.population.returnProfessionReserved))
            {
                // A stored profession string that does not parse as a VillageLaborRole is skipped.
                if (!Enum.TryParse(pending.population.returnProfession,
                        out VillageLaborRole role)) continue;
                // A resident with no household member counts as level 1. The clamp keeps the index
                // within 0..3, so level 6 goes into index 3.
                int level = VillageHouseholds.FindMember(pending.residentId)?.living.level ?? 1;
                int grade = Mathf.Clamp(level, 1, 4) - 1;
                summary.Assigned[(int)role, grade]++;
                summary.Absent[(int)role, grade]++;
            }
        }
        /// <summary>
        /// Grade here is the 1-based household level, unlike the 0-based indexes in GradeSummary.
        /// </summary>
        public int GradePopulation(int grade) => GetWorkersSnapshot().Count(
            w => VillagePopulation.CanWork(w)
                && ProfessionCapability.HouseholdLevel(w) == grade);
        public int GradeIdle(int grade) => GetWorkersSnapshot().Count(
            w => VillagePopulation.CanWork(w) && !IsDomestic(w)
                && !IsAssigned(w) && ProfessionCapability.HouseholdLevel(w) == grade);
        /// <summary>
        /// Counts assigned workers of this role at this level, whether or not they can currently
        /// work.
        /// </summary>
        public int GetAssignedCount(VillageLaborRole role, int grade)
        {
            return assignments.Count(p => p.Value == role
                && ProfessionCapability.HouseholdLevel(p.Key) == grade);
        }
        /// <summary>
        /// The grade must reach the role's required level, a profile must resolve, and there must
        /// be an idle, non-domestic, working resident of exactly that level.
        /// </summary>
        public bool CanIncrease(VillageLaborRole role, int grade)
        {
            return grade >= HouseholdLiving.RequiredLevel(role)
                && TryGetProfile(role, out _) && GetWorkersSnapshot().Any(
                w => VillagePopulation.CanWork(w) && !IsDomestic(w)
                    && !IsAssigned(w) && ProfessionCapability.HouseholdLevel(w) == grade);
        }
        public bool TryIncrease(VillageLaborRole role, int grade)
        {
            Initialize();
            if (!CanIncrease(role, grade)) return false;
            // Adventurer is refused here even when CanIncrease allows it.
            if (role == VillageLaborRole.Adventurer) return false;
            // Takes the first match in roster order. TryAssignWorker still runs its own checks and
            // can return false.
            var worker = GetWorkersSnapshot().FirstOrDefault(
                w => VillagePopulation.CanWork(w) && !IsDomestic(w)
                    && !IsAssigned(w) && ProfessionCapability.HouseholdLevel(w) == grade);
            return TryAssignWorker(worker, role);
        }
        /// <summary>
        /// Takes the last match in roster order, so grade increases fill from the front and
        /// decreases empty from the back.
        /// </summary>
        public bool TryDecrease(VillageLaborRole role, int grade)
        {
            Initialize();
            VillagerBrain2D worker = GetWorkersSnapshot()
                .LastOrDefault(w => assignments.TryGetValue(w, out var a) && a == role
                    && ProfessionCapability.HouseholdLevel(w) == grade);
            return worker != null && TryClearAssignment(worker);
        }
        /// <summary>
        /// Roster order decides which worker the increase and decrease methods pick.
        /// </summary>
        [HeaderAttribute("Village Population")]
        [SerializeField] VillagerBrain2D[] workers = Array.Empty<VillagerBrain2D>();

        [HeaderAttribute("Profession Profiles")]
        [SerializeField] VillageLaborProfile[] laborProfiles = Array.Empty<VillageLaborProfile>();
        /// <summary>
        /// Applied only by Initialize, capped at the valid population.
        /// </summary>
        [SerializeField] VillageLaborAllocation[] initialAllocations = Array.Empty<VillageLaborAllocation>();

        /// <summary>
        /// A key's presence means the worker is assigned, and the value is its role. The two idle
        /// dictionaries below are fallback snapshots for when a resident cannot supply its own idle
        /// profile.
        /// </summary>
        readonly Dictionary<VillagerBrain2D, VillageLaborRole> assignments = new Dictionary<VillagerBrain2D, VillageLaborRole>();
        readonly Dictionary<VillagerBrain2D, VillagerDefinition> idleDefinitions = new Dictionary<VillagerBrain2D, VillagerDefinition>();
        readonly Dictionary<VillagerBrain2D, VillagerAnimationSet> idleAnimations = new Dictionary<VillagerBrain2D, VillagerAnimationSet>();
        /// <summary>
        /// Reset by Configure so that Initialize rebuilds state from the new roster.
        /// </summary>
        bool initialized;

        VillagePopulationManager2D populationPersistence;
        /// <summary>
        /// Runtime builder assets are created on first need and reused by later profile lookups.
        /// </summary>
        VillagerRoleDefinition runtimeBuilderRole;
        VillagerDefinition runtimeBuilderDefinition;
        /// <summary>
        /// Nesting depth of population-change brackets. The pending flag records a notification
        /// held back while the depth is above zero.
        /// </summary>
        int populationChangeDepth;
        bool populationChangePending;
        public event Action Changed;

        void Awake()
        {
            Initialize();
        }

        public void ConfigurePopulationPersistence(VillagePopulationManager2D populationManager)
        {
            populationPersistence = populationManager;
        }

        /// <summary>
        /// Restores idle profiles of the current assignees before the roster is replaced, so no
        /// worker keeps a profession look. Null arguments become empty arrays. Initialization is
        /// then forced again.
        /// </summary>
        public void Configure(
            VillagerBrain2D[] residents,
            VillageLaborProfile[] professions,
            VillageLaborAllocation[] allocations = null)
        {
            ClearAssignments();
            workers = residents ?? Array.Empty<VillagerBrain2D>();
            laborProfiles = professions ?? Array.Empty<VillageLaborProfile>();
            initialAllocations = allocations ?? Array.Empty<VillageLaborAllocation>();
            initialized = false;
            Initialize();
        }

        /// <summary>
        /// Counts non-null workers with a definition, without the CanWork filter.
        /// </summary>
        public int TotalPopulation => CountValidWorkers();

        public int AssignedPopulation => assignments.Count;

        public int DomesticPopulation => Array.FindAll(workers, IsDomestic).Length;

        public int AvailablePopulation => workers.Count(w => VillagePopulation.CanWork(w) && !IsDomestic(w));

        /// <summary>
        /// Assignments are not filtered by CanWork, so the raw difference could go below zero; Max
        /// holds it at 0.
        /// </summary>
        public int IdlePopulation => Mathf.Max(0, AvailablePopulation - AssignedPopulation);

        /// <summary>
        /// Returns false when no campaign session is initialized. The resident id comes from the
        /// VillageResident2D component, if there is one.
        /// </summary>
        public bool IsDomestic(VillagerBrain2D worker)
        {
            return worker != null && CampaignSession.IsInitialized
                && VillageHouseholds.IsDomestic(
                    worker.GetComponent<VillageResident2D>()?.ResidentId);
        }

        /// <summary>
        /// Drops the assignment of any worker that has become domestic and raises one notification
        /// if anything changed.
        /// </summary>
        public void RefreshDomesticReservations()
        {
            bool changed = false;
            foreach (var worker in workers)
            {
                if (!IsDomestic(worker) || !assignments.ContainsKey(worker)) continue;
                RestoreIdleProfile(worker);
                changed = true;
            }
            if (changed) NotifyChanged();
        }

        public int GetAssignedCount(VillageLaborRole role)
        {
            int count = 0;
            foreach (var current in assignments.Values)
                if (current == role) count++;
            return count;
        }

        /// <summary>
        /// Counts eligible working, non-domestic residents, including ones already assigned. Roles
        /// without a profile give 0.
        /// </summary>
        public int GetEligibleCount(VillageLaborRole role)
        {
            if (!TryGetProfile(role, out _)) return 0;
            return workers.Count(w => VillagePopulation.CanWork(w) && !IsDomestic(w)
                && HouseholdLiving.Eligible(w, role));
        }

        /// <summary>
        /// TryGetProfile rejects Adventurer, Gatherer and Healer, so this is false for them.
        /// </summary>
        public bool CanIncrease(VillageLaborRole role)
        {
            return TryGetProfile(role, out _)
                   && workers.Any(worker => VillagePopulation.CanWork(worker)
                       && !IsDomestic(worker) && !assignments.ContainsKey(worker)
                       && HouseholdLiving.Eligible(worker, role));
        }

        /// <summary>
        /// Stricter than VillagePopulation.CanWork: the worker must also be assigned, and its
        /// assigned role must still pass eligibility.
        /// </summary>
        public bool CanWork(VillagerBrain2D worker)
        {
            return VillagePopulation.CanWork(worker) && TryGetAssignedRole(worker, out var role)
                && HouseholdLiving.Eligible(worker, role);
        }

        public int GetActiveCount(VillageLaborRole role)
        {
            return assignments.Count(pair => pair.Key != null && pair.Value == role && CanWork(pair.Key));
        }

        /// <summary>
        /// Returns whichever matching entry the dictionary enumerates first.
        /// </summary>
        public VillagerBrain2D GetAssignedWorker(VillageLaborRole role)
        {
            foreach (var (worker, assignedRole) in assignments)
                if (worker != null && assignedRole == role && CanWork(worker)) return worker;
            return null;
        }

        /// <summary>
        /// Builds a new array on each call, so a caller can iterate it while the roster changes.
        /// Null workers and workers without a definition are left out.
        /// </summary>
        public VillagerBrain2D[] GetWorkersSnapshot()
        {
            Initialize();
            var result = new List<VillagerBrain2D>(workers.Length);
            foreach (var worker in workers)
                if (worker != null && worker.Definition != null) result.Add(worker);
            return result.ToArray();
        }

        public bool IsAssigned(VillagerBrain2D worker) => worker != null && assignments.ContainsKey(worker);

        public bool TryGetAssignedRole(VillagerBrain2D worker, out VillageLaborRole role)
        {
            if (worker != null && assignments.TryGetValue(worker, out role)) return true;
            role = default;
            return false;
        }

        /// <summary>
        /// restoreIntent skips the eligibility check and the vacancy claim, for reapplying an
        /// existing choice. Workers outside the roster, Adventurer and Gatherer are refused. Asking
        /// for the role a worker already holds returns true without a notification, while a
        /// different role first restores the idle look.
        /// </summary>
        public bool TryAssignWorker(
            VillagerBrain2D worker,
            VillageLaborRole role,
            bool restoreIntent = false)
        {
            Initialize();
            if (!VillagePopulation.CanWork(worker)
                || IsDomestic(worker)
                || Array.IndexOf(workers, worker) < 0
                || (!restoreIntent && !HouseholdLiving.Eligible(worker, role))
                || role == VillageLaborRole.Adventurer
                || role == VillageLaborRole.Gatherer
                || !TryGetProfile(role, out var profile))
                return false;
            if (assignments.TryGetValue(worker, out var currentRole))
            {
                if (currentRole == role) return true;
                RestoreIdleProfile(worker);
            }
            // A vacancy is claimed at the worker's household level only for fresh assignments.
            if (!restoreIntent)
                ReturningWorkVacancies.Claim(
                    role, ProfessionCapability.HouseholdLevel(worker));
            ApplyProfession(worker, profile);
            NotifyChanged();
            return true;
        }

        public bool TryClearAssignment(VillagerBrain2D worker)
        {
            Initialize();
            if (worker == null || !assignments.ContainsKey(worker)) return false;
            RestoreIdleProfile(worker);
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Exits early when IdlePopulation is 0. Otherwise it assigns the first unassigned,
        /// eligible, working, non-domestic worker in roster order.
        /// </summary>
        public bool TryIncrease(VillageLaborRole role)
        {
            Initialize();
            if (IdlePopulation <= 0 ||
                role == VillageLaborRole.Adventurer
                || role == VillageLaborRole.Gatherer
                || !TryGetProfile(role, out var profile))
            {
                return false;
            }

            foreach (var worker in workers)
            {
                if (!VillagePopulation.CanWork(worker) || IsDomestic(worker)
                    || !HouseholdLiving.Eligible(worker, role)
                    || assignments.ContainsKey(worker)) continue;

                ReturningWorkVacancies.Claim(
                    role, ProfessionCapability.HouseholdLevel(worker));
                ApplyProfession(worker, profile);
                NotifyChanged();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans from the end of the roster and unassigns the last worker holding this role.
        /// </summary>
        public bool TryDecrease(VillageLaborRole role)
        {
            Initialize();

            for (int i = workers.Length - 1; i >= 0; i--)
            {
                var worker = workers[i];
                if (worker == null
                    || !assignments.TryGetValue(worker, out var currentRole)
                    || currentRole != role) continue;

                RestoreIdleProfile(worker);
                NotifyChanged();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Duplicates and null are refused. The idle profile is captured before any profession can
        /// be applied, then the brain is linked to this manager.
        /// </summary>
        public bool AddWorker(VillagerBrain2D worker)
        {
            if (worker == null || Array.IndexOf(workers, worker) >= 0) return false;
            Array.Resize(ref workers, workers.Length + 1);
            workers[^1] = worker;
            CaptureIdleProfile(worker);
            worker.ConfigureWorkforce(this);
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Restores the idle look first so the villager leaves with its own appearance. It then
        /// drops the snapshots and unlinks the brain.
        /// </summary>
        public bool RemoveWorker(VillagerBrain2D worker)
        {
            int index = Array.IndexOf(workers, worker);
            if (index < 0) return false;
            RestoreIdleProfile(worker);
            var list = new List<VillagerBrain2D>(workers);
            list.RemoveAt(index);
            workers = list.ToArray();
            idleDefinitions.Remove(worker);
            idleAnimations.Remove(worker);
            worker.ConfigureWorkforce(null, true);
            NotifyChanged();
            return true;
        }

        /// <summary>
        /// Removes the last unassigned, non-domestic worker in roster order, without checking
        /// CanWork.
        /// </summary>
        public bool TryRemoveIdleWorker(out VillagerBrain2D worker)
        {
            Initialize();
            for (int i = workers.Length - 1; i >= 0; i--)
            {
                var current = workers[i];
                if (current == null || IsDomestic(current) || assignments.ContainsKey(current)) continue;
                worker = current;
                return RemoveWorker(current);
            }

            worker = null;
            return false;
        }

        /// <summary>
        /// Infers a role from the definition's work types in a fixed priority order, and the first
        /// match wins. For example, a definition that can both Guard and Build resolves to Warrior.
        /// </summary>
        public static VillageLaborRole? ResolveRole(VillagerBrain2D worker)
        {
            var definition = worker != null ? worker.Definition : null;
            if (definition == null) return null;
            if (definition.CanPerform(VillageWorkType.CollectSeeds))
                return VillageLaborRole.Hunter;
            if (definition.CanPerform(VillageWorkType.Guard))
                return VillageLaborRole.Warrior;
            if (definition.CanPerform(VillageWorkType.Build))
                return VillageLaborRole.Builder;
            if (definition.CanPerform(VillageWorkType.CollectSeeds) || definition.CanPerform(VillageWorkType.CollectSeeds)
                || definition.CanPerform(VillageWorkType.CollectSeeds) || definition.CanPerform(VillageWorkType.MineStone))
                return VillageLaborRole.Gatherer;
            return null;
        }

        /// <summary>
        /// Runs once until Configure resets it. Each starting allocation is capped by
        /// TotalPopulation and stops when its count is reached or no further worker can take the
        /// role. For example, Warrior with a count of 5 and 3 eligible workers assigns 3, then the
        /// helper returns false and the loop ends.
        /// </summary>
        void Initialize()
        {
            if (initialized) return;
            initialized = true;
            assignments.Clear();
            idleDefinitions.Clear();
            idleAnimations.Clear();
            foreach (var worker in workers)
            {
                CaptureIdleProfile(worker);
                worker?.ConfigureWorkforce(this);
            }
            foreach (var allocation in initialAllocations)
            {
                int amount = Mathf.Min(allocation.Count, TotalPopulation);
                while (GetAssignedCount(allocation.Role) < amount && TryIncreaseWithoutNotification(allocation.Role)) { }
            }
        }

        /// <summary>
        /// Same worker choice as TryIncrease(role), but with no idle-population check, no vacancy
        /// claim and no notification.
        /// </summary>
        bool TryIncreaseWithoutNotification(VillageLaborRole role)
        {
            if (role == VillageLaborRole.Adventurer
                || role == VillageLaborRole.Gatherer
                || !TryGetProfile(role, out var profile))
                return false;

            foreach (var worker in workers)
            {
                if (!VillagePopulation.CanWork(worker) || IsDomestic(worker)
                    || !HouseholdLiving.Eligible(worker, role)
                    || assignments.ContainsKey(worker)) continue;
                ApplyProfession(worker, profile);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The worker is marked not ready while the profile is swapped. The five resource-backed
        /// roles keep the worker's own idle animations, and other roles take an animation set
        /// captured from the profile's template. The role is recorded before the worker is marked
        /// ready again.
        /// </summary>
        void ApplyProfession(VillagerBrain2D worker, VillageLaborProfile profile)
        {
            worker.ConfigureWorkforce(this, immediatelyReady: false);
            if (profile.Role == VillageLaborRole.Scholar
                || profile.Role == VillageLaborRole.Shepherd
                || profile.Role == VillageLaborRole.Tailor
                || profile.Role == VillageLaborRole.Carpenter
                || profile.Role == VillageLaborRole.Hunter)
            {
                worker.ApplyProfile(
                    profile.Definition,
                    idleAnimations[worker]);
                assignments[worker] = profile.Role;
                worker.ConfigureWorkforce(this, immediatelyReady: true);
                return;
            }
            worker.ApplyProfile(
                profile.Definition,
                profile.AnimationTemplate.CaptureAnimationSet());
            assignments[worker] = profile.Role;
            worker.ConfigureWorkforce(this, immediatelyReady: true);
        }

        /// <summary>
        /// Prefers the resident component's idle profile and falls back to the captured snapshots.
        /// When neither exists, the current look stays but the assignment is still removed.
        /// </summary>
        void RestoreIdleProfile(VillagerBrain2D worker)
        {
            if (worker == null) return;
            worker.ConfigureWorkforce(this, immediatelyReady: false);
            var resident = worker.GetComponent<VillageResident2D>();
            VillagerDefinition definition = null;
            VillagerAnimationSet animations = null;
            bool restored = resident != null
                && resident.TryGetIdleProfile(out definition, out animations);
            if (!restored
                && idleDefinitions.TryGetValue(worker, out definition)
                && idleAnimations.TryGetValue(worker, out animations))
                restored = true;
            if (restored) worker.ApplyProfile(definition, animations);
            assignments.Remove(worker);
        }

        /// <summary>
        /// Iterates a copy of the keys because RestoreIdleProfile removes entries.
        /// </summary>
        void ClearAssignments()
        {
            foreach (var worker in new List<VillagerBrain2D>(assignments.Keys))
                RestoreIdleProfile(worker);
            assignments.Clear();
        }

        /// <summary>
        /// Uses the resident's idle profile when it has one. Otherwise it takes the current
        /// definition plus the animator's captured set. A worker with neither gets no snapshot.
        /// </summary>
        void CaptureIdleProfile(VillagerBrain2D worker)
        {
            if (worker == null || worker.Definition == null) return;
            var resident = worker.GetComponent<VillageResident2D>();
            if (resident != null && resident.TryGetIdleProfile(out var definition, out var animations))
            {
                idleDefinitions[worker] = definition;
                idleAnimations[worker] = animations;
                return;
            }
            var animator = worker.GetComponent<VillagerSpriteAnimator2D>();
            if (animator == null) return;
            idleDefinitions[worker] = worker.Definition;
            idleAnimations[worker] = animator.CaptureAnimationSet();
        }

        /// <summary>
        /// Each call must be paired with EndPopulationChange. Only the outermost End sends the
        /// single deferred notification.
        /// </summary>
        public void BeginPopulationChange() => populationChangeDepth++;

        public void EndPopulationChange()
        {
            // An End call without a matching Begin is ignored, so the depth never goes below zero.
            if (populationChangeDepth <= 0) return;
            if (--populationChangeDepth == 0 && populationChangePending)
            {
                populationChangePending = false;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Inside a bracket the notification is only marked pending. Otherwise persistence captures
        /// state before Changed subscribers run.
        /// </summary>
        void NotifyChanged()
        {
            if (populationChangeDepth > 0)
            {
                populationChangePending = true;
                return;
            }
            populationPersistence?.CaptureAfterWorkforceChange();
            Changed?.Invoke();
        }

        /// <summary>
        /// Resource path of each built-in profession definition. Any other role throws.
        /// </summary>
        static string ProfessionResourcePath(VillageLaborRole role)
        {
            return role switch
            {
                VillageLaborRole.Gatherer => "Characters/Professions/Gatherer",
                VillageLaborRole.Hunter => "Characters/Professions/Hunter",
                VillageLaborRole.Carpenter => "Households/Carpenter",
                VillageLaborRole.Tailor => "Textiles/Tailor",
                VillageLaborRole.Shepherd => "Livestock/Shepherd",
                VillageLaborRole.Scholar => "Research/Scholar",
                _ => throw new ArgumentOutOfRangeException(nameof(role))
            };
        }

        /// <summary>
        /// The first valid serialized profile supplies the animation template, whatever its role.
        /// </summary>
        bool TryGetOrdinaryVisual(out VillageLaborProfile result)
        {
            if (laborProfiles != null)
                foreach (var profile in laborProfiles)
                    if (profile.IsValid) { result = profile; return true; }
            result = default;
            return false;
        }

        /// <summary>
        /// Resolution order: resource professions, refused roles, the runtime builder, the catalog
        /// blacksmith, then the serialized profiles. For example, Builder with a valid Warrior
        /// profile gets a runtime definition limited to the Build work type and the warrior's
        /// animation template.
        /// </summary>
        bool TryGetProfile(VillageLaborRole role, out VillageLaborProfile result)
        {
            if ((role == VillageLaborRole.Scholar
                    || role == VillageLaborRole.Shepherd
                    || role == VillageLaborRole.Tailor
                    || role == VillageLaborRole.Carpenter
                    || role == VillageLaborRole.Hunter)
                && TryGetOrdinaryVisual(out var visual))
            {
                result = new VillageLaborProfile(
                    role, ArtResources.Load<VillagerDefinition>(ProfessionResourcePath(role)),
                    visual.AnimationTemplate);
                return result.IsValid;
            }
            // Adventurer, Gatherer and Healer never resolve. The five resource roles reach this
            // point only when no ordinary visual exists, and then fall through to the serialized
            // profiles.
            if (role == VillageLaborRole.Adventurer ||
                role == VillageLaborRole.Gatherer ||
                role == VillageLaborRole.Healer)
            {
                result = default;
                return false;
            }
            if (role == VillageLaborRole.Builder
                && TryGetProfile(VillageLaborRole.Warrior, out var warrior))
            {
                // The role and definition objects are reused but reconfigured on every call, and
                // hidden from saving and the hierarchy.
                if (runtimeBuilderRole is null)
                    runtimeBuilderRole = ScriptableObject.CreateInstance<VillagerRoleDefinition>();
                runtimeBuilderRole.hideFlags = HideFlags.HideAndDontSave;
                runtimeBuilderRole.Configure("role_builder_runtime", "Builder",
                    new[] { VillageWorkType.Build }, 1f);
                if (runtimeBuilderDefinition is null)
                    runtimeBuilderDefinition = ScriptableObject.CreateInstance<VillagerDefinition>();
                runtimeBuilderDefinition.hideFlags = HideFlags.HideAndDontSave;
                runtimeBuilderDefinition.Configure("villager_builder_runtime", "Builder",
                    runtimeBuilderRole, 2.6f, .45f);
                result = new VillageLaborProfile(role, runtimeBuilderDefinition, warrior.AnimationTemplate);
                return result.IsValid;
            }
            // When the catalog, its definition or a Warrior profile is missing, the lookup falls
            // through to the serialized profiles.
            if (role == VillageLaborRole.Blacksmith)
            {
                var catalog = MetalworkingCatalog.Load();
                if (catalog != null && catalog.BlacksmithDefinition != null
                    && TryGetProfile(VillageLaborRole.Warrior, out var warriorProfile))
                {
                    result = new VillageLaborProfile(role, catalog.BlacksmithDefinition, warriorProfile.AnimationTemplate);
                    return result.IsValid;
                }
            }
            if (laborProfiles != null)
                foreach (var profile in laborProfiles)
                    if (profile.Role == role && profile.IsValid) { result = profile; return true; }
            result = default;
            return false;
        }

        /// <summary>
        /// Counts the same workers that GetWorkersSnapshot returns.
        /// </summary>
        int CountValidWorkers()
        {
            int count = 0;
            foreach (var worker in workers)
                if (worker != null && worker.Definition != null) count++;
            return count;
        }
    }

    /// <summary>
    /// Serialized starting count for one role. Count clamps negative stored values to 0.
    /// </summary>
    [Serializable]
    public struct VillageLaborAllocation
    {
        [SerializeField] VillageLaborRole role;
        [SerializeField, Min(0)] int count;

        public VillageLaborAllocation(VillageLaborRole laborRole, int amount)
        {
            role = laborRole;
            count = Mathf.Max(0, amount);
        }

        public VillageLaborRole Role => role;
        public int Count => Mathf.Max(0, count);
    }

    /// <summary>
    /// Pairs a role with a definition and an animator template. IsValid needs both references set.
    /// </summary>
    [Serializable]
    public struct VillageLaborProfile
    {
        [SerializeField] VillageLaborRole role;
        [SerializeField] VillagerDefinition definition;
        [SerializeField] VillagerSpriteAnimator2D animationTemplate;

        public VillageLaborProfile(
            VillageLaborRole laborRole,
            VillagerDefinition villagerDefinition,
            VillagerSpriteAnimator2D villagerAnimationTemplate)
        {
            role = laborRole;
            definition = villagerDefinition;
            animationTemplate = villagerAnimationTemplate;
        }

        public VillageLaborRole Role => role;
        public VillagerDefinition Definition => definition;
        public VillagerSpriteAnimator2D AnimationTemplate => animationTemplate;
        public bool IsValid => definition != null && animationTemplate != null;
    }
}
