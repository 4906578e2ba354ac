/*
 * Defines the three orc camp tiers and a camp's progress status.
 */
namespace TopDownActionRPG.Expedition
{
    public enum OrcCampTier
    {
        RiverOutpost,
        AshenCamp,
        WarlordHold
    }

    public enum CampProgressStatus
    {
        Locked,
        Available,
        Cleared
    }
}
