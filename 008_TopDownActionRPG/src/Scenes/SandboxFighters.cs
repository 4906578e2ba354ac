using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The melee fighters of the developer sandboxes as they were authored: a body with its motor, facing,
    /// health, defense and attacks, and a hurtbox child. The knight is the player's fighter (light two-hit
    /// combo, held heavy attack, block); the orc is brain-driven.
    /// </summary>
    internal static class SandboxFighters
    {
        internal static GameObject CreateKnight(Camera camera)
        {
            GameObject knight = CreateFighter("Knight", CombatFaction.Player, 120f, true,
                Attack("Light Slash", "Attack01", 0.42f, 12f, 3f, 0.18f, 1),
                Attack("Return Slash", "Attack02", 0.46f, 14f, 3f, 0.2f, -1),
                Attack("Heavy Strike", "Attack03", 0.7f, 32f, 6f, 0.4f, -1));
            PlayerCombatInput2D input = knight.AddComponent<PlayerCombatInput2D>();
            input.Configure(knight.GetComponent<UnitMotor2D>(), knight.GetComponent<UnitFacing2D>(),
                knight.GetComponent<AttackRunner2D>(), knight.GetComponent<UnitDefense2D>(), camera);
            return knight;
        }

        internal static GameObject CreateOrc(Transform target)
        {
            GameObject orc = CreateFighter("Orc", CombatFaction.Enemy, 100f, true,
                Attack("Cleave", "Attack01", 0.6f, 11f, 3.5f, 0.2f, -1));
            AddBrain(orc, target);
            return orc;
        }

        private static void AddBrain(GameObject unit, Transform target)
        {
            unit.AddComponent<SimpleMeleeBrain2D>().Configure(target, unit.GetComponent<UnitMotor2D>(),
                unit.GetComponent<UnitFacing2D>(), unit.GetComponent<UnitDefense2D>(), unit.GetComponent<AttackRunner2D>());
        }

        private static GameObject CreateFighter(string name, CombatFaction faction, float health, bool canBlock, params MeleeAttackSpec[] attacks)
        {
            GameObject unit = new GameObject(name, typeof(SpriteRenderer));
            Rigidbody2D body = unit.AddComponent<Rigidbody2D>();
            body.freezeRotation = true;
            unit.AddComponent<CircleCollider2D>().radius = 0.24f;
            UnitMotor2D motor = unit.AddComponent<UnitMotor2D>();
            motor.Configure(body, faction == CombatFaction.Player ? 4.25f : 3.4f);
            UnitFacing2D facing = unit.AddComponent<UnitFacing2D>();
            facing.Configure(unit.GetComponent<SpriteRenderer>());
            CombatSpriteAnimator2D animator = unit.AddComponent<CombatSpriteAnimator2D>();
            animator.Configure(unit.GetComponent<SpriteRenderer>(), motor, null);
            Health2D unitHealth = unit.AddComponent<Health2D>();
            unitHealth.Configure(health);
            AttackRunner2D runner = unit.AddComponent<AttackRunner2D>();
            runner.Configure(facing, motor, animator, unit.transform);
            SerializedFields.Set(runner, "attacks", attacks);
            UnitDefense2D defense = unit.AddComponent<UnitDefense2D>();
            defense.Configure(faction, unitHealth, motor, facing, animator, runner);
            SerializedFields.Set(defense, "canBlock", canBlock);

            GameObject hurtbox = new GameObject("Hurtbox");
            hurtbox.transform.SetParent(unit.transform, false);
            hurtbox.transform.localPosition = new Vector3(0f, 0.45f, 0f);
            BoxCollider2D box = hurtbox.AddComponent<BoxCollider2D>();
            box.size = new Vector2(0.6f, 0.9f);
            box.isTrigger = true;
            hurtbox.AddComponent<Hurtbox2D>().Configure(defense);
            return unit;
        }

        private static MeleeAttackSpec Attack(string name, string animationKey, float duration, float damage, float knockback, float hitStun, int chainTo)
        {
            return new MeleeAttackSpec
            {
                name = name,
                animationKey = animationKey,
                duration = duration,
                animationFrameCount = 6,
                chainStartFrame = 3,
                chainToAttackIndex = chainTo,
                hitEvents = new[]
                {
                    new MeleeHitEvent { name = name, firstActiveFrame = 2, lastActiveFrame = 3, damage = damage, knockback = knockback, hitStun = hitStun }
                }
            };
        }
    }
}
