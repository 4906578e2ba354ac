/*
 * Every 0.75 seconds of unscaled time, so also while time scale is zero, adds a
 * VillagerWorkBadge2D to each VillagerBrain2D object that lacks one.
 */
using TopDownActionRPG.Settlement; using UnityEngine;
namespace TopDownActionRPG.Presentation
{
    [DisallowMultipleComponent]
    public sealed class SettlementResidentPresentation2D : MonoBehaviour
    {
        private float nextRefreshAt;

        private void Update()
        {
            if (Time.unscaledTime < nextRefreshAt) return;
            nextRefreshAt = Time.unscaledTime + .75f;
            foreach (VillagerBrain2D brain in FindObjectsByType<VillagerBrain2D>())
                if (brain.GetComponent<VillagerWorkBadge2D>() == null)
                    brain.gameObject.AddComponent<VillagerWorkBadge2D>();
        }
    }
}
