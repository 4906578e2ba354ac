using TopDownActionRPG.Buildings.Fences;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The team battle scene that ExpeditionService loads for an orc-camp expedition (and the
    /// sandbox arena when started alone): the bootstrap, configured while its object is inactive,
    /// the unit catalog its squads are read from and the event system the battle's panels click
    /// through. The bootstrap builds everything else when it wakes.
    /// </summary>
    public static class TeamCombatSandboxScene
    {
        public static void Build()
        {
            var root = new GameObject("Team Combat Sandbox");
            root.SetActive(false);
            var bootstrap = root.AddComponent<TeamCombatSandboxBootstrap>();
            bootstrap.Configure(
                new[] { Unit("AllySoldier"), Unit("AllySpearMilitia"), Unit("AllyKnight"), Unit("AllyArmoredAxeman") },
                new[] { Unit("OrcRaider"), Unit("OrcSpearman"), Unit("OrcGuard"), Unit("OrcWarlord") },
                Resources.Load<TerrainVisualPalette>("World/TerrainVisualPalette"),
                Resources.Load<GameFontProfile>("UI/GameFontProfile")?.sourceFont);
            bootstrap.ConfigureExpeditionCampAssets(
                Resources.Load<Sprite>("Expedition/LargeTent"), Resources.Load<Sprite>("Expedition/SmallTent"),
                Unit("OrcRaider"), Unit("OrcGuard"), Unit("OrcWarlord"));
            bootstrap.ConfigurePresentationMode(false, 2, 3);
            root.SetActive(true);

            new GameObject("Unit Catalog").AddComponent<CampaignUnitCatalogProvider>()
                .Configure(Resources.Load<CampaignUnitCatalog>("Campaign/CampaignUnitCatalog"));
            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
        }

        /// <summary>
        /// The orc camps' palisade piece: a connectable barrier with its five authored colliders and
        /// a tile palette whose sprites are left unassigned (no art ships).
        /// </summary>
        public static GameObject CampFence()
        {
            var fence = new GameObject("Camp Fence", typeof(SpriteRenderer));
            var palette = ScriptableObject.CreateInstance<FenceTilePalette>();
            palette.Configure(new Sprite[16], 300);
            var barrier = fence.AddComponent<ConnectableBarrier2D>();
            barrier.Configure("orc_palisade", palette, fence.GetComponent<SpriteRenderer>());
            barrier.EnsureAuthoredColliderParts(1f, 0.2f);
            return fence;
        }

        static GameObject Unit(string name) => Resources.Load<GameObject>("Combat/Units/" + name);
    }
}
