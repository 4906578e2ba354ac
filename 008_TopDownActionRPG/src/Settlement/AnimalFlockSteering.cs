/*
 * Collects neighbour offsets, velocities and a separation push for one animal, then bends a route
 * velocity toward cohesion, alignment and spacing, never faster than the route itself.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    internal struct AnimalFlockSteering
    {
        private Vector2 offsets, velocities, separation;
        public int Count { get; private set; }
        public Vector2 CenterOffset => Count > 0 ? offsets / Count : Vector2.zero;

        public void Add(Vector2 offset, Vector2 velocity, float spacing)
        {
            Count++; offsets += offset; velocities += velocity;
            float distance = offset.magnitude;
            // The push grows linearly inside spacing: with spacing 1.1 and distance .55, it adds
            // .5 away from that neighbour.
            if (distance > .0001f && distance < spacing) separation -= offset / distance * (1 - distance / spacing);
        }
        public Vector2 Steer(Vector2 route, Vector2 current, float remaining, bool narrow)
        {
            float length = route.magnitude;
            if (Count == 0 || length < .0001f || narrow) return route;
            var steer = Vector2.ClampMagnitude(separation, 1) * .8f +
                Vector2.ClampMagnitude(CenterOffset, 1) * .22f +
                Vector2.ClampMagnitude(velocities / Count - current, 1) * .18f;
            // Steering is capped at 45% of route speed and fades to zero over the last .8 units;
            // in a narrow gap the route is returned unchanged.
            steer = Vector2.ClampMagnitude(steer, length * .45f) * Mathf.Clamp01(remaining / .8f);
            return Vector2.ClampMagnitude(route + steer, length);
        }
    }
}
