/*
 * Describes one villager as an editable asset: a stable id, a display name, a role, movement
 * speed, how often work is searched for, idle timing and wander ranges, and a chance of ambient
 * farm activity. The public getters clean up the raw serialized values each time they are read, so
 * out-of-range or reversed inspector entries still give usable numbers. Configure lets code fill
 * an instance at runtime. Work eligibility is passed on to the role.
 */
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [CreateAssetMenu(
        fileName = "Villager",
        menuName = "Top-Down RPG/Settlement/Villager Definition")]
    public sealed class VillagerDefinition : ScriptableObject
    {
        [SerializeField]
        private string villagerId;

        [SerializeField]
        private string displayName;

        [SerializeField]
        private VillagerRoleDefinition role;

        [SerializeField]
        [Min(0.1f)]
        private float movementSpeed = 2.6f;

        [SerializeField]
        [Min(0.1f)]
        private float workSearchInterval = 0.55f;

        [Header("Idle Behaviour")]
        [SerializeField]
        private Vector2 idleDecisionDelaySeconds = new(1.5f, 3.5f);

        [SerializeField]
        private Vector2 wanderDistance = new(1.25f, 3.75f);

        [SerializeField]
        [Range(0f, 1f)]
        private float ambientFarmActivityChance = 0.3f;

        public string VillagerId => villagerId;
        /// <summary>
        /// A blank or whitespace name falls back to the asset's object name before translation.
        /// </summary>
        public string DisplayName => GameLocalization.TranslateSource(
            string.IsNullOrWhiteSpace(displayName) ? name : displayName);
        public VillagerRoleDefinition Role => role;
        public float MovementSpeed => Mathf.Max(0.1f, movementSpeed);
        public float WorkSearchInterval => Mathf.Max(0.1f, workSearchInterval);
        public Vector2 IdleDecisionDelaySeconds => OrderedPositiveRange(idleDecisionDelaySeconds, 0.1f);
        public Vector2 WanderDistance => OrderedPositiveRange(wanderDistance, 0.25f);
        public float AmbientFarmActivityChance => Mathf.Clamp01(ambientFarmActivityChance);

        /// <summary>
        /// Sorts the pair and floors the low end. For example, (3, 0.05) with minimum 0.1 gives low
        /// = max(0.1, 0.05) = 0.1 and high = max(0.1, 3) = 3, so the result is (0.1, 3). If both
        /// ends are below the minimum, both collapse to it.
        /// </summary>
        private static Vector2 OrderedPositiveRange(Vector2 range, float minimum)
        {
            var low = Mathf.Max(minimum, Mathf.Min(range.x, range.y));
            var high = Mathf.Max(low, Mathf.Max(range.x, range.y));
            return new Vector2(low, high);
        }

        /// <summary>
        /// A villager with no role can do no work of any type.
        /// </summary>
        public bool CanPerform(VillageWorkType workType)
        {
            return role != null && role.CanPerform(workType);
        }

        /// <summary>
        /// Speed, interval and chance are clamped as they are written, but the two ranges are
        /// stored raw and only ordered and floored by their getters. Passing null for a range
        /// restores the same defaults as the field initializers.
        /// </summary>
        public void Configure(
            string stableId,
            string villagerDisplayName,
            VillagerRoleDefinition villagerRole,
            float speed,
            float searchInterval,
            Vector2? idleDelayRange = null,
            Vector2? wanderDistanceRange = null,
            float ambientFarmChance = 0.3f)
        {
            villagerId = stableId;
            displayName = villagerDisplayName;
            role = villagerRole;
            movementSpeed = Mathf.Max(0.1f, speed);
            workSearchInterval = Mathf.Max(0.1f, searchInterval);
            idleDecisionDelaySeconds = idleDelayRange ?? new Vector2(1.5f, 3.5f);
            wanderDistance = wanderDistanceRange ?? new Vector2(1.25f, 3.75f);
            ambientFarmActivityChance = Mathf.Clamp01(ambientFarmChance);
        }
    }
}
