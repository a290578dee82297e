// Stand-in for UnityEngine.EventSystems: the EventSystem (selection, UI raycasts over screen-space canvases),
// event data, the handler interfaces and the dispatch that sends events to the components implementing them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored and nothing is stored; Unity's BaseEventData keeps
        /// it to reach the current input module and the selected object.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public Vector2 screenPosition;
        public Vector3 worldPosition;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public bool dragging { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> Systems = new();
        public static EventSystem current
        {
            get => Systems.FirstOrDefault(s => s != null && s.isActiveAndEnabled);
            set { if (value != null) { Systems.Remove(value); Systems.Insert(0, value); } }
        }

        GameObject _selected;
        bool _selecting;
        public GameObject currentSelectedGameObject => _selected;

        void OnEnable() { if (!Systems.Contains(this)) Systems.Add(this); }
        void OnDisable() => Systems.Remove(this);
        internal static void ResetAll() => Systems.Clear();

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A call made while a selection change is under way returns silently here; Unity logs
            // an error for it before returning.
            if (_selecting || selected == _selected) return;
            _selecting = true;
            try
            {
                Events.Execute<IDeselectHandler>(_selected, h => h.OnDeselect(pointer));
                _selected = selected;
                Events.Execute<ISelectHandler>(_selected, h => h.OnSelect(pointer));
            }
            finally { _selecting = false; }
        }

        /// <summary>Active raycast-target Graphics on screen-space canvases whose rect holds the point, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<(Graphic g, Canvas canvas, List<int> path)>();
            // Any active canvas that is not world space is searched, with or without a
            // GraphicRaycaster on it, and colliders are never hit; Unity asks only the registered
            // raycasters, so a canvas gives no hits without its GraphicRaycaster, and a
            // PhysicsRaycaster can hit 3D objects.
            foreach (var g in Object.FindAll<Graphic>(false))
            {
                if (!g.isActiveAndEnabled || !g.raycastTarget || g.rectTransform == null) continue;
                var canvas = g.GetComponentInParent<Canvas>();
                if (canvas == null || !canvas.isActiveAndEnabled || canvas.renderMode == RenderMode.WorldSpace) continue;
                if (!BlocksRaycasts(g.transform)) continue;
                var local = g.transform.InverseTransformPoint(eventData.position);
                if (!g.rectTransform.rect.Contains(new Vector2(local.x, local.y))) continue;
                hits.Add((g, canvas, DrawPath(g.transform)));
            }
            hits.Sort((a, b) =>
            {
                int bySorting = b.canvas.sortingOrder.CompareTo(a.canvas.sortingOrder);
                return bySorting != 0 ? bySorting : ComparePaths(b.path, a.path);
            });
            for (int i = 0; i < hits.Count; i++)
                raycastResults.Add(new RaycastResult
                {
                    gameObject = hits[i].g.gameObject, screenPosition = eventData.position, worldPosition = eventData.position,
                });
        }

        static bool BlocksRaycasts(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (var group in t.gameObject.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.blocksRaycasts) return false;
            return true;
        }

        // Draw order: sibling indices from the root (roots by creation), later ones drawn on top.
        static List<int> DrawPath(Transform t)
        {
            var path = new List<int>();
            for (; t.parent != null; t = t.parent) path.Insert(0, t.GetSiblingIndex());
            path.Insert(0, t.gameObject.GetInstanceID());
            return path;
        }

        static int ComparePaths(List<int> a, List<int> b)
        {
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Count.CompareTo(b.Count);
        }
    }

    /// <summary>Sends an event to the enabled components of a GameObject that implement its handler, as ExecuteEvents does.</summary>
    internal static class Events
    {
        internal static bool Execute<T>(GameObject target, Action<T> call) where T : IEventSystemHandler
        {
            if (target == null) return false;
            var handlers = target.GetComponents<T>().Where(h => h is not Behaviour b || b.isActiveAndEnabled).ToList();
            foreach (var h in handlers)
            {
                try { call(h); }
                catch (Exception e) { Loop.Report(e); }
            }
            Loop.Drain();
            return handlers.Count > 0;
        }

        internal static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root == null ? null : root.transform; t != null; t = t.parent)
                if (t.gameObject.GetComponents<T>().Any(h => h is not Behaviour b || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject root, Action<T> call) where T : IEventSystemHandler
        {
            var handler = GetEventHandler<T>(root);
            Execute(handler, call);
            return handler;
        }
    }
}
