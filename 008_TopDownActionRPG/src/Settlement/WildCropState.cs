using System.Collections.Generic;

namespace TopDownActionRPG.Settlement
{
    [System.Serializable]
    /// <summary>Durable marked forageable with persistent reserve and survey data.</summary>
    public sealed class WildCropSourceState
    {
        /// <summary>
        /// Ids starting with idle_berry_ mark public patches. WildCropSourceService2D drops all
        /// other nodes when it loads.
        /// </summary>
        public string id, cropId;
        public float x, y;
        /// <summary>
        /// A new source starts available and unmarked.
        /// </summary>
        public bool designated, available = true;
        public float labor;
        /// <summary>
        /// availableDay is set to 0 when a public patch is gathered.
        /// </summary>
        public int availableDay, lastAutumn = -1;
        public bool seasonalForageInitialized;
        public int forageSeason;
    }

    [System.Serializable]
    /// <summary>Campaign-owned collection of permanent wild forageables.</summary>
    public sealed class WildCropSourcesState
    {
        public List<WildCropSourceState> nodes = new List<WildCropSourceState>();
    }
}
