// Host-only hooks of the UI stand-in: the host plays the player's pointer on the UI (move, press, release, click,
// drag and drop, select, submit). Events go through the EventSystem stand-in's raycasts as an input module sends
// them: enter/exit along the hovered hierarchy, down/up/click, begin-drag/drag/end-drag and drop on what lies
// under the pointer. The game's code never calls these.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace StandIn
{
    public static partial class UI
    {
        static Vector2 _position;
        static List<GameObject> _hovered = new();
        static RaycastResult _hit;
        static PointerEventData _press;


        /// <summary>Raised whenever these hooks move, press or release the pointer. A move also moves the Input System's
        /// mouse there (from the next frame, as StandIn.Input.SetPointer does), as a player's mouse moves both, so the
        /// game's own reads of Pointer.current agree with the UI's; presses are left to whoever wires PointerPressed.</summary>
        public static event Action<Vector2> PointerMoved;
        public static event Action<bool> PointerPressed;

        /// <summary>Makes a root screen-space overlay canvas covering a screen of the given size, as Unity sizes one,
        /// so that its children's world positions are screen pixels and anchors follow the screen's edges.</summary>
        public static Canvas ScreenCanvas(string name = "Canvas", float width = 1920, float height = 1080)
        {
            var go = Engine.UIObject(name);
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(width, height);
            rt.position = new Vector3(width / 2, height / 2, 0);
            return go.AddComponent<Canvas>();
        }

        /// <summary>The topmost UI object under a screen point (EventSystem.RaycastAll), or null.</summary>
        public static GameObject Raycast(Vector2 screenPosition) => Hit(screenPosition).gameObject;

        /// <summary>The centre of a UI object's rect in screen pixels (screen-space canvases: world = screen).</summary>
        public static Vector2 CenterOf(GameObject target)
        {
            if (target.transform is not RectTransform rt) return target.transform.position;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[2]) * 0.5f;
        }

        /// <summary>Moves the pointer: exit/enter events as the object under it changes, drag events while pressed.</summary>
        public static void Move(Vector2 screenPosition) => MoveTo(screenPosition, null);

        /// <summary>Presses a pointer button where the pointer is (selection, pointer down, drag candidate).</summary>
        public static void Down(PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (_press != null) Up();
            PointerPressed?.Invoke(true);
            var over = _hovered.FirstOrDefault();
            var data = new PointerEventData(EventSystem.current)
            {
                position = _position, pressPosition = _position, button = button,
                pointerEnter = over, pointerCurrentRaycast = _hit,
            };
            var system = EventSystem.current;
            if (system != null && Events.GetEventHandler<ISelectHandler>(over) != system.currentSelectedGameObject)
                system.SetSelectedGameObject(null, data);
            data.pointerPress = Events.ExecuteHierarchy<IPointerDownHandler>(over, h => h.OnPointerDown(data))
                                ?? Events.GetEventHandler<IPointerClickHandler>(over);
            data.pointerDrag = Events.GetEventHandler<IDragHandler>(over);
            _press = data;
        }

        /// <summary>Releases the pointer: pointer up, then a click if released on what was pressed, or a drop on
        /// what lies under the pointer and the end of the drag.</summary>
        public static void Up()
        {
            var data = _press;
            if (data == null) return;
            _press = null;
            PointerPressed?.Invoke(false);
            var over = _hovered.FirstOrDefault();
            data.position = _position;
            data.pointerCurrentRaycast = _hit;
            Events.Execute<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data));
            if (!data.dragging && data.pointerPress != null && data.pointerPress == Events.GetEventHandler<IPointerClickHandler>(over))
                Events.Execute<IPointerClickHandler>(data.pointerPress, h => h.OnPointerClick(data));
            if (data.dragging && data.pointerDrag != null)
            {
                Events.ExecuteHierarchy<IDropHandler>(over, h => h.OnDrop(data));
                Events.Execute<IEndDragHandler>(data.pointerDrag, h => h.OnEndDrag(data));
            }
        }

        /// <summary>A left click at a screen point: move, press, release.</summary>
        public static void Click(Vector2 screenPosition) { Move(screenPosition); Down(); Up(); }

        /// <summary>A left click on a UI object at its centre, sent to it even when no raycast reaches it.</summary>
        public static void Click(GameObject target) { MoveTo(CenterOf(target), target); Down(); Up(); }

        /// <summary>Pointer enter/exit on a UI object, sent to it even when no raycast reaches it.</summary>
        public static void Enter(GameObject target) => MoveTo(CenterOf(target), target);
        public static void Exit() => MoveTo(_position, null, true);

        /// <summary>Presses at one point, moves in steps to another (a frame after the press and after each step),
        /// and releases there: begin-drag, drag, then drop on what lies under the pointer and end-drag.</summary>
        public static void Drag(Vector2 from, Vector2 to, int steps = 10)
        {
            Move(from);
            Down();
            Engine.RunFrames(1);
            for (int i = 1; i <= Math.Max(1, steps); i++)
            {
                Move(Vector2.Lerp(from, to, i / (float)Math.Max(1, steps)));
                Engine.RunFrames(1);
            }
            Up();
        }
        public static void Drag(GameObject item, Vector2 to, int steps = 10) => Drag(CenterOf(item), to, steps);
        public static void Drag(GameObject item, GameObject onto, int steps = 10) => Drag(CenterOf(item), CenterOf(onto), steps);

        /// <summary>Selects a UI object through the current EventSystem (OnDeselect/OnSelect).</summary>
        public static void Select(GameObject target) => EventSystem.current?.SetSelectedGameObject(target);

        /// <summary>Submits (Enter / gamepad A) to the selected object, or to the given one.</summary>
        public static void Submit(GameObject target = null)
        {
            target ??= EventSystem.current?.currentSelectedGameObject;
            Events.Execute<ISubmitHandler>(target, h => h.OnSubmit(new BaseEventData(EventSystem.current)));
        }

        static RaycastResult Hit(Vector2 screenPosition)
        {
            var system = EventSystem.current;
            if (system == null) return default;
            var results = new List<RaycastResult>();
            system.RaycastAll(new PointerEventData(system) { position = screenPosition }, results);
            return results.Count > 0 ? results[0] : default;
        }

        static void MoveTo(Vector2 screenPosition, GameObject forced, bool nothing = false)
        {
            var delta = screenPosition - _position;
            _position = screenPosition;
            PointerMoved?.Invoke(screenPosition);
            Input.SetPointer(screenPosition);
            _hit = nothing ? default
                : forced != null ? new RaycastResult { gameObject = forced, screenPosition = screenPosition, worldPosition = screenPosition }
                : Hit(screenPosition);
            var data = _press ?? new PointerEventData(EventSystem.current);
            data.position = screenPosition;
            data.delta = delta;
            data.pointerCurrentRaycast = _hit;
            Hover(_hit.gameObject, data);
            if (_press == null || _press.pointerDrag == null) return;
            if (!_press.dragging)
            {
                if (delta == Vector2.zero) return;
                _press.dragging = true;
                if (_press.pointerPress != null && _press.pointerPress != _press.pointerDrag)
                {
                    Events.Execute<IPointerUpHandler>(_press.pointerPress, h => h.OnPointerUp(data));
                    _press.pointerPress = null;
                }
                Events.Execute<IBeginDragHandler>(_press.pointerDrag, h => h.OnBeginDrag(data));
            }
            Events.Execute<IDragHandler>(_press.pointerDrag, h => h.OnDrag(data));
        }

        // Exit for the objects no longer under the pointer, enter for the new ones, each from the leaf upward.
        static void Hover(GameObject over, PointerEventData data)
        {
            var chain = new List<GameObject>();
            for (var t = over == null ? null : over.transform; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (var old in _hovered.Where(g => g != null && !chain.Contains(g)).ToList())
                Events.Execute<IPointerExitHandler>(old, h => h.OnPointerExit(data));
            data.pointerEnter = over;
            foreach (var entered in chain.Where(g => !_hovered.Contains(g)).ToList())
                Events.Execute<IPointerEnterHandler>(entered, h => h.OnPointerEnter(data));
            _hovered = chain;
        }

        internal static void Reset()
        {
            _position = default;
            _hovered = new List<GameObject>();
            _hit = default;
            _press = null;
        }
    }
}
