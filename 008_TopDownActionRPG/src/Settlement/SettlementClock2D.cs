/*
 * Keeps the settlement's time of day as a float minute count in the range 0 to 1440, advancing it
 * each frame from real time and rolling over into FarmDayCycle2D.AdvanceDay at midnight. Before
 * each advance it raises ProductionTimeAdvanced with the day, the starting minute, the span and
 * whether the span completes a day; TimeChanged fires only when the whole minute changes. The
 * advancingDay flag separates its own day rollovers from external ones, which reset the clock to
 * the starting morning time. Initialize runs once, guarded by initialized, until Configure clears
 * that guard.
 */
using TopDownActionRPG.Farming;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Order -120 makes Update run before scripts with a later order, such as
    /// SettlementDailyUpkeep2D at -45.
    /// </summary>
    [DefaultExecutionOrder(-120)]
    [DisallowMultipleComponent]
    public sealed class SettlementClock2D : MonoBehaviour
    {
        [SerializeField] private FarmDayCycle2D dayCycle;
        [SerializeField, Range(0, 23)] private int startingHour = 8;
        [SerializeField, Range(0, 59)] private int startingMinute;
        [SerializeField, Min(0.1f)] private float realSecondsPerGameMinute = 0.5f;
        [SerializeField, Range(0f, 8f)] private float timeScale = 1f;
        [SerializeField] private bool timePasses = true;
        /// <summary>
        /// 24 hours times 60 minutes.
        /// </summary>
        private const float MinutesPerDay = 1440f;
        /// <summary>
        /// The fractional part carries sub-minute progress between frames.
        /// </summary>
        private float minuteOfDay;
        /// <summary>
        /// -1 marks that no minute has been reported before Initialize.
        /// </summary>
        private int lastReportedWholeMinute = -1;
        /// <summary>
        /// advancingDay is true only while this clock's own AdvanceDay call is running.
        /// </summary>
        private bool initialized, advancingDay;
        public event System.Action<SettlementClock2D> TimeChanged;
        /// <summary>
        /// Arguments are day, starting minute of the span, span length in game minutes, and whether
        /// the span closes out a day.
        /// </summary>
        public event System.Action<int, float, float, bool> ProductionTimeAdvanced;
        public bool IsAdvancingNaturally => advancingDay;
        /// <summary>
        /// Example: minuteOfDay 615.4 gives Hour 10 and Minute 15.
        /// </summary>
        public int Hour => Mathf.FloorToInt(minuteOfDay / 60f) % 24;
        public int Minute => Mathf.FloorToInt(minuteOfDay) % 60;
        public int CurrentDay => dayCycle != null ? dayCycle.CurrentDay : 1;
        public float DeltaGameMinutesThisFrame { get; private set; }
        public float MinuteFraction => minuteOfDay - Mathf.Floor(minuteOfDay);
        public float MinuteOfDay => minuteOfDay;
        public float InternalTimeScale => timeScale;
        public bool TimePasses => timePasses;
        public string FormattedTime => $"{Hour:00}:{Minute:00}";

        private void Awake()
        {
            // The initialized guard turns the second call from OnEnable into a no-op.
            Initialize();
            // Activity rules are attached, not serialized, so existing scenes, legacy
            // inactive root prefabs and older saves all receive the production tick.
            if (Application.isPlaying && GetComponent<ProductionSimulation2D>() == null)
                gameObject.AddComponent<ProductionSimulation2D>();
            if (Application.isPlaying && GetComponent<VillageMoodService2D>() == null)
                gameObject.AddComponent<VillageMoodService2D>();
            if (Application.isPlaying && GetComponent<VillageSocialService2D>() == null)
                gameObject.AddComponent<VillageSocialService2D>();
        }

        /// <summary>
        /// Reports the rest of today and tomorrow's midnight-to-morning span as completed
        /// production without moving minuteOfDay. Example: at 22:00 (1320) with an 08:00 start, it
        /// reports 120 minutes on day N, then 480 minutes on day N+1.
        /// </summary>
        public void CompleteProductionDay()
        {
            // A bed rest may already have reset the clock while its calendar
            // transition was still returning. Never split that day a second time.
            if (advancingDay)
                return;

            ProductionTimeAdvanced?.Invoke(CurrentDay, minuteOfDay, MinutesPerDay - minuteOfDay, true);
            float morningMinute = startingHour * 60f + startingMinute;
            ProductionTimeAdvanced?.Invoke(CurrentDay + 1, 0f, morningMinute, true);
        }

        private void OnEnable()
        {
            Initialize();
            Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
            // Cleared so nothing reads a stale per-frame delta while the clock is disabled.
            DeltaGameMinutesThisFrame = 0f;
        }

        private void Update()
        {
            // Reset first so the delta is zero on frames where time does not advance.
            DeltaGameMinutesThisFrame = 0f;
            if (!timePasses || timeScale <= 0f) return;

            // Matches the Min(0.1) floor, so the division below never uses a tiny or zero divisor.
            float secondsPerMinute = Mathf.Max(0.1f, realSecondsPerGameMinute);
            // Example: deltaTime 0.016, timeScale 1 and 0.5 seconds per minute give 0.032 game
            // minutes.
            float gameMinutes = Time.deltaTime * timeScale / secondsPerMinute;
            // While the cycle blocks advancing, time is capped just below midnight so no rollover
            // happens; once it reaches 1439.999 the span is zero and the early return skips the
            // event.
            if (dayCycle != null && dayCycle.IsAdvanceBlocked)
                gameMinutes = Mathf.Min(gameMinutes, Mathf.Max(0f, MinutesPerDay - 0.001f - minuteOfDay));
            if (gameMinutes <= 0f) return;
            DeltaGameMinutesThisFrame = gameMinutes;
            AdvanceMinutesInternal(gameMinutes);
        }

        public void Configure(FarmDayCycle2D cycle, int hour, int minute,
            float secondsPerGameMinute, float initialTimeScale = 1f)
        {
            // Detaches from the old cycle before replacing it, and clears initialized so
            // Initialize reapplies the new starting time.
            Unsubscribe();
            dayCycle = cycle;
            startingHour = Mathf.Clamp(hour, 0, 23);
            startingMinute = Mathf.Clamp(minute, 0, 59);
            realSecondsPerGameMinute = Mathf.Max(0.1f, secondsPerGameMinute);
            timeScale = Mathf.Clamp(initialTimeScale, 0f, 8f);
            initialized = false;
            Initialize();
            Subscribe();
        }

        public void SetTimeScale(float multiplier)
        {
            // A scale of 0 makes Update return early, which pauses the clock.
            timeScale = Mathf.Clamp(multiplier, 0f, 8f);
        }

        /// <summary>
        /// The day is forced to at least 1. The fraction is kept below 1 so the restored value
        /// stays inside the given minute, and NaN or infinity counts as 0. Syncing
        /// lastReportedWholeMinute stops the next Update from raising a second TimeChanged for the
        /// same minute.
        /// </summary>
        public void RestoreTime(int day, int hour, int minute, float minuteFraction = 0f)
        {
            Initialize();
            dayCycle?.Configure(Mathf.Max(1, day));
            minuteOfDay = Mathf.Clamp(hour, 0, 23) * 60f + Mathf.Clamp(minute, 0, 59)
                + (float.IsNaN(minuteFraction) || float.IsInfinity(minuteFraction) ? 0f : Mathf.Clamp(minuteFraction, 0f, 0.99999f));
            lastReportedWholeMinute = Mathf.FloorToInt(minuteOfDay);
            TimeChanged?.Invoke(this);
        }

        private void Initialize()
        {
            if (initialized) return;
            // Falls back to a FarmDayCycle2D on the same GameObject.
            if (dayCycle == null) dayCycle = GetComponent<FarmDayCycle2D>();
            minuteOfDay = startingHour * 60f + startingMinute;
            lastReportedWholeMinute = Mathf.FloorToInt(minuteOfDay);
            initialized = true;
        }

        private void AdvanceMinutesInternal(float gameMinutes)
        {
            // Raised before the addition, so listeners receive the minute at which the span
            // begins.
            ProductionTimeAdvanced?.Invoke(CurrentDay, minuteOfDay, gameMinutes, false);
            minuteOfDay += gameMinutes;

            // A loop rather than a single check lets one large span cross several midnights.
            while (minuteOfDay >= MinutesPerDay)
            {
                minuteOfDay -= MinutesPerDay;
                if (dayCycle != null)
                {
                    // The flag surrounds the call so any DayAdvanced event raised inside it is
                    // ignored by HandleExternalDayAdvanced, and CompleteProductionDay returns
                    // early during it.
                    advancingDay = true;
                    bool advanced = dayCycle.AdvanceDay();
                    advancingDay = false;
                    if (!advanced)
                    {
                        // If the cycle refuses to advance, the clock parks just before midnight
                        // and tries again on the next advance.
                        minuteOfDay = 1439.999f;
                        break;
                    }
                }
            }

            int wholeMinute = Mathf.FloorToInt(minuteOfDay);
            if (wholeMinute != lastReportedWholeMinute)
            {
                lastReportedWholeMinute = wholeMinute;
                TimeChanged?.Invoke(this);
            }
        }

        private void Subscribe()
        {
            // Listen only to externally completed day advances, never to our own day ticks.
            if (dayCycle != null)
            {
                // Removing before adding prevents a double registration when both OnEnable and
                // Configure subscribe.
                dayCycle.DayAdvanced -= HandleExternalDayAdvanced;
                dayCycle.DayAdvanced += HandleExternalDayAdvanced;
            }
        }

        private void Unsubscribe()
        {
            if (dayCycle != null) dayCycle.DayAdvanced -= HandleExternalDayAdvanced;
        }

        private void HandleExternalDayAdvanced(int _)
        {
            if (advancingDay) return;
            // A day advanced from outside restarts the clock at the configured morning time.
            minuteOfDay = startingHour * 60f + startingMinute;
            lastReportedWholeMinute = Mathf.FloorToInt(minuteOfDay);
            TimeChanged?.Invoke(this);
        }
    }
}
