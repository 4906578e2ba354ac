/*
 * Marks an actor whose body parts should drive village occlusion. Enabled instances sit in the
 * static Active set. TryGetBounds merges the ink bounds of visible parts and reports the sorting
 * group's layer value and order, so Configure must supply the group and the parts first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TopDownActionRPG.Presentation
{
    [DisallowMultipleComponent]
    public sealed class VillageOcclusionActor2D : MonoBehaviour
    {
        internal static readonly HashSet<VillageOcclusionActor2D> Active = new HashSet<VillageOcclusionActor2D>();
        private SpriteRenderer[] parts;
        private SortingGroup sorting;

        /// <summary>
        /// The set is cleared when subsystems register, so entries from an earlier play session
        /// cannot carry over when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => Active.Clear();
        public void Configure(SortingGroup group, params SpriteRenderer[] bodyParts)
            => (sorting, parts) = (group, bodyParts);
        private void OnEnable() => Active.Add(this);
        private void OnDisable() => Active.Remove(this);
        internal bool TryGetBounds(out Bounds bounds, out int layer, out int order)
        {
            bounds = default;
            order = layer = 0;
            // The method fails without a group, with an inactive group, or without parts.
            if (sorting == null || !sorting.isActiveAndEnabled || parts == null) return false;
            bool found = false;
            int partCount = parts.Length;
            for (int i = 0; i < partCount; i++)
            {
                SpriteRenderer part = parts[i];
                if (!VillageOcclusion2D.IsVisible(part)) continue;
                Bounds partBounds = VillageOcclusion2D.InkBounds(part);
                // The first visible part seeds the bounds, so the default box at the origin is
                // never encapsulated.
                if (found) bounds.Encapsulate(partBounds);
                else bounds = partBounds;
                found = true;
            }
            // Layer and order are filled even when no part was visible, but callers get false in
            // that case.
            layer = SortingLayer.GetLayerValueFromID(sorting.sortingLayerID);
            order = sorting.sortingOrder;
            return found;
        }
    }
}
