/*
 * Turns settlement residents into campaign units, promotes them, and moves them between the
 * expedition squad and the home reserve. Recruit and promotion costs come from the
 * MetalworkingCatalog equipment entry when one exists, otherwise from the serialized fallback
 * arrays. GetRecruitCosts picks the first kit storage can pay for after item substitution.
 * Enlistment and promotion first check affordability, then run inventory.TryExchangeTransaction
 * with a callback that changes campaign state, inside a CampaignSession change batch and behind
 * the transactionActive guard. Many public members call ResolveDependencies first, so scene
 * references are found lazily and the recruit list is rebuilt from CampaignSession on each such
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Keeps the combat-capable part of a settlement in campaign-owned state.
    /// Named population becomes a veteran who may join an expedition.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VillageCompanyManager2D : MonoBehaviour
    {
        /// <summary>
        /// Only checked for presence: when null, IdleCivilianCount is 0 and TryEnlist refuses; the
        /// idle number itself comes from VillageMilitaryService.Recruitable.
        /// </summary>
        [Header("Population Bridge")]
        [SerializeField]
        private VillageWorkforceManager2D workforce;

        /// <summary>
        /// Storage that supplies item counts, CanConsume checks and the exchange transaction; when
        /// null, counts read 0 and any non-empty cost is unaffordable.
        /// </summary>
        [SerializeField]
        private ItemInventory2D inventory;

        /// <summary>
        /// Default archetype, filled from CampaignSession.GetDefaultRecruitDefinition when unset.
        /// </summary>
        [SerializeField]
        private CampaignUnitArchetypeDefinition recruitDefinition;

        /// <summary>
        /// Optional; when present, a housing shortage blocks every enlistment before any other
        /// check.
        /// </summary>
        [SerializeField]
        private VillageHousingManager2D housing;

        /// <summary>
        /// ResolveDependencies overwrites this on every call, so inspector or Configure values last
        /// only until the next resolving member runs.
        /// </summary>
        [SerializeField]
        private CampaignUnitArchetypeDefinition[] recruitDefinitions =
            Array.Empty<CampaignUnitArchetypeDefinition>();

        /// <summary>
        /// Fallback recruit kit, used when the catalog has no entry or no recruitment cost array
        /// for the archetype.
        /// </summary>
        [Header("Editable Costs")]
        [SerializeField]
        private ItemAmount[] enlistmentCosts =
            Array.Empty<ItemAmount>();

        /// <summary>
        /// Fallback promotion costs; PromotionCostText formats this array directly without
        /// consulting the catalog.
        /// </summary>
        [SerializeField]
        private ItemAmount[] promotionCosts =
            Array.Empty<ItemAmount>();

        /// <summary>
        /// Set for the span of an exchange transaction; an enlist or promote requested while it is
        /// set is refused with the need-cost message.
        /// </summary>
        private bool transactionActive;

        /// <summary>
        /// Raised only after a successful enlistment, expedition toggle or promotion; failures,
        /// Configure and no-op status requests do not raise it.
        /// </summary>
        public event Action Changed;

        public CampaignUnitArchetypeDefinition RecruitDefinition
        {
            get
            {
                ResolveDependencies();
                return recruitDefinition;
            }
        }

        /// <summary>Archetypes the settlement may recruit.</summary>
        public IReadOnlyList<CampaignUnitArchetypeDefinition> RecruitDefinitions
        {
            get
            {
                ResolveDependencies();
                return recruitDefinitions;
            }
        }

        /// <summary>Civilians available for enlistment.</summary>
        public int IdleCivilianCount
        {
            get
            {
                ResolveDependencies();
                return workforce != null ? VillageMilitaryService.Recruitable : 0;
            }
        }

        /// <summary>
        /// Uses the default recruit, so the text shows whichever kit GetRecruitCosts picks for it,
        /// possibly a substituted or alternative kit.
        /// </summary>
        public string EnlistmentCostText => FormatCosts(GetRecruitCosts(RecruitDefinition));

        public string GetRecruitRequirements(CampaignUnitArchetypeDefinition definition)
        {
            ResolveDependencies();
            // First row passes when at least one idle civilian exists; the following rows compare
            // each cost item against the current storage count (0 without inventory).
            string residentRequirement = RequirementChecklist.Row(
                GameLocalization.Format("requirements.idle", IdleCivilianCount),
                IdleCivilianCount > 0);
            return residentRequirement + "\n" + RequirementChecklist.Items(
                GetRecruitCosts(definition), item => inventory != null ? inventory.GetCount(item) : 0, false);
        }

        public string GetPromotionRequirements(string unitId, string targetId)
        {
            ResolveDependencies();
            // An unknown unit or an archetype id with no definition yields the no-selection text
            // instead of a checklist.
            CampaignUnitState unit = CampaignSession.State.FindUnit(unitId);
            CampaignUnitArchetypeDefinition current = unit != null
                ? CampaignSession.GetUnitDefinition(unit.archetypeId) : null;
            if (current == null)
            {
                return GameLocalization.Get("company.no_selection");
            }
            string result = RequirementChecklist.Row(
                GameLocalization.Format("requirements.unit_level", unit.level, current.PromotionUnlockLevel),
                current.CanPromoteTo(unit.level, targetId));
            // For each positive cost, an item the unit already wears counts as owned; otherwise
            // the row shows what ChooseAvailable would take from storage in its place.
            foreach (ItemAmount need in GetPromotionCosts(targetId).Where(c => c.item != null && c.quantity > 0))
            {
                bool owned = CampaignEquipmentService.HasRequiredEquipment(
                    unit, need.item.ItemId);
                ItemAmount visibleNeed = owned
                    ? need
                    : CampaignEquipmentService.ChooseAvailable(need, inventory);
                if (owned)
                {
                    // When owned, the row names the item actually held in that slot, so a
                    // substitute the unit wears appears instead of the catalog item.
                    CampaignEquipmentSlot? slot =
                        CampaignEquipmentService.ResolveSlot(need.item.ItemId);
                    if (slot.HasValue)
                    {
                        ItemDefinition heldItem = CampaignSession.FindItemDefinition(
                            unit.equipment.GetItemId(slot.Value));
                        if (heldItem != null)
                        {
                            visibleNeed = new ItemAmount(
                                heldItem, need.quantity);
                        }
                    }
                }
                result += "\n" + RequirementChecklist.Items(
                    new[] { visibleNeed }, item => inventory != null
                        ? inventory.GetCount(item) : 0, owned);
            }
            return result;
        }

        public string GetRecruitCostText(CampaignUnitArchetypeDefinition definition) =>
            FormatCosts(GetRecruitCosts(definition));

        /// <summary>Number of complete equipment kits that can be funded from storage.</summary>
        public int AvailableEquipmentKits(CampaignUnitArchetypeDefinition definition)
        {
            ResolveDependencies();
            if (inventory == null)
            {
                return 0;
            }
            // Each non-empty kit contributes the minimum of available divided by quantity over its
            // entries, and kits are summed. Example: kit {sword×1, shield×1} with 3 swords and 2
            // shields gives 2; an alternative {greatsword×1} with 1 in storage adds 1, for a total
            // of 3. An entry with a null item or non-positive quantity makes its kit 0.
            return RecruitKits(definition).Where(kit => kit.Length > 0).Sum(kit =>
                kit.Min(cost => cost.item == null || cost.quantity <= 0
                    ? 0
                    : CampaignEquipmentService.AvailableCount(cost.item, inventory) / cost.quantity));
        }

        /// <summary>
        /// Lists only the items the unit still lacks for the promotion, as computed by
        /// CampaignEquipmentService, not the full cost.
        /// </summary>
        public string GetPromotionCostText(string unitId, string targetId) =>
            FormatCosts(CampaignEquipmentService.GetMissingPromotionItems(
                CampaignSession.State.FindUnit(unitId), targetId, inventory));

        /// <summary>Equipment kits a recruit may be outfitted with.</summary>
        private IEnumerable<ItemAmount[]> RecruitKits(
            CampaignUnitArchetypeDefinition definition)
        {
            // The base kit is yielded unconditionally, so every caller gets at least one kit.
            ItemAmount[] standard = BaseRecruitCosts(definition);
            yield return standard;
            // The alternative kit applies only to the "ally_soldier" archetype whose base kit has
            // exactly two entries.
            if (definition?.ArchetypeId != "ally_soldier" || standard.Length != 2)
            {
                yield break;
            }

            // Both entries must be exactly one basic sword and one iron shield; any other two-item
            // kit gets no alternative.
            bool basicKit = standard.Any(cost => cost.item?.ItemId == "equipment_sword_basic"
                && cost.quantity == 1);
            bool ironKit = standard.Any(cost => cost.item?.ItemId == "equipment_shield_iron"
                && cost.quantity == 1);
            if (!basicKit || !ironKit)
            {
                yield break;
            }
            // The alternative is a single narrow greatsword, offered only if the catalog can
            // supply that item.
            ItemDefinition narrow = MetalworkingCatalog.Load()?.FindItem("equipment_greatsword_narrow");
            if (narrow != null)
            {
                yield return new[] { new ItemAmount(narrow, 1) };
            }
        }

        private ItemAmount[] GetRecruitCosts(CampaignUnitArchetypeDefinition definition)
        {
            // Each entry of each kit goes through ChooseAvailable, which may swap in another item
            // that storage actually holds.
            ItemAmount[][] candidates = RecruitKits(definition)
                .Select(kit => kit.Select(cost => CampaignEquipmentService.ChooseAvailable(cost, inventory)).ToArray())
                .ToArray();
            // Returns the first kit storage can fully pay for; otherwise the substituted base kit.
            // candidates[0] is never out of range because RecruitKits always yields the base kit.
            return candidates.FirstOrDefault(kit => inventory != null && inventory.CanConsume(kit))
                ?? candidates[0];
        }

        private ItemAmount[] BaseRecruitCosts(CampaignUnitArchetypeDefinition definition)
        {
            // Catalog entry keyed by archetype id wins; if the catalog, the entry or its cost
            // array is null, the serialized enlistmentCosts are used.
            return MetalworkingCatalog.Load()?.FindEquipment(definition?.ArchetypeId)
                ?.recruitmentCosts ?? enlistmentCosts;
        }

        private ItemAmount[] GetPromotionCosts(string targetId)
        {
            // Same lookup as recruitment, keyed by the promotion target's archetype id.
            return MetalworkingCatalog.Load()?.FindEquipment(targetId)?.promotionCosts
                ?? promotionCosts;
        }

        public string PromotionCostText => FormatCosts(promotionCosts);

        /// <summary>Why the next enlistment button is or is not actionable.</summary>
        public string EnlistmentStatus
        {
            get
            {
                // Checks run in order: recruit configuration, idle civilians, then cost, all for
                // the default recruit only; housing shortage is not reported here.
                ResolveDependencies();
                if (recruitDefinition == null)
                {
                    return GameLocalization.Get("company.no_recruit_config");
                }
                if (workforce == null || VillageMilitaryService.Recruitable <= 0)
                {
                    return GameLocalization.Get("company.no_idle");
                }
                if (!CanAfford(GetRecruitCosts(recruitDefinition)))
                {
                    // GetRecruitCosts is computed again here, giving the same kit as the failed
                    // affordability check.
                    return GameLocalization.Format("company.need_cost", FormatCosts(GetRecruitCosts(recruitDefinition)));
                }
                return GameLocalization.Get("company.can_enlist");
            }
        }

        /// <summary>Binds scene dependencies and optional authored cost overrides.</summary>
        public void Configure(
            VillageWorkforceManager2D workforceManager,
            ItemInventory2D villageInventory,
            CampaignUnitArchetypeDefinition defaultRecruit,
            ItemAmount[] recruitCosts = null,
            ItemAmount[] upgradeCosts = null,
            CampaignUnitArchetypeDefinition[] availableRecruits = null)
        {
            // Null cost arrays become empty, meaning free; the recruit list set here is replaced
            // by the next ResolveDependencies call.
            workforce = workforceManager;
            inventory = villageInventory;
            recruitDefinition = defaultRecruit;
            recruitDefinitions = availableRecruits != null && availableRecruits.Length > 0
                ? availableRecruits
                : defaultRecruit != null
                    ? new[] { defaultRecruit }
                    : Array.Empty<CampaignUnitArchetypeDefinition>();
            enlistmentCosts = recruitCosts ?? Array.Empty<ItemAmount>();
            promotionCosts = upgradeCosts ?? Array.Empty<ItemAmount>();
        }

        /// <summary>
        /// Enlists one eligible civilian as a campaign-owned veteran using the
        /// default recruit definition.
        /// </summary>
        public bool TryEnlist(out CampaignUnitState recruited, out string reason)
        {
            // Delegates with defaults: no reserve restriction, no emergency, no depot visit, any
            // eligible resident.
            return TryEnlist(recruitDefinition, out recruited, out reason);
        }

        public bool TryMobilize(
            CampaignUnitArchetypeDefinition definition,
            out CampaignUnitState unit,
            out string reason,
            bool reservesOnly = false,
            bool emergency = false)
        {
            // A unit already in militia training is mobilized first; only when none is available
            // does this fall back to enlisting with the depot visit enabled.
            if (MilitiaTrainingService.TryMobilizeTraining(
                definition,
                emergency,
                out unit))
            {
                reason = GameLocalization.Get("training.mobilized");
                return true;
            }

            return TryEnlist(
                definition,
                out unit,
                out reason,
                reservesOnly,
                emergency,
                true);
        }

        /// <summary>Recruits one chosen eligible person from the settlement census.</summary>
        public bool TryEnlist(
            CampaignUnitArchetypeDefinition requestedDefinition,
            out CampaignUnitState recruited,
            out string reason,
            bool reservesOnly = false,
            bool emergency = false,
            bool visitDepot = false,
            string residentId = null)
        {
            recruited = null;
            ResolveDependencies();
            // Housing is checked before the definition, so a shortage hides every other refusal
            // reason.
            if (housing != null && housing.HasHousingShortage)
            {
                reason = GameLocalization.Get("company.housing_shortage");
                return false;
            }
            // The requested archetype must be in the freshly rebuilt recruit list; the refusal
            // reason reuses EnlistmentStatus, which describes the default recruit.
            if (requestedDefinition == null
                || workforce == null
                || recruitDefinitions == null
                || !recruitDefinitions.Contains(requestedDefinition))
            {
                reason = EnlistmentStatus;
                return false;
            }
            // Emergency skips the idle-count gate; eligibility is still filtered later by
            // VillageMilitaryService.Eligible with the emergency flag.
            if (!emergency && VillageMilitaryService.Recruitable <= 0)
            {
                reason = GameLocalization.Get("company.no_idle");
                return false;
            }
            ItemAmount[] costs = GetRecruitCosts(requestedDefinition);
            // Depot visits for militia require a storehouse that the logistics service reports as
            // operational.
            if (visitDepot && VillageMilitaryService.IsMilitiaArchetype(requestedDefinition))
            {
                if (FindAnyObjectByType<VillageLogisticsService2D>()
                    ?.HasOperationalStorehouse != true)
                {
                    reason = GameLocalization.Get("depot.no_warehouse");
                    return false;
                }
                // Adds one stored armor piece, leather tried before basic, only when the chosen
                // kit has no armor-slot item. Example: kit {sword, shield}, storage with 0 leather
                // and 2 basic armor, adds basic armor ×1.
                ItemAmount[] storedArmor = new[]
                    { "equipment_armor_leather", "equipment_armor_basic" }
                    .Select(CampaignSession.FindItemDefinition)
                    .Where(i => i != null && inventory != null
                        && inventory.GetCount(i) > 0
                        && !costs.Any(c => CampaignEquipmentService.ResolveSlot(c.item?.ItemId)
                            == CampaignEquipmentSlot.Armor))
                    .Take(1)
                    .Select(i => new ItemAmount(i, 1))
                    .ToArray();
                costs = costs.Concat(storedArmor).ToArray();
            }
            // Affordability is rechecked with any added depot armor before the transaction opens.
            if (transactionActive
                || inventory == null
                || !inventory.CanConsume(costs))
            {
                reason = GameLocalization.Format("company.need_cost", FormatCosts(costs));
                return false;
            }

            CampaignUnitState created = null;
            bool completed = false;
            // The guard and the change batch are both opened here and closed in the finally block,
            // so they stay paired even if the exchange throws.
            transactionActive = true;
            CampaignSession.BeginChangeBatch();
            try
            {
                completed = inventory.TryExchangeTransaction(costs, null, () =>
            {
                // Candidates must be eligible, match residentId when one is given, and, if
                // reservesOnly, be militia reserves whose reserve archetype is empty or equals the
                // requested one. Residents without a labor role come first, then ordinal
                // residentId order, so the pick is deterministic.
                VillageResidentState person = VillagePopulation.Living
                    .Where(r => VillageMilitaryService.Eligible(r, emergency)
                                && (residentId == null || r.residentId == residentId)
                                && (!reservesOnly || r.population.militiaReserve
                                    && (string.IsNullOrEmpty(r.population.reserveArchetype)
                                        || r.population.reserveArchetype ==
                                           requestedDefinition.ArchetypeId)))
                    .OrderBy(r => string.IsNullOrEmpty(r.laborRole) ? 0 : 1)
                    .ThenBy(r => r.residentId, StringComparer.Ordinal)
                    .FirstOrDefault();
                // Militia archetypes are created as non-ordinary units and are the only ones sent
                // to the depot.
                bool ordinary = !VillageMilitaryService.IsMilitiaArchetype(requestedDefinition);
                if (!VillageMilitaryService.TryCreateUnit(
                    person,
                    requestedDefinition,
                    ordinary,
                    out created,
                    emergency))
                {
                    // Returning false makes the exchange report failure, which this method turns
                    // into the enlist-failed reason.
                    return false;
                }
                // The paid kit, including any depot armor, becomes the new unit's starting
                // equipment.
                CampaignEquipmentService.ApplyRecruitmentEquipment(
                    created, costs);
                if (visitDepot && !ordinary)
                {
                    VillageResident2D actor = FindObjectsByType<VillageResident2D>()
                        .FirstOrDefault(r => r.ResidentId == person.residentId);
                    // Pickup starts at the live actor's position when one is in the scene,
                    // otherwise at the resident's stored coordinates.
                    Vector2 pickupPosition = actor != null
                        ? (Vector2)actor.transform.position
                        : new Vector2(person.x, person.y);
                    MilitiaDepotService.BeginIssue(created, pickupPosition, 0);
                }
                return true;
            });
                // Scene actors are resynchronized only when the exchange completed.
                if (completed && FindAnyObjectByType<VillagePopulationManager2D>() is { } actors)
                {
                    actors.SynchronizeActors();
                }
            }
            finally
            {
                transactionActive = false;
                CampaignSession.EndChangeBatch();
            }
            if (!completed)
            {
                reason = GameLocalization.Get("company.enlist_failed");
                return false;
            }

            recruited = created;
            // Depot recruits get the go-to-issue message while their depot issue is active; others
            // get the enlisted message with the translated callsign.
            reason = visitDepot && recruited.depot?.Active == true
                ? GameLocalization.Get("depot.to_issue")
                : GameLocalization.Format("company.enlisted", GameLocalization.TranslateCallsign(recruited.callsign));
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Toggles an alive member between the expedition squad and the
        /// settlement reserve. Severely injured members stay home.
        /// </summary>
        public bool TryToggleExpedition(string unitId, out string reason)
        {
            // Looks the member up in the roster, skipping null entries.
            CampaignUnitState member = CampaignSession.Roster.FirstOrDefault(
                candidate => candidate != null && candidate.unitId == unitId);
            if (member == null)
            {
                reason = GameLocalization.Get("company.select_member");
                return false;
            }

            bool inCompany = CampaignSession.IsInExpeditionSquad(unitId);
            // Deploy ability and squad size are checked only when adding; removal to the reserve
            // is always allowed.
            if (!inCompany && !member.CanDeploy)
            {
                reason = GameLocalization.Get("company.severe_no_deploy");
                return false;
            }

            if (!inCompany && CampaignSession.GetExpeditionSquad().Count >= CampaignSession.MaximumExpeditionSquadSize)
            {
                reason = GameLocalization.Get("company.squad_full");
                return false;
            }

            // A false toggle result leaves squad membership to CampaignSession and reports
            // adjust-failed.
            if (!CampaignSession.ToggleExpeditionSelection(unitId))
            {
                reason = GameLocalization.Get("company.adjust_failed");
                return false;
            }

            reason = inCompany
                ? GameLocalization.Get("company.to_reserve")
                : GameLocalization.Get("company.to_expedition");
            Changed?.Invoke();
            return true;
        }

        public bool TrySetExpeditionStatus(string unitId, bool shouldDeploy, out string reason)
        {
            if (CampaignSession.Roster.FirstOrDefault(member =>
                    member != null && member.unitId == unitId) == null)
            {
                reason = GameLocalization.Get("company.select_member");
                return false;
            }

            // Already in the requested state counts as success, with a still-in-place reason and
            // no Changed event.
            if (CampaignSession.IsInExpeditionSquad(unitId) == shouldDeploy)
            {
                reason = shouldDeploy
                    ? GameLocalization.Get("company.still_expedition")
                    : GameLocalization.Get("company.still_reserve");
                return true;
            }
            return TryToggleExpedition(unitId, out reason);
        }

        /// <summary>
        /// Promotes an experienced soldier with visible campaign-stored materials.
        /// </summary>
        public bool TryPromote(
            string unitId,
            string targetArchetypeId,
            out string reason)
        {
            // The target must be among the unit's current promotion targets; otherwise the
            // promotion is reported locked.
            CampaignUnitArchetypeDefinition target =
                CampaignSession.GetPromotionTargets(unitId).FirstOrDefault(
                    candidate => candidate != null && candidate.ArchetypeId == targetArchetypeId);
            if (target == null)
            {
                reason = GameLocalization.Get("company.promotion_locked");
                return false;
            }

            ResolveDependencies();
            CampaignUnitState member = CampaignSession.State.FindUnit(unitId);
            // Only the items the unit still lacks are charged, while the returns list is passed as
            // the exchange's second argument.
            IReadOnlyList<ItemAmount> costs = CampaignEquipmentService.GetMissingPromotionItems(
                member, target.ArchetypeId, inventory);
            IReadOnlyList<ItemAmount> returns = CampaignEquipmentService.GetPromotionReturns(
                member, target.ArchetypeId);
            // Same guard order as enlistment: a running transaction, missing storage or short
            // stock all report the missing costs.
            if (transactionActive || inventory == null || !inventory.CanConsume(costs))
            {
                reason = GameLocalization.Format("company.need_cost", FormatCosts(costs));
                return false;
            }

            transactionActive = true;
            CampaignSession.BeginChangeBatch();
            bool promoted;
            try
            {
                promoted = inventory.TryExchangeTransaction(costs, returns, () =>
                {
                    // A refused promotion returns false, so the exchange reports failure and the
                    // promotion-failed reason is given.
                    if (!CampaignSession.TryPromoteUnit(unitId, target.ArchetypeId))
                    {
                        return false;
                    }
                    // Equipment is applied only after CampaignSession has accepted the new
                    // archetype.
                    CampaignEquipmentService.ApplyPromotionEquipment(
                        member, target.ArchetypeId, costs);
                    return true;
                });
            }
            finally
            {
                transactionActive = false;
                CampaignSession.EndChangeBatch();
            }

            if (!promoted)
            {
                reason = GameLocalization.Get("company.promotion_failed");
                return false;
            }

            reason = GameLocalization.Format("company.promoted", target.DisplayName);
            Changed?.Invoke();
            return true;
        }

        private void ResolveDependencies()
        {
            // Scene references are searched only while null, so serialized or configured
            // references take precedence.
            if (workforce == null) workforce = FindAnyObjectByType<VillageWorkforceManager2D>();
            if (inventory == null) inventory = FindAnyObjectByType<ItemInventory2D>();
            if (housing == null) housing = FindAnyObjectByType<VillageHousingManager2D>();
            if (recruitDefinition == null) recruitDefinition = CampaignSession.GetDefaultRecruitDefinition();
            IReadOnlyList<CampaignUnitArchetypeDefinition> allowed =
                CampaignSession.GetRecruitDefinitions();
            // Rebuilt on every call: the campaign's recruit list if non-empty, else just the
            // default recruit, else empty.
            recruitDefinitions = allowed.Count > 0
                ? allowed.ToArray()
                : recruitDefinition != null
                    ? new[] { recruitDefinition }
                    : Array.Empty<CampaignUnitArchetypeDefinition>();
        }

        private bool CanAfford(IReadOnlyList<ItemAmount> costs)
        {
            // A cost list with no positive, non-null entries is affordable even without storage.
            return !HasCosts(costs) || (inventory != null && inventory.CanConsume(costs));
        }

        private static bool HasCosts(IReadOnlyList<ItemAmount> costs)
        {
            return costs != null
                && costs.Any(cost => cost.item != null && cost.quantity > 0);
        }

        private static string FormatCosts(IReadOnlyList<ItemAmount> costs)
        {
            if (!HasCosts(costs))
            {
                return GameLocalization.Get("build.no_materials");
            }
            // Skips null and non-positive entries and upper-cases display names. Example: (2, Iron
            // Bar) and (1, Plank) give "2 IRON BAR + 1 PLANK".
            return string.Join(" + ", costs
                .Where(cost => cost.item != null && cost.quantity > 0)
                .Select(cost => $"{cost.quantity} {cost.item.DisplayName.ToUpperInvariant()}"));
        }
    }
}
