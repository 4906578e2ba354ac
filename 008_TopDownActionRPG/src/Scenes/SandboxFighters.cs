/*
 * Builds the player's knight for the developer sandboxes in code. Each component is wired into the
 * next in creation order, as in CombatUnitPrefabs.Unit, but the knight gets three attacks and a
 * PlayerCombatInput2D that is handed the scene's camera. Attack builds each MeleeAttackSpec from
 * six values and fixes the frame layout that all three attacks share.
 */
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The player's knight of the developer sandboxes as it was authored: a body with its motor, facing,
    /// health, defense and attacks (light two-hit combo, held heavy attack, block), a hurtbox child and the
    /// player's combat input.
    /// </summary>
    internal static class SandboxFighters
    {
        internal static GameObject CreateKnight(Camera camera)
        {
            // The renderer is added with the object so that facing and the animator can both be
            // given it.
            GameObject knight = new GameObject("Knight", typeof(SpriteRenderer));
            SpriteRenderer renderer = knight.GetComponent<SpriteRenderer>();
            Rigidbody2D body = knight.AddComponent<Rigidbody2D>();
            body.freezeRotation = true;
            knight.AddComponent<CircleCollider2D>().radius = 0.24f;
            UnitMotor2D motor = knight.AddComponent<UnitMotor2D>();
            motor.Configure(body, 4.25f);
            UnitFacing2D facing = knight.AddComponent<UnitFacing2D>();
            facing.Configure(renderer);
            CombatSpriteAnimator2D animator = knight.AddComponent<CombatSpriteAnimator2D>();
            animator.Configure(renderer, motor, null);
            Health2D health = knight.AddComponent<Health2D>();
            health.Configure(120f);
            AttackRunner2D attacks = knight.AddComponent<AttackRunner2D>();
            attacks.Configure(facing, motor, animator, knight.transform);
            // The list is indexed from 0. Attack01 chains into index 1, Attack02, whose -1 gives
            // it no follow-up, so the light combo is two hits. Attack03 is the slowest (0.7
            // seconds) and hardest (32 damage, 6 knockback) and has no chain.
            SerializedFields.Set(attacks, "attacks", new[]
            {
                Attack("Attack01", 0.42f, 12f, 3f, 0.18f, 1),
                Attack("Attack02", 0.46f, 14f, 3f, 0.2f, -1),
                Attack("Attack03", 0.7f, 32f, 6f, 0.4f, -1)
            });
            UnitDefense2D defense = knight.AddComponent<UnitDefense2D>();
            defense.Configure(CombatFaction.Player, health, motor, facing, animator, attacks);
            SerializedFields.Set(defense, "canBlock", true);

            GameObject hurtbox = new GameObject("Hurtbox");
            hurtbox.transform.SetParent(knight.transform, false);
            BoxCollider2D area = hurtbox.AddComponent<BoxCollider2D>();
            area.size = new Vector2(0.6f, 0.9f);
            area.offset = new Vector2(0f, 0.35f);
            hurtbox.AddComponent<Hurtbox2D>().Configure(defense);

            // Input is configured last because it needs the motor, facing, attacks and defence
            // already built, plus the camera passed in.
            knight.AddComponent<PlayerCombatInput2D>().Configure(motor, facing, attacks, defense, camera);
            return knight;
        }

        /// <summary>
        /// Every attack has six animation frames, lands its single hit over frames 2 to 3 and opens
        /// its chain window at frame 3. Only the timing, damage, knockback, stun and chain target
        /// vary. If Attack01's 0.42 seconds is shared evenly, each frame lasts 0.07 seconds.
        /// </summary>
        private static MeleeAttackSpec Attack(string animationKey, float duration, float damage, float knockback, float hitStun, int chainTo)
        {
            return new MeleeAttackSpec
            {
                name = animationKey,
                animationKey = animationKey,
                duration = duration,
                animationFrameCount = 6,
                chainStartFrame = 3,
                chainToAttackIndex = chainTo,
                hitEvents = new[]
                {
                    new MeleeHitEvent { firstActiveFrame = 2, lastActiveFrame = 3, damage = damage, knockback = knockback, hitStun = hitStun }
                }
            };
        }
    }
}
