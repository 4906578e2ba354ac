namespace TopDownActionRPG.WorldMap
{
    /// <summary>The two values of SettlementMeleeParticipant.team: 0 defends, 1 attacks.</summary>
    public static class SettlementMeleeTeam
    {
        public const int Garrison = 0, Raider = 1;
    }
}
