/*
 * Holds one serializable row of the command-book page list. The row stores the page id, tab label,
 * enabled flag, the book frame index shown when the page is selected, the page's presenter and the
 * tab's click area. Root resolves to the presenter's page root, or to null when no presenter is
 * set.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Serializable manifest row connecting a command-book page identity to its selector behavior and live presenter root.
    /// </summary>
    [System.Serializable]
    public sealed class CommandBookPageBinding
    {
        [SerializeField] private CommandBookPageId pageId;
        [SerializeField] private string tabLabel = "PAGE";
        [SerializeField] private bool enabled = true;
        [SerializeField, Min(0)] private int selectedBookFrameIndex = 1;
        [SerializeField] private CommandBookPagePresenter presenter;
        [SerializeField] private RectTransform tabClickArea;

        public CommandBookPageId PageId => pageId;
        public string TabLabel => tabLabel;
        public bool Enabled => enabled;
        public int SelectedBookFrameIndex => selectedBookFrameIndex;
        public CommandBookPagePresenter Presenter => presenter;
        public RectTransform TabClickArea => tabClickArea;
        public GameObject Root => presenter != null ? presenter.PageRoot : null;

        /// <summary>
        /// Always re-enables the row, uses the id's name when the label is null, and floors the
        /// frame index at 0.
        /// </summary>
        public void Configure(CommandBookPageId id, string label, int frameIndex, CommandBookPagePresenter pagePresenter, RectTransform clickArea)
        {
            pageId = id;
            tabLabel = label ?? id.ToString();
            enabled = true;
            selectedBookFrameIndex = Mathf.Max(0, frameIndex);
            presenter = pagePresenter;
            tabClickArea = clickArea;
        }
    }
}
