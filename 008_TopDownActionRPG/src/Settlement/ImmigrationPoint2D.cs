/*
 * An empty marker component; being attached to an object is its only content.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class ImmigrationPoint2D : MonoBehaviour { }
}
