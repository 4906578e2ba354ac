/*
 * Tracks nested estimate passes with a static counter, so IsEstimating stays true until every
 * scope begun with true has been disposed.
 */
namespace TopDownActionRPG.Settlement
{
    public static class VillageDebugDayAdvance
    {
        static int depth;

        public readonly struct Scope : System.IDisposable
        {
            readonly bool estimate;

            internal Scope(bool value)
            {
                estimate = value;
                // A scope begun with false never touches the counter, so disposing it cannot
                // unbalance an outer scope.
                if (estimate)
                {
                    depth++;
                }
            }

            public void Dispose()
            {
                if (estimate)
                {
                    depth--;
                }
            }
        }

        public static bool IsEstimating => depth > 0;

        public static Scope Begin(bool estimate)
        {
            return new Scope(estimate);
        }
    }
}
