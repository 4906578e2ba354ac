/*
 * Builds the village's building prefabs in code, one public method each, from a few private
 * helpers. Root puts PlacedBuilding2D on every building, and Visual and Blank supply blank sprites
 * sized in world units. Body, Roof and Defense add a blocking box, a roof trigger with a fader and
 * a health structure. Workshop, Shelter and Barrier assemble whole families of buildings from
 * those pieces. Configure calls receive null or empty arrays for the pieces a prefab leaves out.
 */
using System;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Buildings.Fences;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The village buildings' prefabs as they were authored, each with the components its job looks for on a
    /// placed building. Each method is named by a .prefab file under Resources/Buildings and runs once as the
    /// prefab's builder. The art the repository does not hold is a blank sprite of the building's size, so
    /// that a building can be clicked and selected as its art would be.
    /// </summary>
    public static class SettlementBuildingPrefabs
    {
        /// <summary>
        /// Only the cottage puts its sprite on a Facade child, offset by
        /// HousingAppearance2D.SpriteOffset. That renderer becomes its first exterior, with nulls
        /// for the other three. Its 5 by 4.5 blank is pivoted at the bottom edge, and Defense gives
        /// it 300 health.
        /// </summary>
        public static GameObject WoodenCottage()
        {
            GameObject root = Root("Wooden Cottage");
            Body(root, HousingAppearance2D.ColliderSize, HousingAppearance2D.ColliderOffset);
            SpriteRenderer facade = Child(root, "Facade", HousingAppearance2D.SpriteOffset).AddComponent<SpriteRenderer>();
            facade.sprite = Blank("Wooden Cottage", 5f, 4.5f, 0f);
            root.AddComponent<HousingAppearance2D>().ConfigureExteriors(facade, null, null, null);
            Roof(root, new Vector2(4.875f, 2.5f), new Vector2(0f, 1.8f));
            Defense(root, 300f);
            return root;
        }

        public static GameObject Storehouse()
        {
            GameObject root = Root("Storehouse");
            SpriteRenderer visual = Visual(root, 4, 2);
            // When ArtResources finds no sprite at that path, ?? keeps the blank that Visual made.
            visual.sprite = ArtResources.Load<Sprite>("Settlement/VillageStorehouse") ?? visual.sprite;
            root.AddComponent<VillageStorehouse2D>().Configure(250, null);
            Roof(root, new Vector2(3.2f, 1.6f), new Vector2(0f, 1.3f));
            return root;
        }

        public static GameObject Well()
        {
            GameObject root = Root("Well");
            // The 2 by 2 footprint gives a blank 2 wide and 3 tall, pivoted 1 unit up. The body is
            // a smaller 1.6 by 1.2 box raised 0.2.
            Visual(root, 2, 2);
            Body(root, new Vector2(1.6f, 1.2f), new Vector2(0f, 0.2f));
            root.AddComponent<WaterSource2D>();
            return root;
        }

        public static GameObject Study()
        {
            // The study is a roofed 3 by 2 workshop, with a research station added beside its
            // production station.
            GameObject root = Workshop("Study", "facility_study", new Vector2Int(3, 2));
            root.AddComponent<ResearchWorkstation2D>();
            return root;
        }

        public static GameObject Tailor() => Workshop("Tailor", "facility_tailor", new Vector2Int(3, 2));
        public static GameObject Sawmill() => Workshop("Sawmill", "facility_sawmill", new Vector2Int(3, 2));
        public static GameObject Carpenter() => Workshop("Carpenter Workshop", "facility_carpenter", new Vector2Int(3, 2));
        public static GameObject Blacksmith() => Workshop("Blacksmith", "facility_blacksmith", new Vector2Int(3, 2));
        /// <summary>
        /// These four 2 by 2 workshops pass roofed as false, so they get no roof trigger or fader.
        /// </summary>
        public static GameObject Furnace() => Workshop("Furnace", "facility_furnace", new Vector2Int(2, 2), false);
        public static GameObject CharcoalKiln() => Workshop("Charcoal Kiln", "facility_charcoal_kiln", new Vector2Int(2, 2), false);
        public static GameObject SeedNursery() => Workshop("Seed Nursery", "facility_seed_nursery", new Vector2Int(2, 2), false);
        public static GameObject CompostYard() => Workshop("Compost Yard", "facility_compost_yard", new Vector2Int(2, 2), false);
        public static GameObject DiningHall() => Workshop("Dining Hall", "facility_kitchen", new Vector2Int(4, 3));

        public static GameObject FarmPlot()
        {
            GameObject root = Root("Farm Plot");
            // The plot is a 0.96 square trigger, so it detects overlap without blocking movement.
            // The soil and crop children both sit at the root.
            BoxCollider2D area = root.AddComponent<BoxCollider2D>();
            area.size = new Vector2(0.96f, 0.96f);
            area.isTrigger = true;
            SpriteRenderer soil = Child(root, "Soil", Vector2.zero).AddComponent<SpriteRenderer>();
            SpriteRenderer crop = Child(root, "Crop", Vector2.zero).AddComponent<SpriteRenderer>();
            FarmPlot2D plot = root.AddComponent<FarmPlot2D>();
            // The dry and watered soil blanks are 1 by 1, and a feet value of 0.5 on height 1
            // centres their pivot. The crop list is empty, and 10 goes last, as in the gameplay
            // loop sandbox.
            plot.Configure(soil, crop, Blank("Dry soil", 1f, 1f, 0.5f), Blank("Watered soil", 1f, 1f, 0.5f),
                Array.Empty<CropDefinition>(), null, 10);
            VillageInteractionPoint2D point = Child(root, "Interaction Point", Vector2.zero).AddComponent<VillageInteractionPoint2D>();
            root.AddComponent<FarmPlotWorkProvider2D>().Configure(plot, null, 30f, 20f, 35f, point);
            return root;
        }

        public static GameObject PastureSign()
        {
            GameObject root = Root("Pasture Sign");
            Visual(root, 1, 1);
            Animals(root.AddComponent<LivestockPen2D>());
            root.AddComponent<PastureEnclosure2D>();
            return root;
        }

        /// <summary>
        /// Coops and barns share Shelter: a pen with animal sprites and an enclosure, with a
        /// blocking body smaller than the footprint.
        /// </summary>
        public static GameObject ChickenCoop() => Shelter("Chicken Coop", new Vector2Int(2, 2), new Vector2(1.7f, 1.2f));
        public static GameObject PastureBarn() => Shelter("Livestock Barn", new Vector2Int(3, 2), new Vector2(2.7f, 1.5f));

        public static GameObject SheepPen()
        {
            GameObject root = Root("Sheep Pen");
            Visual(root, 3, 3);
            Animals(root.AddComponent<LivestockPen2D>());
            return root;
        }

        public static GameObject PastureGate()
        {
            GameObject root = Root("Pasture Gate");
            root.AddComponent<BoxCollider2D>();
            LivestockGate2D gate = root.AddComponent<LivestockGate2D>();
            // The leaf is a separate child, and its renderer starts on frames[0], the closed
            // frame. The horizontal frames are 1 by 1.25 with the pivot 0.4 of the way up. The
            // vertical ones are 0.5 by 1.5 with the pivot half way up.
            gate.leaf = Child(root, "Leaf", Vector2.zero).transform;
            gate.frames = new[] { Blank("Gate closed", 1f, 1.25f, 0.5f), Blank("Gate open", 1f, 1.25f, 0.5f) };
            gate.verticalFrames = new[] { Blank("Vertical gate closed", 0.5f, 1.5f, 0.75f), Blank("Vertical gate open", 0.5f, 1.5f, 0.75f) };
            gate.leaf.gameObject.AddComponent<SpriteRenderer>().sprite = gate.frames[0];
            return root;
        }

        /// <summary>
        /// The thicker the fence, the more health it has: 0.2 and 120 for wood, up to 0.45 and 420
        /// for large stone. Each type has its own connection group.
        /// </summary>
        public static GameObject WoodenFence() => Barrier("Wooden Fence", "small_wooden_fence", 0.2f, 120f);
        public static GameObject SmallStoneFence() => Barrier("Small Stone Fence", "small_stone_fence", 0.3f, 260f);
        public static GameObject LargeStoneFence() => Barrier("Large Stone Fence", "large_stone_fence", 0.45f, 420f);

        public static GameObject TrainingGround()
        {
            GameObject root = Root("Training Ground");
            Visual(root, 4, 3);
            root.AddComponent<TrainingGround2D>();
            return root;
        }

        public static GameObject ExpeditionTable()
        {
            GameObject root = Root("Expedition Table");
            Visual(root, 2, 1);
            // The 2 by 1 footprint gives a 2 by 1.5 blank pivoted 0.5 up. The body is 1.6 by 0.7
            // and centred on the root.
            Body(root, new Vector2(1.6f, 0.7f), Vector2.zero);
            root.AddComponent<ExpeditionCommandTable2D>();
            root.AddComponent<ExpeditionRallyPoint2D>();
            return root;
        }

        /// <summary>
        /// Every prefab starts here, so each one carries PlacedBuilding2D on its root.
        /// </summary>
        private static GameObject Root(string name)
        {
            GameObject root = new GameObject(name);
            root.AddComponent<PlacedBuilding2D>();
            return root;
        }

        private static GameObject Child(GameObject parent, string name, Vector2 localPosition)
        {
            GameObject child = new GameObject(name);
            // With worldPositionStays false the child does not keep a world offset, so the local
            // position set next is relative to the building wherever it is.
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }

        /// <summary>The building's sprite: as wide as its footprint, half as tall again as it is deep, standing on the footprint's front edge.</summary>
        private static SpriteRenderer Visual(GameObject root, int width, int depth)
        {
            SpriteRenderer renderer = root.AddComponent<SpriteRenderer>();
            // Example: a 3 by 2 workshop gets a blank 3 wide and 3 tall, with its pivot 1 unit
            // above the bottom edge, a third of the way up.
            renderer.sprite = Blank(root.name, width, depth * 1.5f, depth * 0.5f);
            return renderer;
        }

        /// <summary>A blank sprite of width by height world units, its pivot feet units above its bottom edge.</summary>
        private static Sprite Blank(string name, float width, float height, float feet)
        {
            const int pixelsPerUnit = 16;
            // At 16 pixels per unit, a 5 by 4.5 blank becomes an 80 by 72 texture. The pivot's y
            // is feet divided by height, and its x is always the middle.
            Texture2D texture = new Texture2D(Mathf.RoundToInt(width * pixelsPerUnit), Mathf.RoundToInt(height * pixelsPerUnit));
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, feet / height), pixelsPerUnit);
            sprite.name = name;
            return sprite;
        }

        private static void Animals(LivestockPen2D pen)
        {
            pen.sheepSprite = Blank("Sheep", 1f, 0.75f, 0f);
            pen.chickenSprite = Blank("Chicken", 0.5f, 0.5f, 0f);
            pen.cowSprite = Blank("Cow", 1.25f, 1f, 0f);
            pen.pigSprite = Blank("Pig", 1f, 0.75f, 0f);
        }

        /// <summary>The solid body a building that blocks movement keeps instead of a footprint-wide box.</summary>
        private static void Body(GameObject root, Vector2 size, Vector2 offset)
        {
            BoxCollider2D body = root.AddComponent<BoxCollider2D>();
            body.size = size;
            body.offset = offset;
        }

        /// <summary>The roof area behind which the player's sprite fades the building.</summary>
        private static void Roof(GameObject root, Vector2 size, Vector2 offset)
        {
            // The trigger sits on its own child, so its box and BuildingOcclusionFader stay apart
            // from any solid Body box on the root.
            GameObject roof = Child(root, "Roof Occlusion", Vector2.zero);
            BoxCollider2D area = roof.AddComponent<BoxCollider2D>();
            area.size = size;
            area.offset = offset;
            area.isTrigger = true;
            roof.AddComponent<BuildingOcclusionFader>();
        }

        /// <summary>
        /// The cottage and each fence type use this.
        /// </summary>
        private static void Defense(GameObject root, float health) =>
            root.AddComponent<DefenseStructure2D>().Configure(health, false);

        /// <summary>
        /// A production building: its station on the root, working at a bench in front of the door, with the
        /// facility the production catalog holds under the id.
        /// </summary>
        private static GameObject Workshop(string name, string facilityId, Vector2Int footprint, bool roofed = true)
        {
            GameObject root = Root(name);
            Visual(root, footprint.x, footprint.y);
            // For a 3 by 2 workshop, the body is 2.8 by 1.4 raised 0.3, the roof trigger is 2.8 by
            // 1.6 centred 1.5 up, and the bench sits 1.3 below the root.
            Body(root, new Vector2(footprint.x - 0.2f, footprint.y - 0.6f), new Vector2(0f, 0.3f));
            if (roofed) Roof(root, new Vector2(footprint.x - 0.2f, 1.6f), new Vector2(0f, footprint.y * 0.5f + 0.5f));
            VillageInteractionPoint2D bench = Child(root, "Workbench", new Vector2(0f, -footprint.y * 0.5f - 0.3f))
                .AddComponent<VillageInteractionPoint2D>();
            // The station gets the id "main" and no recipes. If no production catalog loads, ?.
            // passes null as the facility.
            root.AddComponent<ProductionWorkstation2D>().Configure("main", Array.Empty<ProductionRecipeDefinition>(),
                null, null, bench, ProductionCatalog.Load()?.FindFacility(facilityId));
            return root;
        }

        private static GameObject Shelter(string name, Vector2Int footprint, Vector2 body)
        {
            GameObject root = Root(name);
            Visual(root, footprint.x, footprint.y);
            Body(root, body, new Vector2(0f, 0.1f));
            Animals(root.AddComponent<LivestockPen2D>());
            root.AddComponent<PastureEnclosure2D>();
            return root;
        }

        /// <summary>
        /// A fence cell that joins its neighbours: the sprite follows the neighbour mask and five authored
        /// colliders block the centre and each joined arm.
        /// </summary>
        private static GameObject Barrier(string name, string connectionGroup, float thickness, float health)
        {
            GameObject root = Root(name);
            SpriteRenderer visual = root.AddComponent<SpriteRenderer>();
            FenceTilePalette palette = ScriptableObject.CreateInstance<FenceTilePalette>();
            palette.name = name + " Tiles";
            Sprite[] tiles = new Sprite[16];
            // There are sixteen tiles, one per neighbour mask from 0 to 15. Each is a 1 by 1.25
            // blank named by its mask, and the renderer starts on tile 0.
            for (int mask = 0; mask < tiles.Length; mask++) tiles[mask] = Blank(name + " " + mask, 1f, 1.25f, 0.5f);
            palette.Configure(tiles, 300);
            visual.sprite = tiles[0];
            ConnectableBarrier2D barrier = root.AddComponent<ConnectableBarrier2D>();
            barrier.Configure(connectionGroup, palette, visual);
            // The thickness that differs per fence type is passed here together with 1.
            barrier.EnsureAuthoredColliderParts(1f, thickness);
            Defense(root, health);
            return root;
        }
    }
}
