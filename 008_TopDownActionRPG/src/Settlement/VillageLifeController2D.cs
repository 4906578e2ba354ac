using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Scene-wide access point for looking up a resident's villager brain by resident id.
    /// </summary>
    public sealed class VillageLifeController2D : MonoBehaviour
    {
        public static VillageLifeController2D Active { get; private set; }

        public VillagerBrain2D FindResident(string id)
        {
            // Null when the resident is not found or has no VillagerBrain2D.
            return SettlementSceneIndex.FindResident(id)?.GetComponent<VillagerBrain2D>();
        }

        /// <summary>
        /// The most recently awakened instance becomes Active. On destroy it is cleared only if
        /// still active, so an older instance being destroyed leaves a newer one in place.
        /// </summary>
        private void Awake() { Active = this; }
        private void OnDestroy() { if (Active == this) { Active = null; } }
    }
}
