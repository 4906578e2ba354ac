using System;
using System.Collections.Generic;
using TopDownActionRPG.Items;
using UnityEngine;
using TopDownActionRPG.Localization;
namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Data definition for one build-menu entry, its ghost preview, resource
    /// cost, player-facing description, and runtime building prefab.
    /// </summary>
    [CreateAssetMenu(fileName = "BuildingDefinition", menuName = "Top-Down RPG/Settlement/Building Definition")]
    public sealed class BuildingDefinition : ScriptableObject
    {
        /// <summary>
        /// The range only limits inspector entry; the getter clamps again.
        /// </summary>
        [SerializeField,Range(1,4)] private int minimumLaborLevel = 1;
        /// <summary>Least capable labor tier allowed to perform construction.</summary>
        public int MinimumBuilderLevel => Mathf.Clamp(minimumLaborLevel,1,4);
        [SerializeField] private string buildingId;
        [SerializeField] private string displayName;
        [SerializeField, TextArea(2,4)] private string description;
        [SerializeField, TextArea(2,4)] private string functionDescription;
        [SerializeField] private Sprite previewSprite;
        [SerializeField] private Vector2 previewOffset;
        [SerializeField] private GameObject prefab;
        [SerializeField] private Vector2Int footprint = Vector2Int.one;
        [SerializeField] private ItemAmount[] costs = Array.Empty<ItemAmount>();
        [SerializeField] private bool blocksMovement = false;
        [SerializeField] private bool upgradeOnly;
        [SerializeField] private string requiredResearchId;
        [SerializeField] private BuildingImprovementDefinition improvement;
        [SerializeField] [Range(0.1f,1f)] private float heatingMultiplier = 1f;
        [SerializeField] [Min(0)] private int housingCapacity;
        [SerializeField] [Min(0f)] private float constructionLaborMinutes;
        [SerializeField] private SettlementZoneType placementZone;
        /// <summary>Stable save-game identifier, independent of display name.</summary>
        public string BuildingId => buildingId;
        /// <summary>Player-facing display name.</summary>
        public string DisplayName => GameLocalization.TranslateSource(string.IsNullOrWhiteSpace(displayName) ? name : displayName);
        /// <summary>Human-readable building description.</summary>
        public string Description => string.IsNullOrWhiteSpace(description) ? GameLocalization.Get("build.default_description") : GameLocalization.TranslateSource(description);
        /// <summary>What this building does for the settlement.</summary>
        public string FunctionDescription => string.IsNullOrWhiteSpace(functionDescription) ? GameLocalization.Get("build.default_function") : GameLocalization.TranslateSource(functionDescription);
        /// <summary>Sprite displayed during preview placement/confirmation.</summary>
        public Sprite PreviewSprite => previewSprite;
        /// <summary>Local offset applied to the preview sprite.</summary>
        public Vector2 PreviewOffset => previewOffset;
        /// <summary>Runtime prefab spawned when the player confirms the placement.</summary>
        public GameObject Prefab => prefab;
        /// <summary>Grid cells occupied by the completed building.</summary>
        public Vector2Int Footprint => new Vector2Int(Mathf.Max(1, footprint.x), Mathf.Max(1, footprint.y));
        /// <summary>Resources spent before the build preview can be confirmed.</summary>
        public IReadOnlyList<ItemAmount> Costs => costs ?? Array.Empty<ItemAmount>();
        /// <summary>Keeps a completed structure out of walkable movement cells.</summary>
        public bool BlocksMovement => blocksMovement;
        /// <summary>Upgrade-only structures cannot be freshly placed by the player.</summary>
        public bool UpgradeOnly => upgradeOnly;
        /// <summary>Optional technology required before this structure becomes buildable.</summary>
        public string RequiredResearchId => requiredResearchId;
        /// <summary>
        /// A null or empty research id means no research is needed. A whitespace id still needs
        /// research.
        /// </summary>
        public bool IsNaturallyUnlocked =>
            string.IsNullOrEmpty(RequiredResearchId) || SettlementResearch.Has(RequiredResearchId);
        /// <summary>Whether the currently selected play/development rule allows this
        /// structure. Persistent unlock and existing instances are unaffected.</summary>
        public bool IsResearchUnlocked => PrototypeAccess.CanUse(IsNaturallyUnlocked);
        /// <summary>Improvement a worker can add to this structure instance.</summary>
        public BuildingImprovementDefinition Improvement => improvement;
        /// <summary>Final movement-cost multiplier for people inside heated housing.</summary>
        public float HeatingMultiplier => heatingMultiplier;
        /// <summary>Permanent housing beds. Improvements can add more.</summary>
        public int HousingCapacity => Mathf.Max(0, housingCapacity);
        /// <summary>
        /// Rules apply in order. The pasture sign is always 0, even when minutes are authored.
        /// Authored positive minutes come next. Otherwise the value is derived from the id, then
        /// housing, then footprint.
        /// </summary>
        public float ConstructionLaborMinutes {
            get {
                // Pasture markers are reservations, not built structures.
                if (buildingId == "building_pasture_sign") return 0f;
                if (constructionLaborMinutes > 0) return constructionLaborMinutes;
                string id = buildingId ?? string.Empty;
                // Matches anywhere in the id, ignoring case.
                if (id.Contains("farm_plot", StringComparison.OrdinalIgnoreCase))
                    return 0f;
                if (id.Contains("fence", StringComparison.OrdinalIgnoreCase)
                    || id.Contains("barrier", StringComparison.OrdinalIgnoreCase))
                    return 45f;
                // All housing gets the same fixed time, whatever its size.
                if (housingCapacity > 0) return 480f;
                // 60 minutes per cell with a floor of 120. Example: a 3x2 footprint gives 360, and
                // 1x1 gives 120.
                return Mathf.Max(120f, Footprint.x * Footprint.y * 60f);
            }
        }
        public SettlementZoneType PlacementZone => placementZone;

        /// <summary>Assigns this definition's authored build metadata.</summary>
        public void Configure(string stableId,
            string buildingDisplayName,
            Sprite buildingPreview,
            Vector2 buildingPreviewOffset,
            GameObject buildingPrefab,
            Vector2Int occupiedCells,
            ItemAmount[] resourceCosts,
            bool shouldBlockMovement,
            int providedHousing = 0,
            SettlementZoneType allowedPlacementZone = SettlementZoneType.VillageBuild,
            string buildingDescription = null,
            string buildingFunctionDescription = null,
            float requiredConstructionLaborMinutes = 0f)
        {
            // Minimum labor level, upgrade-only, research id, improvement and heating multiplier
            // are not set here and keep their current values.
            buildingId = stableId;
            displayName = buildingDisplayName;
            previewSprite = buildingPreview;
            previewOffset = buildingPreviewOffset;
            prefab = buildingPrefab;
            footprint = new Vector2Int(Mathf.Max(1, occupiedCells.x), Mathf.Max(1, occupiedCells.y));
            // A null cost list is replaced by an empty one, so Costs never yields null.
            costs = resourceCosts ?? Array.Empty<ItemAmount>();
            blocksMovement = shouldBlockMovement;
            housingCapacity = Mathf.Max(0, providedHousing);
            placementZone = allowedPlacementZone;
            description = buildingDescription ?? string.Empty;
            functionDescription = buildingFunctionDescription ?? string.Empty;
            // Negative input becomes 0, which falls back to the derived labor time.
            constructionLaborMinutes = Mathf.Max(0f, requiredConstructionLaborMinutes);
        }
    }
}
