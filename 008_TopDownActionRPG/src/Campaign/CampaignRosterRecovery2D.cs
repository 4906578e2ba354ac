/*
 * Advances campaign injury recovery each time the linked farm day cycle reports a new day. The
 * subscription follows the component's enable state. Configure moves it from the previous cycle to
 * the new one.
 */
using TopDownActionRPG.Farming;
using UnityEngine;

namespace TopDownActionRPG.Campaign
{
    [DisallowMultipleComponent]
    public sealed class CampaignRosterRecovery2D : MonoBehaviour
    {
        [SerializeField] private FarmDayCycle2D dayCycle;

        public void Configure(FarmDayCycle2D cycle)
        {
            Unsubscribe();
            dayCycle=cycle;
            Subscribe();
        }

        private void OnEnable()
        {
            Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void Subscribe()
        {
            // Falls back to a day cycle on this object when none is assigned.
            if(dayCycle==null)dayCycle=GetComponent<FarmDayCycle2D>();
            if(dayCycle!=null)
            {
                // Removing first keeps a single registration when both OnEnable and Configure
                // subscribe.
                dayCycle.DayAdvanced-=HandleDayAdvanced;
                dayCycle.DayAdvanced+=HandleDayAdvanced;
            }
        }

        private void Unsubscribe()
        {
            if(dayCycle!=null)dayCycle.DayAdvanced-=HandleDayAdvanced;
        }

        private void HandleDayAdvanced(int _)
        {
            // Recovery advances by one per event, whatever day number is passed.
            CampaignSession.AdvanceInjuryRecovery(1);
        }
    }
}
