/*
 * Holds inspector-editable frame ranges and playback rates for the three stages of the
 * heavy-attack charge animation: a one-shot intro, a charging loop and a ready loop.
 * PlayerCombatInput2D passes these values to the animator when the charge phase changes, and uses
 * IntroDuration to time the intro.
 */
using System;
using UnityEngine;

namespace TopDownActionRPG.Combat
{
    [Serializable]
    public sealed class HeavyChargePresentation
    {
        [Header("Intro")]
        [Min(0)] public int introFirstFrame = 0;
        [Min(1)] public int introFrameCount = 2;
        [Min(1f)] public float introFramesPerSecond = 7f;

        [Header("Charging Loop")]
        [Min(0)] public int chargingFirstFrame = 2;
        [Min(1)] public int chargingFrameCount = 2;
        [Min(1f)] public float chargingFramesPerSecond = 6f;

        [Header("Ready Loop")]
        [Min(0)] public int readyFirstFrame = 4;
        [Min(1)] public int readyFrameCount = 2;
        [Min(1f)] public float readyFramesPerSecond = 6f;

        /// <summary>
        /// Frame count divided by playback rate, each floored at 1; the defaults of 2 frames at 7
        /// fps give about 0.286 seconds.
        /// </summary>
        public float IntroDuration => Mathf.Max(1, introFrameCount) / Mathf.Max(1f, introFramesPerSecond);

        /// <summary>
        /// Clamps every field to the floor its Min attribute shows.
        /// </summary>
        public void Validate()
        {
            introFirstFrame = Mathf.Max(0, introFirstFrame);
            introFrameCount = Mathf.Max(1, introFrameCount);
            introFramesPerSecond = Mathf.Max(1f, introFramesPerSecond);
            chargingFirstFrame = Mathf.Max(0, chargingFirstFrame);
            chargingFrameCount = Mathf.Max(1, chargingFrameCount);
            chargingFramesPerSecond = Mathf.Max(1f, chargingFramesPerSecond);
            readyFirstFrame = Mathf.Max(0, readyFirstFrame);
            readyFrameCount = Mathf.Max(1, readyFrameCount);
            readyFramesPerSecond = Mathf.Max(1f, readyFramesPerSecond);
        }
    }
}
