using UnityEngine;

namespace TopDownActionRPG.Campaign
{
    /// <summary>
    /// Establishes the unit catalog before a scene-level roster lookup. Keeping the
    /// reference here prevents serialized scene data from defining unit prefabs directly.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-1000)]
    public sealed class CampaignUnitCatalogProvider : MonoBehaviour
    {
        [SerializeField] private CampaignUnitCatalog unitCatalog;

        public CampaignUnitCatalog UnitCatalog => unitCatalog;

        /// <summary>
        /// Awake and OnEnable both push the catalog, and execution order -1000 runs them ahead of
        /// default-order scripts. A null catalog leaves whatever the session already holds.
        /// </summary>
        private void Awake()
        {
            Apply();
        }

        private void OnEnable()
        {
            Apply();
        }

        /// <summary>
        /// Replacing the catalog at runtime pushes it to the session immediately.
        /// </summary>
        public void Configure(CampaignUnitCatalog catalog)
        {
            unitCatalog = catalog;
            Apply();
        }

        private void Apply()
        {
            if (unitCatalog != null)
                CampaignSession.ConfigureUnitCatalog(unitCatalog);
        }
    }
}
