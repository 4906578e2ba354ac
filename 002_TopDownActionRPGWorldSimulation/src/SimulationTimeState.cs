/*
 * Keeps a desired speed and a set of pause owners; the effective speed is zero while any owner
 * remains, so the desired speed survives pauses.
 */
using System;
using System.Collections.Generic;

namespace TopDownActionRPG.World.Simulation
{
    /// <summary>
    /// Headless counted run/pause control. Multiple owners keep the world paused
    /// until every owner releases its pause claim.
    /// </summary>
    public sealed class SimulationTimeState
    {
        /// <summary>
        /// Set semantics: pausing twice with one owner counts once.
        /// </summary>
        readonly HashSet<object> owners = new HashSet<object>();

        public float DesiredSpeed { get; private set; } = 1f;
        /// <summary>
        /// For example, a speed of 2 with one owner gives 0.
        /// </summary>
        public float EffectiveSpeed => owners.Count > 0 ? 0f : DesiredSpeed;
        public int PauseCount => owners.Count;
        public IEnumerable<object> Owners => owners;

        public void SetSpeed(float speed)
        {
            if (!float.IsFinite(speed) || speed < 0f)
                throw new ArgumentOutOfRangeException(nameof(speed));
            DesiredSpeed = speed;
        }

        public void Pause(object owner)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            owners.Add(owner);
        }

        public bool Release(object owner)
        {
            // Returns false for null or for an owner holding no pause.
            return owner != null && owners.Remove(owner);
        }

        public void Reset(float speed = 1f)
        {
            // Runs first, so an invalid speed throws before any pauses are cleared.
            SetSpeed(speed);
            owners.Clear();
        }
    }
}
