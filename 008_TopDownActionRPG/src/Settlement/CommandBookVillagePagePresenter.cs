/*
 * Fills a command book page with village population, housing, per-role labor and recruitment text,
 * and turns clicks on its areas into panel openings. OnShown resolves the three managers, finding
 * scene instances for any that are unset, hooks Refresh to their Changed events and then redraws.
 * OnHidden and OnDestroy unhook it again. The per-role arrays are parallel: slot i of each label
 * and area array belongs to roles[i]. Role buttons do not change allocations here; they close the
 * book through CloseForSiege and open the workforce panel.
 */
using System;
using System.Linq;
using TMPro;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    public sealed class CommandBookVillagePagePresenter : CommandBookPagePresenter
    {
        [SerializeField] private VillageWorkforceManager2D workforce;
        [SerializeField] private VillageHousingManager2D housing;
        [SerializeField] private VillagePopulationManager2D population;
        [SerializeField] private TextMeshProUGUI assignedPopulationLabel;
        [SerializeField] private TextMeshProUGUI idlePopulationLabel;
        /// <summary>
        /// Parallel with allocationLabels, statusLabels, decreaseAreas and increaseAreas;
        /// IsConfigured requires all five to have the same length.
        /// </summary>
        [SerializeField] private VillageLaborRole[] roles = Array.Empty<VillageLaborRole>();
        [SerializeField] private TextMeshProUGUI[] allocationLabels = Array.Empty<TextMeshProUGUI>();
        [SerializeField] private TextMeshProUGUI[] statusLabels = Array.Empty<TextMeshProUGUI>();
        [SerializeField] private RectTransform[] decreaseAreas = Array.Empty<RectTransform>();
        [SerializeField] private RectTransform[] increaseAreas = Array.Empty<RectTransform>();
        [SerializeField] private RectTransform productionArea;
        [SerializeField] private TextMeshProUGUI productionLabel;
        [SerializeField] private RectTransform researchArea;
        [SerializeField] private TextMeshProUGUI researchLabel;
        [SerializeField] private TextMeshProUGUI recruitmentCostLabel;
        [SerializeField] private TextMeshProUGUI recruitmentStatusLabel;
        [SerializeField] private RectTransform recruitmentArea;

        /// <summary>
        /// Kept apart from Configure and does not redraw, so the research label gets its text on
        /// the next Refresh.
        /// </summary>
        public void ConfigureResearch(RectTransform area, TextMeshProUGUI label)
        {
            researchArea = area;
            researchLabel = label;
        }

        /// <summary>
        /// A null roles array fails the "&gt;= 3" check, and short-circuiting means roles is
        /// non-null by the time its Length is compared. Housing, the research pair and the
        /// population and recruitment text labels are not required.
        /// </summary>
        public bool IsConfigured => workforce != null
                                    && roles?.Length >= 3
                                    && allocationLabels?.Length == roles.Length
                                    && statusLabels?.Length == roles.Length
                                    && decreaseAreas?.Length == roles.Length
                                    && increaseAreas?.Length == roles.Length
                                    && population != null
                                    && productionArea != null && productionLabel != null
                                    && recruitmentArea != null;

        /// <summary>
        /// Resolving comes first so managers found in the scene get subscribed, and the immediate
        /// Refresh covers changes made while the page was hidden.
        /// </summary>
        public override void OnShown()
        {
            ResolveWorkforce();
            Subscribe();
            Refresh();
        }

        public override void OnHidden()
        {
            Unsubscribe();
        }

        /// <summary>
        /// Covers destruction while the page is shown, so the managers' events do not keep a
        /// delegate to this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            Unsubscribe();
        }

        public override void Refresh()
        {
            // Resolves again because Configure and Changed handlers can call Refresh without
            // OnShown having run.
            ResolveWorkforce();
            var total = workforce != null ? workforce.TotalPopulation : 0;
            if (productionLabel != null) productionLabel.text = GameLocalization.Get("production.book_entry");
            if (researchLabel != null) researchLabel.text = GameLocalization.Get("research.title");
            var assigned = workforce != null ? workforce.AssignedPopulation : 0;
            // Without a housing manager, both capacity and demand fall back to total population;
            // with 8 villagers the idle label shows 8 for both.
            var capacity = housing != null ? housing.HousingCapacity : total;
            var demand = housing != null ? housing.HousingDemand : total;
            Set(assignedPopulationLabel, GameLocalization.Format(
                                          "household.assigned",
                                          assigned,
                                          workforce?.AvailablePopulation ?? 0,
                                          workforce?.DomesticPopulation ?? 0));
            Set(idlePopulationLabel, GameLocalization.Format(
                                          "village.idle_housing",
                                          workforce?.IdlePopulation ?? 0,
                                          demand,
                                          capacity));
            RefreshRoleHeadings();
            // The loop runs over roles.Length, and SetAt skips any slot that a shorter label array
            // does not have.
            for (var index = 0; index < roles.Length; index++)
            {
                var count = workforce != null ? workforce.GetAssignedCount(roles[index]) : 0;
                var idle = workforce != null ? workforce.IdlePopulation : 0;
                SetAt(allocationLabels, index, count.ToString());
                // Roles needing a living level above 1 show active and inactive workers. For
                // example, 5 assigned with 3 active gives 3 and 2, plus the level.
                if (HouseholdLiving.RequiredLevel(roles[index]) > 1)
                {
                    var active = workforce?.GetActiveCount(roles[index]) ?? 0;
                    SetAt(statusLabels, index, GameLocalization.Format(
                                                 "living.workforce",
                                                 active,
                                                 count - active,
                                                 HouseholdLiving.RequiredLevel(roles[index])));
                    continue;
                }
                // Other roles show one of three states: the working count when anyone is assigned,
                // otherwise "can assign" when idle workers exist, otherwise "no idle".
                SetAt(statusLabels, index,
                      count > 0 ? GameLocalization.Format("village.working", count)
                      : idle > 0 ? GameLocalization.Get("village.can_assign")
                      : GameLocalization.Get("village.no_idle"));
            }
            // Without a population manager the recruitment labels keep whatever text they already
            // had.
            if (population != null)
            {
                Set(recruitmentCostLabel, GameLocalization.Get("immigration.review"));
                Set(recruitmentStatusLabel, GameLocalization.TranslateSource(
                                               population.RecruitmentStatus));
            }
        }

        /// <summary>
        /// Areas are tested in a fixed order: production, research, role buttons, recruitment. The
        /// first hit wins and returns true. Production and research are tested before the workforce
        /// lookup, so they still open when no workforce manager exists. Role and recruitment clicks
        /// return false in that case.
        /// </summary>
        public override bool HandlePointerClick(Vector2 pointer, Camera eventCamera)
        {
            if (productionArea != null && ContainsPointer(productionArea, pointer, eventCamera))
            {
                ProductionPanel2D.Open();
                return true;
            }
            if (researchArea != null && ContainsPointer(researchArea, pointer, eventCamera))
            {
                ResearchPanel2D.Open();
                return true;
            }
            ResolveWorkforce();
            if (workforce == null) return false;
            for (var index = 0; index < roles.Length; index++)
            {
                // Decrease and increase take the same action: close the book, open the workforce
                // panel and redraw this page.
                if (ContainsAt(decreaseAreas, index, pointer, eventCamera)) { FindAnyObjectByType<SettlementCommandBookUI>()?.CloseForSiege(); WorkforcePanel2D.Open(); Refresh(); return true; }
                if (ContainsAt(increaseAreas, index, pointer, eventCamera)) { FindAnyObjectByType<SettlementCommandBookUI>()?.CloseForSiege(); WorkforcePanel2D.Open(); Refresh(); return true; }
            }
            if (ContainsPointer(recruitmentArea, pointer, eventCamera))
            {
                FindAnyObjectByType<SettlementCommandBookUI>()?.CloseForSiege();
                ImmigrationPanel2D.Open();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null arrays become empty arrays so the loops and index guards stay valid. The research
        /// pair is left untouched. The closing Refresh also resolves any null manager from the
        /// scene.
        /// </summary>
        public void Configure(VillageWorkforceManager2D manager,
                              VillageHousingManager2D housingManager,
                              TextMeshProUGUI assignedLabel,
                              TextMeshProUGUI idleLabel,
                              VillageLaborRole[] laborRoles,
                              TextMeshProUGUI[] allocations,
                              TextMeshProUGUI[] statuses,
                              RectTransform[] decreaseButtons,
                              RectTransform[] increaseButtons,
                              RectTransform productionButton,
                              TextMeshProUGUI productionButtonLabel,
                              VillagePopulationManager2D populationManager,
                              TextMeshProUGUI recruitCostLabel,
                              TextMeshProUGUI recruitStatusLabel,
                              RectTransform recruitButton)
        {
            workforce = manager;
            housing = housingManager;
            assignedPopulationLabel = assignedLabel;
            idlePopulationLabel = idleLabel;
            roles = laborRoles ?? Array.Empty<VillageLaborRole>();
            allocationLabels = allocations ?? Array.Empty<TextMeshProUGUI>();
            statusLabels = statuses ?? Array.Empty<TextMeshProUGUI>();
            decreaseAreas = decreaseButtons ?? Array.Empty<RectTransform>();
            increaseAreas = increaseButtons ?? Array.Empty<RectTransform>();
            productionArea = productionButton;
            productionLabel = productionButtonLabel;
            population = populationManager;
            recruitmentCostLabel = recruitCostLabel;
            recruitmentStatusLabel = recruitStatusLabel;
            recruitmentArea = recruitButton;
            Refresh();
        }

        /// <summary>
        /// Finds the heading texts by position in the hierarchy, not by reference, so reordering
        /// the card's children changes which label gets which text.
        /// </summary>
        private void ApplyRoleText(int index)
        {
            // Any array too short for the index means nothing is written for that role.
            if (index < 0 || index >= roles.Length || index >= allocationLabels.Length
                || index >= statusLabels.Length) return;
            var titleKey = RoleTitleKey(roles[index]);
            // Searches the allocation label's siblings, including inactive ones, for the first
            // label that is not the count and not the "+" or "-" button text. If none matches, the
            // null result is ignored by Set.
            Set(allocationLabels[index].transform.parent
                .GetComponentsInChildren<TextMeshProUGUI>(true)
                .FirstOrDefault(label => label != allocationLabels[index]
                                         && label.text != "+"
                                         && label.text != "-"), GameLocalization.Get(titleKey));
            var labels = statusLabels[index].transform.parent
                .GetComponentsInChildren<TextMeshProUGUI>(true);
            // Under the status label's parent, the first other label is treated as the card title
            // and the next one as the duty line.
            var cardTitle = labels.FirstOrDefault(label => label != statusLabels[index]);
            var duty = labels.FirstOrDefault(label => label != statusLabels[index] && label != cardTitle);
            Set(cardTitle, GameLocalization.Get(titleKey));
            Set(duty, GameLocalization.Get(RoleDutiesKey(roles[index])));
        }

        /// <summary>
        /// Uses the shortest of the three arrays; with 4 roles, 4 allocation labels and 3 status
        /// labels, only the first 3 headings are written.
        /// </summary>
        private void RefreshRoleHeadings()
        {
            var count = Mathf.Min(roles?.Length ?? 0, Mathf.Min(allocationLabels?.Length ?? 0,
                                                                 statusLabels?.Length ?? 0));
            for (var index = 0; index < count; index++) ApplyRoleText(index);
        }

        private static string RoleTitleKey(VillageLaborRole role)
        {
            return role switch
            {
                VillageLaborRole.Farmer => "village.farmer",
                VillageLaborRole.Lumberjack => "village.lumberjack",
                VillageLaborRole.Miner => "village.miner",
                VillageLaborRole.Hauler => "village.hauler",
                VillageLaborRole.Blacksmith => "village.blacksmith",
                VillageLaborRole.Builder => "village.builder",
                VillageLaborRole.Scholar => "village.scholar",
                VillageLaborRole.Tailor => "village.tailor",
                VillageLaborRole.Carpenter => "village.carpenter",
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Only seven roles map to a duties key; Tailor, Carpenter and any other role get an empty
        /// key.
        /// </summary>
        private static string RoleDutiesKey(VillageLaborRole role)
        {
            return role switch
            {
                VillageLaborRole.Farmer => "village.farmer_duties",
                VillageLaborRole.Lumberjack => "village.lumberjack_duties",
                VillageLaborRole.Miner => "village.miner_duties",
                VillageLaborRole.Hauler => "village.hauler_duties",
                VillageLaborRole.Blacksmith => "village.blacksmith_duties",
                VillageLaborRole.Builder => "village.builder_duties",
                VillageLaborRole.Scholar => "village.scholar_duties",
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Replaces only references that are null, so managers passed to Configure or set in the
        /// inspector are kept.
        /// </summary>
        private void ResolveWorkforce()
        {
            if (workforce == null) workforce = FindAnyObjectByType<VillageWorkforceManager2D>();
            if (housing == null) housing = FindAnyObjectByType<VillageHousingManager2D>();
            if (population == null) population = FindAnyObjectByType<VillagePopulationManager2D>();
        }

        private void Subscribe()
        {
            // Removing before adding keeps a single subscription when OnShown runs repeatedly, so
            // one change triggers one Refresh.
            if (workforce != null) { workforce.Changed -= Refresh; workforce.Changed += Refresh; }
            if (housing != null) { housing.Changed -= Refresh; housing.Changed += Refresh; }
            if (population != null)
            {
                population.Changed -= Refresh;
                population.Changed += Refresh;
            }
        }

        /// <summary>
        /// Removing a handler that was never added has no effect, so this is valid even if OnShown
        /// never ran.
        /// </summary>
        private void Unsubscribe()
        {
            if (workforce != null) workforce.Changed -= Refresh;
            if (housing != null) housing.Changed -= Refresh;
            if (population != null) population.Changed -= Refresh;
        }

        /// <summary>
        /// A null array or an out-of-range index counts as a miss rather than throwing.
        /// </summary>
        private static bool ContainsAt(RectTransform[] areas, int index, Vector2 pointer, Camera eventCamera)
        {
            return areas != null && index >= 0 && index < areas.Length
                                 && ContainsPointer(areas[index], pointer, eventCamera);
        }

        private static void SetAt(TextMeshProUGUI[] labels, int index, string value)
        {
            if (labels != null && index >= 0 && index < labels.Length) Set(labels[index], value);
        }

        /// <summary>
        /// A null label is skipped and a null value is written as an empty string.
        /// </summary>
        private static void Set(TextMeshProUGUI label, string value)
        {
            if (label != null) label.text = value ?? string.Empty;
        }
    }
}
