
/*
 * Enumerates siege battle phases, ending in victory or defeat.
 */
namespace TopDownActionRPG.Siege
{
    public enum SiegeBattlePhase
    {
        Defending,
        PreparingNextWave,
        AssaultingDefenses,
        Victory,
        Defeat
    }
}
