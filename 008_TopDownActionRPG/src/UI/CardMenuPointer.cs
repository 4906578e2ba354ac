using UnityEngine;
using UnityEngine.EventSystems;

namespace TopDownActionRPG.UI
{
    /// <summary>
    /// Hands a card's pointer events to the card menu: hover, and dragging its row. The commander
    /// finds it under the pointer to turn the row with the mouse wheel.
    /// </summary>
    public sealed class CardMenuPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private bool dragging;
        public SettlementCardMenu2D Owner { get; set; }
        public string NodeId { get; set; }
        /// <summary>
        /// Set on a grade card's minus and plus buttons. They hover their card and turn the wheel
        /// but never drag the row, so a press there stays a click; leaving them is left to the
        /// card's own pointer.
        /// </summary>
        public bool SelectionOnly { get; set; }

        public bool Scroll(float wheel) => Owner.ScrollCard(NodeId, wheel);
        public void OnPointerEnter(PointerEventData eventData) => Owner.Hover(NodeId, true);
        public void OnPointerExit(PointerEventData eventData) { if (!SelectionOnly) Owner.Hover(NodeId, false); }
        public void OnBeginDrag(PointerEventData eventData) => dragging = !SelectionOnly && Owner.BeginCardDrag(NodeId);
        public void OnDrag(PointerEventData eventData) { if (dragging) Owner.DragCard(NodeId, eventData.delta.x); }
        public void OnEndDrag(PointerEventData eventData)
        {
            if (dragging) Owner.EndCardDrag(NodeId);
            dragging = false;
        }
    }
}
