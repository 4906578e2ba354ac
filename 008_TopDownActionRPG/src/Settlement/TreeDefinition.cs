/*
 * Two Unity assets describe settlement trees. TreeDefinition holds one tree's sprites, wood item,
 * work time, yield range and trunk collider. TreeLifecycleDefinition lists TreeDefinition assets
 * in order as growth stages, with day counts between them. Most numeric getters re-apply the same
 * lower bounds that the Configure methods enforce, so values typed out of range in the Inspector
 * still come back usable.
 */
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [CreateAssetMenu(fileName = "TreeDefinition", menuName = "Top-Down RPG/Settlement/Tree Definition")]
    public sealed class TreeDefinition : ScriptableObject
    {
        [SerializeField] private string treeId;
        [SerializeField] private string displayName;
        [SerializeField] private Sprite standingBody;
        [SerializeField] private Sprite foregroundCanopy;
        [SerializeField] private Sprite stump;
        [SerializeField] private Sprite leafParticle;
        [SerializeField] private ItemDefinition woodItem;
        /// <summary>
        /// Hidden from the Inspector; Configure stores it as at least 1.
        /// </summary>
        [SerializeField, HideInInspector] private int contentVersion;
        /// <summary>
        /// These three appearance values have the same ranges in the Inspector and in the clamps in
        /// ConfigureAppearance, so values set from code and values edited by hand end up within the
        /// same bounds.
        /// </summary>
        [SerializeField, Range(0f, .8f)] private float fixedRootFraction = .18f;
        [SerializeField, Range(0f, .8f)] private float snowCanopyStart = .18f;
        [SerializeField, Range(0f, 2f)] private float windMultiplier = 1f;

        [Header("Work")]
        [SerializeField, Min(.1f)] private float workDurationMinutes = 240f;
        [SerializeField, Min(1f)] private int minimumWoodYield = 2;
        [SerializeField, Min(1f)] private int maximumWoodYield = 4;
        [SerializeField] private int workPriority = 60;
        [SerializeField, Min(1f)] private int requiredPlayerChopActions = 1;

        [Header("Collision")]
        [SerializeField] private Vector2 trunkColliderSize = new(.55f, .42f);
        [SerializeField] private Vector2 trunkColliderOffset = new(0f, .18f);

        public float FixedRootFraction => fixedRootFraction;
        public float SnowCanopyStart => snowCanopyStart;
        public float WindMultiplier => windMultiplier;

        public void ConfigureAppearance(float root, float snowStart, float wind)
        {
            fixedRootFraction = Mathf.Clamp(root, 0f, .8f);
            snowCanopyStart = Mathf.Clamp(snowStart, 0f, .8f);
            windMultiplier = Mathf.Clamp(wind, 0f, 2f);
        }

        /// <summary>
        /// A blank or whitespace-only display name falls back to the asset's own name before
        /// translation. For example, "  " on an asset named "Oak" translates "Oak".
        /// </summary>
        public string DisplayName => GameLocalization.TranslateSource(
            string.IsNullOrWhiteSpace(displayName) ? name : displayName);
        public string TreeId => treeId;
        public Sprite StandingBody => standingBody;
        public Sprite ForegroundCanopy => foregroundCanopy;
        public Sprite Stump => stump;
        public Sprite LeafParticle => leafParticle;
        public ItemDefinition WoodItem => woodItem;
        public float WorkDurationMinutes => Mathf.Max(.1f, workDurationMinutes);
        public int MinimumWoodYield => Mathf.Max(1, minimumWoodYield);
        /// <summary>
        /// The maximum is never below the effective minimum. Stored 0 and 0 give 1 and 1, and
        /// stored 5 and 3 give 5 and 5.
        /// </summary>
        public int MaximumWoodYield => Mathf.Max(MinimumWoodYield, maximumWoodYield);
        public int WorkPriority => workPriority;
        public int RequiredPlayerChopActions => Mathf.Max(1, requiredPlayerChopActions);
        public Vector2 TrunkColliderSize => trunkColliderSize;
        public Vector2 TrunkColliderOffset => trunkColliderOffset;
        public int ContentVersion => contentVersion;

        public void Configure(
            string stableId,
            string treeDisplayName,
            Sprite bodySprite,
            Sprite canopySprite,
            Sprite stumpSprite,
            Sprite particleSprite,
            ItemDefinition yieldedWood,
            float durationMinutes,
            Vector2 colliderSize,
            Vector2 colliderOffset,
            int minimumYield = 2,
            int maximumYield = 4,
            int priority = 60,
            int version = 1,
            int playerChopActions = 1)
        {
            treeId = stableId;
            displayName = treeDisplayName;
            standingBody = bodySprite;
            foregroundCanopy = canopySprite;
            stump = stumpSprite;
            leafParticle = particleSprite;
            woodItem = yieldedWood;
            workDurationMinutes = Mathf.Max(.1f, durationMinutes);
            trunkColliderSize = colliderSize;
            trunkColliderOffset = colliderOffset;
            minimumWoodYield = Mathf.Max(1, minimumYield);
            // This relies on minimumWoodYield having been clamped on the line above, so these two
            // assignments must stay in this order.
            maximumWoodYield = Mathf.Max(minimumWoodYield, maximumYield);
            workPriority = priority;
            contentVersion = Mathf.Max(1, version);
            requiredPlayerChopActions = Mathf.Max(1, playerChopActions);
        }
    }

    [CreateAssetMenuAttribute(fileName = "TreeLifecycleDefinition", menuName = "Top-Down RPG/Settlement/Tree Lifecycle Definition")]
    public sealed class TreeLifecycleDefinition : ScriptableObject
    {
        [SerializeField] private TreeDefinition[] growthStages = System.Array.Empty<TreeDefinition>();
        [SerializeField] private int[] daysToNextStage = System.Array.Empty<int>();
        [SerializeField, Min(1f)] private int stumpLifetimeDays = 2;
        [SerializeField, Min(0f)] private int automatedHarvestStage = 2;

        public int StageCount => growthStages?.Length ?? 0;
        /// <summary>
        /// This is the index of the last stage. With no stages it is 0 rather than -1.
        /// </summary>
        public int MatureStageIndex => Mathf.Max(0, StageCount - 1);
        public int StumpLifetimeDays => Mathf.Max(1, stumpLifetimeDays);

        public TreeDefinition GetStage(int index)
        {
            if (StageCount <= 0)
                return null;
            // Out-of-range indexes snap to the nearest stage. With three stages, index 7 returns
            // stage 2 and index -1 returns stage 0.
            return growthStages[Mathf.Clamp(index, 0, StageCount - 1)];
        }

        public int GetDaysToNextStage(int index)
        {
            // The mature stage and any index without an array entry have no next stage and report
            // 0. With three stages and {2, 3, 4}, index 0 gives 2, index 1 gives 3, and index 2
            // gives 0 because it is mature.
            if (daysToNextStage == null || index < 0 || index >= daysToNextStage.Length || index >= MatureStageIndex)
                return 0;
            // A stored 0 or negative day count is raised to 1.
            return Mathf.Max(1, daysToNextStage[index]);
        }

        public bool CanAutomatedWorkerHarvest(int index)
        {
            // The configured first harvest stage is capped at the mature index. A setting of 2
            // with only two stages therefore allows harvest from stage 1, and an empty lifecycle
            // never allows it.
            return StageCount > 0 && index >= Mathf.Clamp(automatedHarvestStage, 0, MatureStageIndex);
        }

        public void Configure(
            TreeDefinition[] stages,
            int[] growthDays,
            int stumpDays,
            int firstAutomatedHarvestStage)
        {
            // Null arguments become empty arrays, so StageCount reads 0 and the getters return
            // their empty-case values.
            growthStages = stages ?? System.Array.Empty<TreeDefinition>();
            daysToNextStage = growthDays ?? System.Array.Empty<int>();
            stumpLifetimeDays = Mathf.Max(1, stumpDays);
            automatedHarvestStage = Mathf.Max(0, firstAutomatedHarvestStage);
        }
    }
}
