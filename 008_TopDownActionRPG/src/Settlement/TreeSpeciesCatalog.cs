/*
 * Picks a tree species for a forest position by hashing coarse and fine grid cells into a weighted
 * draw. It also maps a tree definition id back to the species whose lifecycle stage uses it.
 */
using System;
using System.Linq;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [Serializable]
    public sealed class ForestSpecies
    {
        public string id;
        public TreeLifecycleDefinition lifecycle;
        public GameObject seedling;
        [Min(1)] public int weight = 1;
        /// <summary>
        /// False when no lifecycle is assigned.
        /// </summary>
        public bool Contains(string definitionId) => lifecycle && Enumerable.Range(0, lifecycle.StageCount).Any(i => lifecycle.GetStage(i)?.TreeId == definitionId);
    }
    [CreateAssetMenu(menuName="Top-Down RPG/Settlement/Tree Species Catalog")]
    public sealed class TreeSpeciesCatalog : ScriptableObject
    {
        [SerializeField] private ForestSpecies[] species = Array.Empty<ForestSpecies>();
        public ForestSpecies[] Species => species;
        public static TreeSpeciesCatalog Load() => TopDownActionRPG.Presentation.ArtResources.Load<TreeSpeciesCatalog>("Forestry/TreeSpeciesCatalog");
        /// <summary>
        /// Falls back to the species with id "oak", or null if there is none.
        /// </summary>
        public ForestSpecies Resolve(string definitionId) => species.FirstOrDefault(s=>s.Contains(definitionId)) ?? species.FirstOrDefault(s=>s.id=="oak");
        public ForestSpecies Select(Vector2 position,int seed){
            uint macro=Hash(Mathf.FloorToInt(position.x/18f),Mathf.FloorToInt(position.y/18f),seed);
            uint micro=Hash(Mathf.FloorToInt(position.x*4f),Mathf.FloorToInt(position.y*4f),seed+173);
            // Regional cells are 18 units wide and local cells a quarter unit. Three in four local
            // cells (micro%100 below 75) take the regional hash, giving patches of one species
            // with scattered exceptions.
            uint value=micro%100u<75u ? macro : micro/100u;
            return Weighted(value);
        }
        private ForestSpecies Weighted(uint value)
        {
            // Weight belongs to the species, not its growth stage or growing color. A future addition
            // therefore cannot skew the ecology merely by adding a new visual state.
            var eligible=species.Where(s=>s.seedling && s.lifecycle);
            // Only species with both a seedling and a lifecycle are drawn, each weighing at least
            // 1; a total of 0 means none qualify.
            int total=eligible.Sum(s=>Mathf.Max(1,s.weight));
            if(total==0) return null;
            // Weights 3 and 1 give a total of 4; value 10 leaves cursor 2, and 2-3<0 selects the
            // first species.
            int cursor=(int)(value%(uint)total);
            foreach(var item in species)
            {
                if(!item.seedling || !item.lifecycle)continue;
                cursor-=Mathf.Max(1,item.weight);
                if(cursor<0)return item;
            }
            return null;
        }
        /// <summary>
        /// Integer mixing with wraparound arithmetic; equal inputs always give the same hash.
        /// </summary>
        private static uint Hash(int x,int y,int seed){int v=unchecked(x*374761393+y*668265263+seed*-2048144777); v=unchecked((v^(int)((uint)v>>13))*1274126177); return unchecked((uint)(v^(int)((uint)v>>16)));}
        public void Configure(ForestSpecies[] entries) => species=entries ?? Array.Empty<ForestSpecies>();
    }
}
