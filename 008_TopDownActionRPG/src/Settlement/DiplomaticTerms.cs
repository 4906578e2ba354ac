/*
 * Serializable record of a diplomatic offer's deadline, deposit, relation stakes and settled
 * outcome.
 */
using System;

namespace TopDownActionRPG.Settlement
{
    [Serializable] public sealed class DiplomaticTerms
    {
        public int responseDeadline, deposit, successRelation, failureRelation;
        public bool depositHeld, depositLost;
        public int settledDay, relationOutcome;
    }
}
