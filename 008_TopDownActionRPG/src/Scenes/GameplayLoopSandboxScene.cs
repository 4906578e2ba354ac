using System.Linq;
using TopDownActionRPG.Combat;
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
            CropDefinition[] crops = CropCatalog.Load()?.Crops.Where(crop => crop != null).ToArray();

            GameObject player = SandboxFighters.CreateKnight(camera);
            player.name = "Player";
            PlayerActionCoordinator2D coordinator = player.AddComponent<PlayerActionCoordinator2D>();
            player.GetComponent<PlayerCombatInput2D>().SetActionCoordinator(coordinator);
            ItemInventory2D inventory = player.AddComponent<ItemInventory2D>();
            inventory.ConfigureInitialItems(new[] { new InitialItemStack { item = seed, quantity = PlotCount } });
            WaterContainer2D water = player.AddComponent<WaterContainer2D>();
            water.Configure(6, true);
            GameObject overlay = new GameObject("ToolOverlay", typeof(SpriteRenderer));
            overlay.transform.SetParent(player.transform, false);
            player.AddComponent<ToolActionPresenter2D>().Configure(overlay.transform, overlay.GetComponent<SpriteRenderer>(),
                player.GetComponent<SpriteRenderer>(), player.GetComponent<UnitFacing2D>(), player.GetComponent<UnitMotor2D>(),
                coordinator, 2);
            PlayerInteractor2D interactor = player.AddComponent<PlayerInteractor2D>();
            interactor.Configure(player.transform, 1.15f, ~0, "<Keyboard>/e", "<Gamepad>/buttonSouth");

            FarmDayCycle2D dayCycle = new GameObject("Farm Day Cycle").AddComponent<FarmDayCycle2D>();
            dayCycle.Configure(1);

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
                farmPlot.Configure(soil, cropRenderer, null, null, crops, watering, 10);
                farmPlot.BindDayCycle(dayCycle);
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
