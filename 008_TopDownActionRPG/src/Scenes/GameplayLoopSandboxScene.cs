using TopDownActionRPG.Farming;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The farming loop sandbox (a developer scene started with --scene GameplayLoopSandbox): the knight
    /// with a seed pouch, a watering can and the tool swing that waters, a row of farm plots, a well, the
    /// farm's day cycle (T advances a day) and the overlay that shows day, water, seeds and harvest.
    /// </summary>
    public static class GameplayLoopSandboxScene
    {
        private const int PlotCount = 3;

        public static void Build()
        {
            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.position = new Vector3(1f, 0.5f, -10f);
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 4f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.24f, 0.3f, 0.17f);

            ItemDefinition seed = Resources.Load<ItemDefinition>("Items/seed_carrot");
            ItemDefinition produce = Resources.Load<ItemDefinition>("Items/produce_carrot");

            GameObject player = SandboxFighters.CreateKnight(camera);
            player.name = "Player";
            player.AddComponent<PlayerActionCoordinator2D>();
            ItemInventory2D inventory = player.AddComponent<ItemInventory2D>();
            inventory.ConfigureInitialItems(new[] { new InitialItemStack { item = seed, quantity = PlotCount } });
            WaterContainer2D water = player.AddComponent<WaterContainer2D>();
            // The tool swing finds its overlay by this child's name.
            new GameObject("ToolOverlay", typeof(SpriteRenderer)).transform.SetParent(player.transform, false);
            player.AddComponent<ToolActionPresenter2D>();
            PlayerInteractor2D interactor = player.AddComponent<PlayerInteractor2D>();

            FarmDayCycle2D dayCycle = new GameObject("Farm Day Cycle").AddComponent<FarmDayCycle2D>();

            // The swing that waters a plot: eight frames at 12 per second, the water lands on the fifth.
            ToolActionDefinition watering = ScriptableObject.CreateInstance<ToolActionDefinition>();
            watering.name = "Watering";
            watering.Configure(new Sprite[8], 12f, 4, new Vector2(0.75f, 0.4375f), true);
            for (int index = 0; index < PlotCount; index++)
            {
                GameObject plot = new GameObject($"Farm Plot {index + 1}");
                plot.transform.position = new Vector3(1f + index, 0f, 0f);
                BoxCollider2D area = plot.AddComponent<BoxCollider2D>();
                area.size = Vector2.one;
                area.isTrigger = true;
                SpriteRenderer soil = new GameObject("Soil", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                soil.transform.SetParent(plot.transform, false);
                SpriteRenderer cropRenderer = new GameObject("Crop", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                cropRenderer.transform.SetParent(plot.transform, false);
                FarmPlot2D farmPlot = plot.AddComponent<FarmPlot2D>();
                // The plots take their crops from the crop catalog when they wake.
                farmPlot.Configure(soil, cropRenderer, null, null, null, watering, 10);
            }

            GameObject well = new GameObject("Well");
            well.transform.position = new Vector3(-2.5f, 0f, 0f);
            BoxCollider2D wellArea = well.AddComponent<BoxCollider2D>();
            wellArea.size = Vector2.one;
            wellArea.isTrigger = true;
            well.AddComponent<WaterSource2D>();

            new GameObject("Gameplay Loop Overlay").AddComponent<GameplayLoopSandboxOverlay>()
                .Configure(interactor, inventory, water, dayCycle, seed, produce);
        }
    }
}
