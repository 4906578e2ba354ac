// Stand-in for Unity's UnityEngine.EventSystems.EventSystem: the current system, its selection and UI raycasts.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        // Enabled systems in the order they were enabled; the first is current, as in Unity.
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        private GameObject selected;

        static EventSystem() { UiEvents.Hook(); }

        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                return systems.Count > 0 ? systems[0] : null;
            }
        }

        public bool sendNavigationEvents { get; set; } = true;

        public GameObject currentSelectedGameObject => selected;

        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            raycastResults.AddRange(UiEvents.Raycast(eventData.position));
        }

        // True when the pointer's last position is over a raycast target of the UI, read by the input module.
        public bool IsPointerOverGameObject()
            => UiEvents.Input() == this && UiEvents.PointerPosition is Vector2 point && UiEvents.Raycast(point).Count > 0;

        protected override void OnEnable()
        {
            base.OnEnable();
            systems.Add(this);
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
            base.OnDisable();
        }
    }
}
