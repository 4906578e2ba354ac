/*
 * Turns enemy deaths into loot. It listens for the combat unit registry's removal event and
 * records each dead enemy with the expedition run context. It then spawns a flyout icon for every
 * rolled drop that has an icon. A flag tracks the subscription so OnEnable and Configure cannot
 * attach the handler twice, and Configure detaches from the previous registry first.
 */
using TopDownActionRPG.Combat;
using TopDownActionRPG.Loot;
using UnityEngine;

namespace TopDownActionRPG.Expedition
{
    [DisallowMultipleComponent]
    public sealed class ExpeditionLootCollector2D : MonoBehaviour
    {
        [SerializeField] private CombatUnitRegistry2D registry;
        [SerializeField] private Camera worldCamera;
        private bool subscribed;

        public void Configure(CombatUnitRegistry2D unitRegistry, Camera camera)
        {
            Unsubscribe();
            registry = unitRegistry;
            worldCamera = camera;
            Subscribe();
        }

        private void OnEnable() => Subscribe();
        private void OnDisable() => Unsubscribe();

        private void Subscribe()
        {
            if (subscribed || registry == null) return;
            registry.UnitRemoved += HandleUnitRemoved;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (subscribed && registry != null) registry.UnitRemoved -= HandleUnitRemoved;
            // The flag is cleared even when the registry is already gone, so a later Subscribe can
            // attach to a new one.
            subscribed = false;
        }

        private void HandleUnitRemoved(SimpleMeleeBrain2D unit)
        {
            // Only removals of enemy units that are actually dead count; any other removal
            // produces no loot.
            if (unit == null || unit.Defense == null || unit.Defense.Faction != CombatFaction.Enemy || !unit.Defense.IsDead) return;
            LootRoll[] drops = ExpeditionRunContext.RecordEnemyDefeat(unit);
            // Icons start 0.65 units above the unit's position.
            Vector2 origin = (Vector2)unit.transform.position + Vector2.up * 0.65f;
            foreach (LootRoll drop in drops)
            {
                // A drop without an item or an icon gets no visual, but it was still returned by
                // the defeat record.
                if (drop.Item == null || drop.Item.Icon == null) continue;
                GameObject visual = new GameObject("Loot - " + drop.Item.DisplayName, typeof(SpriteRenderer));
                visual.AddComponent<ExpeditionLootFlyout2D>().Configure(drop.Item.Icon, worldCamera, origin);
            }
        }
    }
}
