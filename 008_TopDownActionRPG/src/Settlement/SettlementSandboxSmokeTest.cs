/*
 * Declares an empty MonoBehaviour with no fields or behaviour.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class SettlementSandboxSmokeTest : MonoBehaviour
    {
    }
}
