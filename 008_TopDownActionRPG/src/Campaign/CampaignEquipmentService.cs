/*
 * Keeps campaign unit equipment consistent. It migrates saved campaigns to the current equipment
 * format, works out which items a unit still needs for recruitment or promotion, accepts upgraded
 * weapon variants in place of basic ones, and issues items from an inventory to the roster. The
 * bulk operations (AutoEquipAll, SetIssueStandardForAll) run MigrateLegacyCampaign first, so every
 * non-null roster unit has an equipment record before its slots are read. Catalog data comes from
 * MetalworkingCatalog.Load at each use, and equipping always goes through unit.equipment.SetItem.
 * The militia depot's worn mask decides whether an equipped item counts in HasEquipped and
 * HasShield.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.WorldMap;
using UnityEngine;

namespace TopDownActionRPG.Campaign
{
    public static class CampaignEquipmentService
    {
        /// <summary>
        /// AutoEquipAll fills one slot across the whole roster before moving to the next. Main
        /// hands must be decided first because GetDesiredItem withholds a shield from a unit whose
        /// main hand already holds a greatsword.
        /// </summary>
        static readonly CampaignEquipmentSlot[] IssueOrder =
        {
            CampaignEquipmentSlot.MainHand,
            CampaignEquipmentSlot.OffHand,
            CampaignEquipmentSlot.Armor
        };

        /// <summary>
        /// Stamped on the campaign and on each unit's equipment record. A campaign below 1 counts
        /// as a legacy roster that may receive archetype loadouts; below 2 it still needs the armor
        /// migration.
        /// </summary>
        public const int CurrentPersistenceVersion = 2;
        /// <summary>
        /// ResolveSlot maps these ids to slots, and WeaponArtKey maps the weapon ids to art keys;
        /// an id listed in neither is ignored by Equip.
        /// </summary>
        public const string IronSwordId = "equipment_sword_basic";
        public const string SpearId = "equipment_spear_basic";
        public const string BroadSwordId = "equipment_sword_broad";
        public const string NarrowGreatswordId = "equipment_greatsword_narrow";
        public const string BroadGreatswordId = "equipment_greatsword_broad";
        public const string HookAxeId = "equipment_axe_hook";
        public const string FineSpearId = "equipment_spear_fine";
        public const string ShieldId = "equipment_shield_iron";
        public const string IronArmorId = "equipment_armor_basic";
        public const string LeatherArmorId = "equipment_armor_leather";
        public const string BattleAxeId = "equipment_battle_axe";

        /// <summary>
        /// Null state is ignored. Because the version is raised to the current value at the end, a
        /// second call skips the kit and armor conversions and only re-runs the per-unit
        /// normalization.
        /// </summary>
        public static void MigrateLegacyCampaign(CampaignState state, bool convertStoredSwordShieldKits)
        {
            if (state == null)
            {
                return;
            }

            state.stockpile ??= new List<CampaignItemState>();
            state.roster ??= new List<CampaignUnitState>();
            // Read before the version is overwritten below, so the per-unit step still knows
            // whether this save predates equipment records.
            bool legacyRoster = state.equipmentPersistenceVersion < 1;
            if (convertStoredSwordShieldKits && legacyRoster)
            {
                // Each stored iron sword in a legacy save adds one shield and leaves the swords in
                // place. For example, 3 swords and 1 shield become 3 swords and 4 shields.
                int legacyKits = state.GetItemCount(IronSwordId);
                if (legacyKits > 0)
                {
                    state.SetItemCount(ShieldId, state.GetItemCount(ShieldId) + legacyKits);
                }
            }

            if (state.equipmentPersistenceVersion < 2)
            {
                // Runs before EnsureUnitEquipment so that retired pieces are already retagged or
                // refunded when NormalizeSlots filters and deduplicates the slot list.
                MigrateArmor(state);
            }

            foreach (CampaignUnitState unit in state.roster)
            {
                // Units with a null record get an archetype loadout only when the save is legacy;
                // otherwise they get an empty, normalized record.
                EnsureUnitEquipment(unit, legacyRoster);
            }

            state.equipmentPersistenceVersion = CurrentPersistenceVersion;
        }

        /// <summary>
        /// Guarantees a non-null record and slot list and stamps the current version. The archetype
        /// loadout is granted only when the flag is set and the unit had no record at all; an
        /// existing but empty record is just normalized.
        /// </summary>
        public static void EnsureUnitEquipment(CampaignUnitState unit, bool grantLegacyLoadout)
        {
            if (unit == null)
            {
                return;
            }

            bool hadNoEquipment = unit.equipment == null;
            unit.equipment ??= new CampaignUnitEquipmentState();
            unit.equipment.slots ??= new List<CampaignEquipmentSlotState>();
            unit.equipment.version = CurrentPersistenceVersion;
            if (!grantLegacyLoadout || !hadNoEquipment)
            {
                NormalizeSlots(unit.equipment);
                return;
            }

            foreach (string itemId in GetLegacyLoadout(unit.archetypeId))
            {
                Equip(unit, itemId);
            }

            // The loadout id is blanked once explicit slots have been filled from the archetype
            // table.
            unit.equipmentLoadoutId = string.Empty;
            NormalizeSlots(unit.equipment);
        }

        /// <summary>
        /// Returns an empty list when the catalog or the archetype's equipment rule is missing.
        /// </summary>
        public static IReadOnlyList<ItemAmount> GetRecruitmentRequirements(string archetypeId)
        {
            return MetalworkingCatalog.Load()?.FindEquipment(archetypeId)?.recruitmentCosts ?? Array.Empty<ItemAmount>();
        }

        /// <summary>
        /// The mapping is one-way, from basic weapon to upgraded variant. Upgraded ids, shields and
        /// armor return null, so an iron sword never satisfies a broad-sword requirement.
        /// </summary>
        private static string WeaponAlternative(string requiredId)
        {
            return requiredId switch
            {
                IronSwordId => BroadSwordId,
                NarrowGreatswordId => BroadGreatswordId,
                BattleAxeId => HookAxeId,
                SpearId => FineSpearId,
                _ => null
            };
        }

        /// <summary>
        /// True when the unit wears the required item or its upgraded variant. For example, a unit
        /// wearing a broad sword meets an iron-sword requirement.
        /// </summary>
        public static bool HasRequiredEquipment(CampaignUnitState unit, string requiredId)
        {
            return HasEquipped(unit, requiredId)
                || WeaponAlternative(requiredId) is string alternative
                    && HasEquipped(unit, alternative);
        }

        /// <summary>
        /// The substitute is used only when it alone covers the whole quantity; stock is never
        /// split between the two. Needing 2 iron swords with 1 iron and 2 broad in stock returns 2
        /// broad swords. With 1 of each, the unchanged (unmet) requirement comes back.
        /// </summary>
        public static ItemAmount ChooseAvailable(ItemAmount requirement, ItemInventory2D inventory)
        {
            if (inventory == null
                || requirement.item == null
                || inventory.GetCount(requirement.item) >= requirement.quantity)
            {
                return requirement;
            }

            string alternative = WeaponAlternative(requirement.item.ItemId);
            if (alternative != null
                && MetalworkingCatalog.Load()?.FindItem(alternative) is ItemDefinition substitute
                && inventory.GetCount(substitute) >= requirement.quantity)
            {
                return new ItemAmount(substitute, requirement.quantity);
            }

            return requirement;
        }

        /// <summary>
        /// Counts the item and its upgraded variant together. For example, 1 iron sword and 2 broad
        /// swords give 3.
        /// </summary>
        public static int AvailableCount(ItemDefinition item, ItemInventory2D inventory)
        {
            if (inventory == null || item == null)
            {
                return 0;
            }

            string alternative = WeaponAlternative(item.ItemId);
            ItemDefinition substitute = alternative == null
                ? null : MetalworkingCatalog.Load()?.FindItem(alternative);
            return inventory.GetCount(item)
                + (substitute == null ? 0 : inventory.GetCount(substitute));
        }

        /// <summary>
        /// ResolveSlot also treats any id with an art key as a main-hand item, so adding a weapon
        /// here also makes it equippable in the main hand.
        /// </summary>
        public static string WeaponArtKey(string itemId)
        {
            return itemId switch
            {
                IronSwordId => "sword_narrow",
                BroadSwordId => "sword_broad",
                NarrowGreatswordId => "great_narrow",
                BroadGreatswordId => "great_broad",
                HookAxeId => "axe_hook",
                SpearId => "spear",
                FineSpearId => "spear_fine",
                BattleAxeId => "axe_broad",
                _ => null
            };
        }

        /// <summary>
        /// Entries with no item or a non-positive quantity are dropped, as are those the unit
        /// already wears (directly or through the variant). Each remaining entry is swapped to its
        /// variant when the inventory covers it. With a null inventory, ChooseAvailable returns
        /// each entry unchanged.
        /// </summary>
        public static IReadOnlyList<ItemAmount> GetMissingPromotionItems(
            CampaignUnitState unit,
            string targetArchetypeId,
            ItemInventory2D inventory = null)
        {
            UnitEquipmentRule rule = MetalworkingCatalog.Load()?.FindEquipment(targetArchetypeId);
            if (unit == null || rule?.promotionCosts == null)
            {
                return Array.Empty<ItemAmount>();
            }

            return rule.promotionCosts
                .Where(amount => amount.item != null && amount.quantity > 0)
                .Where(amount => !HasRequiredEquipment(unit, amount.item.ItemId))
                .Select(amount => ChooseAvailable(amount, inventory))
                .ToArray();
        }

        /// <summary>
        /// Lists items that leave the unit on promotion: those in a slot the target's requirements
        /// occupy, whose item matches neither any requirement nor any requirement's variant. For
        /// example, an iron sword is returned when a narrow greatsword is required, but a broad
        /// greatsword is kept. Items unknown to the catalog are not returned.
        /// </summary>
        public static IReadOnlyList<ItemAmount> GetPromotionReturns(CampaignUnitState unit, string targetArchetypeId)
        {
            if (unit?.equipment == null)
            {
                return Array.Empty<ItemAmount>();
            }

            // Requirements whose item maps to no slot add nothing to this set.
            HashSet<CampaignEquipmentSlot> neededSlots = GetPromotionRequirements(targetArchetypeId)
                .Select(amount => ResolveSlot(amount.item?.ItemId))
                .Where(slot => slot.HasValue)
                .Select(slot => slot.Value)
                .ToHashSet();
            List<ItemAmount> returned = new();
            MetalworkingCatalog catalog = MetalworkingCatalog.Load();
            // A null slot list is walked as empty.
            foreach (CampaignEquipmentSlotState slot in unit.equipment.slots ?? new List<CampaignEquipmentSlotState>())
            {
                if (slot != null && neededSlots.Contains(slot.slot)
                    && !GetPromotionRequirements(targetArchetypeId).Any(
                        required => required.item != null
                            && (required.item.ItemId == slot.itemId
                                || WeaponAlternative(required.item.ItemId) == slot.itemId)))
                {
                    ItemDefinition item = catalog?.FindItem(slot.itemId);
                    if (item != null)
                    {
                        returned.Add(new ItemAmount(item));
                    }
                }
            }

            return returned;
        }

        /// <summary>
        /// Any existing record is discarded, not merged. The unit starts at Standard issue and each
        /// paid item is placed in its slot.
        /// </summary>
        public static void ApplyRecruitmentEquipment(CampaignUnitState unit, IReadOnlyList<ItemAmount> paidItems)
        {
            if (unit == null)
            {
                return;
            }

            unit.equipment = new CampaignUnitEquipmentState { issueStandard = EquipmentIssueStandard.Standard };
            EquipAmounts(unit, paidItems);
            unit.equipmentLoadoutId = string.Empty;
        }

        /// <summary>
        /// Each required slot that the unit does not already satisfy is emptied before the paid
        /// items are equipped. A required slot that no paid item fills therefore ends up empty
        /// rather than keeping the old item.
        /// </summary>
        public static void ApplyPromotionEquipment(
            CampaignUnitState unit,
            string targetArchetypeId,
            IReadOnlyList<ItemAmount> paidItems)
        {
            EnsureUnitEquipment(unit, grantLegacyLoadout: false);
            foreach (ItemAmount requirement in GetPromotionRequirements(targetArchetypeId))
            {
                // A requirement with a null item resolves to no slot, so the short-circuit below
                // never reads its id.
                CampaignEquipmentSlot? requiredSlot = ResolveSlot(requirement.item?.ItemId);
                if (requiredSlot.HasValue && !HasRequiredEquipment(unit, requirement.item.ItemId))
                {
                    unit.equipment.SetItem(requiredSlot.Value, string.Empty);
                }
            }

            EquipAmounts(unit, paidItems);
        }

        /// <summary>
        /// Fills empty slots from the inventory and returns the number of successful exchanges.
        /// Units at an active depot or in local combat are skipped. Scarce stock goes first to
        /// expedition squad members, then to units without a severe injury (false sorts before
        /// true), then in ordinal unit-id order.
        /// </summary>
        public static int AutoEquipAll(ItemInventory2D inventory)
        {
            if (inventory == null)
            {
                return 0;
            }

            CampaignState campaign = CampaignSession.State;
            // Migration gives every non-null roster unit a record, so the unit.equipment reads
            // below do not hit null.
            MigrateLegacyCampaign(campaign, convertStoredSwordShieldKits: false);
            CampaignUnitState[] units = campaign.roster
                .Where(unit => unit != null && unit.depot?.Active != true && !unit.inLocalCombat)
                .OrderByDescending(unit => campaign.expeditionSquadUnitIds?.Contains(unit.unitId) ?? false)
                .ThenBy(unit => unit.condition == CampaignUnitCondition.SevereInjury)
                .ThenBy(unit => unit.unitId, StringComparer.Ordinal)
                .ToArray();
            int equipped = 0;
            foreach (CampaignEquipmentSlot slot in IssueOrder)
            {
                foreach (CampaignUnitState unit in units)
                {
                    string current = unit.equipment.GetItemId(slot);
                    // A filled slot is normally skipped; the one exception is leather armor on a
                    // unit now set to Full issue, which is replaced.
                    bool upgradeToFull = current == LeatherArmorId
                        && unit.equipment.issueStandard == EquipmentIssueStandard.Full;
                    if (!string.IsNullOrEmpty(current) && !upgradeToFull)
                    {
                        continue;
                    }

                    string desired = GetDesiredItem(unit, slot);
                    ItemDefinition wanted = MetalworkingCatalog.Load()?.FindItem(desired);
                    // When the desired armor is out of stock, the other armor type is tried
                    // instead. For example, Standard issue wants leather, so with no leather left
                    // the unit gets iron. An upgrade never takes this path.
                    if (slot == CampaignEquipmentSlot.Armor && !upgradeToFull
                        && wanted != null && inventory.GetCount(wanted) == 0)
                    {
                        desired = desired == IronArmorId ? LeatherArmorId : IronArmorId;
                        wanted = MetalworkingCatalog.Load()?.FindItem(desired);
                    }
                    if (slot == CampaignEquipmentSlot.MainHand && wanted != null)
                    {
                        // Uses the upgraded variant when it is in stock and the basic weapon is
                        // not.
                        wanted = ChooseAvailable(new ItemAmount(wanted), inventory).item;
                        // A sword soldier with no shield and no swords of either kind falls back
                        // to a narrow greatsword, or its broad variant.
                        if (desired == IronSwordId && unit.archetypeId == "ally_soldier"
                            && string.IsNullOrEmpty(unit.equipment.GetItemId(CampaignEquipmentSlot.OffHand))
                            && inventory.GetCount(wanted) == 0)
                        {
                            ItemDefinition great = MetalworkingCatalog.Load().FindItem(NarrowGreatswordId);
                            if (great != null)
                            {
                                wanted = ChooseAvailable(new ItemAmount(great), inventory).item;
                            }
                        }
                        // The slot records the item actually taken from stock, not the originally
                        // desired one.
                        desired = wanted.ItemId;
                    }
                    if (wanted != null && inventory.GetCount(wanted) > 0)
                    {
                        // On an upgrade, the leather armor goes back into the inventory within the
                        // same exchange as the iron armor taken out.
                        ItemAmount[] returned = upgradeToFull
                            ? new[] { new ItemAmount(MetalworkingCatalog.Load().FindItem(current)) }
                            : null;
                        if (inventory.TryExchangeTransaction(
                                new[] { new ItemAmount(wanted) },
                                returned,
                                () =>
                                {
                                    // For a resident militia unit, a depot refit must begin before
                                    // the item is assigned. If BeginRefit fails, the callback
                                    // returns false.
                                    bool worn = !string.IsNullOrEmpty(unit.residentId)
                                        && VillageMilitaryService.IsMilitiaArchetype(
                                            CampaignSession.GetUnitDefinition(unit.archetypeId));
                                    if (worn && !MilitiaDepotService.BeginRefit(unit))
                                    {
                                        return false;
                                    }
                                    if (worn)
                                    {
                                        // The new item's slot bit is cleared in the worn mask, so
                                        // the worn checks here do not count it through that bit.
                                        unit.depot.wornMask &= ~MilitiaDepotService.Bit(slot);
                                    }
                                    unit.equipment.SetItem(slot, desired);
                                    return true;
                                }))
                        {
                            equipped++;
                        }
                    }
                }
            }
            // The change is recorded once per call, not once per item.
            if (equipped > 0)
            {
                CampaignSession.RecordEquipmentChanged();
            }
            return equipped;
        }

        /// <summary>
        /// Sets the standard on every non-null roster unit, including those at a depot or in combat
        /// that AutoEquipAll skips, and then auto-equips.
        /// </summary>
        public static int SetIssueStandardForAll(ItemInventory2D inventory, EquipmentIssueStandard standard)
        {
            CampaignState campaign = CampaignSession.State;
            MigrateLegacyCampaign(campaign, convertStoredSwordShieldKits: false);
            bool changed = false;
            foreach (CampaignUnitState unit in campaign.roster)
            {
                if (unit == null)
                {
                    continue;
                }
                EnsureUnitEquipment(unit, grantLegacyLoadout: false);
                if (unit.equipment.issueStandard != standard)
                {
                    unit.equipment.issueStandard = standard;
                    changed = true;
                }
            }
            int equipped = AutoEquipAll(inventory);
            // AutoEquipAll records a change only when it equipped something. This covers a
            // standard change with nothing issued, without recording twice.
            if (changed && equipped == 0)
            {
                CampaignSession.RecordEquipmentChanged();
            }
            return equipped;
        }

        public static bool HasShield(CampaignUnitState unit)
        {
            // The off-hand slot must count as worn for the depot and hold the iron shield,
            // compared case-insensitively.
            return MilitiaDepotService.IsWorn(unit, CampaignEquipmentSlot.OffHand)
                && string.Equals(unit?.equipment?.GetItemId(CampaignEquipmentSlot.OffHand),
                    ShieldId, StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasEquipped(CampaignUnitState unit, string itemId)
        {
            // A null unit, record or slot list gives false. An item counts only in a slot the
            // depot treats as worn.
            return unit?.equipment?.slots?.Any(slot => slot != null
                && MilitiaDepotService.IsWorn(unit, slot.slot)
                && string.Equals(slot.itemId, itemId, StringComparison.OrdinalIgnoreCase)) == true;
        }

        public static int CountEquipped(string itemId)
        {
            // Counts units wearing the item, not copies of it.
            return CampaignSession.Roster.Count(unit => HasEquipped(unit, itemId));
        }

        public static int CountFilledSlots(CampaignUnitState unit)
        {
            // Counts non-blank entries whether or not they are worn.
            return unit?.equipment?.slots?.Count(slot => slot != null
                && !string.IsNullOrWhiteSpace(slot.itemId)) ?? 0;
        }

        public static float ResolveDamageTakenMultiplier(CampaignUnitState unit)
        {
            // Iron armor is checked first. As arithmetic, 50 damage times 0.68 gives 34, and times
            // 0.82 for leather gives 41.
            if (HasEquipped(unit, IronArmorId))
            {
                return 0.68f;
            }
            if (HasEquipped(unit, LeatherArmorId))
            {
                return 0.82f;
            }
            return 1f;
        }

        public static CampaignEquipmentSlot? ResolveSlot(string itemId)
        {
            // Null or unknown ids give null, which makes Equip ignore the item.
            return WeaponArtKey(itemId) != null
                ? CampaignEquipmentSlot.MainHand
                : itemId switch
                {
                    ShieldId => CampaignEquipmentSlot.OffHand,
                    IronArmorId or LeatherArmorId => CampaignEquipmentSlot.Armor,
                    _ => null
                };
        }

        static IReadOnlyList<ItemAmount> GetPromotionRequirements(string targetArchetypeId)
        {
            // Returns an empty list when the catalog or rule is missing. GetPromotionReturns calls
            // this once for the slot set and again for each candidate slot.
            return MetalworkingCatalog.Load()?.FindEquipment(targetArchetypeId)?.promotionCosts
                ?? Array.Empty<ItemAmount>();
        }

        /// <summary>
        /// Each valid amount equips its item once, whatever its quantity. A later item for the same
        /// slot overwrites an earlier one.
        /// </summary>
        static void EquipAmounts(CampaignUnitState unit, IReadOnlyList<ItemAmount> items)
        {
            if (items == null)
            {
                return;
            }
            foreach (ItemAmount amount in items)
            {
                if (amount.item != null && amount.quantity > 0)
                {
                    Equip(unit, amount.item.ItemId);
                }
            }
        }

        /// <summary>
        /// An unknown id returns before a record is created.
        /// </summary>
        static void Equip(CampaignUnitState unit, string itemId)
        {
            CampaignEquipmentSlot? slot = ResolveSlot(itemId);
            if (slot == null)
            {
                return;
            }
            unit.equipment ??= new CampaignUnitEquipmentState();
            unit.equipment.SetItem(slot.Value, itemId);
            // Spears, axes and greatswords clear the off hand. Only an off-hand item equipped
            // afterwards survives: in a list of spear then shield, the shield stays.
            if (itemId == SpearId || itemId == FineSpearId || itemId == BattleAxeId
                || itemId == HookAxeId || itemId == NarrowGreatswordId || itemId == BroadGreatswordId)
            {
                unit.equipment.SetItem(CampaignEquipmentSlot.OffHand, string.Empty);
            }
        }

        /// <summary>
        /// Sword archetypes want an iron sword, plus a shield unless the main hand holds a
        /// greatsword. The spear militia wants a spear and the armored axeman a battle axe; other
        /// archetypes want nothing in hand. Armor follows the issue standard: Full wants iron,
        /// Standard wants leather, anything else wants none.
        /// </summary>
        static string GetDesiredItem(CampaignUnitState unit, CampaignEquipmentSlot slot)
        {
            EquipmentIssueStandard standard = unit.equipment.issueStandard;
            string archetype = unit.archetypeId ?? string.Empty;
            bool sword = archetype == "ally_soldier" || archetype == "ally_knight";
            bool spear = archetype == "ally_spear_militia";
            bool axe = archetype == "ally_armored_axeman";
            switch (slot)
            {
                case CampaignEquipmentSlot.MainHand:
                    return sword ? IronSwordId : spear ? SpearId : axe ? BattleAxeId : string.Empty;
                case CampaignEquipmentSlot.OffHand:
                    return sword
                            && unit.equipment.GetItemId(CampaignEquipmentSlot.MainHand) is not
                                    (NarrowGreatswordId or BroadGreatswordId)
                        ? ShieldId
                        : string.Empty;
                case CampaignEquipmentSlot.Armor:
                    return standard == EquipmentIssueStandard.Full
                        ? IronArmorId
                        : standard == EquipmentIssueStandard.Standard
                            ? LeatherArmorId
                            : string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Used only for units from legacy saves that have no record; unknown archetypes get
        /// nothing.
        /// </summary>
        static IEnumerable<string> GetLegacyLoadout(string archetypeId)
        {
            return archetypeId switch
            {
                "ally_soldier" => new[] { IronSwordId, ShieldId, IronArmorId },
                "ally_spear_militia" => new[] { SpearId, IronArmorId },
                "ally_knight" => new[] { IronSwordId, ShieldId, IronArmorId },
                "ally_armored_axeman" => new[] { BattleAxeId, IronArmorId },
                _ => Array.Empty<string>()
            };
        }

        /// <summary>
        /// Collapses retired helmets, greaves and gauntlets into at most one iron armor per unit.
        /// If no iron armor exists, the first retired piece becomes it and the rest are refunded.
        /// For example, helmet, greaves and gauntlets give iron armor plus 3 ingots. With iron
        /// armor already present, all three are refunded for 5 ingots.
        /// </summary>
        static void MigrateArmor(CampaignState state)
        {
            foreach (CampaignUnitState unit in state.roster)
            {
                List<CampaignEquipmentSlotState> slots = unit?.equipment?.slots;
                if (slots == null)
                {
                    continue;
                }
                // Collected into a separate list so that removing entries from slots inside the
                // loop does not disturb this enumeration.
                List<CampaignEquipmentSlotState> legacyPieces = slots.Where(s => s != null
                    && RetiredArmorMaterial(s.itemId) > 0).ToList();
                CampaignEquipmentSlotState migrated = slots.FirstOrDefault(s => s != null
                    && s.itemId == IronArmorId);
                foreach (CampaignEquipmentSlotState piece in legacyPieces)
                {
                    if (migrated == null)
                    {
                        migrated = piece;
                        // If the converted piece was worn under its old slot bit, the armor bit is
                        // set so the new armor counts as worn.
                        if (unit.depot != null
                            && (unit.depot.wornMask
                                & (1 << (int)piece.slot)) != 0)
                        {
                            unit.depot.wornMask |=
                                MilitiaDepotService.Bit(CampaignEquipmentSlot.Armor);
                        }
                        migrated.slot = CampaignEquipmentSlot.Armor;
                        migrated.itemId = IronArmorId;
                    }
                    else
                    {
                        RefundMetal(state, RetiredArmorMaterial(piece.itemId));
                        slots.Remove(piece);
                    }
                }
                MilitiaDepotState depot = unit.depot;
                if (depot != null
                    && (depot.step == MilitiaDepotStep.Helmet
                        || depot.step == MilitiaDepotStep.RemoveHelmet))
                {
                    // Depot steps for putting on or removing a helmet become the matching armor
                    // steps, and their progress is reset.
                    depot.step = depot.step == MilitiaDepotStep.Helmet
                        ? MilitiaDepotStep.Armor
                        : MilitiaDepotStep.RemoveArmor;
                    depot.elapsed = 0;
                    depot.contact = false;
                }
            }

            // Retired items are converted in every stored collection this campaign reaches:
            // stockpile, trade stock, reserves and orders, raider cargo, research inputs, building
            // costs, caravan manifests, founding cargo, ground piles and production queues.
            MigrateStoredItems(state.stockpile);
            MigrateStoredItems(state.trade?.merchantStock);
            MigrateStoredItems(state.trade?.reserves);
            foreach (TradeOrderState order in new[] { state.trade?.offeredOrder, state.trade?.activeOrder })
            {
                if (order != null)
                {
                    ConvertLooseItem(ref order.itemId, ref order.quantity);
                }
            }
            foreach (BanditRaiderState raider in state.worldMap?.banditCamp?.raid?.raiders ?? new List<BanditRaiderState>())
            {
                foreach (FoodLot lot in raider?.cargo ?? new List<FoodLot>())
                {
                    if (lot != null)
                    {
                        ConvertLooseItem(ref lot.itemId, ref lot.quantity);
                    }
                }
            }
            MigrateStoredItems(state.research?.active?.paidInputs);
            foreach (PlacedBuildingState placedBuilding in state.placedBuildings ?? new List<PlacedBuildingState>())
            {
                MigrateStoredItems(placedBuilding?.improvementPaidCosts);
            }
            foreach (WorldCaravanJourney caravan in state.worldMap?.caravans ?? new List<WorldCaravanJourney>())
            {
                MigrateStoredItems(caravan?.contractCargo);
                MigrateStoredItems(caravan?.outboundManifest);
                MigrateStoredItems(caravan?.returnManifest);
            }
            foreach (FoundingCargoState cargo in state.foundingCamp?.cargo ?? new List<FoundingCargoState>())
            {
                if (cargo != null)
                {
                    ConvertLooseItem(ref cargo.itemId, ref cargo.quantity);
                }
            }
            foreach (GroundItemPileState pile in state.settlement?.groundItemPiles ?? new List<GroundItemPileState>())
            {
                if (pile != null)
                {
                    ConvertLooseItem(ref pile.itemId, ref pile.quantity);
                }
            }
            foreach (ProductionQueueState queue in state.settlement?.productionQueues ?? new List<ProductionQueueState>())
            {
                if (queue == null)
                {
                    continue;
                }
                // Retired forge recipes are remapped so queued work points at recipes that still
                // exist.
                queue.recipeId = CurrentRecipe(queue.recipeId);
                foreach (TopDownActionRPG.Settlement.Production.ProductionMaterialReserve reserve
                    in queue.materialReserves ?? new List<TopDownActionRPG.Settlement.Production.ProductionMaterialReserve>())
                {
                    if (reserve != null)
                    {
                        ConvertLooseItem(ref reserve.itemId, ref reserve.quantity);
                    }
                }
                foreach (TopDownActionRPG.Settlement.Production.ProductionOrder order
                    in queue.orders ?? new List<TopDownActionRPG.Settlement.Production.ProductionOrder>())
                {
                    if (order == null)
                    {
                        continue;
                    }
                    order.recipeId = CurrentRecipe(order.recipeId);
                    if (order.batch == null)
                    {
                        continue;
                    }
                    foreach (TopDownActionRPG.Settlement.Production.ProductionAmount item
                        in order.batch.inputs ?? new List<TopDownActionRPG.Settlement.Production.ProductionAmount>())
                    {
                        if (item != null)
                        {
                            ConvertLooseItem(ref item.itemId, ref item.quantity);
                        }
                    }
                    foreach (TopDownActionRPG.Settlement.Production.ProductionAmount item
                        in order.batch.outputs ?? new List<TopDownActionRPG.Settlement.Production.ProductionAmount>())
                    {
                        if (item != null)
                        {
                            ConvertLooseItem(ref item.itemId, ref item.quantity);
                        }
                    }
                }
            }
        }

        static void RefundMetal(CampaignState state, int quantity)
        {
            // Adds the refund to the campaign's stored ingot count.
            state.SetItemCount("material_iron_ingot",
                state.GetItemCount("material_iron_ingot") + quantity);
        }

        /// <summary>
        /// Ingot value of each retired piece. Zero also means the id is not a retired piece, which
        /// callers use as the test.
        /// </summary>
        static int RetiredArmorMaterial(string id) => id switch
        {
            "equipment_helmet_iron" or "equipment_greaves_iron" => 2,
            "equipment_gauntlets_iron" => 1,
            _ => 0
        };

        /// <summary>
        /// Unknown ids pass through unchanged.
        /// </summary>
        static string CurrentRecipe(string id) => id switch
        {
            "recipe_forge_helmet" or "recipe_forge_gauntlets"
                or "recipe_forge_greaves"
                or "recipe_forge_heavyarmorupgrade" => "recipe_forge_armor",
            "recipe_forge_knightswordshieldupgrade" => "recipe_forge_sword",
            _ => id
        };

        /// <summary>
        /// Retired pieces become ingots: 5 helmets give 10 ingots. The product is computed in long
        /// and capped at int.MaxValue. Upgrade kits keep their quantity and become iron armor or an
        /// iron sword.
        /// </summary>
        static void ConvertLooseItem(ref string id, ref int quantity)
        {
            int ingots = RetiredArmorMaterial(id);
            if (ingots > 0)
            {
                id = "material_iron_ingot";
                quantity = (int)Math.Min(int.MaxValue, (long)quantity * ingots);
            }
            else if (id == "equipment_armor_heavy_upgrade")
            {
                id = IronArmorId;
            }
            else if (id == "equipment_knight_upgrade")
            {
                id = IronSwordId;
            }
        }

        static void MigrateStoredItems(List<CampaignItemState> items)
        {
            if (items == null)
            {
                return;
            }
            foreach (CampaignItemState stored in items)
            {
                if (stored != null)
                {
                    ConvertLooseItem(ref stored.itemId, ref stored.quantity);
                }
            }
            // Conversion can leave two stacks with the same id, such as existing ingots and
            // converted ones. Their total moves to the first stack, capped at int.MaxValue, and
            // the others are removed. ToArray fixes the groups before any removal.
            foreach (IGrouping<string, CampaignItemState> duplicate
                     in items.Where(i => i != null).GroupBy(i => i.itemId)
                         .Where(g => g.Count() > 1).ToArray())
            {
                duplicate.First().quantity = (int)Math.Min(int.MaxValue, duplicate.Sum(i => (long)i.quantity));
                foreach (CampaignItemState extra in duplicate.Skip(1))
                {
                    items.Remove(extra);
                }
            }
        }

        static void NormalizeSlots(CampaignUnitEquipmentState equipment)
        {
            // Drops null entries, undefined slot values and blank ids, then keeps the last entry
            // for each slot. Whitespace-only ids are filtered out before trimming, so no entry
            // ends up empty.
            equipment.slots = (equipment.slots ?? new List<CampaignEquipmentSlotState>())
                .Where(slot => slot != null
                    && Enum.IsDefined(typeof(CampaignEquipmentSlot), slot.slot)
                    && !string.IsNullOrWhiteSpace(slot.itemId))
                .GroupBy(slot => slot.slot)
                .Select(group => group.Last())
                .ToList();
            foreach (CampaignEquipmentSlotState slot in equipment.slots)
            {
                slot.itemId = slot.itemId.Trim();
                // Slot condition is kept within 0 to 1, so 1.4 becomes 1 and -0.2 becomes 0.
                slot.condition = Mathf.Clamp01(slot.condition);
            }
        }
    }
}
