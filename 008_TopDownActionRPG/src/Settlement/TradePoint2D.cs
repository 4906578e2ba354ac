/*
 * Declares an empty MonoBehaviour component, holding no fields and defining no behavior.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class TradePoint2D : MonoBehaviour
    {
    }
}
