using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Adapter for one command-book page. Concrete pages own their authored UI and expose page-local input through this contract.
    /// </summary>
    [DisallowMultipleComponent]
    public class CommandBookPagePresenter : MonoBehaviour
    {
        [Header("Page Identity")]
        [SerializeField] private CommandBookPageId pageId;
        [SerializeField] private string displayName = "页面";
        [SerializeField] private GameObject pageRoot;

        public CommandBookPageId PageId => pageId;
        public string DisplayName => displayName;
        /// <summary>
        /// The page root falls back to this component's own GameObject when none is assigned.
        /// </summary>
        public GameObject PageRoot => pageRoot != null ? pageRoot : gameObject;

        /// <summary>Runs when this page may refresh its authored data.</summary>
        public virtual void Refresh()
        {
        }

        /// <summary>Runs when this page is shown.</summary>
        public virtual void OnShown() => Refresh();

        /// <summary>Runs when this page is hidden.</summary>
        public virtual void OnHidden()
        {
        }

        /// <summary>
        /// Returning true marks input as consumed by the page. The defaults ignore all pointer
        /// input.
        /// </summary>
        public virtual bool HandlePointerClick(Vector2 pointer, Camera eventCamera) => false;
        public virtual bool HandlePointerRelease(Vector2 pointer, Camera eventCamera) => false;
        public virtual bool HandlePointerScroll(Vector2 pointer, Camera eventCamera, float scrollDelta) => false;

        /// <summary>Sets the page identity, display name, and root, falling back to this object when no root is given.</summary>
        public void ConfigureIdentity(CommandBookPageId id, string pageDisplayName, GameObject root = null)
        {
            pageId = id;
            // A null display name falls back to the enum name.
            displayName = pageDisplayName ?? id.ToString();
            pageRoot = root != null ? root : gameObject;
        }

        /// <summary>
        /// A null area never contains the pointer. The camera should be the one rendering the
        /// canvas, or null for overlay canvases.
        /// </summary>
        protected static bool ContainsPointer(RectTransform area, Vector2 pointer, Camera eventCamera) =>
            area != null && RectTransformUtility.RectangleContainsScreenPoint(area, pointer, eventCamera);
    }
}
