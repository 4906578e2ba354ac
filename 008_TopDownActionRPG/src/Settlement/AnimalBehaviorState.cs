/*
 * A serializable per-animal behaviour snapshot: positions, current activity, countdown timers and
 * a random seed, so an animal can be saved and restored. Normalize repairs non-finite or
 * out-of-range values, and then Initialize seeds only states that are not yet initialized. Range
 * advances the seed on every call, so the order of draws decides the outcome.
 */
using System;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [Serializable]
    public sealed class AnimalBehaviorState
    {
        public bool initialized;
        public Vector2 position, destination, threat;
        public AnimalActivity activity;
        public float remaining, perception, safeFor;
        public uint random;

        public void Normalize()
        {
            // Any non-finite vector marks the state for reseeding.
            if (!Finite(position) || !Finite(destination) || !Finite(threat)) initialized = false;
            if (!Finite(position)) position = default;
            if (!Finite(destination)) destination = position;
            if (!Finite(threat)) threat = position;
            if (!Enum.IsDefined(typeof(AnimalActivity), activity)) activity = AnimalActivity.Idle;
            remaining = float.IsFinite(remaining) ? Mathf.Clamp(remaining, 0, 60) : 0;
            perception = float.IsFinite(perception) ? Mathf.Clamp(perception, 0, 1) : 0;
            safeFor = float.IsFinite(safeFor) ? Mathf.Clamp(safeFor, 0, 30) : 0;
        }
        private static bool Finite(Vector2 p)
        { return float.IsFinite(p.x) && float.IsFinite(p.y); }
        public float Range(float min, float max)
        {
            // xorshift32 stays at zero forever, so zero is replaced with 1.
            if (random == 0) random = 1;
            random ^= random << 13;
            random ^= random >> 17;
            random ^= random << 5;
            // The low 24 bits divided by 2^24 give a fraction in [0, 1).
            return Mathf.Lerp(min, max, (random & 0xffffff) / 16777216f);
        }
        public void Initialize(string id, Vector2 origin)
        {
            if (initialized) return;
            // Deliberately not string.GetHashCode: identical animal ids need
            // identical first maps across Unity versions and platforms too.
            random = 2166136261u;
            string value = id ?? "";
            for (int i = 0; i < value.Length; i++) random = (random ^ value[i]) * 16777619u;
            position = destination = origin; activity = AnimalActivity.Idle;
            remaining = Range(.5f, 5f); perception = Range(0, .6f); safeFor = 0;
            initialized = true;
        }
    }
}
