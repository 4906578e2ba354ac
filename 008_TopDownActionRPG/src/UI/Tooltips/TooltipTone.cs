/*
 * Lists the tones a tooltip can take, from neutral to danger and inactive.
 */
namespace TopDownActionRPG.UI.Tooltips
{
    public enum TooltipTone
    {
        Neutral,
        Positive,
        Warning,
        Danger,
        Inactive
    }
}
