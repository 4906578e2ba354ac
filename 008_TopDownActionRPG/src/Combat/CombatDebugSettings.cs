/*
 * Holds a global on/off flag for combat debug drawing, flipped by Toggle.
 */
namespace TopDownActionRPG.Combat
{
    public static class CombatDebugSettings
    {
        public static bool Enabled { get; private set; } = false;

        public static void Toggle()
        {
            Enabled = !Enabled;
        }
    }
}
