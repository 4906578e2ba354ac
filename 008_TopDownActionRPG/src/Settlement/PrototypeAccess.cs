/*
 * Decides whether settlement features gated by research or worker level may be used, and builds
 * the localized status text shown for those gates. A process-wide Enabled flag, read from the
 * command-line arguments and settable afterward, is ORed with each natural unlock check through
 * CanUse. The status helpers pair a requirement checklist row with a line saying whether the
 * override or normal unlocking is in force. Role and project status read live settlement state, so
 * their text reflects the moment they are called.
 */
using System;
using System.Linq;
using TopDownActionRPG.Localization;
using TopDownActionRPG.UI;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    // Proof-of-function policy. It changes requirements, not schemas or save semantics:
    // `-prototypeAccess` (or `-commanderSmokeTest`) bypasses the natural unlock requirements. No command-line switch means normal unlocking is active. `-normalUnlocks` remains an explicit failsafe that forces normal unlocking.
    public static class PrototypeAccess
    {
        /// <summary>
        /// Evaluated once, when the class is first used; -normalUnlocks wins over both bypass
        /// switches, so "-prototypeAccess -normalUnlocks" yields false.
        /// </summary>
        public static bool Enabled { get; set; }
             = !Environment.GetCommandLineArgs().Contains("-normalUnlocks") && (Environment.GetCommandLineArgs().Contains("-prototypeAccess")
               || Environment.GetCommandLineArgs().Contains("-commanderSmokeTest"));
        public static bool CanUse(bool naturallyUnlocked) => Enabled || naturallyUnlocked;
        /// <summary>
        /// A null or empty id counts as having no requirement, so it is usable in either mode.
        /// </summary>
        public static bool ResearchAvailable(string id) => CanUse(string.IsNullOrEmpty(id) || SettlementResearch.Has(id));
        public static string Status(bool naturallyUnlocked, string requirement)
            => $"{RequirementChecklist.Row(requirement, naturallyUnlocked)}\n{GameLocalization.Get(Enabled ? "prototype.override" : "prototype.normal")}";
        /// <summary>
        /// The checklist row shows the natural state even while the override is on, and the second
        /// line states the override.
        /// </summary>
        public static string ResearchStatus(string id) => Status(string.IsNullOrEmpty(id) || SettlementResearch.Has(id),
            string.IsNullOrEmpty(id) ? GameLocalization.Get("prototype.no_requirement") : GameLocalization.Format("research.requires", GameLocalization.Get("research." + id)));
        public static string SeasonalFeatureStatus => Status(SettlementResearch.NormallyAvailable, GameLocalization.Get("prototype.seasonal"));
        public static string ProjectStatus(ResearchDefinition definition)
        {
            var required = !definition.PrerequisiteIds.Any() ? GameLocalization.Get("prototype.no_requirement") : string.Join(" / ", definition.PrerequisiteIds.Select(x => GameLocalization.Get("research." + x)));
            return Status(SettlementResearch.NormallyAvailable && definition.PrerequisiteMet, GameLocalization.Format("prototype.project", required, GameLocalization.Get(SettlementResearch.Has(definition.ResearchId) ? "prototype.yes" : "prototype.no")));
        }
        public static string RoleStatus(VillageLaborRole role)
        {
            var workforce = UnityEngine.Object.FindAnyObjectByType<VillageWorkforceManager2D>();
            // Domestic workers are left out of both counts; with no workforce manager in the scene
            // the text reads zero of zero.
            var workers = workforce == null ? Array.Empty<VillagerBrain2D>() : workforce.GetWorkersSnapshot().Where(w => w != null && !workforce.IsDomestic(w)).ToArray();
            var qualified = workers.Count(w => HouseholdLiving.NormallyEligible(w, role));
            // Level-1 roles count as naturally met even with no workers; a level-3 role with 0 of
            // 5 workers qualified shows as unmet.
            return Status(HouseholdLiving.RequiredLevel(role) == 1 || qualified > 0, GameLocalization.Format("prototype.role", HouseholdLiving.RequiredLevel(role), qualified, workers.Length));
        }
    }
}
