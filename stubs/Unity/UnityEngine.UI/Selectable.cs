// Stand-in for Unity's UnityEngine.UI selectables (Selectable, Button, Toggle, Scrollbar, Navigation, ColorBlock).
// Navigation, selection and click/submit behave as in Unity.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        // Automatic is both axis bits: 1 horizontal, 2 vertical.
        public enum Mode { None = 0, Automatic = 3, Explicit = 4 }

        /// <summary>
        /// Unity's Navigation.Mode also has Horizontal = 1 and Vertical = 2; this stub leaves them
        /// out, so only Automatic sets the axis bits that OnMove tests.
        /// </summary>
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }

        // Unity's ColorBlock.defaultColorBlock.
        internal static ColorBlock Default => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            pressedColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f),
            selectedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            disabledColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 128f / 255f),
            fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler
    {
        /// <summary>
        /// Unity's Transition also has SpriteSwap and Animation; this stub has only None and
        /// ColorTint.
        /// </summary>
        public enum Transition { None = 0, ColorTint = 1 }

        private bool canInteract = true;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// colors are only stored: no code here tints targetGraphic on highlight, press or disable,
        /// as Unity's ColorTint transition does.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.Default;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        // Turning it off drops the selection from it, as Unity does.
        public bool interactable
        {
            get => canInteract;
            set
            {
                canInteract = value;
                var system = EventSystem.current;
                if (!value && system != null && system.currentSelectedGameObject == gameObject) system.SetSelectedGameObject(null);
            }
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        // Its own flag, and no enabled CanvasGroup above it turning interaction off.
        internal bool IsInteractable()
        {
            if (!canInteract) return false;
            foreach (var group in GetComponentsInParent<CanvasGroup>())
                if (group.enabled && !group.interactable) return false;
            return true;
        }

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        void IMoveHandler.OnMove(AxisEventData eventData)
        {
            Selectable next = null;
            var nav = navigation;
            bool along(int axisBit) => ((int)nav.mode & axisBit) != 0 && nav.mode != Navigation.Mode.Explicit;
            switch (eventData.moveDir)
            {
                case MoveDirection.Up: next = nav.mode == Navigation.Mode.Explicit ? nav.selectOnUp : along(2) ? Find(Vector2.up) : null; break;
                case MoveDirection.Down: next = nav.mode == Navigation.Mode.Explicit ? nav.selectOnDown : along(2) ? Find(Vector2.down) : null; break;
                case MoveDirection.Left: next = nav.mode == Navigation.Mode.Explicit ? nav.selectOnLeft : along(1) ? Find(Vector2.left) : null; break;
                case MoveDirection.Right: next = nav.mode == Navigation.Mode.Explicit ? nav.selectOnRight : along(1) ? Find(Vector2.right) : null; break;
            }
            if (next != null && next.IsActive() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(next.gameObject);
        }

        // Unity's automatic navigation: from the edge of this rect in the direction, the interactable selectable whose
        // centre lies ahead with the best dot / squared distance.
        private Selectable Find(Vector2 dir)
        {
            var rt = transform as RectTransform;
            Vector2 from = rt != null ? (Vector2)transform.TransformPoint(rt.rect.center + Vector2.Scale(rt.rect.size, dir * 0.5f)) : (Vector2)transform.position;
            Selectable best = null;
            float bestScore = float.NegativeInfinity;
            foreach (var other in Object.FindObjectsByType<Selectable>())
            {
                if (other == this || !other.IsActive() || !other.IsInteractable() || other.navigation.mode == Navigation.Mode.None) continue;
                var ort = other.transform as RectTransform;
                Vector2 centre = ort != null ? (Vector2)other.transform.TransformPoint(ort.rect.center) : (Vector2)other.transform.position;
                Vector2 v = centre - from;
                float dot = Vector2.Dot(dir, v);
                if (dot <= 0f) continue;
                float score = dot / v.sqrMagnitude;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = other;
                }
            }
            return best;
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();

        private void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }

        void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        void ISubmitHandler.OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        private bool on;

        /// <summary>
        /// graphic is only stored; Unity's Toggle fades it in or out when isOn changes, and this
        /// stub does not.
        /// </summary>
        public Graphic graphic;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        /// <summary>
        /// isOn is internal here, while Unity's Toggle.isOn is public.
        /// </summary>
        internal bool isOn { get => on; set => Set(value, true); }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (notify) onValueChanged.Invoke(on);
        }

        private void InternalToggle()
        {
            if (IsActive() && IsInteractable()) isOn = !isOn;
        }

        void IPointerClickHandler.OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) InternalToggle();
        }

        void ISubmitHandler.OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public class Scrollbar : Selectable
    {
        /// <summary>
        /// Unity's Direction also has RightToLeft and TopToBottom, and its Scrollbar keeps a value,
        /// size and onValueChanged that this stub lacks.
        /// </summary>
        public enum Direction { LeftToRight = 0, BottomToTop = 2 }

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }
}
