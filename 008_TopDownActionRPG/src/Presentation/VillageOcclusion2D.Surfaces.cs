using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    public sealed partial class VillageOcclusion2D
    {
        /// <summary>
        /// Reveals actors hidden behind buildings and trees: every visible surface drawn in front
        /// of an actor whose ink it covers gets a reveal circle for that actor, the nearest
        /// RevealCapacity actors first. A lit window on the surface gets the same circles, mapped
        /// onto the surface sprite it sits on.
        /// </summary>
        private void UpdateSurfaces()
        {
            // Rediscovery every 0.75 unscaled seconds picks up new buildings, trees and actors.
            if (Time.unscaledTime >= nextDiscovery) Discover();
            GeometryUtility.CalculateFrustumPlanes(worldCamera, view);
            actors.Clear();
            foreach (VillageOcclusionActor2D actor in VillageOcclusionActor2D.Active)
                if (actor.TryGetBounds(out Bounds bounds, out int layer, out int order)) AddActor(bounds, layer, order);
            foreach (SpriteRenderer actor in legacyActors)
                if (IsVisible(actor)) AddActor(InkBounds(actor), Layer(actor), actor.sortingOrder);
            if (actors.Count == 0) return;
            foreach (Surface surface in surfaces)
            {
                SpriteRenderer renderer = surface.Renderer;
                if (!IsVisible(renderer) || !GeometryUtility.TestPlanesAABB(view, renderer.bounds)) continue;
                int layer = Layer(renderer), order = renderer.sortingOrder, count = 0;
                Bounds ink = InkBounds(renderer);
                foreach (Actor actor in actors)
                {
                    if (!InFront(layer, order, actor.Layer, actor.Order) || !OverlapsInPlane(ink, actor.Bounds)
                        || !TouchesInk(renderer, actor.Bounds)) continue;
                    // Insertion by distance from the ink's middle; past capacity the farthest
                    // falls off the end.
                    float distance = ((Vector2)actor.Bounds.center - (Vector2)ink.center).sqrMagnitude;
                    int slot = count < RevealCapacity ? count++ : RevealCapacity;
                    for (; slot > 0 && distances[slot - 1] > distance; slot--)
                        if (slot < RevealCapacity) { distances[slot] = distances[slot - 1]; centers[slot] = centers[slot - 1]; }
                    if (slot < RevealCapacity) { distances[slot] = distance; centers[slot] = actor.Circle; }
                }
                if (count == 0) continue;
                Apply(renderer, count, null);
                SpriteRenderer window = surface.NightLight != null ? surface.NightLight.WindowFor(renderer) : null;
                if (window != null && window.enabled) Apply(window, count, renderer);
            }
        }
    }
}
