/*
 * Rebuilds the campaign's public berry patches at scene start and provides the reachability flood
 * fill that hunting-ground placement also uses. Initialize normalizes the saved nodes, keeps only
 * "idle_berry_" entries, relabels them as forage_berries and repairs invalid positions. It then
 * adds any missing patches around the settlement centre. A WildCropSource2D is spawned for every
 * saved node whose position is not blocked.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Items;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.Settlement
{
    public sealed class WildCropSourceService2D : MonoBehaviour
    {
        /// <summary>
        /// Four-way neighbours only, so the flood fill never crosses diagonal gaps.
        /// </summary>
        private static readonly Vector2Int[] Directions = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };

        public void Initialize()
        {
            CampaignState saved = CampaignSession.State;
            WildCropSourcesState state = saved.wildCropSources ?? (saved.wildCropSources = new WildCropSourcesState());
            WildCropSources.Normalize(state);
            state.nodes.RemoveAll(n => !n.id.StartsWith("idle_berry_", System.StringComparison.Ordinal));
            foreach (WildCropSourceState mapped in state.nodes)
                mapped.cropId = "forage_berries";
            // Settlement influence is invalidated before placement checks read it, so they see
            // current buildings.
            HumanSettlementInfluence.Invalidate();
            var nav = FindAnyObjectByType<DynamicNavigationGrid2D>();
            var settlement = FindAnyObjectByType<SettlementBuildGrid2D>();
            var store = FindAnyObjectByType<VillageStorehouse2D>();
            Vector2 anchor = store == null ? (SettlementFoundingCamp.Active ? SettlementFoundingCamp.Position : settlement.WorldBounds.center) : (Vector2)store.transform.position;
            HashSet<int> reachable = Reachable(nav, anchor);
            var placement = new WildForagePlacement2D(nav, settlement, reachable, state.nodes);
            placement.RepairInvalidLocations();
            int count = SubsistenceSettingsAsset.Rules.FoodPatchCount;
            for (int i = 0; i < count; i++)
            {
                string id = "idle_berry_" + i;
                if (state.nodes.Any(n => n.id == id))
                    continue;
                // Patches are spaced evenly by angle and alternate radii. With count 4, the angles
                // are 0, π/2, π and 3π/2 at radii 14, 22, 14 and 22 around the bounds centre.
                float angle = i * Mathf.PI * 2f / Mathf.Max(1, count);
                Vector2 target = settlement.WorldBounds.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (i % 2 == 0 ? 14 : 22);
                // Placement first searches within 6 units of the target and then anywhere; if both
                // fail, the id stays absent and is retried on the next Initialize.
                if ((placement.TryFind(target, null, out Vector2 chosen, 6f) ||
                     placement.TryFind(target, null, out chosen, float.PositiveInfinity)))
                    state.nodes.Add(new WildCropSourceState { id = id, cropId = "forage_berries", x = chosen.x, y = chosen.y });
            }
            foreach (WildCropSourceState node in state.nodes)
            {
                // Blocked nodes stay in the saved state but are not spawned this session.
                if (placement.IsBlocked(new Vector2(node.x, node.y))) continue;
                CropDefinition crop = CropCatalog.Load()?.Find(node.cropId);
                // Unknown crop ids are skipped, except forage_berries, which spawns with a null
                // crop.
                if (crop == null && node.cropId != "forage_berries") continue;
                GameObject instance = new GameObject("Wild " + node.cropId);
                instance.transform.SetParent(transform, false);
                var source = instance.AddComponent<WildCropSource2D>();
                source.Configure(node, crop);
            }
        }

        /// <summary>
        /// Breadth-first fill from the nearest walkable cell to the origin, searched with limit 12.
        /// The result is empty without a grid or such a cell. result.Add returning false for
        /// visited cells enqueues each cell once.
        /// </summary>
        public static HashSet<int> Reachable(DynamicNavigationGrid2D navigation, Vector2 origin)
        {
            var result = new HashSet<int>();
            if (navigation == null)
                return result;
            int root = navigation.FindNearestWalkableIndex(origin, 12);
            if (root < 0)
                return result;
            var pending = new Queue<int>();
            pending.Enqueue(root); result.Add(root);
            while (pending.Count > 0)
            {
                navigation.GetCoordinates(pending.Dequeue(), out int x, out int y);
                foreach (Vector2Int direction in Directions)
                    if (navigation.TryCoordinatesToIndex(x + direction.x, y + direction.y, out int next) &&
                        navigation.IsWalkable(next) && result.Add(next))
                        pending.Enqueue(next);
            }
            return result;
        }
    }
}
