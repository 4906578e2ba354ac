/*
 * Holds two settlement helpers. ProductionAccessMap flood-fills the walkable cells of a navigation
 * grid into numbered connected regions when it is constructed. Its reachability test then snaps
 * two points to nearby walkable cells and compares their region numbers. ProductionCatalog is an
 * asset that stores facilities and persistent items. Its recipe and item lists are rebuilt by LINQ
 * on every enumeration, and a repeated id keeps only its first occurrence, using ordinal
 * comparison. Load caches the asset, and the cache is cleared when play starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Items;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Labels the connected walkable regions of a navigation grid so that two
    /// positions can be tested for reachability.
    /// </summary>
    public sealed class ProductionAccessMap
    {
        /// <summary>
        /// Only four-neighbour steps are used, so cells that touch only at a diagonal fall into
        /// separate regions.
        /// </summary>
        private static readonly Vector2Int[] Directions = { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down };
        private readonly DynamicNavigationGrid2D grid;
        /// <summary>
        /// Holds one region label per cell index. A value of 0 means the cell is unwalkable, and
        /// real labels start at 1. The array stays null when no grid is given.
        /// </summary>
        private readonly int[] component;

        public ProductionAccessMap(DynamicNavigationGrid2D grid)
        {
            this.grid = grid;
            if (grid == null) return;
            grid.TryWorldToIndex(grid.WorldBounds.center, out _);
            component = new int[grid.CellCount];
            var visit = new Queue<int>(); int next = 0;
            // Breadth-first flood fill. Each walkable cell not yet labelled starts a new region.
            // For example, two separate walkable strips receive labels 1 and 2.
            for (int start = 0; start < component.Length; ++start)
            {
                if (component[start] != 0 || !grid.IsWalkable(start)) continue;
                // A cell is labelled when it is enqueued rather than when it is dequeued, so no
                // cell enters the queue twice.
                component[start] = ++next; visit.Enqueue(start);
                while (visit.Count > 0)
                {
                    int i = visit.Dequeue(); grid.GetCoordinates(i, out int x, out int y);
                    foreach (var d in Directions)
                        if (grid.TryCoordinatesToIndex(x+d.x,y+d.y,out int o)&&component[o]==0&&grid.IsWalkable(o))
                        { component[o]=next; visit.Enqueue(o); }
                }
            }
        }
        public bool CanReach(Vector2 from, Vector2 to)
        {
            // Without a grid there is nothing to test, so every pair of points counts as
            // reachable.
            if (grid == null) return true;
            // Each point snaps to a nearby walkable cell, with 2 passed as the search argument. A
            // negative index means no cell was found, and the pair is then treated as unreachable.
            int a=grid.FindNearestWalkableIndex(from,2), b=grid.FindNearestWalkableIndex(to,2);
            // The check for a non-zero label rejects a snapped cell that was never labelled
            // walkable.
            return a>=0&&b>=0&&component[a]!=0&&component[a]==component[b];
        }
    }
    /// <summary>
    /// Data catalog of the village production facilities, their recipes and the
    /// items those recipes use and produce.
    /// </summary>
    [CreateAssetMenu(fileName = "ProductionCatalog", menuName = "Top-Down RPG/Settlement/Production Catalog")]
    public sealed class ProductionCatalog : ScriptableObject
    {
        private const string ResourcesPath = "Production/ProductionCatalog";

        [SerializeField] private ProductionFacilityDefinition[] facilities = Array.Empty<ProductionFacilityDefinition>();
        [SerializeField] private ItemDefinition[] persistentItems = Array.Empty<ItemDefinition>();
        private static ProductionCatalog cached;

        /// <summary>
        /// A null serialized array is exposed as empty so the queries below never enumerate null.
        /// </summary>
        public IReadOnlyList<ProductionFacilityDefinition> Facilities => facilities ?? Array.Empty<ProductionFacilityDefinition>();

        /// <summary>
        /// Collects the recipes of all facilities. When two recipes share a RecipeId, the first one
        /// in facility order wins. The query runs again on each enumeration, so edits to facility
        /// assets show up without any rebuild.
        /// </summary>
        public IEnumerable<ProductionRecipeDefinition> Recipes => Facilities
            .Where(facility => facility != null)
            .SelectMany(facility => facility.Recipes)
            .Where(recipe => recipe != null)
            .GroupBy(recipe => recipe.RecipeId, StringComparer.Ordinal)
            .Select(group => group.First());

        /// <summary>
        /// Persistent items come first in the sequence, so they win over a recipe-referenced item
        /// that has the same ItemId.
        /// </summary>
        public IEnumerable<ItemDefinition> Items => (persistentItems ?? Array.Empty<ItemDefinition>())
            .Concat(Recipes.SelectMany(recipe => recipe.Inputs.Concat(recipe.Outputs))
                .Where(amount => amount.item != null)
                .Select(amount => amount.item))
            .Where(item => item != null)
            .GroupBy(item => item.ItemId, StringComparer.Ordinal)
            .Select(group => group.First());

        public ProductionFacilityDefinition FindFacility(string id)
        {
            // Blank ids return null at once, without scanning the facilities.
            return string.IsNullOrWhiteSpace(id)
                ? null
                : Facilities.FirstOrDefault(facility => facility != null && facility.FacilityId == id);
        }

        public ProductionRecipeDefinition FindRecipe(string id)
        {
            // Each call runs the whole Recipes grouping query again.
            return string.IsNullOrWhiteSpace(id) ? null : Recipes.FirstOrDefault(recipe => recipe.RecipeId == id);
        }

        public ItemDefinition FindItem(string id)
        {
            // Each call rebuilds Items, which itself enumerates Recipes again.
            return string.IsNullOrWhiteSpace(id) ? null : Items.FirstOrDefault(item => item.ItemId == id);
        }

        public static ProductionCatalog Load()
        {
            // Same caching as the metalworking catalog: a failed load is retried on the next call.
            return cached != null ? cached : cached = ArtResources.Load<ProductionCatalog>(ResourcesPath);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetCache()
        {
            // Runs when play starts so a catalog from an earlier session is not reused.
            cached = null;
        }
    }
}
