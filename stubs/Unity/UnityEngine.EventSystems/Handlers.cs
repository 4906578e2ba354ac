// Stand-in for Unity's UnityEngine.EventSystems handler interfaces, called by the player's pointer and key events.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Unlike Unity's, these handler interfaces do not extend IEventSystemHandler, and others such
    /// as IPointerUpHandler are absent.
    /// </summary>
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
    public interface ISubmitHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler { void OnCancel(BaseEventData eventData); }
    public interface IMoveHandler { void OnMove(AxisEventData eventData); }
}
