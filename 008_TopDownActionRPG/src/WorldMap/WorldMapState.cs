using System;
using System.Collections.Generic;

namespace TopDownActionRPG.WorldMap
{
    /// <summary>
    /// The campaign's saved world map: the region seed and generator, the approaching army, the
    /// bandit camp, the caravans on the roads and the regional economy's snapshot.
    /// </summary>
    [Serializable]
    public sealed class WorldMapState
    {
        public bool initialized;
        public int seed;
        /// <summary>
        /// Below 2 the map is the first generator's relief; 2 is the regional atlas.
        /// </summary>
        public int generatorVersion;
        public WorldArmyJourney army;
        public BanditCampState banditCamp;
        public List<WorldCaravanJourney> caravans = new List<WorldCaravanJourney>();
        public string regionalSnapshot;
        public int regionalMinute;

        /// <summary>
        /// A new map takes a fixed seed from the campaign id and the current generator; a map
        /// already initialized is left as it is.
        /// </summary>
        public void EnsureInitialized(string campaignId)
        {
            if (initialized) return;
            unchecked
            {
                // FNV-1a over the campaign id plus a suffix, as the weather seed is made; masking
                // keeps it non-negative.
                uint hash = 2166136261u; string id = (campaignId ?? "world") + ":worldmap";
                foreach (char c in id) hash = (hash ^ c) * 16777619u;
                seed = (int)hash & 0x7fffffff;
            }
            generatorVersion = 2;
            initialized = true;
        }

        /// <summary>
        /// Moves a map of the first generator onto the regional atlas once nothing travels on the
        /// old roads. Like a redraw, it drops the camp so that Ensure builds one for the new region.
        /// </summary>
        public void UpgradeRegion()
        {
            if (generatorVersion >= 2 || WorldCaravanTravel.BlocksRegeneration(this)) return;
            generatorVersion = 2;
            banditCamp = null;
        }

        public static int NewSeed() => UnityEngine.Random.Range(1, int.MaxValue);
    }
}
