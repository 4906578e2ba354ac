/*
 * Drives Time.timeScale from a shared SimulationTimeState that combines a chosen speed with a set
 * of pause owners. Callers pause and release with an owner object, and each change that alters the
 * state ends in Apply, which writes the effective speed. After every scene load, owners that are
 * destroyed Unity objects are released so they cannot keep the game paused.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.World.Simulation
{
    public static class GameTime
    {
        private static readonly SimulationTimeState state = new();
        private static readonly System.Collections.Generic.List<object> deadOwners = new();

        public static float DesiredSpeed => state.DesiredSpeed;
        public static int PauseCount => state.PauseCount;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            state.Reset(1f);
            deadOwners.Clear();
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Apply();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Holders from a destroyed scene should not keep the new scene paused, but a live
            // owner outside a scene (for example the persistent campaign pause menu) must remain.
            deadOwners.Clear();
            foreach (var owner in state.Owners)
                if (owner is UnityEngine.Object unityObject && unityObject == null) deadOwners.Add(owner);
            // Owners are collected first and released afterwards, so the set is not changed while
            // it is being enumerated.
            foreach (var owner in deadOwners) state.Release(owner);
            deadOwners.Clear();
            Apply();
        }

        public static void SetSpeed(float speed)
        {
            state.SetSpeed(speed);
            Apply();
        }

        public static void Pause(Object owner)
        {
            if (owner == null) return;
            // On the first pause the current timeScale becomes the speed to restore, so a value
            // set directly on Time.timeScale survives the pause; NaN and infinity are ignored.
            if (state.PauseCount == 0 && float.IsFinite(Time.timeScale)) state.SetSpeed(Time.timeScale);
            state.Pause(owner);
            Apply();
        }

        public static void Release(Object owner)
        {
            if (!state.Release(owner)) return;
            Apply();
        }

        public static void Apply()
        {
            Time.timeScale = state.EffectiveSpeed;
        }
    }
}
