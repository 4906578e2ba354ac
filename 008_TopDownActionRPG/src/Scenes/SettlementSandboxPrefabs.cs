using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using TopDownActionRPG.Loot;
using TopDownActionRPG.Settlement;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// Prefab equivalents the SettlementSandbox scene hands to its services (Resources
    /// Scenes/SettlementSandbox/*.prefab): the villager the population manager spawns, the small
    /// tree the tree spawner plants and the pickup the seed scatter lays out. Their art is a blank
    /// placeholder the size of the game's sprites.
    /// </summary>
    public static class SettlementSandboxPrefabs
    {
        /// <summary>A blank sprite of the given size in world units, pivoted at its feet.</summary>
        internal static Sprite Blank(float width, float height, string name)
        {
            const int pixelsPerUnit = 16;
            var texture = new Texture2D(Mathf.Max(1, Mathf.RoundToInt(width * pixelsPerUnit)), Mathf.Max(1, Mathf.RoundToInt(height * pixelsPerUnit)));
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0f), pixelsPerUnit);
            sprite.name = name;
            return sprite;
        }

        internal static Sprite[] Frames(Sprite sprite, int count)
        {
            var frames = new Sprite[count];
            for (int i = 0; i < count; i++) frames[i] = sprite;
            return frames;
        }

        /// <summary>The villager every resident profile spawns: body, motor, path agent, animator and brain.</summary>
        public static GameObject Villager()
        {
            var root = new GameObject("Villager");
            var body = root.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            body.freezeRotation = true;
            var collider = root.AddComponent<CapsuleCollider2D>();
            collider.size = new Vector2(0.4f, 0.3f);
            collider.direction = CapsuleDirection2D.Horizontal;
            collider.offset = new Vector2(0f, 0.15f);
            var renderer = root.AddComponent<SpriteRenderer>();
            var motor = root.AddComponent<UnitMotor2D>();
            motor.Configure(body, 2.6f);
            root.AddComponent<VillagerNavigationAgent2D>();
            var animator = root.AddComponent<VillagerSpriteAnimator2D>();
            Sprite figure = Blank(0.8f, 1.2f, "Villager");
            Sprite[] frames = Frames(figure, 4);
            animator.Configure(renderer, frames, frames, frames, frames, frames, frames, new VillagerWorkAnimation[0]);
            renderer.sprite = figure;
            root.AddComponent<VillagerBrain2D>();
            return root;
        }

        /// <summary>
        /// The oak the tree spawner plants when no species catalogue names a seedling: a sapling,
        /// a young tree and a mature tree that yields wood.
        /// </summary>
        public static GameObject SmallTree()
        {
            var wood = Resources.Load<ItemDefinition>("Items/resource_wood");
            var stages = new TreeDefinition[3];
            for (int i = 0; i < stages.Length; i++)
            {
                stages[i] = ScriptableObject.CreateInstance<TreeDefinition>();
                stages[i].name = "Oak " + (i + 1);
                float size = 0.8f + i * 0.6f;
                stages[i].Configure("tree_oak_" + (i + 1), "Oak", Blank(size, size * 1.4f, "Oak body"), null,
                    Blank(0.6f, 0.4f, "Oak stump"), null, wood, 120f + i * 60f, new Vector2(0.55f, 0.42f),
                    new Vector2(0f, 0.18f), 1 + i, 2 + i);
            }
            var lifecycle = ScriptableObject.CreateInstance<TreeLifecycleDefinition>();
            lifecycle.name = "Oak";
            lifecycle.Configure(stages, new[] { 2, 3 }, 2, 1);

            var root = new GameObject("Small Tree");
            var standing = new GameObject("Standing");
            standing.transform.SetParent(root.transform, false);
            var bodyRenderer = standing.AddComponent<SpriteRenderer>();
            var stump = new GameObject("Stump");
            stump.transform.SetParent(root.transform, false);
            var stumpRenderer = stump.AddComponent<SpriteRenderer>();
            var trunk = root.AddComponent<BoxCollider2D>();
            var obstacle = root.AddComponent<NavigationObstacle2D>();
            var tree = root.AddComponent<TreeResource2D>();
            tree.Configure(lifecycle, 0, standing.transform, bodyRenderer, null, stumpRenderer, trunk, obstacle, null);
            root.AddComponent<TreeWorkProvider2D>();
            return root;
        }

        /// <summary>An item lying on the ground that the player picks up with E.</summary>
        public static GameObject WorldPickup()
        {
            var root = new GameObject("World Pickup");
            var collider = root.AddComponent<CircleCollider2D>();
            collider.radius = 0.3f;
            collider.isTrigger = true;
            var visual = new GameObject("Item");
            visual.transform.SetParent(root.transform, false);
            var renderer = visual.AddComponent<SpriteRenderer>();
            root.AddComponent<WorldPickup2D>().ConfigurePresentation(visual.transform, renderer, collider);
            return root;
        }

        /// <summary>A mustered militiaman in the village: body, motor, path agent and facing; the rig dresses it.</summary>
        public static GameObject VillageSoldier()
        {
            var root = new GameObject("Village Soldier");
            var body = root.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            body.freezeRotation = true;
            var renderer = root.AddComponent<SpriteRenderer>();
            renderer.sprite = Blank(0.8f, 1.2f, "Soldier");
            root.AddComponent<UnitMotor2D>().Configure(body, 2.35f);
            root.AddComponent<VillagerNavigationAgent2D>();
            root.AddComponent<UnitFacing2D>().Configure(renderer);
            root.AddComponent<VillageSoldierProxy2D>();
            return root;
        }
    }
}
