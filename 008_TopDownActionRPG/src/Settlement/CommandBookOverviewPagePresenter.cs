/*
 * Fills the command book's overview page with live settlement figures and an urgent-report box.
 * Refresh reads the day cycle, workforce and housing managers when they are assigned and falls
 * back to the serialized summary values when they are not. It reads the campaign roster, food,
 * coins and siege state only while playing. It then builds a bulleted report, resets the report to
 * its first page whenever the text changes, and calls UpdateReminderLayout to resize the panel and
 * pick the TextMeshPro page to show. The click and scroll handlers page through that text and
 * rerun the layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Presents the persistent game-time, settlement, resource, and reminder data inside the authored overview page.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CommandBookOverviewPagePresenter : CommandBookPagePresenter
    {
        /// <summary>
        /// Each data source is optional; Refresh substitutes a serialized or computed fallback when
        /// one is null.
        /// </summary>
        [Header("Data Sources")]
        [SerializeField] private FarmDayCycle2D dayCycle;
        /// <summary>
        /// Item passed to FoodInventoryService.GetCampaignTotalFood to count campaign food.
        /// </summary>
        [SerializeField] private ItemDefinition foodItem;
        [SerializeField] private VillageWorkforceManager2D workforce;
        [SerializeField] private VillageHousingManager2D housing;

        [Header("Authored Label References")]
        [SerializeField] private TextMeshProUGUI settlementNameLabel;
        [SerializeField] private TextMeshProUGUI dateLabel;
        [SerializeField] private TextMeshProUGUI seasonLabel;
        [SerializeField] private TextMeshProUGUI populationLabel;
        [SerializeField] private TextMeshProUGUI workersLabel;
        [SerializeField] private TextMeshProUGUI companyLabel;
        [SerializeField] private TextMeshProUGUI woundedLabel;
        [SerializeField] private TextMeshProUGUI foodLabel;
        [SerializeField] private TextMeshProUGUI goldLabel;
        [SerializeField] private TextMeshProUGUI reminderLabel;
        [SerializeField] private TextMeshProUGUI siegeScheduleLabel;

        /// <summary>
        /// Season and reminder text are used only outside play mode. Population and worker counts
        /// are used only when no workforce manager is assigned.
        /// </summary>
        [Header("Editable Settlement Summary")]
        [SerializeField] private string settlementName = "灰柳前哨站";
        [SerializeField] private string season = "早春";
        [SerializeField] private string weather = "晴朗";
        [SerializeField, Min(0)] private int civilianPopulation = 8;
        [SerializeField, Min(0)] private int availableWorkers = 6;
        [SerializeField, TextArea(2, 4)] private string importantReminder = "暂无紧急报告";

        /// <summary>
        /// Layout cache, filled by the first UpdateReminderLayout call that finds a panel. The
        /// panel's top edge stays fixed, so the panel grows and shrinks downward.
        /// </summary>
        private RectTransform reminderPanel;
        private RectTransform reminderTitle;
        private float reminderPanelTop;
        private bool reminderLayoutCached;
        /// <summary>
        /// 1-based page of the reminder text. It is reset to 1 when the report text changes and
        /// clamped to the page count during layout.
        /// </summary>
        private int reminderPage = 1;
        /// <summary>
        /// Last report text, compared on each refresh so the current page survives refreshes that
        /// produce the same report.
        /// </summary>
        private string previousReport;

        public override void Refresh()
        {
            // Outside play mode the roster is treated as empty, so the company count, wounded
            // count and roster-based housing fallbacks leave the roster out.
            IReadOnlyList<CampaignUnitState> roster = Application.isPlaying ? CampaignSession.Roster : Array.Empty<CampaignUnitState>();
            // Any member whose condition is not Normal counts as wounded here. The report below
            // counts only severe and light injuries, each separately.
            int woundedMembers = roster.Count(member => member != null && member.condition != CampaignUnitCondition.Normal);
            int currentDay = dayCycle != null ? dayCycle.CurrentDay : 1;
            int total = workforce != null ? workforce.TotalPopulation : Mathf.Max(0, civilianPopulation);
            int idle = workforce != null ? workforce.IdlePopulation : Mathf.Max(0, availableWorkers);
            // Without a housing manager, capacity and occupancy both become villagers plus roster.
            // For example, 6 villagers and 2 company members show as 8 of 8.
            int capacity = housing != null ? housing.HousingCapacity : total + roster.Count;
            int homeOccupancy = housing != null ? housing.HousingDemand : total + roster.Count;
            Set(settlementNameLabel, GameLocalization.TranslateSource(settlementName));
            // The displayed day is floored at 1.
            Set(dateLabel, GameLocalization.Format("common.day_format", Mathf.Max(1, currentDay)));
            // In play mode the season comes from SettlementSeasons for the current day; the
            // serialized season string is only a preview value.
            Set(seasonLabel, GameLocalization.Format(
                "overview.season_weather",
                Application.isPlaying
                    ? SettlementSeasons.Label(CampaignSession.Settlement, currentDay)
                    : GameLocalization.TranslateSource(season),
                GameLocalization.TranslateSource(weather)));
            Set(populationLabel, GameLocalization.Format("overview.population_housing_count", homeOccupancy, capacity));
            Set(workersLabel, GameLocalization.Format("overview.idle_count", idle));
            Set(companyLabel, GameLocalization.Format("overview.company_count", roster.Count));
            Set(woundedLabel, GameLocalization.Format("overview.wounded_count", woundedMembers));
            int food = Application.isPlaying ? FoodInventoryService.GetCampaignTotalFood(foodItem) : 0;
            Set(foodLabel, GameLocalization.Format("overview.food_count", food));
            // Missing campaign state or trade data shows zero coins.
            Set(goldLabel, GameLocalization.Format("overview.gold_count", CampaignSession.State?.trade?.coins ?? 0));

            SiegeCampaignState siege = CampaignSession.State?.siege;
            // daysRemaining becomes int.MaxValue when nothing is scheduled, so later urgency
            // checks treat it as far away. Otherwise it is clamped to at least 0: a siege on day
            // 12 seen on day 10 gives 2.
            int scheduledDay = siege != null ? siege.nextSiegeDay : 0;
            bool hasSchedule = siege?.HasScheduledAttack ?? false;
            int daysRemaining = hasSchedule ? Mathf.Max(0, scheduledDay - currentDay) : int.MaxValue;
            // Without a schedule, the label shows one message when the demo is completed and
            // another when no siege is planned. With a schedule it shows the day and countdown, or
            // an imminent message once the countdown reaches 0.
            Set(siegeScheduleLabel, !hasSchedule
                ? GameLocalization.Get(siege != null && siege.demoCompleted ? "overview.siege_ended" : "overview.no_siege_scheduled")
                : daysRemaining > 0
                    ? GameLocalization.Format("overview.next_siege", scheduledDay, daysRemaining)
                    : GameLocalization.Format("overview.siege_imminent", scheduledDay));
            // Picks one of three colours by urgency: one day or less, up to three days, or
            // anything later, which includes having no schedule.
            if (siegeScheduleLabel != null) siegeScheduleLabel.color = daysRemaining <= 1 ? Hex("B65B52") : daysRemaining <= 3 ? Hex("C08A43") : Hex("17634F");

            string urgentReport = BuildUrgentReport(roster, food, daysRemaining);
            // A changed report returns to its first page, so the reader is not left on a page
            // index from the old text.
            if (previousReport != urgentReport) reminderPage = 1;
            previousReport = urgentReport;
            Set(reminderLabel, urgentReport);
            // Layout runs after the text is set because the panel height and page count are
            // measured from the new text.
            UpdateReminderLayout();
        }

        /// <summary>
        /// Outside play mode this returns the serialized reminder. In play it gathers alerts in a
        /// fixed order (housing, food, heating, winter reserves, siege, wounded) and joins them as
        /// bullet lines. It returns the no-report text when none apply.
        /// </summary>
        private string BuildUrgentReport(IReadOnlyList<CampaignUnitState> roster, int food, int daysRemaining)
        {
            if (!Application.isPlaying) return GameLocalization.TranslateSource(importantReminder);
            var reports = new List<string>();
            // Homeless is demand beyond capacity and is never negative: demand 10 and capacity 7
            // gives 3.
            int homeless = housing != null ? Mathf.Max(0, housing.HousingDemand - housing.HousingCapacity) : 0;
            // Scans every placed building, inactive ones included. It counts registered buildings
            // whose definition provides housing and whose defense structure is destroyed.
            int destroyedHousing = UnityEngine.Object.FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Include)
                .Count(building => building != null && building.IsRegistered && building.Definition != null && building.Definition.HousingCapacity > 0
                    && building.GetComponent<DefenseStructure2D>() is var defense && defense != null && defense.IsDestroyed);
            // Only one housing alert is added: the combined one when both conditions hold,
            // otherwise whichever one applies.
            if (destroyedHousing > 0 && homeless > 0) reports.Add(GameLocalization.Format("overview.alert_homes_destroyed_homeless", destroyedHousing, homeless));
            else if (destroyedHousing > 0) reports.Add(GameLocalization.Format("overview.alert_homes_destroyed", destroyedHousing));
            else if (homeless > 0) reports.Add(GameLocalization.Format("overview.alert_homeless", homeless));
            SettlementDailyUpkeep2D upkeep = UnityEngine.Object.FindAnyObjectByType<SettlementDailyUpkeep2D>();
            // Daily food need comes from the upkeep component when present, else from the
            // settlement's last recorded requirement floored at 0. A requirement of 0 suppresses
            // the shortage alert.
            int foodRequired = upkeep != null ? upkeep.CurrentDailyRequirement : Mathf.Max(0, CampaignSession.Settlement.lastFoodRequired);
            if (foodRequired > 0 && food < foodRequired) reports.Add(GameLocalization.Format("overview.alert_food_shortage", food, foodRequired));
            int daysToWinter = SettlementSeasons.DaysUntilWinter(CampaignSession.Settlement, CampaignSession.Settlement.day);
            SettlementState settlement = CampaignSession.Settlement;
            // When heating is short, the message depends on whether the work multiplier has
            // dropped below 1.
            if (SettlementHeating.HasShortage(settlement, settlement.day))
                reports.Add(GameLocalization.Get(SettlementHeating.WorkMultiplier(settlement, settlement.day) < 1f ? "heating.cold_work" : "heating.cold"));
            // Without an upkeep component, wood and occupied homes read 0, so any positive reserve
            // target triggers the wood warning inside the winter window.
            int occupiedHomes = upkeep != null ? upkeep.OccupiedHomes : 0;
            int wood = upkeep != null ? upkeep.CurrentWood : 0;
            int woodReserve = SettlementHeating.ReserveTarget(settlement, settlement.day, occupiedHomes, upkeep?.InsulatedHomes ?? 0);
            // Reserve warnings fire only from 8 days before winter up to winter itself; a negative
            // daysToWinter skips them. For example, 40 wood against a reserve of 55 reports a
            // shortfall of 15.
            if (daysToWinter >= 0 && daysToWinter <= 8 && wood < woodReserve)
                reports.Add(GameLocalization.Format("heating.reserve", wood, woodReserve, woodReserve - wood));
            // A negative value means no cold snap is expected and 0 means one is active. Any other
            // value is the number of days until it starts.
            int coldSnapDays = SettlementHeating.ColdSnapIn(settlement, settlement.day);
            if (coldSnapDays >= 0)
                reports.Add(coldSnapDays == 0 ? GameLocalization.Get("heating.snap_active") : GameLocalization.Format("heating.snap_warning", coldSnapDays));
            // The seasonal food report is added when food is below the seasonal reserve target
            // within the same 8-day window. It can appear alongside the daily shortage alert.
            if (daysToWinter >= 0 && daysToWinter <= 8 && food < SettlementSeasons.ReserveTarget(settlement, settlement.day, foodRequired, FarmZone2D.HasCurrentAutumnHarvest))
                reports.Add(SettlementSeasons.FoodReport(CampaignSession.Settlement, CampaignSession.Settlement.day, food, foodRequired, false, FarmZone2D.HasCurrentAutumnHarvest));
            // Uses the clamped countdown, so a siege due today and an overdue one both read 0. The
            // int.MaxValue used for no schedule adds nothing.
            if (daysRemaining <= 0) reports.Add(GameLocalization.Get("overview.alert_siege_today"));
            else if (daysRemaining == 1) reports.Add(GameLocalization.Get("overview.alert_siege_tomorrow"));
            int severelyWounded = roster.Count(member => member != null && member.condition == CampaignUnitCondition.SevereInjury);
            int lightlyWounded = roster.Count(member => member != null && member.condition == CampaignUnitCondition.LightInjury);
            if (severelyWounded > 0) reports.Add(GameLocalization.Format("overview.alert_severe_wounded", severelyWounded));
            if (lightlyWounded > 0) reports.Add(GameLocalization.Format("overview.alert_light_wounded", lightlyWounded));
            if (reports.Count <= 0) return GameLocalization.Get("overview.no_report");
            return string.Join("\n", reports.Select(report => "• " + report));
        }

        /// <summary>
        /// Resizes the reminder panel to fit its text within fixed limits while keeping the cached
        /// top edge in place. It then lays out the message and title, selects the current page, and
        /// stretches the direct-child frame images to the panel size.
        /// </summary>
        private void UpdateReminderLayout()
        {
            if (reminderLabel == null) return;
            // The panel is the label's parent and is looked up once. The reference-only is null
            // test skips the lookup for a destroyed cached panel, and Unity's == null check below
            // then returns early.
            if (reminderPanel is null) reminderPanel = reminderLabel.rectTransform.parent as RectTransform;
            if (reminderPanel == null) return;

            if (!reminderLayoutCached)
            {
                // The top edge is the centre position plus half the height, which assumes a
                // centred pivot. It is captured once so later height changes do not move it.
                reminderPanelTop = reminderPanel.anchoredPosition.y + reminderPanel.sizeDelta.y * 0.5f;
                // The title is the first other TextMeshPro label under the panel, inactive ones
                // included.
                reminderTitle = reminderPanel.GetComponentsInChildren<TextMeshProUGUI>(true)
                    .Where(label => label != null && label != reminderLabel).Select(label => label.rectTransform).FirstOrDefault();
                reminderLayoutCached = true;
            }

            RectTransform messageRect = reminderLabel.rectTransform;
            // Text width is the panel width minus 30 units of padding, and never below 120.
            float width = Mathf.Max(120f, reminderPanel.sizeDelta.x - 30f);
            reminderLabel.enableAutoSizing = false;
            reminderLabel.textWrappingMode = TextWrappingModes.Normal;
            // Page overflow splits long reports into pages instead of shrinking or clipping them,
            // and those pages are what the pointer handlers step through.
            reminderLabel.overflowMode = TextOverflowModes.Page;
            reminderLabel.alignment = TextAlignmentOptions.TopLeft;
            // Height is the text's preferred height plus 42, clamped to 82..100. A preferred
            // height of 70 gives 100, and 20 gives 82.
            float desiredPanelHeight = Mathf.Clamp(reminderLabel.GetPreferredValues(reminderLabel.text, width, 0f).y + 42f, 82f, 100f);
            reminderPanel.sizeDelta = new Vector2(reminderPanel.sizeDelta.x, desiredPanelHeight);
            // Moving the centre down by half the new height keeps the top edge at the cached
            // value.
            reminderPanel.anchoredPosition = new Vector2(reminderPanel.anchoredPosition.x, reminderPanelTop - desiredPanelHeight * 0.5f);
            messageRect.pivot = new Vector2(0.5f, 1f);
            // The message is at least 28 high and is offset 29 down from the panel's upper
            // half-height, leaving room for the title.
            messageRect.sizeDelta = new Vector2(width, Mathf.Max(28f, desiredPanelHeight - 36f));
            messageRect.anchoredPosition = new Vector2(0f, desiredPanelHeight * 0.5f - 29f);
            // The mesh update is forced so textInfo.pageCount reflects the new size and text
            // before the page is clamped.
            reminderLabel.ForceMeshUpdate();
            // Page count is at least 1, even for empty text.
            int pageCount = Mathf.Max(1, reminderLabel.textInfo.pageCount);
            reminderPage = Mathf.Clamp(reminderPage, 1, pageCount);
            reminderLabel.pageToDisplay = reminderPage;

            if (reminderTitle != null)
            {
                reminderTitle.anchoredPosition = new Vector2(0f, desiredPanelHeight * 0.5f - 13f);
                reminderTitle.sizeDelta = new Vector2(width, 20f);
                var titleLabel = reminderTitle.GetComponent<TextMeshProUGUI>();
                titleLabel.enableAutoSizing = false;
                // The title copies the message's font size.
                titleLabel.fontSize = reminderLabel.fontSize;
                titleLabel.textWrappingMode = TextWrappingModes.NoWrap;
                titleLabel.alignment = TextAlignmentOptions.MidlineLeft;
                // The title shows "page x of n" only when there is more than one page.
                Set(titleLabel, pageCount > 1 ? GameLocalization.Format("overview.important_pages", reminderPage, pageCount) : GameLocalization.Get("overview.important"));
            }

            foreach (Image frame in reminderPanel.GetComponentsInChildren<Image>(true))
            {
                // Only images directly under the panel are resized, so nested images keep their
                // own size.
                if (frame != null && frame.transform.parent == reminderPanel)
                    frame.rectTransform.sizeDelta = reminderPanel.sizeDelta;
            }
        }

        public override bool HandlePointerClick(Vector2 pointer, Camera eventCamera)
        {
            // A click inside the panel advances one page and wraps from last to first: page 3 of 3
            // goes to 1. Returning false leaves the click to other handlers.
            if (!ContainsPointer(reminderPanel, pointer, eventCamera) || reminderLabel.textInfo.pageCount <= 1) return false;
            reminderPage = reminderPage % reminderLabel.textInfo.pageCount + 1;
            UpdateReminderLayout();
            return true;
        }

        public override bool HandlePointerScroll(Vector2 pointer, Camera eventCamera, float scrollDelta)
        {
            if (!ContainsPointer(reminderPanel, pointer, eventCamera) || reminderLabel.textInfo.pageCount <= 1) return false;
            // Scrolling down (a negative delta) moves forward and scrolling up moves back,
            // stopping at the first and last pages without wrapping.
            reminderPage = Mathf.Clamp(reminderPage + (scrollDelta < 0f ? 1 : -1), 1, reminderLabel.textInfo.pageCount);
            UpdateReminderLayout();
            return true;
        }

        /// <summary>
        /// Assigns the data sources and labels in one call; the serialized summary values and the
        /// cached layout are left unchanged.
        /// </summary>
        public void Configure(
            FarmDayCycle2D cycle,
            ItemDefinition trackedFood,
            VillageWorkforceManager2D workforceManager,
            VillageHousingManager2D housingManager,
            TextMeshProUGUI name,
            TextMeshProUGUI date,
            TextMeshProUGUI seasonAndWeather,
            TextMeshProUGUI population,
            TextMeshProUGUI workers,
            TextMeshProUGUI company,
            TextMeshProUGUI wounded,
            TextMeshProUGUI food,
            TextMeshProUGUI goldAmount,
            TextMeshProUGUI reminder,
            TextMeshProUGUI siegeSchedule)
        {
            dayCycle = cycle;
            foodItem = trackedFood;
            workforce = workforceManager;
            housing = housingManager;
            settlementNameLabel = name;
            dateLabel = date;
            seasonLabel = seasonAndWeather;
            populationLabel = population;
            workersLabel = workers;
            companyLabel = company;
            woundedLabel = wounded;
            foodLabel = food;
            goldLabel = goldAmount;
            reminderLabel = reminder;
            siegeScheduleLabel = siegeSchedule;
        }

        /// <summary>
        /// Null labels are skipped. A label with a LocalizedTextBinding receives the value through
        /// the binding, and the label's resulting text is passed to RequirementChecklist.Set. Other
        /// labels pass the value to it directly.
        /// </summary>
        private static void Set(TextMeshProUGUI label, string value)
        {
            if (label != null)
            {
                var binding = label.GetComponent<LocalizedTextBinding>();
                if (binding != null)
                {
                    binding.SetRuntimeValue(value);
                    RequirementChecklist.Set(label, label.text);
                }
                else
                    RequirementChecklist.Set(label, value);
            }
        }

        /// <summary>
        /// A hex code that fails to parse yields white.
        /// </summary>
        private static Color Hex(string value) => ColorUtility.TryParseHtmlString("#" + value, out var color) ? color : Color.white;
    }
}
