using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Buildings.Fences;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Siege;
using TopDownActionRPG.World;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The forest-pass siege (a developer scene that nothing loads, started with --scene SiegePassSandbox):
    /// the bootstrap with its allies, the orc waves, the five barriers of the defense lines, the forest's
    /// trees, the terrain palette, the unit catalog and the font. It builds the map, camera and battle when it
    /// wakes.
    /// </summary>
    public static class SiegePassSandboxScene
    {
        public static void Build()
        {
            new GameObject("Siege Pass Sandbox").AddComponent<SiegeBattleBootstrap2D>().Configure(
                new[] { Load("Combat/Units/AllySoldier"), Load("Combat/Units/AllySpearMilitia") },
                new[] { Load("Combat/Units/OrcRaider"), Load("Combat/Units/OrcSpearman"), Load("Combat/Units/OrcGuard") },
                new[]
                {
                    Load("Sandboxes/SiegePass/WoodenStakes"), Load("Sandboxes/SiegePass/WoodenPalisade"),
                    Load("Sandboxes/SiegePass/StoneFence"), Load("Sandboxes/SiegePass/StoneWall"),
                    Load("Sandboxes/SiegePass/GateWall")
                },
                new[] { Load("Sandboxes/SiegePass/PassTree") },
                Resources.Load<TerrainVisualPalette>("World/TerrainVisualPalette"),
                Resources.Load<CampaignUnitCatalog>("Campaign/CampaignUnitCatalog"),
                Resources.Load<GameFontProfile>("UI/GameFontProfile")?.sourceFont);
        }

        // The five barriers, weakest first; the defense lines use the palisade, the stone wall and the gate wall.
        public static GameObject WoodenStakes() => Barrier("Wooden Stakes", "wooden_stakes", 80f, 0.16f);
        public static GameObject WoodenPalisade() => Barrier("Wooden Palisade", "wooden_palisade", 140f, 0.22f);
        public static GameObject StoneFence() => Barrier("Stone Fence", "stone_fence", 200f, 0.26f);
        public static GameObject StoneWall() => Barrier("Stone Wall", "stone_wall", 260f, 0.32f);
        public static GameObject GateWall() => Barrier("Gate Wall", "gate_wall", 320f, 0.36f);

        /// <summary>
        /// The forest's tree: a trunk root with its sprite on a child, as the forest copies it.
        /// </summary>
        public static GameObject PassTree()
        {
            GameObject tree = new GameObject("Pass Tree");
            GameObject crown = new GameObject("Sprite", typeof(SpriteRenderer));
            crown.transform.SetParent(tree.transform, false);
            crown.GetComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("Sandboxes/SiegePass/Tree");
            return tree;
        }

        /// <summary>
        /// A connectable barrier with its five authored collider parts and a palette without art, and the
        /// health the assault wears down.
        /// </summary>
        private static GameObject Barrier(string name, string group, float health, float thickness)
        {
            GameObject barrier = new GameObject(name, typeof(SpriteRenderer));
            FenceTilePalette palette = ScriptableObject.CreateInstance<FenceTilePalette>();
            palette.Configure(new Sprite[16], 300);
            ConnectableBarrier2D connection = barrier.AddComponent<ConnectableBarrier2D>();
            connection.Configure(group, palette, barrier.GetComponent<SpriteRenderer>());
            connection.EnsureAuthoredColliderParts(1f, thickness);
            barrier.AddComponent<Health2D>();
            barrier.AddComponent<DefenseStructure2D>().Configure(health);
            return barrier;
        }

        private static GameObject Load(string path) => Resources.Load<GameObject>(path);
    }
}
