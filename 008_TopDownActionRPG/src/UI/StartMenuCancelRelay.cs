/*
 * Relays navigation events to the nearest StartMenuController on this object or its parents.
 * Keyboard or gamepad moves, submits and cancels show the selection highlight, and a pointer press
 * hides it. The controller is looked up on every access, so nothing happens when none is found.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TopDownActionRPG.UI
{
    [DisallowMultipleComponent]
    public sealed class StartMenuCancelRelay : MonoBehaviour,
        IMoveHandler, ISubmitHandler, ICancelHandler, IPointerDownHandler
    {
        private StartMenuController Controller => GetComponentInParent<StartMenuController>();

        public void OnMove(AxisEventData eventData)
        {
            // Only vertical moves show the highlight; left and right are ignored.
            if (eventData.moveDir == MoveDirection.Up || eventData.moveDir == MoveDirection.Down)
                Controller?.SetKeyboardSelectionVisible(true);
        }

        public void OnSubmit(BaseEventData eventData)
            => Controller?.SetKeyboardSelectionVisible(true);

        public void OnCancel(BaseEventData eventData)
        {
            // The highlight is shown before the cancel is passed on.
            Controller?.SetKeyboardSelectionVisible(true);
            Controller?.OnCancel(eventData);
        }

        public void OnPointerDown(PointerEventData eventData)
            => Controller?.SetKeyboardSelectionVisible(false);
    }
}
