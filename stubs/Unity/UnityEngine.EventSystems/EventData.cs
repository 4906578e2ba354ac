// Stand-in for Unity's UnityEngine.EventSystems event data: what the handlers receive.
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
        internal bool used;

        public virtual void Use() => used = true;
    }

    public class BaseEventData : AbstractEventData
    {
        internal readonly EventSystem eventSystem;

        internal BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left exists here, while Unity's InputButton also has Right and Middle.
        /// </summary>
        public enum InputButton { Left = 0 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public bool dragging { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Camera pressEventCamera { get; internal set; }
    }

    public class AxisEventData : BaseEventData
    {
        internal AxisEventData(EventSystem eventSystem) : base(eventSystem) { }

        public MoveDirection moveDir { get; set; }
    }

    /// <summary>
    /// There is no None member here, unlike Unity's MoveDirection, which has None after Down.
    /// </summary>
    public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3 }

    public struct RaycastResult
    {
        private GameObject hit;

        public GameObject gameObject { get => hit; set => hit = value; }
        public GraphicRaycaster module;
    }
}
