using TopDownActionRPG.Campaign;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.Presentation
{
    /// <summary>
    /// Resolves a soldier's outfit and hair: the outfit of the villager's profession,
    /// replaced by the leather armour outfit once that armour is equipped.
    /// </summary>
    public static class SoldierAppearance
    {
        public static (int outfit, int hair) Resolve(RealtimeRigVisuals visuals, CampaignUnitState unit)
        {
            VillageResidentState resident = string.IsNullOrEmpty(unit?.residentId) ? null : VillagePopulation.Find(unit.residentId);
            // A reserved return profession takes precedence over the current labour role. With no
            // resident or an unknown role, the outfit is 0.
            bool hasKnownRole = System.Enum.TryParse(resident?.population?.returnProfessionReserved == true
                ? resident.population.returnProfession : resident?.laborRole, out VillageLaborRole originalRole);
            int outfit = hasKnownRole ? RealtimeVillagerRig2D.OutfitFor(originalRole) : 0;
            string seed = string.IsNullOrEmpty(unit?.residentId) ? unit?.unitId : unit.residentId;
            // A farmer wears the hat again while taking armour off at the depot.
            int hair = (unit?.depot is { Active: true } depotState && depotState.step >= MilitiaDepotStep.RemoveArmor
                && !MilitiaDepotService.IsWorn(unit, CampaignEquipmentSlot.Armor)) && hasKnownRole && originalRole == VillageLaborRole.Farmer && visuals.farmerHatIndex >= 0
                ? visuals.farmerHatIndex : visuals.NaturalHairFor(seed);
            const string basic = "equipment_armor_basic", leather = "equipment_armor_leather";
            bool armor = CampaignEquipmentService.HasEquipped(unit, basic), leathered = CampaignEquipmentService.HasEquipped(unit, leather);
            // Leather replaces the profession outfit. Basic armour is passed for both armour
            // flags.
            return visuals.ResolveAppearance(leathered ? visuals.leatherArmorIndex : outfit, hair, armor, armor);
        }
    }
}
