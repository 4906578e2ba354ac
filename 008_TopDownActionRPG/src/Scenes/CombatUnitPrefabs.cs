/*
 * Builds the eight melee units in code, each by one call to Unit with its name, faction, maximum
 * health, speed, single-hit damage and whether it can block. Unit adds the physics body first,
 * then components in an order where each Configure call receives the ones made before it: motor,
 * facing, health, animator, attack runner, defence and brain. A hurtbox child that points back at
 * the defence comes last. The attack list and canBlock have no Configure method, so they are
 * written by name through SerializedFields.
 */
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The melee units as they were authored as prefabs (Resources/Combat/Units), each a complete
    /// combat unit: body, motor, facing, health, attacks, defence, brain and a hurtbox child.
    /// Allies are the four company archetypes; enemies are the orc roster of the camps and sieges.
    /// </summary>
    public static class CombatUnitPrefabs
    {
        /// <summary>
        /// Allies are sturdier and hit harder than orcs of a similar role: the soldier has 100
        /// health and 16 damage against the raider's 60 and 10.
        /// </summary>
        public static GameObject AllySoldier() => Unit("Ally Soldier", CombatFaction.Player, 100f, 3.1f, 16f, true);
        public static GameObject AllySpearMilitia() => Unit("Ally Spear Militia", CombatFaction.Player, 90f, 3.2f, 18f, false);
        public static GameObject AllyKnight() => Unit("Ally Knight", CombatFaction.Player, 130f, 2.9f, 20f, true);
        public static GameObject AllyArmoredAxeman() => Unit("Ally Armored Axeman", CombatFaction.Player, 120f, 2.8f, 24f, false);
        public static GameObject OrcRaider() => Unit("Orc Raider", CombatFaction.Enemy, 60f, 3.0f, 10f, false);
        public static GameObject OrcSpearman() => Unit("Orc Spearman", CombatFaction.Enemy, 65f, 3.0f, 11f, false);
        public static GameObject OrcGuard() => Unit("Orc Guard", CombatFaction.Enemy, 90f, 2.7f, 13f, true);
        public static GameObject OrcWarlord() => Unit("Orc Warlord", CombatFaction.Enemy, 150f, 2.6f, 18f, true);

        static GameObject Unit(string name, CombatFaction faction, float maximumHealth, float speed, float damage, bool canBlock)
        {
            var root = new GameObject(name);
            var body = root.AddComponent<Rigidbody2D>();
            // Zero gravity keeps a top-down unit from sliding along y, and frozen rotation keeps
            // it upright when bodies push it.
            body.gravityScale = 0f;
            body.freezeRotation = true;
            root.AddComponent<CircleCollider2D>().radius = 0.28f;
            var renderer = root.AddComponent<SpriteRenderer>();
            var motor = root.AddComponent<UnitMotor2D>();
            motor.Configure(body, speed);
            var facing = root.AddComponent<UnitFacing2D>();
            facing.Configure(renderer);
            var health = root.AddComponent<Health2D>();
            health.Configure(maximumHealth);
            var animator = root.AddComponent<CombatSpriteAnimator2D>();
            animator.Configure(renderer, motor, null);
            var attacks = root.AddComponent<AttackRunner2D>();
            attacks.Configure(facing, motor, animator, root.transform);
            // Each unit gets one attack with one hit event that carries only its damage; every
            // other spec field keeps its default. The name must match a serialized field of
            // AttackRunner2D, or Set throws.
            SerializedFields.Set(attacks, "attacks", new[]
            {
                new MeleeAttackSpec { hitEvents = new[] { new MeleeHitEvent { damage = damage } } }
            });
            var defense = root.AddComponent<UnitDefense2D>();
            defense.Configure(faction, health, motor, facing, animator, attacks);
            SerializedFields.Set(defense, "canBlock", canBlock);
            // The brain gets null as its first argument; CombatSandboxScene gives a loaded orc its
            // target afterwards through SetTarget.
            root.AddComponent<SimpleMeleeBrain2D>().Configure(null, motor, facing, defense, attacks);

            // Hits are taken on this child's box, 0.6 wide and 0.9 tall with its centre 0.35 above
            // the root, which is kept apart from the 0.28-radius body circle.
            var hurtbox = new GameObject("Hurtbox");
            hurtbox.transform.SetParent(root.transform, false);
            var hitArea = hurtbox.AddComponent<BoxCollider2D>();
            hitArea.size = new Vector2(0.6f, 0.9f);
            hitArea.offset = new Vector2(0f, 0.35f);
            hurtbox.AddComponent<Hurtbox2D>().Configure(defense);
            return root;
        }
    }
}
