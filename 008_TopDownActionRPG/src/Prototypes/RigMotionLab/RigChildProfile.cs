/*
 * Holds fixed tuning for a smaller actor variant. CreateSprites builds its sprite set, and Apply
 * rescales an existing actor's motion and meal placement, taking stride from the adult cycle
 * distance the caller passes in.
 */
using UnityEngine;

namespace TopDownActionRPG.Prototypes.RigMotionLab
{
    public static class RigChildProfile
    {
        public const float SpeedMultiplier = 2f / 2.6f;
        public const float StrideMultiplier = 0.65f;
        public const float MealFrequency = 0.45f;

        public static RigLabSprites CreateSprites(
            Texture2D body,
            Texture2D[] clothing,
            Texture2D[] hair,
            Texture2D tools,
            Material material)
        {
            return new RigLabSprites(body, clothing, hair, tools, material,
                hair.Length, 19, 24f / 36f);
        }

        public static void Apply(RigLabActor actor, float adultCycleDistance)
        {
            actor.MotionScale = 0.85f;
            // The stride is relative, so an adult cycle of 2.0 units gives 2.0 × 0.65 = 1.3 units.
            actor.TravelCycleDistance = adultCycleDistance * StrideMultiplier;
            actor.TravelHopHeight = 0.04f;
            actor.MealMouthAnchor = new Vector2(3f / 24f, 0.5f / 24f);
            actor.MealOffset = Vector2.down / 24f;
        }
    }
}
