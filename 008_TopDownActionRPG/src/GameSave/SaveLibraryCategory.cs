/*
 * Lists the save library categories: current, history and test.
 */
namespace TopDownActionRPG.GameSave
{
    public enum SaveLibraryCategory
    {
        Current,
        History,
        Test
    }
}
