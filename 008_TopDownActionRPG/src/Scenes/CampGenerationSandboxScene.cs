using TopDownActionRPG.Buildings.Fences;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Expedition.Generation;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The camp layout sandbox (a developer scene started with --scene CampGenerationSandbox): a camera, the
    /// navigation grid the fences register with, the camp environment and the controller whose keys 1-3 pick
    /// the archetype and R re-rolls the seed.
    /// </summary>
    public static class CampGenerationSandboxScene
    {
        public static void Build()
        {
            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.position = new Vector3(40f, 28f, -10f);
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 16f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.18f, 0.22f, 0.14f);

            // The grid covers the environment's default 80 x 56 map.
            DynamicNavigationGrid2D grid = new GameObject("Navigation Grid").AddComponent<DynamicNavigationGrid2D>();
            grid.Configure(new Rect(-0.5f, -0.5f, 80f, 56f), 0.5f, 0.32f);

            ProceduralCampEnvironment2D environment = new GameObject("Camp Environment").AddComponent<ProceduralCampEnvironment2D>();
            environment.Configure(CampArchetype.OpenOutpost, 12, Resources.Load<GameObject>("Sandboxes/CampFence"), grid,
                null, null, null, null, null, null, null, null);

            new GameObject("Camp Generation Sandbox").AddComponent<CampGenerationSandboxController>().Configure(environment, camera);
        }

        /// <summary>
        /// The camp fence prefab: a connectable barrier with its five authored collider parts and a palette
        /// whose sprites are left unassigned (no art ships).
        /// </summary>
        public static GameObject CreateFencePrefab()
        {
            GameObject fence = new GameObject("Camp Fence", typeof(SpriteRenderer));
            FenceTilePalette palette = ScriptableObject.CreateInstance<FenceTilePalette>();
            palette.Configure(new Sprite[16], 300);
            ConnectableBarrier2D barrier = fence.AddComponent<ConnectableBarrier2D>();
            barrier.Configure("camp_fence", palette, fence.GetComponent<SpriteRenderer>());
            barrier.EnsureAuthoredColliderParts(1f, 0.2f);
            return fence;
        }
    }
}
