using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// One ranked result returned by a specialized work provider.
    /// The position is the worker's stand point, not necessarily the workstation's
    /// center, so furnaces, loading docks, tree stumps, and supply stacks are all standing at the point that makes the work make sense.
    /// </summary>
    public readonly struct VillageWorkOffer
    {
        /// <summary>
        /// Facing is normalized, falling back to down when near zero; duration is floored at 0.1
        /// game minutes.
        /// </summary>
        public VillageWorkOffer(IVillageWorkProvider provider,
            VillageWorkType workType, Vector2 position,
            Vector2 facingDirection,
            int priority, float durationGameMinutes)
        {
            Provider = provider;
            WorkType = workType;
            Position = position;
            FacingDirection = facingDirection.sqrMagnitude > 0.0001f
                ? facingDirection.normalized : Vector2.down;
            Priority = priority;
            DurationGameMinutes = Mathf.Max(0.1f, durationGameMinutes);
        }

        public IVillageWorkProvider Provider { get; }
        public VillageWorkType WorkType { get; }
        public Vector2 FacingDirection { get; }
        public Vector2 Position { get; }
        public int Priority { get; }
        public float DurationGameMinutes { get; }
        /// <summary>
        /// A default instance has no provider and is therefore invalid, which lets it stand for no
        /// offer.
        /// </summary>
        public bool IsValid => Provider != null;

        /// <summary>
        /// Keeps provider, type, priority and duration, and reapplies the facing normalization to
        /// the new direction.
        /// </summary>
        public VillageWorkOffer WithPose(Vector2 position, Vector2 facingDirection)
            => new VillageWorkOffer(Provider, WorkType, position,
                facingDirection, Priority, DurationGameMinutes);
    }

    /// <summary>
    /// A purely ornamental farm appearance drafted from a villager who has already reached the plot
    /// and is genuinely idle.
    /// Unlike VillageWorkOffer this is not a settlement job and has no gameplay authority:
    /// no crop is created or changed, no land quality changes, cadence does not advance, and no resource moves.
    /// The provider only differentiates the cells the author supplied and keeps this
    /// visual separate from its selected crop.
    /// </summary>
    public readonly struct VillageAmbientActivityOffer
    {
        public VillageAmbientActivityOffer(FarmPlotWorkProvider2D provider,
            Vector2 position, Vector2 facingDirection, float durationSeconds)
        {
            Provider = provider;
            Position = position;
            FacingDirection = facingDirection.sqrMagnitude > 0.0001f
                ? facingDirection.normalized : Vector2.down;
            // Duration is floored at 0.1 seconds so the activity always ends after a positive
            // time.
            DurationSeconds = Mathf.Max(0.1f, durationSeconds);
        }

        public FarmPlotWorkProvider2D Provider { get; }
        public Vector2 Position { get; }
        public Vector2 FacingDirection { get; }
        public float DurationSeconds { get; }
        public bool IsValid => Provider != null;
    }
}
