/*
 * Keeps a campaign-saved record of which labor roles have iron tools switched on and which
 * residents hold a tool, and turns that record into work multipliers. In Start the distributor
 * finds the workforce and the work board's stockpile, subscribes to their Changed events and runs
 * Reconcile. Reconcile first takes tools back from residents who are no longer eligible, then
 * hands one tool to each eligible resident who lacks one. Multiplier and RoleMultiplier read the
 * same shared state, and ProfessionCapability derives a worker's skill level from the household
 * living level, capped per role.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [System.Serializable]
    public sealed class CivilianToolsState
    {
        /// <summary>
        /// Role names are stored as the enum's ToString text, and Toggle adds or removes them.
        /// </summary>
        public List<string> enabledRoles = new List<string>();
        /// <summary>
        /// Resident ids that each hold one tool; entries change only inside the exchange callbacks
        /// in Reconcile.
        /// </summary>
        public List<string> equippedResidents = new List<string>();
    }

    [DefaultExecutionOrder(150), DisallowMultipleComponent]
    public sealed class CivilianToolDistributor2D : MonoBehaviour
    {
        public const string ItemId = "equipment_iron_tools", ResearchId = "iron_tools";
        private VillageWorkforceManager2D workforce;
        private ItemInventory2D inventory;
        /// <summary>
        /// Reconcile's exchanges change the stockpile, which raises Changed and calls back into
        /// Reconcile through OnInventoryChanged; this flag makes those nested calls return at once.
        /// </summary>
        private bool reconciling;

        /// <summary>
        /// Creates the tool state lazily inside the campaign state, so it is saved with the
        /// campaign; CampaignSession.State itself is read without a null check.
        /// </summary>
        public static CivilianToolsState State { get { CampaignState c = CampaignSession.State; return c.civilianTools ?? (c.civilianTools = new CivilianToolsState()); } }
        public static bool Supports(VillageLaborRole role) { return role == VillageLaborRole.Farmer || role == VillageLaborRole.Builder || role == VillageLaborRole.Lumberjack || role == VillageLaborRole.Shepherd || role == VillageLaborRole.Blacksmith || role == VillageLaborRole.Hunter; }
        public static bool Enabled(VillageLaborRole role) { return State.enabledRoles.Contains(role.ToString()); }
        public static bool HasTool(VillagerBrain2D worker) { return worker != null && State.equippedResidents.Contains(worker.GetComponent<VillageResident2D>()?.ResidentId ?? ""); }
        public static float Multiplier(VillagerBrain2D worker, VillageWorkType type)
        {
            // Returns 1 unless all of these hold: the worker holds a tool, has an assigned role,
            // and that role is supported and enabled.
            if (worker == null || !HasTool(worker) || worker.Workforce == null || !worker.Workforce.TryGetAssignedRole(worker, out VillageLaborRole role) || !Supports(role) || !Enabled(role)) { return 1f; }
            VillageWorkCategory category = VillageWorkEfficiencyService2D.ResolveCategory(type);
            // Only these four categories gain the bonus, so a farmer holding a tool gets 1.25 on
            // farming work and 1 on any other category.
            return category == VillageWorkCategory.Construction || category == VillageWorkCategory.Farming || category == VillageWorkCategory.Forestry || category == VillageWorkCategory.Mining ? 1.25f : 1f;
        }
        public static float RoleMultiplier(VillageWorkforceManager2D workforce, VillageLaborRole role)
        {
            if (workforce == null || !Supports(role) || !Enabled(role)) { return 1f; }
            VillagerBrain2D[] roleWorkers = workforce.GetWorkersSnapshot().Where(w => w != null && w.IsAssignedTo(role)).ToArray();
            // Averages the bonus over the role's workers; for example, 4 workers with 3 tools give
            // 1 + 0.25 * 3 / 4 = 1.1875.
            return roleWorkers.Length == 0 ? 1f : 1f + .25f * roleWorkers.Count(HasTool) / roleWorkers.Length;
        }
        private void Start()
        {
            workforce = FindAnyObjectByType<VillageWorkforceManager2D>();
            inventory = FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
            if (workforce != null) { workforce.Changed += Reconcile; }
            if (inventory != null) { inventory.Changed += OnInventoryChanged; }
            // Runs once at start so that state loaded before the subscriptions is applied right
            // away.
            Reconcile();
        }
        private void OnDestroy() { if (workforce != null) { workforce.Changed -= Reconcile; } if (inventory != null) { inventory.Changed -= OnInventoryChanged; } }
        /// <summary>
        /// Only changes to the tool item trigger a pass; other stockpile changes are ignored.
        /// </summary>
        private void OnInventoryChanged(ItemDefinition item, int _) { if (item != null && item.ItemId == ItemId) { Reconcile(); } }
        /// <summary>
        /// Remove returns false when the role is absent, so this call switches the role on or off;
        /// both directions need the research to be available.
        /// </summary>
        public void Toggle(VillageLaborRole role) { if (!Supports(role) || !PrototypeAccess.ResearchAvailable(ResearchId)) { return; } if (!State.enabledRoles.Remove(role.ToString())) { State.enabledRoles.Add(role.ToString()); } Reconcile(); }
        public void Reconcile()
        {
            if (reconciling || workforce == null || inventory == null) { return; } ItemDefinition item = CampaignSession.FindItemDefinition(ItemId); if (item == null) { return; }
            reconciling = true;
            try
            {
                // Eligible owners are resident ids of workers in supported, enabled roles, with
                // duplicates and empty ids dropped; the ordinal sort fixes the order in which
                // owners are tried.
                string[] owners = workforce.GetWorkersSnapshot()
                    .Where(w => w != null && workforce.TryGetAssignedRole(w, out VillageLaborRole role) && Supports(role) && Enabled(role))
                    .Select(w => w.GetComponent<VillageResident2D>()?.EnsureIdentity()).Where(id => !string.IsNullOrEmpty(id)).Distinct().OrderBy(id => id, System.StringComparer.Ordinal).ToArray();
                // Iterates a copy because the callback removes entries from the list; each
                // resident no longer eligible returns one tool to the stockpile.
                foreach (string owner in State.equippedResidents.ToArray()) { if (!owners.Contains(owner)) { inventory.TryExchange(new ItemAmount[0], new[] { new ItemAmount(item, 1) }, () => State.equippedResidents.Remove(owner)); } }
                // Without the research no new tools are handed out, but the returns above have
                // still run.
                if (!PrototypeAccess.ResearchAvailable(ResearchId)) { return; }
                foreach (string owner in owners) { if (!State.equippedResidents.Contains(owner)) { inventory.TryExchange(new[] { new ItemAmount(item, 1) }, new ItemAmount[0], () => State.equippedResidents.Add(owner)); } }
            }
            finally { reconciling = false; }
        }
    }

    /// <summary>
    /// A level runs from 1 to 4, comes from the household living level and is capped by the role's
    /// maximum.
    /// </summary>
    public static class ProfessionCapability
    {
        /// <param name="worker">The worker whose household living level is read.</param>
        public static int HouseholdLevel(VillagerBrain2D worker)
        {
            if (!CampaignSession.IsInitialized || worker == null) { return 1; }
            VillageResident2D resident = worker.GetComponent<VillageResident2D>();
            // A missing resident, household or living record gives level 1, and any value is
            // clamped to 1–4.
            return Mathf.Clamp(VillageHouseholds.FindMember(resident?.ResidentId)?.living?.level ?? 1, 1, 4);
        }
        /// <summary>
        /// Builders, lumberjacks, priests, scholars and hunters cap at 2, warriors and blacksmiths
        /// at 3, and every other role at 4.
        /// </summary>
        public static int Maximum(VillageLaborRole role) { switch (role) { case VillageLaborRole.Builder: case VillageLaborRole.Lumberjack: case VillageLaborRole.Priest: case VillageLaborRole.Scholar: case VillageLaborRole.Hunter: return 2; case VillageLaborRole.Warrior: case VillageLaborRole.Blacksmith: return 3; default: return 4; } }
        /// <summary>
        /// For example, a builder from a level-4 household is level 2.
        /// </summary>
        public static int Level(VillagerBrain2D worker, VillageLaborRole role) { return Mathf.Min(Maximum(role), HouseholdLevel(worker)); }
        public static bool Meets(VillagerBrain2D worker, VillageLaborRole role, int minimum) { return PrototypeAccess.CanUse(Level(worker, role) >= minimum); }
        /// <summary>
        /// Farmers at level 3 or 4 get their own titles; other cases join the rank key and the
        /// lowercased role key, such as "graded.rank_2" with "village.builder".
        /// </summary>
        public static string Title(VillageLaborRole role, int level) { return role == VillageLaborRole.Farmer && level >= 3 ? GameLocalization.Get(level == 3 ? "graded.gardener" : "graded.horticulturist") : GameLocalization.Get("graded.rank_" + level) + " " + GameLocalization.Get("village." + role.ToString().ToLowerInvariant()); }
        /// <summary>
        /// An unassigned worker counts as level 1; levels 1 to 4 map to 1.0, 1.1, 1.2 and 1.35.
        /// </summary>
        public static float Efficiency(VillagerBrain2D worker) { var level = worker?.Workforce != null && worker.Workforce.TryGetAssignedRole(worker, out var role) ? Level(worker, role) : 1; return level == 2 ? 1.1f : level == 3 ? 1.2f : level == 4 ? 1.35f : 1f; }
    }
}
