/*
 * Keeps the settlement's game speed on one of five fixed steps and pushes it to GameTime. Speeds
 * above 4x are allowed only during the housing sleep hours, and Update drops back to 4x once those
 * hours end. Every request is snapped to the nearest step. The last non-zero speed is remembered
 * for unpausing, and SpeedChanged fires only on a real change.
 */
using UnityEngine;
using TopDownActionRPG.World.Simulation;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// A negative execution order runs this before default-order components.
    /// </summary>
    [DefaultExecutionOrder(-130)]
    [DisallowMultipleComponent]
    public sealed class SettlementSimulationSpeed2D : MonoBehaviour
    {
        public static readonly float[] AvailableSpeeds = { 0f, 1f, 2f, 4f, 8f };
        [SerializeField] private float desiredSpeed = 1f;
        private float speedBeforePause = 1f;
        private SettlementClock2D clock;
        private VillageHousingLifecycle2D housing;

        public bool CanUseNightSpeed
        {
            get
            {
                clock ??= FindAnyObjectByType<SettlementClock2D>();
                housing ??= FindAnyObjectByType<VillageHousingLifecycle2D>();
                if (clock != null)
                {
                    float day = clock.Hour;
                    int sleepFrom = housing != null ? housing.SleepHour : 21;
                    int sleepTo = housing != null ? housing.WakeHour : 7;
                    // The sleep window wraps midnight: with the defaults 21 and 7, hours 23 and 3
                    // allow night speed and hour 12 does not.
                    return day >= sleepFrom || day < sleepTo;
                }
                return false;
            }
        }

        public bool IsSpeedAvailable(float speed) => speed <= 4f || CanUseNightSpeed;
        public event System.Action<float> SpeedChanged;
        public float DesiredSpeed
        {
            get { return desiredSpeed; }
        }
        public bool IsPaused
        {
            get => desiredSpeed <= 0.0001f;
        }

        private void OnEnable()
        {
            // A non-positive serialized speed becomes 1x, so enabling never starts paused.
            desiredSpeed = NormalizeSpeed(desiredSpeed <= 0f ? 1f : desiredSpeed);
            if (!IsSpeedAvailable(desiredSpeed)) desiredSpeed = 4f;
            speedBeforePause = desiredSpeed;
            ApplyDesiredSpeed();
        }

        private void OnDisable()
        {
            // Resets to 1x only while the time scale is still within this component's range of up
            // to 8x.
            if (Application.isPlaying && Time.timeScale <= 8.001f)
                GameTime.SetSpeed(1f);
        }

        public void SetSpeed(float speed)
        {
            float requested = NormalizeSpeed(speed);
            if (!IsSpeedAvailable(requested)) requested = 4f;
            // Pausing leaves speedBeforePause untouched so TogglePause can resume at that speed.
            if (requested > 0f)
                speedBeforePause = requested;
            bool changed = !Mathf.Approximately(desiredSpeed, requested);
            desiredSpeed = requested;
            ApplyDesiredSpeed();
            if (changed) SpeedChanged?.Invoke(desiredSpeed);
        }

        public void TogglePause()
        {
            // Resuming uses at least 1x and falls back to 4x when the remembered speed is no
            // longer allowed.
            SetSpeed(IsPaused ? (IsSpeedAvailable(speedBeforePause) ? Mathf.Max(1f, speedBeforePause) : 4f) : 0f);
        }

        private void Update()
        {
            if (desiredSpeed > 4f && !CanUseNightSpeed) SetSpeed(4f);
        }

        public void ApplyDesiredSpeed()
        {
            GameTime.SetSpeed(desiredSpeed);
        }

        /// <summary>
        /// Ties go to the smaller step, because only a strictly closer step replaces the current
        /// pick: 3 gives 2, 6 gives 4, and any negative speed gives 0.
        /// </summary>
        public static float NormalizeSpeed(float speed)
        {
            float closest = AvailableSpeeds[0];
            float closestDistance = Mathf.Abs(speed - closest);
            for (int index = 1; index < AvailableSpeeds.Length; index++)
            {
                float distance = Mathf.Abs(speed - AvailableSpeeds[index]);
                if (distance >= closestDistance) continue;
                closest = AvailableSpeeds[index];
                closestDistance = distance;
            }

            return closest;
        }
    }
}
