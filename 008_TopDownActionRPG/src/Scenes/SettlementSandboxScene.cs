/*
 * Builds the whole village scene from code in one pass of Build, with no authored scene file. The
 * services, time, terrain, zones and grids come first, because the placement service, the village
 * managers, the tree spawner and the overlay all take them as Configure arguments. The camera and
 * player are made next, and their inventory and action coordinator are passed on to the building
 * tools, the village managers and the command book. The Build helpers run last, since they take
 * the overlay, the workforce and the expedition service made earlier. Assets come from Resources
 * by path, while roles, deposits and animation sets are created as ScriptableObject instances at
 * run time.
 */
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Items;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The village scene: its services, the ground and the resources on it, the building tools, the
    /// commander and the player. The village spans 80 by 80 logical cells of one unit, cell (x, y)
    /// centred at (x, y); the founders' homes, field and storehouse stand where the save migrations
    /// put them, and the woodland grows round a clearing at the centre.
    /// </summary>
    public static class SettlementSandboxScene
    {
        private const int MapSize = 80;
        /// <summary>
        /// Starts half a unit below and left of the origin so each one-unit cell is centred on
        /// whole coordinates: x runs from -0.5 to 79.5, which puts cell 0 at 0 and cell 79 at 79.
        /// </summary>
        private static readonly Rect WorldBounds = new Rect(-0.5f, -0.5f, MapSize, MapSize);
        private static readonly Vector2 PlayerStart = new Vector2(44f, 24f);

        public static void Build()
        {
            // Resources.Load returns null for a path with no asset, so a missing item id gives a
            // null definition here rather than an exception.
            ItemDefinition wood = Item("resource_wood"), stone = Item("resource_stone");

            var services = new GameObject("Settlement Services");
            // The three camp definitions and the scene name go to the expedition service as given;
            // the same component is fetched again by GetComponent for the command book and the
            // expedition table.
            services.AddComponent<ExpeditionService>().Configure(new[]
            {
                Resources.Load<OrcCampDefinition>("Expedition/Camps/RiverOutpost"),
                Resources.Load<OrcCampDefinition>("Expedition/Camps/AshenCamp"),
                Resources.Load<OrcCampDefinition>("Expedition/Camps/WarlordHold")
            }, "TeamCombatSandbox");
            services.AddComponent<CampaignUnitCatalogProvider>().Configure(Resources.Load<CampaignUnitCatalog>("Campaign/CampaignUnitCatalog"));

            var time = new GameObject("Settlement Time");
            // The day cycle has to exist before the clock below, because the clock is configured
            // with it; the player's stamina, the tree spawner, the population and the overlay also
            // share this one instance.
            var dayCycle = time.AddComponent<FarmDayCycle2D>();
            dayCycle.Configure(1);
            var clock = time.AddComponent<SettlementClock2D>();
            clock.Configure(dayCycle, 8, 0, 0.5f);

            var terrainObject = new GameObject("Settlement Terrain");
            var terrain = terrainObject.AddComponent<ProceduralTerrainRenderer>();
            terrain.Width = MapSize;
            terrain.Height = MapSize;
            terrain.Spacing = 1f;
            terrain.Seed = 310726;
            terrain.Generate();

            var settlement = new GameObject("Settlement");
            var zoneObject = new GameObject("Settlement Zones");
            zoneObject.transform.SetParent(settlement.transform, false);
            var zones = zoneObject.AddComponent<SettlementZoneMap2D>();
            // The forest rectangle starts at y = 55, where the village rectangle (y 8 to 55) ends,
            // and reaches y = 55 + (80 - 55.5) = 79.5, the top edge of the world bounds.
            zones.Configure(new[]
            {
                new SettlementZoneDefinition("Village", SettlementZoneType.VillageBuild, new Rect(10f, 8f, 60f, 47f)),
                new SettlementZoneDefinition("Forest", SettlementZoneType.Forest, new Rect(-0.5f, 55f, MapSize, MapSize - 55.5f))
            });

            var placementObject = new GameObject("Building Placement");
            placementObject.transform.SetParent(settlement.transform, false);
            var navigation = placementObject.AddComponent<DynamicNavigationGrid2D>();
            // The navigation grid and the build grid below share WorldBounds, so a build cell and
            // a navigation position refer to the same world area.
            navigation.Configure(WorldBounds, 0.5f, 0.25f);
            var buildGrid = placementObject.AddComponent<SettlementBuildGrid2D>();
            // Takes the world's lower-left corner (-0.5, -0.5), an 80 by 80 count and 1 as the
            // cell size; cell (26, 29), where a founder's cottage goes, then spans x 25.5 to 26.5
            // and y 28.5 to 29.5.
            buildGrid.Configure(WorldBounds.position, new Vector2Int(MapSize, MapSize), 1f, zones);
            var placedBuildings = new GameObject("Placed Buildings");
            placedBuildings.transform.SetParent(settlement.transform, false);

            Camera camera = CreateCamera();
            GameObject player = CreatePlayer(dayCycle);
            var inventory = player.GetComponent<ItemInventory2D>();
            // The starting stock is 20 wood, 10 stone and 10 carrot seeds; the same inventory is
            // passed to the placement service, the work board, the population, the militia and the
            // overlay as the village stock.
            inventory.ConfigureInitialItems(new[]
            {
                new InitialItemStack { item = wood, quantity = 20 },
                new InitialItemStack { item = stone, quantity = 10 },
                new InitialItemStack { item = Item("seed_carrot"), quantity = 10 }
            });

            var placementService = placementObject.AddComponent<BuildingPlacementService2D>();
            placementService.Configure(player.transform, inventory, buildGrid, navigation, placedBuildings.transform, 7f);
            var preview = placementObject.AddComponent<BuildingPlacementPreview2D>();
            var placement = placementObject.AddComponent<BuildingPlacementController2D>();
            BuildingDefinition[] definitions = SettlementBuildings.CreateDefinitions();
            // CreatePlayer has already added the PlayerActionCoordinator2D, so GetComponent finds
            // it here; the placement controller and the session binding get the same definitions
            // array.
            placement.Configure(camera, player.GetComponent<PlayerActionCoordinator2D>(), buildGrid, placementService, preview, definitions);
            var binding = placementObject.AddComponent<SettlementBuildingSessionBinding2D>();
            binding.Configure(placementService, definitions);
            // Find yields null when no definition carries the id, and that null is passed on
            // unchanged to the initial housing, field or storehouse.
            BuildingDefinition cottage = Find(definitions, "building_wooden_cottage");
            binding.ConfigureInitialHousing(cottage, new[] { new Vector2Int(26, 29), new Vector2Int(38, 29), new Vector2Int(16, 29), new Vector2Int(26, 39) });
            binding.ConfigureInitialFarmPlot(Find(definitions, "building_farm_plot"), new Vector2Int(37, 21));
            binding.ConfigureInitialStorehouse(Find(definitions, "building_storehouse"), new Vector2Int(46, 26));

            var village = new GameObject("Village");
            var board = village.AddComponent<VillageWorkBoard2D>();
            board.Configure(inventory);
            var housing = village.AddComponent<VillageHousingManager2D>();
            housing.Configure(0, placementService);
            var workforce = village.AddComponent<VillageWorkforceManager2D>();
            // Returns the founders' shared resident definition and hands back the six trades
            // through the out array; the workforce starts with no brains and only the profiles.
            VillagerDefinition resident = VillagerProfiles(out VillageLaborProfile[] professions);
            workforce.Configure(new VillagerBrain2D[0], professions);
            var residents = new GameObject("Residents");
            residents.transform.SetParent(village.transform, false);
            var population = village.AddComponent<VillagePopulationManager2D>();
            GameObject villagerPrefab = Resources.Load<GameObject>("Scenes/SettlementSandbox/Villager");
            // The population spawns villagers from the single resident profile under the Residents
            // object and is given the board, clock, navigation grid, stock and dried-meat ration
            // it needs.
            population.Configure(workforce, housing, new[] { new VillageResidentProfile(villagerPrefab, resident) },
                residents.transform, new Vector2(36f, 33f), 1.5f, board, clock, navigation, inventory,
                Item("ration_dried_meat"), 3);

            var forest = new GameObject("Forest");
            var trees = forest.AddComponent<NaturalTreeSpawner2D>();
            trees.Configure(terrain, dayCycle, Resources.Load<GameObject>("Scenes/SettlementSandbox/SmallTree"), forest.transform,
                board, navigation, zones, initialTreeCount: 60);
            // The clearing radius has no Configure parameter, so it is written by reflection;
            // SerializedFields.Set throws ArgumentException if the field is missing or neither
            // public nor marked SerializeField.
            SerializedFields.Set(trees, "initialClearingRadius", 12f);
            CreateStoneDeposits(board, navigation, stone);
            var seeds = new GameObject("Scattered Seeds").AddComponent<SettlementSeedScatter2D>();
            // The exclusion keeps the eight scattered seeds at least 3 units from the player's
            // start inside the box from (24, 20) to (52, 44).
            seeds.Configure(Resources.Load<GameObject>("Scenes/SettlementSandbox/WorldPickup"), Item("seed_carrot"), 8,
                new Vector2(24f, 20f), new Vector2(52f, 44f), 2.25f, new[] { new SeedScatterExclusion(PlayerStart, 3f) });
            var door = new GameObject("Cottage Door", typeof(BoxCollider2D));
            // With the start at (44, 24) the door sits at (42, 24.2), two units to the player's
            // left.
            door.transform.position = new Vector2(PlayerStart.x - 2f, PlayerStart.y + 0.2f);
            door.GetComponent<BoxCollider2D>().size = new Vector2(1.2f, 0.6f);
            door.AddComponent<SceneDoorInteraction2D>().Configure("SettlementCottageInterior", "InteriorEntrySpawn", Vector2.zero,
                true, false, new Vector2(0f, -0.8f), "[E] 进入");

            var commander = new GameObject("Commander");
            commander.AddComponent<CommanderController2D>();

            var overlay = new GameObject("Settlement Overlay").AddComponent<SettlementSandboxOverlay>();
            overlay.Configure(placement, player.GetComponent<PlayerInteractor2D>(), inventory, null, dayCycle, clock, workforce,
                wood, stone, Item("seed_carrot"), Item("produce_carrot"));

            // Unity UI needs an EventSystem to route pointer and button input; the
            // InputSystemUIInputModule feeds it from the Input System package rather than the
            // legacy input manager.
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<InputSystemUIInputModule>();
            // These helpers run after the overlay exists because the command book and the
            // expedition table are configured with it.
            BuildMilitia(village, workforce, inventory, navigation);
            BuildWorkforceTools();
            BuildCommandBook(player, placement, overlay, dayCycle, workforce, housing, population, services.GetComponent<ExpeditionService>());
            BuildProduction();
            BuildTradeAndImmigration();
            BuildDefence();
            BuildLivestock(placementObject, placementService, buildGrid, navigation);
            BuildExpedition(services.GetComponent<ExpeditionService>(), player.GetComponent<PlayerActionCoordinator2D>(), overlay);
        }

        private static ItemDefinition Item(string itemId) => Resources.Load<ItemDefinition>("Items/" + itemId);

        /// <summary>
        /// Null entries are skipped so the id comparison never dereferences null; FirstOrDefault
        /// returns the first match or null.
        /// </summary>
        private static BuildingDefinition Find(BuildingDefinition[] definitions, string buildingId)
            => definitions.FirstOrDefault(definition => definition != null && definition.BuildingId == buildingId);

        /// <summary>
        /// The resident every founder starts as, and the trades the workforce hands out: each a
        /// villager definition with the work its role allows.
        /// </summary>
        private static VillagerDefinition VillagerProfiles(out VillageLaborProfile[] professions)
        {
            // GetComponent on the loaded prefab asset gives its animator, which every trade
            // profile gets as its template.
            var template = Resources.Load<GameObject>("Scenes/SettlementSandbox/Villager").GetComponent<VillagerSpriteAnimator2D>();
            professions = new[]
            {
                Profession(VillageLaborRole.Farmer, template, "Farmer", VillageWorkType.TillSoil, VillageWorkType.Plant, VillageWorkType.Water, VillageWorkType.Harvest),
                Profession(VillageLaborRole.Lumberjack, template, "Lumberjack", VillageWorkType.ChopWood, VillageWorkType.PlantTree, VillageWorkType.VegetationClearing, VillageWorkType.SawWood),
                Profession(VillageLaborRole.Miner, template, "Miner", VillageWorkType.MineStone),
                Profession(VillageLaborRole.Hauler, template, "Hauler", VillageWorkType.Haul),
                Profession(VillageLaborRole.Cook, template, "Cook", VillageWorkType.Cook),
                Profession(VillageLaborRole.Warrior, template, "Militia", VillageWorkType.Guard)
            };
            // The resident's role allows only seed collection; the trade roles come from the
            // profiles above.
            return Definition("villager_resident", "Villager", VillageWorkType.CollectSeeds);
        }

        /// <summary>
        /// The id is built from the lower-cased name, so Militia becomes villager_militia and its
        /// role role_villager_militia.
        /// </summary>
        private static VillageLaborProfile Profession(VillageLaborRole role, VillagerSpriteAnimator2D template, string name, params VillageWorkType[] work)
            => new VillageLaborProfile(role, Definition("villager_" + name.ToLowerInvariant(), name, work), template);

        /// <summary>
        /// Each call creates a fresh role and definition, so no two profiles share a role instance.
        /// </summary>
        private static VillagerDefinition Definition(string id, string name, params VillageWorkType[] work)
        {
            var role = ScriptableObject.CreateInstance<VillagerRoleDefinition>();
            role.name = name;
            role.Configure("role_" + id, name, work, 1f);
            var definition = ScriptableObject.CreateInstance<VillagerDefinition>();
            definition.name = name;
            definition.Configure(id, name, role, 2.6f, 0.55f);
            return definition;
        }

        /// <summary>Surface stone beside the camp and out towards the forest, east and west of the village.</summary>
        private static void CreateStoneDeposits(VillageWorkBoard2D board, DynamicNavigationGrid2D navigation, ItemDefinition stone)
        {
            // One definition is shared by all six deposits, so each gets the same sprite and
            // collider size.
            var definition = ScriptableObject.CreateInstance<MiningDepositDefinition>();
            definition.name = "Surface Stone";
            definition.Configure("stone", "Surface Stone", SettlementSandboxPrefabs.Blank(1f, 0.8f, "Surface stone"), stone, 60f, 1, 2, 55,
                new Vector2(0.7f, 0.5f), new Vector2(0f, 0.25f));
            var parent = new GameObject("Stone Deposits");
            // One deposit stands near the start at (40, 26), three to the east around (56..60,
            // 43..46) and two to the west around (12..14, 44..46).
            Vector2[] places = { new(40f, 26f), new(56f, 44f), new(58f, 46f), new(60f, 43f), new(14f, 46f), new(12f, 44f) };
            foreach (Vector2 place in places)
            {
                var root = new GameObject("Stone Deposit");
                root.transform.SetParent(parent.transform, false);
                // Setting transform.position after parenting places the deposit in world space
                // whatever the parent's transform.
                root.transform.position = place;
                var renderer = root.AddComponent<SpriteRenderer>();
                renderer.sprite = definition.StandingSprite;
                var collider = root.AddComponent<BoxCollider2D>();
                var obstacle = root.AddComponent<NavigationObstacle2D>();
                // The obstacle takes the definition's collider size, so the area blocked for
                // navigation matches every deposit's footprint.
                obstacle.Configure(navigation, definition.ColliderSize);
                var deposit = root.AddComponent<MiningDeposit2D>();
                deposit.Configure(definition, renderer, collider, obstacle);
                root.AddComponent<MineWorkProvider2D>().Configure(deposit, board, navigation);
            }
        }

        private static Camera CreateCamera()
        {
            var cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.position = new Vector3(PlayerStart.x, PlayerStart.y, -10f);
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            // An orthographic size of 8.4375 shows 16.875 units vertically, twice the size.
            camera.orthographicSize = 8.4375f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 100f;
            cameraObject.AddComponent<AudioListener>();
            cameraObject.AddComponent<PixelPerfectPresentationCamera>();
            cameraObject.AddComponent<TopDownCameraFollow>();
            return camera;
        }

        /// <summary>The lord the player walks: motor, animator, roll, work actions, stamina and the village stock.</summary>
        private static GameObject CreatePlayer(FarmDayCycle2D dayCycle)
        {
            // The Player tag and the start position are set before any component is added.
            var player = new GameObject("Player");
            player.tag = "Player";
            player.transform.position = PlayerStart;
            var body = player.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            body.freezeRotation = true;
            var collider = player.AddComponent<CapsuleCollider2D>();
            collider.size = new Vector2(0.45f, 0.3f);
            collider.offset = new Vector2(0f, 0.15f);
            var renderer = player.AddComponent<SpriteRenderer>();
            var motor = player.AddComponent<UnitMotor2D>();
            motor.Configure(body, 4.25f);
            var animator = player.AddComponent<EightDirectionSpriteAnimator2D>();
            animator.Configure(renderer, PlayerAnimations());
            renderer.sprite = SettlementSandboxPrefabs.Blank(0.8f, 1.3f, "Lord");
            var coordinator = player.AddComponent<PlayerActionCoordinator2D>();
            var stamina = player.AddComponent<PlayerStamina2D>();
            // Stamina is given 100 and 100 and bound to the shared day cycle.
            stamina.Configure(100, 100);
            stamina.BindDayCycle(dayCycle);
            player.AddComponent<PlayerRollController2D>().Configure(animator, motor, body, coordinator);
            player.AddComponent<PlayerWorkActionController2D>().Configure(animator, stamina, motor, coordinator);
            player.AddComponent<ItemInventory2D>();
            player.AddComponent<SettlementPlayerInput2D>().Configure(motor, animator, coordinator);
            // ~0 sets every bit of the layer mask, so interactables on any layer within 1.15 units
            // can be reached; the two strings are Input System binding paths for the keyboard's E
            // and the gamepad's south button.
            player.AddComponent<PlayerInteractor2D>().Configure(player.transform, 1.15f, ~0, "<Keyboard>/e", "<Gamepad>/buttonSouth");
            // The scene doors and their arrival look the player up by this component; the motor
            // above walks the lord, so it stays switched off.
            var doorwayMarker = player.AddComponent<PlayerMovement2D>();
            // The disabled component is given the body and no second argument, and being disabled
            // it does not drive the body.
            doorwayMarker.Configure(body, null);
            doorwayMarker.enabled = false;
            return player;
        }

        /// <summary>The lord's clips: six frames a direction, eight for the roll, impact on the fourth work frame.</summary>
        private static PlayerAnimationSet2D PlayerAnimations()
        {
            Sprite frame = SettlementSandboxPrefabs.Blank(0.8f, 1.3f, "Lord");
            // Every frame of every clip is the same blank sprite, and the same array is passed for
            // all three directional slots.
            PlayerDirectionalAnimation2D Clip(int frames, float fps, int impact, bool loop)
            {
                var clip = new PlayerDirectionalAnimation2D();
                Sprite[] sprites = SettlementSandboxPrefabs.Frames(frame, frames);
                clip.Configure(sprites, sprites, sprites, fps, impact, loop);
                return clip;
            }
            var set = ScriptableObject.CreateInstance<PlayerAnimationSet2D>();
            set.name = "Lord";
            // The first two clips loop six frames at 8 and 10 frames a second, the third plays
            // eight frames once at 20, and the four work clips play six frames at 12 with impact
            // index 3.
            set.Configure(Clip(6, 8f, 0, true), Clip(6, 10f, 0, true), Clip(8, 20f, 0, false), Clip(6, 12f, 3, false),
                Clip(6, 12f, 3, false), Clip(6, 12f, 3, false), Clip(6, 12f, 3, false));
            return set;
        }

        /// <summary>
        /// The militia and supper: the company that drafts residents, the soldier figures that walk
        /// to the storehouse for their gear and patrol the village, and the evening meal each
        /// household serves at home.
        /// </summary>
        private static void BuildMilitia(GameObject village, VillageWorkforceManager2D workforce, ItemInventory2D inventory,
            DynamicNavigationGrid2D navigation)
        {
            CampaignUnitArchetypeDefinition sword = Resources.Load<CampaignUnitArchetypeDefinition>("Campaign/Units/ally_soldier");
            // The sword archetype is passed both on its own and as the first of the two archetypes
            // in the list.
            village.AddComponent<VillageCompanyManager2D>().Configure(workforce, inventory, sword, null, null,
                new[] { sword, Resources.Load<CampaignUnitArchetypeDefinition>("Campaign/Units/ally_spear_militia") });

            var soldiers = new GameObject("Village Soldiers");
            // Each route is parented under the Village Soldiers object captured from the enclosing
            // method.
            VillageSoldierPatrolRoute2D Route(VillageSoldierRouteKind kind, params Vector2[] waypoints)
            {
                var route = new GameObject(kind + " Route").AddComponent<VillageSoldierPatrolRoute2D>();
                route.transform.SetParent(soldiers.transform, false);
                route.Configure(kind, waypoints);
                return route;
            }
            // The patrol route walks a rectangle from (31, 25) to (43, 35); the recovery route is
            // a single point at (33, 31) inside it.
            soldiers.AddComponent<VillageSoldierPresentationController2D>().Configure(
                Resources.Load<VillageSoldierProxy2D>("Scenes/SettlementSandbox/VillageSoldier"), soldiers.transform, navigation, new[]
                {
                    Route(VillageSoldierRouteKind.Patrol, new(31f, 25f), new(43f, 25f), new(43f, 35f), new(31f, 35f)),
                    Route(VillageSoldierRouteKind.Recovery, new Vector2(33f, 31f))
                });

            new GameObject("Settlement Dining").AddComponent<SettlementDiningController2D>();
        }

        /// <summary>The village's civilian tools: the workforce panel switches them on for a trade and this hands them out.</summary>
        private static void BuildWorkforceTools()
        {
            new GameObject("Civilian Tools").AddComponent<CivilianToolDistributor2D>();
        }

        /// <summary>
        /// The command book as the scene holds it: its artwork (blank frames the size of the book's
        /// 931 by 730 pixel art), TMP's font for every text role, the village data its pages show
        /// and the scene it pauses, and the page hierarchy authored as the editor did, by its own
        /// Rebuild Visual Hierarchy in Edit Mode. The settings page's chatter row, which the
        /// authored tree leaves to the scene, is a copy of the graphics page's vertical sync row.
        /// </summary>
        private static void BuildCommandBook(GameObject player, BuildingPlacementController2D placement, SettlementSandboxOverlay overlay,
            FarmDayCycle2D dayCycle, VillageWorkforceManager2D workforce, VillageHousingManager2D housing,
            VillagePopulationManager2D population, ExpeditionService expeditions)
        {
            // At 100 pixels per unit the 931 by 730 texture makes a sprite 9.31 by 7.3 units,
            // pivoted at its centre.
            var frame = Sprite.Create(new Texture2D(931, 730), new Rect(0f, 0f, 931f, 730f), new Vector2(0.5f, 0.5f), 100f);
            frame.name = "Command Book";
            Sprite[] Frames(int count) => SettlementSandboxPrefabs.Frames(frame, count);
            var font = Resources.Load<TMPro.TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
            var book = new GameObject("Command Book").AddComponent<SettlementCommandBookUI>();
            // Frames wraps the shared sprite in arrays of 4, 4, 9, 9 and 7; the last sprite slot
            // gets an empty array and all three font roles get the one font.
            book.Configure(frame, Frames(4), Frames(4), Frames(9), Frames(9), Frames(7), new Sprite[0], font, font, font,
                player.GetComponent<PlayerActionCoordinator2D>(), placement, overlay);
            // Each id is mapped through Item, so an id with no asset leaves a null entry in the
            // array given to the pages.
            book.ConfigurePageDataSources(dayCycle, Item("produce_carrot"),
                new[] { "resource_wood", "resource_stone", "resource_iron_ore", "material_iron_ingot", "seed_carrot", "produce_carrot", "ration_dried_meat", "resource_leather" }.Select(Item).ToArray(),
                new[] { "equipment_sword_basic", "equipment_spear_basic", "equipment_shield_iron", "equipment_armor_basic", "equipment_armor_leather", "equipment_axe_hook", "equipment_battle_axe", "equipment_greatsword_narrow" }.Select(Item).ToArray(),
                workforce, housing, population);
            book.ConfigureExpeditionService(expeditions);
            // The page hierarchy is built only after all data sources are configured, and the
            // settings presenter can only be found after this call.
            book.RebuildVisualHierarchy();

            // true includes inactive children, so the presenter and its rows are found even while
            // the book is hidden.
            var settings = book.GetComponentInChildren<CommandBookSettingsPagePresenter>(true);
            // First throws InvalidOperationException if the settings page has no RectTransform
            // named Vertical Sync.
            var vsync = settings.GetComponentsInChildren<RectTransform>(true).First(rect => rect.name == "Vertical Sync");
            // The clone is made under the same parent as the sync row, and it is renamed because
            // Unity gives clones a (Clone) suffix.
            var chatter = Object.Instantiate(vsync, vsync.parent);
            chatter.name = "Villager Chatter";
            SerializedFields.Set(settings, "chatterArea", chatter);
            // Both fields are written by reflection because the presenter offers no Configure
            // method for them; the label is the first TextMeshProUGUI under the copied row,
            // inactive ones included.
            SerializedFields.Set(settings, "chatterLabel", chatter.GetComponentInChildren<TMPro.TextMeshProUGUI>(true));
        }

        /// <summary>
        /// The production panel's opener, as the scene held it: the inspector it opens is the
        /// commander's, and the workstations come with their buildings.
        /// </summary>
        private static void BuildProduction()
        {
            new GameObject("Production Panel").AddComponent<ProductionPanel2D>();
        }

        /// <summary>
        /// The visiting caravans' trade (its point is the controller itself, so the caravan's people and stall,
        /// spawned under it, select it) and the immigration point where applying households are received, a
        /// sign beside the place new residents walk to.
        /// </summary>
        private static void BuildTradeAndImmigration()
        {
            var trade = new GameObject("Caravan Trade");
            // The trade controller and TradePoint2D share one GameObject, so the caravan people
            // and stall it spawns below select that point.
            trade.AddComponent<SettlementTradeController2D>().Configure(Resources.Load<GameObject>("Trade/CaravanMember"), Resources.Load<GameObject>("Trade/CaravanStall"));
            trade.AddComponent<TradePoint2D>();

            var immigration = new GameObject("Immigration Point");
            // The sign and the immigration controller stand at (33, 34), near the village centre
            // and the population's spawn point at (36, 33).
            immigration.transform.position = new Vector2(33f, 34f);
            immigration.AddComponent<SpriteRenderer>().sprite = SettlementSandboxPrefabs.Blank(0.8f, 1.4f, "Immigration sign");
            immigration.AddComponent<SettlementImmigrationController2D>();
            immigration.AddComponent<ImmigrationPoint2D>();
        }

        /// <summary>
        /// The village's defence: the siege controller that meets a scheduled assault with a tribute demand or the
        /// garrison, its orc raiders, guards and warlord, and the food it takes in tribute.
        /// </summary>
        private static void BuildDefence()
        {
            // The siege controller gets the raider, guard and warlord prefabs, the unit catalog
            // and the dried-meat ration, loaded from the same paths the rest of the scene uses.
            new GameObject("Settlement Siege").AddComponent<TopDownActionRPG.Siege.SettlementSiegeController2D>().Configure(
                Resources.Load<GameObject>("Combat/Units/OrcRaider"), Resources.Load<GameObject>("Combat/Units/OrcGuard"),
                Resources.Load<GameObject>("Combat/Units/OrcWarlord"), Resources.Load<CampaignUnitCatalog>("Campaign/CampaignUnitCatalog"),
                Item("ration_dried_meat"));
        }

        /// <summary>
        /// The fence network: it joins neighbouring fences and pasture gates as they are placed, so
        /// their masks follow and their colliders join the navigation grid that keeps the animals in.
        /// </summary>
        private static void BuildLivestock(GameObject placementObject, BuildingPlacementService2D placementService,
            SettlementBuildGrid2D buildGrid, DynamicNavigationGrid2D navigation)
        {
            // The barrier network sits on the placement object beside the service, grid and
            // navigation grid it is configured with.
            placementObject.AddComponent<SettlementBarrierNetwork2D>().Configure(placementService, buildGrid, navigation);
        }

        /// <summary>
        /// The expedition table's camp chart, which an expedition table the player builds opens, and the
        /// departure that gathers the squad at the table before the battle scene loads.
        /// </summary>
        private static void BuildExpedition(ExpeditionService service, PlayerActionCoordinator2D coordinator, SettlementSandboxOverlay overlay)
        {
            // Unlike the command book, which loads its font by Resources path, the table uses
            // TextMeshPro's default font from its settings.
            TMPro.TMP_FontAsset font = TMPro.TMP_Settings.defaultFontAsset;
            new GameObject("Settlement Command Table").AddComponent<SettlementCommandTableUI>().Configure(service, coordinator, overlay, font, font);
            // The departure sequence shares the expedition service with the table; its second
            // argument is left null.
            new GameObject("Expedition Departure").AddComponent<VillageExpeditionDepartureSequence2D>().Configure(service, null);
        }
    }
}
