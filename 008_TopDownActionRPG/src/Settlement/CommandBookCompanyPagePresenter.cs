/*
 * Drives the company page of the command book. It reads the campaign roster from CampaignSession
 * and splits it into expedition and reserve members, then writes them into fixed label rows, a
 * selected-member detail panel, and enlist and promotion buttons. Pointer input arrives through
 * the HandlePointer overrides. A click on an enlist or promotion area asks VillageCompanyManager2D
 * to recruit or promote, a press on a member row starts a drag that a release over a drop area
 * turns into an expedition or reserve assignment, and scrolling over the reserve area moves the
 * reserve window. Each action stores its message in actionStatus and then calls Refresh, which
 * redraws everything and records which unit id occupies each visible row for later hit tests.
 * While the page is enabled or shown, the manager's Changed event also triggers Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TopDownActionRPG.Campaign;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UI = TopDownActionRPG.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Keeps a second copy of this presenter off the same GameObject.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CommandBookCompanyPagePresenter : CommandBookPagePresenter
    {
        [Header("Expedition Squad")]
        [SerializeField] private RectTransform expeditionDropArea;
        /// <summary>
        /// Parallel arrays: element i of the areas, name labels and status labels together form
        /// expedition row i, and FillRows indexes all three with the same i; SetAt tolerates label
        /// arrays shorter than the areas.
        /// </summary>
        [SerializeField] private RectTransform[] expeditionMemberAreas = Array.Empty<RectTransform>();
        [SerializeField] private TextMeshProUGUI[] expeditionNameLabels = Array.Empty<TextMeshProUGUI>();
        [SerializeField] private TextMeshProUGUI[] expeditionStatusLabels = Array.Empty<TextMeshProUGUI>();
        /// <summary>
        /// Refresh writes the expedition count against a fixed capacity of 4, which matches the
        /// four expedition rows IsConfigured requires.
        /// </summary>
        [SerializeField] private TextMeshProUGUI expeditionCountLabel;

        [Header("Reserve Squad")]
        [SerializeField] private RectTransform reserveDropArea;
        /// <summary>
        /// The reserve rows are a scrolling window over the reserve list: their count sets how many
        /// members show at once, and reserveOffset picks the first one shown.
        /// </summary>
        [SerializeField] private RectTransform[] reserveMemberAreas = Array.Empty<RectTransform>();
        [SerializeField] private TextMeshProUGUI[] reserveNameLabels = Array.Empty<TextMeshProUGUI>();
        [SerializeField] private TextMeshProUGUI[] reserveStatusLabels = Array.Empty<TextMeshProUGUI>();
        [SerializeField] private TextMeshProUGUI reserveCountLabel;
        [SerializeField] private TextMeshProUGUI summaryLabel;

        [Header("Selected Member Details")]
        [SerializeField] private TextMeshProUGUI selectedNameLabel;
        [SerializeField] private TextMeshProUGUI selectedTypeLabel;
        [SerializeField] private TextMeshProUGUI selectedLevelLabel;
        [SerializeField] private TextMeshProUGUI selectedHealthLabel;
        [SerializeField] private TextMeshProUGUI selectedExperienceLabel;
        [SerializeField] private TextMeshProUGUI selectedSkillsLabel;
        [SerializeField] private TextMeshProUGUI promotionHintLabel;

        [Header("Company Actions")]
        [SerializeField] private VillageCompanyManager2D companyManager;
        /// <summary>
        /// Enlist area i stands for RecruitDefinitions[i]; RefreshActions hides any area without a
        /// matching recruit definition.
        /// </summary>
        [SerializeField] private RectTransform[] enlistAreas = Array.Empty<RectTransform>();
        [SerializeField] private TextMeshProUGUI[] enlistLabels = Array.Empty<TextMeshProUGUI>();
        [SerializeField] private TextMeshProUGUI enlistHeadingLabel;
        /// <summary>
        /// Promotion area i stands for DisplayPromotionTargets(selectedUnitId)[i]; IsConfigured
        /// expects exactly three of these.
        /// </summary>
        [SerializeField] private RectTransform[] promotionAreas = Array.Empty<RectTransform>();
        [SerializeField] private TextMeshProUGUI[] promotionLabels = Array.Empty<TextMeshProUGUI>();
        [SerializeField] private TextMeshProUGUI actionStatusLabel;

        /// <summary>
        /// Row highlight colours are parsed once; Hex falls back to white for any string that fails
        /// to parse.
        /// </summary>
        private static readonly Color SelectedBorder = Hex("17634F");
        private static readonly Color DefaultBorder = Hex("D8BF8E");
        private static readonly Color DraggingFill = Hex("D4E6CF");
        private static readonly Color DefaultFill = new(0.93f, 0.86f, 0.71f, 0.70f);
        /// <summary>
        /// Re-resolved on every Refresh: if this unit has left the roster, the selection falls back
        /// to the first expedition member, then the first reserve member, then null.
        /// </summary>
        private string selectedUnitId;
        /// <summary>
        /// Non-empty only while a drag is in progress; TryBeginDrag sets it, and release, OnDisable
        /// and OnHidden clear it.
        /// </summary>
        private string draggedUnitId;
        /// <summary>
        /// Last message from the manager or this presenter; when it is blank, RefreshActions shows
        /// the manager's enlistment status and cost instead.
        /// </summary>
        private string actionStatus;
        /// <summary>
        /// Index in the reserve list of the member drawn in the top reserve row; Refresh and
        /// HandlePointerScroll both clamp it.
        /// </summary>
        private int reserveOffset;
        /// <summary>
        /// Unit id shown in each row, rebuilt by FillRows on every Refresh, with null for hidden
        /// rows; hit tests and GetVisible*Member read these so they match what is on screen rather
        /// than the live roster.
        /// </summary>
        private string[] expeditionRowUnitIds = Array.Empty<string>();
        private string[] reserveRowUnitIds = Array.Empty<string>();

        /// <summary>
        /// Looks up the unit's archetype, maps each promotion target id to its definition and drops
        /// ids without one. Returns an empty array when the unit or its definition cannot be found.
        /// Because missing targets are filtered out, index i here can differ from index i in
        /// PromotionTargetArchetypeIds; Update, clicks, tooltips and RefreshActions all use this
        /// same filtered list, so button indices stay consistent across them.
        /// </summary>
        private static IReadOnlyList<CampaignUnitArchetypeDefinition> DisplayPromotionTargets(string unitId)
        {
            var member = CampaignSession.State.FindUnit(unitId);
            var definition = member != null ? CampaignSession.GetUnitDefinition(member.archetypeId) : null;
            return definition?.PromotionTargetArchetypeIds
                .Select(CampaignSession.GetUnitDefinition)
                .Where(item => item != null)
                .ToArray()
                ?? Array.Empty<CampaignUnitArchetypeDefinition>();
        }

        /// <summary>
        /// Finds the area's position in the enlist or promotion array and uses it to index the same
        /// option list the buttons were labelled from. The body text comes from the manager's
        /// requirement query, with an empty third argument and neutral tone. Returns default when
        /// no manager exists, when the area is not in the array, or when the index runs past the
        /// options.
        /// </summary>
        public UI.Tooltips.TooltipContent RequirementTooltip(bool promotion, RectTransform area)
        {
            ResolveCompanyManager();
            if (companyManager == null)
            {
                return default;
            }

            // IndexOf compares references, so the caller must pass one of the serialized area
            // RectTransforms itself, not a child of it.
            var index = Array.IndexOf(promotion ? promotionAreas : enlistAreas, area);
            var options = promotion
                ? DisplayPromotionTargets(selectedUnitId)
                : companyManager.RecruitDefinitions;
            return index >= 0 && index < options.Count
                ? new(
                    options[index].DisplayName,
                    promotion
                        ? companyManager.GetPromotionRequirements(selectedUnitId, options[index].ArchetypeId)
                        : companyManager.GetRecruitRequirements(options[index]),
                    "",
                    UI.Tooltips.TooltipTone.Neutral)
                : default;
        }

        /// <summary>
        /// True while Update has overwritten the action status label with a hover cost line; it
        /// lets Update restore the normal text once, on the first frame the pointer leaves, instead
        /// of on every frame.
        /// </summary>
        private bool showingEquipmentCost;

        /// <summary>
        /// Per-frame hover check, active only in play mode while the page is visible and a manager
        /// and mouse exist; it never changes actionStatus, only the label.
        /// </summary>
        private void Update()
        {
            if (!Application.isPlaying
                || !PageRoot.activeInHierarchy
                || companyManager == null
                || Mouse.current == null)
            {
                return;
            }

            // The pointer is tested with the canvas's world camera, or with null for a Screen
            // Space - Overlay canvas, the same camera rule used for screen-point tests on UI
            // rects.
            var pointer = Mouse.current.position.ReadValue();
            var canvas = GetComponentInParent<Canvas>();
            var eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            var candidates = companyManager.RecruitDefinitions;
            // Bounded by both lengths, so surplus areas or recruits are ignored; the first hit
            // returns at once, so the promotion check is skipped that frame.
            for (int i = 0; i < enlistAreas.Length && i < candidates.Count; i++)
            {
                if (ContainsPointer(enlistAreas[i], pointer, eventCamera))
                {
                    // Writes straight to the label and leaves actionStatus untouched, so the
                    // stored message comes back when the hover ends.
                    Set(actionStatusLabel, Localization.GameLocalization.Format(
                        "company.equipment_cost",
                        candidates[i].DisplayName,
                        companyManager.GetRecruitCostText(candidates[i])));
                    showingEquipmentCost = true;
                    return;
                }
            }

            var promotions = DisplayPromotionTargets(selectedUnitId);
            for (int i = 0; i < promotionAreas.Length && i < promotions.Count; i++)
            {
                if (ContainsPointer(promotionAreas[i], pointer, eventCamera))
                {
                    Set(actionStatusLabel, Localization.GameLocalization.Format(
                        "company.equipment_cost",
                        promotions[i].DisplayName,
                        companyManager.GetPromotionCostText(selectedUnitId, promotions[i].ArchetypeId)));
                    showingEquipmentCost = true;
                    return;
                }
            }

            // The pointer is over no button: restore the status text through RefreshActions, using
            // the selected unit looked up fresh from the roster, which may be null.
            if (showingEquipmentCost)
            {
                showingEquipmentCost = false;
                RefreshActions(CampaignSession.Roster.FirstOrDefault(x => x.unitId == selectedUnitId));
            }
        }

        /// <summary>
        /// The counts are exact: exactly 4 expedition rows and exactly 3 promotion areas. The name
        /// and status label arrays for the member rows are not checked.
        /// </summary>
        public bool IsConfigured =>
            companyManager != null
            && enlistAreas is { Length: > 0 }
            && enlistLabels?.Length == enlistAreas.Length
            && expeditionDropArea != null
            && reserveDropArea != null
            && expeditionMemberAreas?.Length == 4
            && reserveMemberAreas is { Length: > 0 }
            && promotionAreas?.Length == 3
            && promotionLabels?.Length == promotionAreas.Length;

        /// <summary>
        /// rowIndex counts visible rows from the top. For the reserve list, row 0 is the member at
        /// reserveOffset. Returns null for an out-of-range or empty row, or when the unit has left
        /// the roster since the last Refresh.
        /// </summary>
        public CampaignUnitState GetVisibleExpeditionMember(int rowIndex)
        {
            return ResolveVisibleMember(expeditionRowUnitIds, rowIndex);
        }

        public CampaignUnitState GetVisibleReserveMember(int rowIndex)
        {
            return ResolveVisibleMember(reserveRowUnitIds, rowIndex);
        }

        /// <summary>
        /// Also runs in edit mode, where only the text layout is applied. In play mode it keeps any
        /// existing status message and falls back to the instructions only when none is set.
        /// </summary>
        private void OnEnable()
        {
            ConfigureLocalizedTextLayout();
            if (!Application.isPlaying)
            {
                return;
            }

            ResolveCompanyManager();
            Subscribe();
            actionStatus = string.IsNullOrWhiteSpace(actionStatus)
                ? Localization.GameLocalization.Get("company.instructions")
                : actionStatus;
            Refresh();
        }

        /// <summary>
        /// Drops any in-progress drag so a later release cannot move a unit, then detaches from
        /// Changed.
        /// </summary>
        private void OnDisable()
        {
            draggedUnitId = null;
            Unsubscribe();
        }

        /// <summary>
        /// Unlike OnEnable, showing the page always resets the status to the instructions, so
        /// messages from an earlier visit are not shown again.
        /// </summary>
        public override void OnShown()
        {
            ConfigureLocalizedTextLayout();
            ResolveCompanyManager();
            Subscribe();
            actionStatus = Localization.GameLocalization.Get("company.instructions");
            Refresh();
        }

        public override void OnHidden()
        {
            draggedUnitId = null;
            Unsubscribe();
        }

        /// <summary>
        /// Detaches from Changed even if the page is destroyed while still shown; removing a
        /// handler that is not attached has no effect.
        /// </summary>
        private void OnDestroy()
        {
            Unsubscribe();
        }

        /// <summary>
        /// Order matters. The selection is resolved before FillRows because FillRows highlights
        /// rows by selectedUnitId, and reserveOffset is clamped before both the range text and the
        /// reserve rows are built.
        /// </summary>
        public override void Refresh()
        {
            var roster = CampaignSession.Roster;
            var expeditionMembers = CampaignSession.GetExpeditionSquad()
                .Where(member => member != null)
                .ToList();
            // The reserve list is every non-null roster member not in the expedition squad, kept
            // in roster order.
            var reserveMembers = roster.Where(member => member != null && !CampaignSession.IsInExpeditionSquad(member.unitId)).ToList();
            // Any condition other than Normal counts as injured in the summary.
            var injuredCount = roster.Count(member => member != null && member.condition != CampaignUnitCondition.Normal);
            Set(summaryLabel, Localization.GameLocalization.Format("company.summary", roster.Count, expeditionMembers.Count, injuredCount));
            Set(expeditionCountLabel, Localization.GameLocalization.Format("company.expedition_count", expeditionMembers.Count, 4));
            var visibleReserveRows = reserveMemberAreas?.Length ?? 0;
            // Example: 7 reserve members and 5 reserve rows give a maximum offset of 2, so a
            // stored offset of 4 clamps to 2 and the range reads 3 to 7 of 7. When every reserve
            // member fits, the offset is 0 and the range text is empty.
            reserveOffset = Mathf.Clamp(reserveOffset, 0, Mathf.Max(0, reserveMembers.Count - visibleReserveRows));
            var reserveRange = reserveMembers.Count > visibleReserveRows
                ? Localization.GameLocalization.Format(
                    "company.scroll_range",
                    reserveOffset + 1,
                    Mathf.Min(reserveMembers.Count, reserveOffset + visibleReserveRows),
                    reserveMembers.Count)
                : string.Empty;
            Set(reserveCountLabel, Localization.GameLocalization.Format(
                "company.reserve_count",
                reserveMembers.Count,
                reserveRange));

            // Selection fallback: the previously selected unit if it is still in the roster,
            // otherwise the first expedition member, then the first reserve member.
            var selected = roster.FirstOrDefault(member => member != null && member.unitId == selectedUnitId)
                           ?? expeditionMembers.FirstOrDefault()
                           ?? reserveMembers.FirstOrDefault();
            selectedUnitId = selected?.unitId;
            expeditionRowUnitIds = FillRows(expeditionMembers, expeditionMemberAreas, expeditionNameLabels, expeditionStatusLabels);
            reserveRowUnitIds = FillRows(reserveMembers, reserveMemberAreas, reserveNameLabels, reserveStatusLabels, reserveOffset);
            RefreshSelectedMember(selected);
            RefreshActions(selected);
        }

        /// <summary>
        /// Hit-test order is enlist buttons, then promotion buttons, then member rows. The first
        /// hit wins and returns true to mark the click as consumed.
        /// </summary>
        public override bool HandlePointerClick(Vector2 pointer, Camera eventCamera)
        {
            ResolveCompanyManager();
            var recruits = companyManager != null
                ? companyManager.RecruitDefinitions
                : Array.Empty<CampaignUnitArchetypeDefinition>();
            for (int i = 0; i < enlistAreas.Length && i < recruits.Count; i++)
            {
                if (ContainsPointer(enlistAreas[i], pointer, eventCamera))
                {
                    // TryMobilize reports its message through actionStatus. On success the new
                    // member becomes the selection. Refresh runs either way, so a failure message
                    // is shown too.
                    if (companyManager != null
                        && companyManager.TryMobilize(recruits[i], out var member, out actionStatus))
                    {
                        selectedUnitId = member.unitId;
                    }
                    Refresh();
                    return true;
                }
            }

            var promotions = DisplayPromotionTargets(selectedUnitId);
            for (int i = 0; i < promotionAreas.Length && i < promotions.Count; i++)
            {
                if (ContainsPointer(promotionAreas[i], pointer, eventCamera))
                {
                    // Promotes the unit that was selected at the last Refresh into the target
                    // shown on this button.
                    companyManager?.TryPromote(selectedUnitId, promotions[i].ArchetypeId, out actionStatus);
                    Refresh();
                    return true;
                }
            }

            // Pressing a row only selects it and starts a drag; the move itself happens in
            // HandlePointerRelease. The Refresh redraws the row with the dragging fill.
            if (TryBeginDrag(expeditionMemberAreas, expeditionRowUnitIds, pointer, eventCamera)
                || TryBeginDrag(reserveMemberAreas, reserveRowUnitIds, pointer, eventCamera))
            {
                Refresh();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Consumes the release only while a drag is active. The drag is cleared before the move,
        /// so a repeated release does nothing. The expedition area is tested first, so it wins
        /// where the two areas overlap; a drop outside both sets the cancelled message and changes
        /// nothing.
        /// </summary>
        public override bool HandlePointerRelease(Vector2 pointer, Camera eventCamera)
        {
            if (string.IsNullOrWhiteSpace(draggedUnitId))
            {
                return false;
            }

            var unitId = draggedUnitId;
            draggedUnitId = null;
            if (ContainsPointer(expeditionDropArea, pointer, eventCamera))
            {
                companyManager?.TrySetExpeditionStatus(unitId, true, out actionStatus);
            }
            else if (ContainsPointer(reserveDropArea, pointer, eventCamera))
            {
                companyManager?.TrySetExpeditionStatus(unitId, false, out actionStatus);
            }
            else
            {
                actionStatus = Localization.GameLocalization.Get("company.cancelled");
            }

            Refresh();
            return true;
        }

        /// <summary>
        /// Handles scrolling only over the reserve drop area. Each event moves one row whatever the
        /// delta's size: a positive delta moves toward the top of the list. The total is recounted
        /// from the roster because the row arrays hold only the visible ids. Example: at offset 0,
        /// scrolling up stays at 0.
        /// </summary>
        public override bool HandlePointerScroll(Vector2 pointer, Camera eventCamera, float scrollDelta)
        {
            if (!ContainsPointer(reserveDropArea, pointer, eventCamera))
            {
                return false;
            }

            var totalReserve = CampaignSession.Roster
                .Count(member => member != null && !CampaignSession.IsInExpeditionSquad(member.unitId));
            var visibleRows = reserveMemberAreas?.Length ?? 0;
            var direction = scrollDelta > 0f ? -1 : 1;
            reserveOffset = Mathf.Clamp(reserveOffset + direction, 0, Mathf.Max(0, totalReserve - visibleRows));
            Refresh();
            return true;
        }

        /// <summary>
        /// Runtime alternative to inspector wiring. Null arrays become empty arrays so later loops
        /// can read Length safely, while single references are stored as given, including null. It
        /// neither subscribes nor refreshes; OnEnable or OnShown does that.
        /// </summary>
        public void Configure(
            RectTransform expeditionTarget,
            RectTransform[] expeditionRows,
            TextMeshProUGUI[] expeditionNames,
            TextMeshProUGUI[] expeditionStatuses,
            TextMeshProUGUI expeditionCount,
            RectTransform reserveTarget,
            RectTransform[] reserveRows,
            TextMeshProUGUI[] reserveNames,
            TextMeshProUGUI[] reserveStatuses,
            TextMeshProUGUI reserveCount,
            TextMeshProUGUI summary,
            TextMeshProUGUI selectedName,
            TextMeshProUGUI selectedType,
            TextMeshProUGUI selectedLevel,
            TextMeshProUGUI selectedHealth,
            TextMeshProUGUI selectedExperience,
            TextMeshProUGUI selectedSkills,
            TextMeshProUGUI promotionHint,
            VillageCompanyManager2D manager,
            TextMeshProUGUI enlistHeading,
            RectTransform[] enlistButtons,
            TextMeshProUGUI[] enlistButtonLabels,
            RectTransform[] promotionButtons,
            TextMeshProUGUI[] promotionButtonLabels,
            TextMeshProUGUI statusLabel)
        {
            expeditionDropArea = expeditionTarget;
            expeditionMemberAreas = expeditionRows ?? Array.Empty<RectTransform>();
            expeditionNameLabels = expeditionNames ?? Array.Empty<TextMeshProUGUI>();
            expeditionStatusLabels = expeditionStatuses ?? Array.Empty<TextMeshProUGUI>();
            expeditionCountLabel = expeditionCount;
            reserveDropArea = reserveTarget;
            reserveMemberAreas = reserveRows ?? Array.Empty<RectTransform>();
            reserveNameLabels = reserveNames ?? Array.Empty<TextMeshProUGUI>();
            reserveStatusLabels = reserveStatuses ?? Array.Empty<TextMeshProUGUI>();
            reserveCountLabel = reserveCount;
            summaryLabel = summary;
            selectedNameLabel = selectedName;
            selectedTypeLabel = selectedType;
            selectedLevelLabel = selectedLevel;
            selectedHealthLabel = selectedHealth;
            selectedExperienceLabel = selectedExperience;
            selectedSkillsLabel = selectedSkills;
            promotionHintLabel = promotionHint;
            companyManager = manager;
            enlistHeadingLabel = enlistHeading;
            enlistAreas = enlistButtons ?? Array.Empty<RectTransform>();
            enlistLabels = enlistButtonLabels ?? Array.Empty<TextMeshProUGUI>();
            promotionAreas = promotionButtons ?? Array.Empty<RectTransform>();
            promotionLabels = promotionButtonLabels ?? Array.Empty<TextMeshProUGUI>();
            actionStatusLabel = statusLabel;
        }

        /// <summary>
        /// Row i shows members[startIndex + i], with a negative start treated as 0. Rows past the
        /// end are hidden and stay null in the returned ids. Example: startIndex 2, three areas and
        /// four members fill rows 0 and 1 with members 2 and 3 and hide row 2.
        /// </summary>
        private string[] FillRows(
            IReadOnlyList<CampaignUnitState> members,
            RectTransform[] areas,
            TextMeshProUGUI[] names,
            TextMeshProUGUI[] statuses,
            int startIndex = 0)
        {
            var count = areas != null ? areas.Length : 0;
            var unitIds = new string[count];
            for (int i = 0; i < count; i++)
            {
                var memberIndex = Mathf.Max(0, startIndex) + i;
                var hasMember = members != null && memberIndex < members.Count;
                areas[i]?.gameObject.SetActive(hasMember);
                if (!hasMember)
                {
                    continue;
                }

                var member = members[memberIndex];
                var definition = CampaignSession.GetUnitDefinition(member.archetypeId);
                unitIds[i] = member.unitId;
                SetAt(names, i, $"{ResolveCallsign(member)}  ·  {ResolveType(member, definition)}");
                // The level is shown as at least 1, matching the floor used by the detail panel.
                SetAt(statuses, i, $"Lv.{Mathf.Max(1, member.level)}  {ResolveCondition(member)}");
                // The row border is highlighted for the selected unit; the fill changes only for
                // the unit currently being dragged.
                SetRowSelected(areas[i], member.unitId == selectedUnitId, member.unitId == draggedUnitId);
            }

            return unitIds;
        }

        /// <summary>
        /// Checks only as many rows as both arrays cover and skips empty rows. A hit makes the unit
        /// both selected and dragged and sets the dragging message.
        /// </summary>
        private bool TryBeginDrag(RectTransform[] areas, string[] unitIds, Vector2 pointer, Camera eventCamera)
        {
            var count = Mathf.Min(areas != null ? areas.Length : 0, unitIds != null ? unitIds.Length : 0);
            for (int i = 0; i < count; i++)
            {
                if (string.IsNullOrWhiteSpace(unitIds[i]) || !ContainsPointer(areas[i], pointer, eventCamera))
                {
                    continue;
                }

                selectedUnitId = unitIds[i];
                draggedUnitId = unitIds[i];
                // If the unit is no longer in the roster, ResolveCallsign receives null and
                // returns the generic recruit text.
                var member = CampaignSession.Roster.FirstOrDefault(candidate => candidate != null && candidate.unitId == draggedUnitId);
                actionStatus = Localization.GameLocalization.Format(
                    "company.dragging",
                    ResolveCallsign(member));
                return true;
            }

            return false;
        }

        /// <summary>
        /// With no member, every detail label is cleared and the no-selection and no-promotion
        /// texts are shown. With a member but no archetype definition, name, type, level, health
        /// and experience are still filled in, but skills and promotion show unavailable texts.
        /// </summary>
        private void RefreshSelectedMember(CampaignUnitState member)
        {
            if (member == null)
            {
                Set(selectedNameLabel, Localization.GameLocalization.Get("company.no_selection"));
                Set(selectedTypeLabel, string.Empty);
                Set(selectedLevelLabel, string.Empty);
                Set(selectedHealthLabel, string.Empty);
                Set(selectedExperienceLabel, string.Empty);
                Set(selectedSkillsLabel, string.Empty);
                Set(promotionHintLabel, Localization.GameLocalization.Get("company.no_promotion"));
                return;
            }

            var definition = CampaignSession.GetUnitDefinition(member.archetypeId);
            var level = Mathf.Max(1, member.level);
            Set(selectedNameLabel, ResolveCallsign(member));
            // The type line is followed by a short expedition or reserve tag, taken from live
            // squad membership.
            Set(selectedTypeLabel, ResolveType(member, definition) + "  |  " + (CampaignSession.IsInExpeditionSquad(member.unitId) ? Localization.GameLocalization.Get("company.expedition_short") : Localization.GameLocalization.Get("company.reserve_short")));
            Set(selectedLevelLabel, Localization.GameLocalization.Format("company.level_value", level));
            Set(selectedHealthLabel, ResolveConditionDetail(member));
            Set(selectedExperienceLabel, ResolveExperienceProgress(member, definition));
            if (definition == null)
            {
                Set(selectedSkillsLabel, Localization.GameLocalization.Get("company.training_unavailable"));
                Set(promotionHintLabel, Localization.GameLocalization.Get("company.promotion_unavailable"));
                return;
            }

            // Attack indices are zero-based and shown one-based; when none are unlocked, the text
            // still lists attack 1.
            var skillIndices = definition.GetUnlockedAttackIndices(level);
            var skillText = skillIndices.Length > 0
                ? string.Join(" / ", skillIndices.Select(index => Localization.GameLocalization.Format("company.attack", index + 1)))
                : Localization.GameLocalization.Format("company.attack", 1);
            // Three states: blocking locked at this level, unlocked but waiting on a shield, or
            // unlocked.
            var blockText = definition.CanBlockAtLevel(level)
                ? (CampaignEquipmentService.HasShield(member)
                    ? Localization.GameLocalization.Get("company.block_unlocked")
                    : Localization.GameLocalization.Get("company.block_needs_shield"))
                : Localization.GameLocalization.Get("company.block_locked");
            // Lists slots that hold an item id, using the item definition's display name and
            // falling back to the raw id when no definition is found.
            var equippedItemNames = string.Join(", ", (member.equipment?.slots ?? new List<CampaignEquipmentSlotState>())
                .Where(slot => slot != null && !string.IsNullOrWhiteSpace(slot.itemId))
                .Select(slot => CampaignSession.FindItemDefinition(slot.itemId)?.DisplayName ?? slot.itemId));
            var equipmentText = Localization.GameLocalization.Format(
                "company.equipment_summary",
                CampaignEquipmentService.CountFilledSlots(member),
                string.IsNullOrWhiteSpace(equippedItemNames) ? Localization.GameLocalization.Get("company.no_equipment") : equippedItemNames);
            Set(selectedSkillsLabel, skillText + "\n" + blockText + "\n" + equipmentText);
            DisplayPromotionTargets(member.unitId);
            // At maximum level there is no next level, so the current level's threshold is used.
            var nextThreshold = level < definition.MaximumLevel
                ? definition.GetExperienceThresholdForLevel(level + 1)
                : definition.GetExperienceThresholdForLevel(level);
            // If the archetype has promotion targets, shows a checklist row that is met when level
            // is at least PromotionUnlockLevel. Otherwise a level-1 unit sees the experience still
            // needed, floored at 0; example: threshold 100 and experience 70 show 30. Any other
            // level shows the no-targets text.
            Set(promotionHintLabel, definition.PromotionTargetArchetypeIds.Count > 0
                ? UI.RequirementChecklist.Row(
                    Localization.GameLocalization.Format("requirements.unit_level", level, definition.PromotionUnlockLevel),
                    level >= definition.PromotionUnlockLevel)
                : level < 2
                    ? Localization.GameLocalization.Format("company.promotion_progress", Mathf.Max(0, nextThreshold - member.experience))
                    : Localization.GameLocalization.Get("company.no_targets"));
        }

        /// <summary>
        /// Shows enlist and promotion areas only for indices that have an option, and labels them
        /// when a label exists at that index; with no selected unit, every promotion area is
        /// hidden.
        /// </summary>
        private void RefreshActions(CampaignUnitState selected)
        {
            ResolveCompanyManager();
            var recruits = companyManager != null
                ? companyManager.RecruitDefinitions
                : Array.Empty<CampaignUnitArchetypeDefinition>();
            var promotions = selected != null
                ? DisplayPromotionTargets(selected.unitId)
                : Array.Empty<CampaignUnitArchetypeDefinition>();

            Set(enlistHeadingLabel, Localization.GameLocalization.Get("company.recruitment_heading"));
            for (int i = 0; i < enlistAreas.Length; i++)
            {
                var available = i < recruits.Count;
                enlistAreas[i]?.gameObject.SetActive(available);
                if (available && i < enlistLabels.Length)
                {
                    var label = recruits[i].DisplayName;
                    Set(enlistLabels[i], label);
                }
            }

            for (int i = 0; i < promotionAreas.Length; i++)
            {
                var available = i < promotions.Count;
                promotionAreas[i]?.gameObject.SetActive(available);
                if (available && i < promotionLabels.Length)
                {
                    Set(promotionLabels[i], promotions[i].DisplayName);
                }
            }

            // Priority for the status line: the stored status, translated; then the manager's
            // enlistment status followed by its cost text; then the service-unavailable text.
            Set(actionStatusLabel, !string.IsNullOrWhiteSpace(actionStatus)
                ? Localization.GameLocalization.TranslateSource(actionStatus)
                : companyManager != null
                    ? Localization.GameLocalization.TranslateSource(companyManager.EnlistmentStatus) + "  |  " + companyManager.EnlistmentCostText
                    : Localization.GameLocalization.Get("company.service_unavailable"));
        }

        /// <summary>
        /// Searches the scene only while the field is null; once a manager is found it is cached.
        /// </summary>
        private void ResolveCompanyManager()
        {
            if (companyManager == null) companyManager = FindAnyObjectByType<VillageCompanyManager2D>();
        }

        private static CampaignUnitState ResolveVisibleMember(string[] unitIds, int rowIndex)
        {
            if (unitIds == null || rowIndex < 0 || rowIndex >= unitIds.Length || string.IsNullOrWhiteSpace(unitIds[rowIndex]))
            {
                return null;
            }

            var unitId = unitIds[rowIndex];
            return CampaignSession.Roster.FirstOrDefault(member => member != null && member.unitId == unitId);
        }

        /// <summary>
        /// Removing the handler before adding it leaves a single subscription, so repeated OnEnable
        /// and OnShown calls do not make Refresh run more than once per change.
        /// </summary>
        private void Subscribe()
        {
            if (companyManager != null)
            {
                companyManager.Changed -= Refresh;
                companyManager.Changed += Refresh;
            }
        }

        private void Unsubscribe()
        {
            if (companyManager != null)
            {
                companyManager.Changed -= Refresh;
            }
        }

        /// <summary>
        /// Experience is floored at 0 and level at 1. The max-level text is also used when the
        /// definition is missing; otherwise the text shows experience, the next level's threshold
        /// and that next level.
        /// </summary>
        private static string ResolveExperienceProgress(CampaignUnitState member, CampaignUnitArchetypeDefinition definition)
        {
            if (member == null)
            {
                return string.Empty;
            }

            var experience = Mathf.Max(0, member.experience);
            var level = Mathf.Max(1, member.level);
            if (definition == null || level >= definition.MaximumLevel)
            {
                return Localization.GameLocalization.Format("company.max_level", experience);
            }

            var nextThreshold = definition.GetExperienceThresholdForLevel(level + 1);
            return Localization.GameLocalization.Format(
                "company.xp_progress",
                experience,
                nextThreshold,
                level + 1);
        }

        /// <summary>
        /// Checked in order: depot assignment, then local combat, then active training, then injury
        /// level. A null member or a Normal condition yields the normal text.
        /// </summary>
        private static string ResolveCondition(CampaignUnitState member)
        {
            if (member?.depot?.Active == true)
            {
                return MilitiaDepotService.Status(member);
            }
            if (member?.inLocalCombat == true)
            {
                return Localization.GameLocalization.Get("melee.engaged");
            }
            if (member?.training?.active == true)
            {
                return Localization.GameLocalization.Get("population.training");
            }
            return member?.condition switch
            {
                CampaignUnitCondition.LightInjury => Localization.GameLocalization.Get("company.light_injury"),
                CampaignUnitCondition.SevereInjury => Localization.GameLocalization.Get("company.severe_injury"),
                _ => Localization.GameLocalization.Get("company.normal")
            };
        }

        /// <summary>
        /// Same order as ResolveCondition, but without the combat check. A light injury shows
        /// deployment health as a rounded percentage, so 0.64 becomes 64, together with the
        /// remaining recovery days floored at 0.
        /// </summary>
        private static string ResolveConditionDetail(CampaignUnitState member)
        {
            if (member?.depot?.Active == true)
            {
                return MilitiaDepotService.Status(member);
            }
            if (member?.training?.active == true)
            {
                return Localization.GameLocalization.Get("training.schedule");
            }
            if (member == null)
            {
                return string.Empty;
            }

            var days = Mathf.Max(0, member.recoveryDaysRemaining);
            return member.condition switch
            {
                CampaignUnitCondition.LightInjury => Localization.GameLocalization.Format("company.light_health", Mathf.RoundToInt(CampaignSession.GetDeploymentHealth(member) * 100f), days),
                CampaignUnitCondition.SevereInjury => Localization.GameLocalization.Format("company.severe_health", days),
                _ => Localization.GameLocalization.Get("company.normal_health")
            };
        }

        /// <summary>
        /// A blank callsign falls back to the generic recruit text; otherwise the translated
        /// callsign is upper-cased with invariant culture, so the result does not depend on the
        /// current locale.
        /// </summary>
        private static string ResolveCallsign(CampaignUnitState member)
        {
            return string.IsNullOrWhiteSpace(member?.callsign)
                ? Localization.GameLocalization.Get("company.recruit")
                : Localization.GameLocalization.TranslateCallsign(member.callsign).ToUpperInvariant();
        }

        /// <summary>
        /// Lets the status and promotion texts wrap and overflow rather than being cut off, and
        /// lowers each promotion label's minimum font size to at most 5, so that with auto-sizing
        /// on, longer translations can shrink further.
        /// </summary>
        private void ConfigureLocalizedTextLayout()
        {
            if (actionStatusLabel != null)
            {
                actionStatusLabel.textWrappingMode = TextWrappingModes.Normal;
                actionStatusLabel.overflowMode = TextOverflowModes.Overflow;
            }

            if (promotionLabels == null)
            {
                return;
            }

            foreach (var label in promotionLabels)
            {
                if (label == null)
                {
                    continue;
                }

                label.textWrappingMode = TextWrappingModes.Normal;
                label.overflowMode = TextOverflowModes.Overflow;
                label.fontSizeMin = Mathf.Min(label.fontSizeMin, 5f);
            }
        }

        /// <summary>
        /// Uses the definition's display name, or the raw archetype id when there is no definition,
        /// passed through translation; a blank source gives the generic unit text.
        /// </summary>
        private static string ResolveType(CampaignUnitState member, CampaignUnitArchetypeDefinition definition)
        {
            var source = definition != null
                ? definition.DisplayName
                : member?.archetypeId;
            return string.IsNullOrWhiteSpace(source)
                ? Localization.GameLocalization.Get("company.unit")
                : Localization.GameLocalization.TranslateSource(source);
        }

        /// <summary>
        /// Looks for direct children named exactly Border and Fill that carry an Image; rows
        /// without them are left uncoloured. The border is highlighted when the row is selected or
        /// dragged, the fill only when dragged.
        /// </summary>
        private static void SetRowSelected(RectTransform area, bool selected, bool dragging)
        {
            if (area == null)
            {
                return;
            }

            var border = area.Find("Border");
            var fill = area.Find("Fill");
            if (border != null && border.TryGetComponent<Image>(out var borderGraphic))
            {
                borderGraphic.color = selected || dragging ? SelectedBorder : DefaultBorder;
            }

            if (fill != null && fill.TryGetComponent<Image>(out var fillGraphic))
            {
                fillGraphic.color = dragging ? DraggingFill : DefaultFill;
            }
        }

        /// <summary>
        /// Unassigned labels are skipped, so optional labels can be left empty; text is written
        /// through RequirementChecklist.Set.
        /// </summary>
        private static void Set(TextMeshProUGUI label, string value)
        {
            if (label != null)
            {
                UI.RequirementChecklist.Set(label, value);
            }
        }

        /// <summary>
        /// Ignores indices outside the array, so label arrays shorter than the row areas leave the
        /// extra rows unlabelled instead of throwing.
        /// </summary>
        private static void SetAt(TextMeshProUGUI[] labels, int index, string value)
        {
            if (labels != null && index >= 0 && index < labels.Length)
            {
                Set(labels[index], value);
            }
        }

        /// <summary>
        /// The stored strings have no leading #, so it is added before parsing.
        /// </summary>
        private static Color Hex(string value)
        {
            return ColorUtility.TryParseHtmlString("#" + value, out var color) ? color : Color.white;
        }
    }
}
