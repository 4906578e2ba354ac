using TopDownActionRPG.Combat;
using TopDownActionRPG.Expedition.Generation;
using TopDownActionRPG.World;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The camp layout sandbox (a developer scene started with --scene CampGenerationSandbox): a camera, the
    /// navigation grid the fences register with, the camp environment with the orc camps' fence, ground and
    /// orcs, and the controller whose keys 1-3 pick the archetype and R re-rolls the seed.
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
            environment.Configure(CampArchetype.OpenOutpost, 12, Resources.Load<GameObject>("Expedition/CampFence"), grid,
                Resources.Load<TerrainVisualPalette>("World/TerrainVisualPalette")?.DirtGround, null, null,
                Resources.Load<Sprite>("Expedition/LargeTent"), Resources.Load<Sprite>("Expedition/SmallTent"),
                Resources.Load<GameObject>("Combat/Units/OrcRaider"), Resources.Load<GameObject>("Combat/Units/OrcGuard"),
                Resources.Load<GameObject>("Combat/Units/OrcWarlord"));

            new GameObject("Camp Generation Sandbox").AddComponent<CampGenerationSandboxController>().Configure(environment, camera);
        }
    }
}
