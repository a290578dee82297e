// Host-only hooks of the Input System stand-in, for the example and the tests: pointer, keys, mouse buttons, scroll,
// sticks, touches and named actions. Every change takes effect at the next frame start.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace StandIn
{
    public static partial class Input
    {
        public enum MouseButton { Left, Right, Middle }

        static readonly List<(int delay, Action change)> _pending = new();

        /// <summary>Queues a change for the frame start after `frames` more frames (0: the next frame).</summary>
        static void Queue(Action change, int frames = 0) => _pending.Add((frames, change));

        public static void SetPointer(Vector2 screenPosition) => Queue(() =>
        {
            var mouse = Mouse.current;
            mouse.delta._raw = screenPosition - mouse.position._raw;
            mouse.position._raw = screenPosition;
            Pointer._last = mouse;
        });

        public static void Press(Key key) => Queue(() => Keyboard.current[key]._raw = 1f);
        public static void Release(Key key) => Queue(() => Keyboard.current[key]._raw = 0f);
        /// <summary>Presses a key at the next frame and releases it the frame after.</summary>
        public static void Tap(Key key) { Press(key); Queue(() => Keyboard.current[key]._raw = 0f, 1); }

        public static void Press(MouseButton button = MouseButton.Left) => Queue(() => { Button(button)._raw = 1f; Pointer._last = Mouse.current; });
        public static void Release(MouseButton button = MouseButton.Left) => Queue(() => Button(button)._raw = 0f);
        /// <summary>Moves the pointer and presses the button at the next frame, releases it the frame after.</summary>
        public static void Click(Vector2 screenPosition, MouseButton button = MouseButton.Left)
        {
            SetPointer(screenPosition);
            Press(button);
            Queue(() => Button(button)._raw = 0f, 1);
        }

        /// <summary>Mouse wheel for one frame (y: one notch is 120 on Windows, 1 elsewhere).</summary>
        public static void Scroll(Vector2 delta) => Queue(() => Mouse.current.scroll._raw = delta);

        public static void SetStick(Vector2 value, bool right = false) => Queue(() =>
        {
            var pad = Gamepad._current ??= new Gamepad();
            (right ? pad.rightStick : pad.leftStick)._raw = value;
        });


        /// <summary>Puts finger `index` down at a position, or lifts it.</summary>
        public static void Touch(int index, Vector2 screenPosition, bool down = true) => Queue(() =>
        {
            var screen = Touchscreen._current ??= new Touchscreen();
            screen.touches[index].position._raw = screenPosition;
            screen.touches[index].press._raw = down ? 1f : 0f;
            Pointer._last = screen;
        });


        static readonly Dictionary<string, InputActionMap> _projectMaps = new();

        /// <summary>An action of the project-wide actions ("UI/Submit"), enabled as Unity enables them at start, for a
        /// serialized InputActionReference field. Asked again, the same action is given.</summary>
        public static InputActionReference ProjectAction(string path, string binding = null, InputActionType type = InputActionType.Button)
        {
            int slash = path.IndexOf('/');
            string mapName = slash < 0 ? "" : path[..slash], actionName = path[(slash + 1)..];
            if (!_projectMaps.TryGetValue(mapName, out var map)) _projectMaps[mapName] = map = new InputActionMap(mapName);
            var action = map.FindAction(actionName) ?? map.AddAction(actionName, type, binding);
            action.Enable();
            return InputActionReference.Create(action);
        }

        internal static void Frame()
        {
            var due = _pending.FindAll(p => p.delay <= 0);
            _pending.RemoveAll(p => p.delay <= 0);
            for (int i = 0; i < _pending.Count; i++) _pending[i] = (_pending[i].delay - 1, _pending[i].change);
            foreach (var p in due) p.change();
            foreach (var device in InputDevice.All) device.Update();
            foreach (var action in InputAction.Enabled.ToArray())
                if (action.enabled) action.Frame();
        }

        internal static void Reset()
        {
            _pending.Clear();
            _projectMaps.Clear();
            InputAction.Enabled.Clear();
            InputDevice.All.Clear();
            Mouse._current = null;
            Keyboard._current = null;
            Gamepad._current = null;
            Touchscreen._current = null;
            Pointer._last = null;
        }

        static ButtonControl Button(MouseButton b) =>
            b == MouseButton.Left ? Mouse.current.leftButton : b == MouseButton.Right ? Mouse.current.rightButton : Mouse.current.middleButton;
    }
}
