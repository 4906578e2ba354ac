/*
 * Empty marker component with no data or behaviour, allowed once per GameObject.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    public sealed class BuildPlacementBlocker2D : MonoBehaviour
    { }
}
