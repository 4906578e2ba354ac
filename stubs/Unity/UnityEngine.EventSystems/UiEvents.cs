// Stand-in for Unity's UI event processing (EventSystem, input module and GraphicRaycaster at work).
// Hierarchy walks, raycasts, pointer/key dispatch and the per-frame canvas update, driven by the player through HostUi.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    internal static class UiEvents
    {
        // Where the mouse is, as the input module reads it.
        internal static Vector2? PointerPosition => Mouse.current != null ? Mouse.current.position.ReadValue() : (Vector2?)null;
        internal static readonly HashSet<Graphic> Dirty = new HashSet<Graphic>();
        private static readonly List<GameObject> hovered = new List<GameObject>();
        private static GameObject pointerEnter;

        static UiEvents()
        {
            PlayerLoopHost.FrameStarted += DriveCanvases;
            PlayerLoopHost.GuiPassStarting += UpdateCanvases;
            GuiPass.Hook();
        }

        internal static void Hook() { }

        // Canvas.preWillRenderCanvases, the screen-space canvases fitted to the screen, then the dirty graphics rebuilt,
        // as Unity does after LateUpdate and in Canvas.ForceUpdateCanvases.
        internal static void UpdateCanvases()
        {
            Canvas.RaisePreWillRender();
            DriveCanvases();
            var dirty = Dirty.ToArray();
            Dirty.Clear();
            foreach (var graphic in dirty)
            {
                if (graphic == null || !graphic.isActiveAndEnabled) continue;
                try { graphic.Rebuild(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void DriveCanvases()
        {
            foreach (var canvas in Object.FindObjectsByType<Canvas>()) canvas.Drive();
        }

        // Root objects: the active scene's, then the others (DontDestroyOnLoad), each in sibling order.
        internal static List<Transform> Roots()
        {
            var active = SceneManager.GetActiveScene();
            return Transform.Roots.Where(t => t.gameObject.scene == active).Concat(Transform.Roots.Where(t => t.gameObject.scene != active)).ToList();
        }

        // Every active object, depth-first in hierarchy order.
        internal static IEnumerable<GameObject> Hierarchy()
        {
            var stack = new Stack<Transform>();
            var roots = Roots();
            for (int i = roots.Count - 1; i >= 0; i--) stack.Push(roots[i]);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (t == null || !t.gameObject.activeSelf) continue;
                yield return t.gameObject;
                for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
        }

        // The components of go implementing T, behaviours only when active and enabled (ExecuteEvents.GetEventList).
        internal static List<T> Handlers<T>(GameObject go)
        {
            var list = new List<T>();
            if (go == null) return list;
            foreach (var c in go.GetComponents<Component>())
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled)) list.Add(handler);
            return list;
        }

        // Calls T on each handler of go; what a handler throws is logged, as ExecuteEvents.Execute does.
        internal static void Execute<T>(GameObject go, Action<T> call)
        {
            foreach (var handler in Handlers<T>(go))
            {
                try { call(handler); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // The first of go and its parents with a handler of T (ExecuteEvents.GetEventHandler).
        internal static GameObject HandlerOf<T>(GameObject go)
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }

        // The current EventSystem when it and an input module beside it are active; without them Unity's UI gets no input.
        internal static EventSystem Input()
        {
            var system = EventSystem.current;
            if (system == null || !system.isActiveAndEnabled) return null;
            var module = system.GetComponent<InputSystemUIInputModule>();
            return module != null && module.isActiveAndEnabled ? system : null;
        }

        // The raycast targets under a screen point, topmost first: overlay canvases before the others, then by the
        // canvas sorting order, then later in the hierarchy first (drawn on top).
        internal static List<RaycastResult> Raycast(Vector2 screen)
        {
            DriveCanvases();
            var hits = new List<(Graphic graphic, Canvas canvas, GraphicRaycaster raycaster)>();
            foreach (var graphic in Object.FindObjectsByType<Graphic>())
            {
                if (!graphic.raycastTarget || !graphic.isActiveAndEnabled || !Drawn(graphic.transform)) continue;
                var canvas = graphic.canvas;
                var raycaster = canvas != null ? canvas.GetComponent<GraphicRaycaster>() : null;
                if (raycaster == null || !raycaster.isActiveAndEnabled) continue;
                var camera = canvas.EventCamera();
                if (RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, screen, camera) && Passes(graphic.transform, screen, camera))
                    hits.Add((graphic, canvas, raycaster));
            }
            hits.Sort((a, b) => TopFirst(a.canvas, a.graphic.transform, b.canvas, b.graphic.transform));
            return hits.Select(h => new RaycastResult { gameObject = h.graphic.gameObject, module = h.raycaster }).ToList();
        }

        // Orders two things by how they are drawn, topmost first: overlay canvases before the others, then by the canvas
        // sorting order, then later in the hierarchy first.
        private static int TopFirst(Canvas ca, Transform a, Canvas cb, Transform b)
        {
            int overlay = (ca?.EventCamera() != null).CompareTo(cb?.EventCamera() != null);
            if (overlay != 0) return overlay;
            int order = (cb?.SortingOrder() ?? 0).CompareTo(ca?.SortingOrder() ?? 0);
            return order != 0 ? order : HierarchyCompare(b, a);
        }

        // Drawn at all: no disabled Canvas on it or above it (a disabled canvas draws nothing, its nested canvases included).
        private static bool Drawn(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (var canvas in t.GetComponents<Canvas>())
                    if (!canvas.enabled) return false;
            return true;
        }

        // Graphic.Raycast's filters from the graphic up: a CanvasGroup not blocking raycasts, or a RectMask2D whose
        // padded rect does not hold the point, lets it through; an overriding canvas ends the walk.
        private static bool Passes(Transform t, Vector2 screen, Camera camera)
        {
            for (; t != null; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.blocksRaycasts) return false;
                var mask = t.GetComponent<RectMask2D>();
                if (mask != null && mask.isActiveAndEnabled && !mask.Holds(screen, camera)) return false;
                var canvas = t.GetComponent<Canvas>();
                if (canvas != null && canvas.enabled && canvas.overrideSorting) break;
            }
            return true;
        }

        // Orders two transforms as the hierarchy lists them.
        internal static int HierarchyCompare(Transform a, Transform b)
        {
            var pa = Path(a);
            var pb = Path(b);
            for (int i = 0; i < Math.Min(pa.Count, pb.Count); i++)
                if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
            return pa.Count.CompareTo(pb.Count);
        }

        private static List<int> Path(Transform t)
        {
            var path = new List<int>();
            for (; t.parent != null; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            path.Insert(0, Roots().IndexOf(t));
            return path;
        }

        // A pointer can reach it: it or a child has a raycast target on a canvas with an enabled GraphicRaycaster.
        private static bool Hittable(GameObject go)
            => go.GetComponentsInChildren<Graphic>().Any(g => g.raycastTarget && g.isActiveAndEnabled && Drawn(g.transform) && g.canvas != null
                && g.canvas.GetComponent<GraphicRaycaster>() is GraphicRaycaster r && r.isActiveAndEnabled);

        private static bool BlocksRaycasts(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (var group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.blocksRaycasts) return true;
            return false;
        }

        // The text a label shows: rich-text tags left out where it reads them.
        internal static string Shown(Component label)
        {
            if (label is TMP_Text tmp) return tmp.richText ? TMP_Text.Plain(tmp.text) : tmp.text;
            if (label is Text text) return text.supportRichText ? TMP_Text.Plain(text.text) : text.text;
            return null;
        }

        internal static IEnumerable<Component> Labels(GameObject go)
            => go.GetComponents<Component>().Where(c => (c is TMP_Text || c is Text) && ((Behaviour)c).enabled);

        internal static List<string> ScreenLines()
        {
            var lines = new List<string>();
            foreach (var go in Hierarchy())
                foreach (var label in Labels(go))
                {
                    if (!Drawn(go.transform)) continue;
                    string shown = Shown(label);
                    if (!string.IsNullOrEmpty(shown)) lines.Add(shown);
                }
            return lines;
        }

        // The active, interactable Button or Toggle whose label is text, else whose label contains text, the one drawn
        // on top, clicked as a pointer would click it; else an IMGUI button of the last pass.
        internal static bool Click(string text)
        {
            var system = Input();
            if (system != null)
            {
                var found = new List<(Selectable target, Canvas canvas, bool exact)>();
                foreach (var go in Hierarchy())
                {
                    var target = go.GetComponents<Selectable>().FirstOrDefault(s => (s is Button || s is Toggle) && s.isActiveAndEnabled && s.IsInteractable());
                    if (target == null || BlocksRaycasts(go.transform) || !Hittable(go)) continue;
                    var labels = go.GetComponentsInChildren<Component>().Where(c => (c is TMP_Text || c is Text) && ((Behaviour)c).isActiveAndEnabled && Drawn(c.transform));
                    if (!labels.Any(l => (Shown(l) ?? "").Contains(text))) continue;
                    found.Add((target, target.GetComponentInParent<Canvas>(), labels.Any(l => Shown(l).Trim() == text)));
                }
                if (found.Count > 0)
                {
                    found.Sort((a, b) => a.exact != b.exact ? b.exact.CompareTo(a.exact) : TopFirst(a.canvas, a.target.transform, b.canvas, b.target.transform));
                    var (target, canvas, _) = found[0];
                    var camera = canvas != null ? canvas.EventCamera() : null;
                    var rt = target.transform as RectTransform;
                    Vector2 point = rt != null ? RectTransformUtility.WorldToScreenPoint(camera, rt.TransformPoint(rt.rect.center)) : Vector2.zero;
                    Press(system, target.gameObject, point, camera);
                    return true;
                }
            }
            return GuiPass.ArmLabel(text);
        }

        // Unity's mouse press and release on one spot: the selection moves, down, then click when the same object handles it.
        private static void Press(EventSystem system, GameObject go, Vector2 point, Camera camera)
        {
            var data = new PointerEventData(system) { position = point, button = PointerEventData.InputButton.Left, pressEventCamera = camera };
            var selectable = go != null ? go.GetComponentInParent<Selectable>() : null;
            var selectHandler = selectable != null && selectable.isActiveAndEnabled ? selectable.gameObject : null;
            if (selectHandler != system.currentSelectedGameObject) system.SetSelectedGameObject(null);
            if (go == null) return;
            var press = HandlerOf<IPointerDownHandler>(go);
            if (press != null) Execute<IPointerDownHandler>(press, h => h.OnPointerDown(data));
            var click = HandlerOf<IPointerClickHandler>(go);
            if (press == null) press = click;
            if (click != null && click == press) Execute<IPointerClickHandler>(click, h => h.OnPointerClick(data));
        }

        internal static void PointerMoved(Vector2 screen)
        {
            var system = Input();
            if (system == null) return;
            var hits = Raycast(screen);
            var target = hits.Count > 0 ? hits[0].gameObject : null;
            var data = new PointerEventData(system) { position = screen, pressEventCamera = hits.Count > 0 ? hits[0].module.GetComponent<Canvas>().EventCamera() : null };
            if (target == null || pointerEnter == null)
            {
                foreach (var go in hovered.ToArray()) Execute<IPointerExitHandler>(go, h => h.OnPointerExit(data));
                hovered.Clear();
                pointerEnter = null;
                if (target == null) return;
            }
            if (pointerEnter == target) return;
            var common = CommonRoot(pointerEnter, target);
            for (var t = pointerEnter != null ? pointerEnter.transform : null; t != null && (common == null || t != common.transform); t = t.parent)
            {
                Execute<IPointerExitHandler>(t.gameObject, h => h.OnPointerExit(data));
                hovered.Remove(t.gameObject);
            }
            pointerEnter = target;
            for (var t = target.transform; t != null && t.gameObject != common; t = t.parent)
            {
                Execute<IPointerEnterHandler>(t.gameObject, h => h.OnPointerEnter(data));
                hovered.Add(t.gameObject);
            }
        }

        private static GameObject CommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null) return null;
            for (var t = a.transform; t != null; t = t.parent)
                if (b.transform == t || b.transform.IsChildOf(t)) return t.gameObject;
            return null;
        }

        internal static void PointerClicked(Vector2 screen)
        {
            PointerMoved(screen);
            GuiPass.ArmPoint(screen);
            var system = Input();
            if (system == null) return;
            var hits = Raycast(screen);
            var camera = hits.Count > 0 ? hits[0].module.GetComponent<Canvas>().EventCamera() : null;
            Press(system, hits.Count > 0 ? hits[0].gameObject : null, screen, camera);
        }

        // Enter/Space submit and Escape cancels on the selected object; the arrow keys move from it.
        internal static void KeyPressed(string key)
        {
            var system = Input();
            if (system == null || !system.sendNavigationEvents) return;
            var selected = system.currentSelectedGameObject;
            if (selected == null) return;
            string k = key.ToLowerInvariant().Replace("arrow", "").Replace("key", "");
            switch (k)
            {
                case "enter": case "return": case "numpadenter": case "space":
                    Execute<ISubmitHandler>(selected, h => h.OnSubmit(new BaseEventData(system)));
                    break;
                case "escape": case "esc":
                    Execute<ICancelHandler>(selected, h => h.OnCancel(new BaseEventData(system)));
                    break;
                case "up": case "down": case "left": case "right":
                    var dir = k == "up" ? MoveDirection.Up : k == "down" ? MoveDirection.Down : k == "left" ? MoveDirection.Left : MoveDirection.Right;
                    Execute<IMoveHandler>(selected, h => h.OnMove(new AxisEventData(system) { moveDir = dir }));
                    break;
            }
        }
    }
}
