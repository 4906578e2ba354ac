/*
 * Marks a command-book area with a tooltip kind and a context index that other code reads through
 * its properties; both can be set in the inspector or through Configure.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Lets an existing command-book area provide tooltip content.</summary>
    [DisallowMultipleComponent]
    public sealed class CommandBookTooltipTarget : MonoBehaviour
    {
        [SerializeField] private CommandBookTooltipKind kind;
        [SerializeField] private int contextIndex;

        public CommandBookTooltipKind Kind => kind;
        public int ContextIndex => contextIndex;
        public RectTransform Area => transform as RectTransform;

        public void Configure(CommandBookTooltipKind tooltipKind, int context = 0)
        {
            kind = tooltipKind;
            contextIndex = context;
        }
    }
}
