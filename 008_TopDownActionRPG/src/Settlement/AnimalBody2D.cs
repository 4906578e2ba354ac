/*
 * Marker component on each animal's ground object, holding an owner and an animal id.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class AnimalBody2D : MonoBehaviour
    {
        public Object Owner { get; internal set; }
        public string AnimalId { get; internal set; }
    }
}
