/*
 * Battle representation of one campaign unit. Configure copies the unit's identity and clamped
 * level onto the GameObject and sets up its Health2D, UnitDefense2D and SimpleMeleeBrain2D.
 * BuildReport turns its health back into an expedition report.
 */
using TopDownActionRPG.Combat;
using UnityEngine;
namespace TopDownActionRPG.Campaign
{
    [DisallowMultipleComponent, RequireComponent(typeof(Health2D)), RequireComponent(typeof(UnitDefense2D)), RequireComponent(typeof(SimpleMeleeBrain2D))]
    public sealed class CampaignBattleUnit2D : MonoBehaviour
    {
        [SerializeField] private Health2D health; [SerializeField] private string unitId = string.Empty;
        [SerializeField] private string archetypeId = string.Empty; [SerializeField, Min(1)] private int deployedLevel = 1;
        public string UnitId => unitId;
        public string ArchetypeId => archetypeId;
        public int DeployedLevel => deployedLevel;
        public void Configure(CampaignUnitState member, CampaignUnitArchetypeDefinition definition)
        {
            // Null input leaves the serialized defaults in place.
            if (member == null || definition == null) return;
            // The level is clamped to 1..MaximumLevel; for example, level 7 with a maximum of 5
            // deploys at 5.
            unitId = member.unitId; archetypeId = member.archetypeId; deployedLevel = Mathf.Clamp(member.level, 1, definition.MaximumLevel);
            health = GetComponent<Health2D>(); UnitDefense2D defense = GetComponent<UnitDefense2D>(); SimpleMeleeBrain2D brain = GetComponent<SimpleMeleeBrain2D>();
            // Blocking needs both the archetype unlocking it at the deployed level and an equipped
            // shield; the same flag feeds the defense and the brain's attack set.
            bool shield = definition.CanBlockAtLevel(deployedLevel) && CampaignEquipmentService.HasShield(member);
            health.PrepareForBattle(CampaignSession.GetDeploymentHealth(member));
            defense.ConfigureRuntimeBlockCapability(shield); defense.ConfigureRuntimeArmor(CampaignEquipmentService.ResolveDamageTakenMultiplier(member));
            brain.ConfigureAvailableAttacks(definition.GetUnlockedAttackIndices(deployedLevel), shield);
            gameObject.name = $"{TopDownActionRPG.Localization.GameLocalization.TranslateCallsign(member.callsign)} - {definition.DisplayName} {string.Format("(Lv.{0})", deployedLevel)}";
        }
        public TopDownActionRPG.Expedition.ExpeditionUnitReport BuildReport()
        {
            if (health == null) health = GetComponent<Health2D>();
            bool alive = health != null && !health.IsDead;
            // A dead unit reports zero health whatever Normalized holds.
            float normalized = alive ? health.Normalized : 0f;
            return new TopDownActionRPG.Expedition.ExpeditionUnitReport(unitId, alive, normalized);
        }
    }
}
