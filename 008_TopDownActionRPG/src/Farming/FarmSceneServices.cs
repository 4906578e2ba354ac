/*
 * Finds the day cycle, work board and navigation grid for a requesting component, caching one
 * instance of each in static fields. A cached instance is reused only while it is alive and in the
 * requester's scene; otherwise every loaded object of that type is searched again.
 */
using TopDownActionRPG.Combat;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Farming
{
    /// <summary>Shared scene service lookup; results are revalidated against the requester's scene.</summary>
    internal static class FarmSceneServices
    {
        private static FarmDayCycle2D dayCycle;
        private static VillageWorkBoard2D workBoard;
        private static DynamicNavigationGrid2D navigation;

        public static FarmDayCycle2D DayCycle(Component owner)
        {
            return Resolve(owner, ref dayCycle);
        }

        public static VillageWorkBoard2D WorkBoard(Component owner)
        {
            return Resolve(owner, ref workBoard);
        }

        public static DynamicNavigationGrid2D Navigation(Component owner)
        {
            return Resolve(owner, ref navigation);
        }

        private static T Resolve<T>(Component owner, ref T cached) where T : Component
        {
            // A destroyed cached object compares equal to null through Unity's overload, so it is
            // looked up again. A requester in a different scene also forces a new lookup and
            // replaces the shared cache.
            if (cached == null || cached.gameObject.scene != owner.gameObject.scene)
                cached = FindInScene<T>(owner.gameObject.scene);
            return cached;
        }

        private static T FindInScene<T>(Scene scene) where T : Component
        {
            foreach (T candidate in Object.FindObjectsByType<T>())
                if (candidate.gameObject.scene == scene)
                    return candidate;
            // Returns null when no object of that type is in the scene, so callers must handle a
            // missing service.
            return null;
        }
    }
}
