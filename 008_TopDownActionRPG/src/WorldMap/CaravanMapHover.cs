/*
 * Forwards pointer enter and exit on a map element to the two callbacks given to Configure, and
 * does nothing until they are set.
 */
using System;
using UnityEngine.EventSystems;

namespace TopDownActionRPG.WorldMap {
    public sealed class CaravanMapHover : UnityEngine.MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        Action describe, leave; public void Configure(Action value, Action onLeave)
        { describe = value; leave = onLeave; }
        public void OnPointerEnter(PointerEventData _) => describe?.Invoke();
        public void OnPointerExit(PointerEventData _) => leave?.Invoke();
    }
}
