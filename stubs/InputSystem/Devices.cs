// Stand-in for the Input System's devices and controls (UnityEngine.InputSystem, .Controls): keyboard, mouse, gamepad,
// touchscreen and the pointer. The host sets their raw state through StandIn.Input; each frame start (InputFrame)
// makes it current, with per-frame pressed/released flags. Scroll is a per-frame delta.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Host-set raw values become the readable value when each control's Update runs at frame
    /// start. Buttons record the frame in which their pressed state flipped, and that record backs
    /// wasPressedThisFrame. Mouse delta and scroll clear their raw value after each read, so each
    /// frame sees only the movement the host gave since the last one. Key holds only a subset of
    /// the Input System's keys.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => $"/{device?.name}/{name}";
        internal abstract void Update();
        internal abstract float Magnitude { get; }
        internal abstract Vector2 Vector { get; }
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice
    {
        internal static readonly List<InputDevice> All = new();
        readonly Dictionary<string, InputControl> _controls = new(StringComparer.OrdinalIgnoreCase);
        readonly List<InputControl> _list = new();

        public string name { get; }
        protected InputDevice(string name) { this.name = name; }

        internal T Add<T>(string controlName, T control) where T : InputControl
        {
            control.name = controlName;
            control.device = this;
            _controls[controlName] = control;
            _list.Add(control);
            return control;
        }

        internal void Alias(string controlName, InputControl control) => _controls[controlName] = control;

        internal virtual InputControl Find(string controlPath) => _controls.TryGetValue(controlPath, out var c) ? c : null;
        internal void Update() { foreach (var c in _list) c.Update(); }
    }

    public abstract class Pointer : InputDevice
    {
        internal static Pointer _last;
        public static Pointer current => _last ?? Mouse.current;
        public Vector2Control position { get; protected set; }
        public Vector2Control delta { get; protected set; }
        public ButtonControl press { get; protected set; }
        protected Pointer(string name) : base(name) { }
    }

    public class Mouse : Pointer
    {
        internal static Mouse _current;
        /// <summary>
        /// Mouse and keyboard are created on first access, so their current is never null here,
        /// unlike the Input System, where it is null when no such device is present.
        /// </summary>
        public static Mouse current => _current ??= new Mouse();

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        Mouse() : base("Mouse")
        {
            position = Add("position", new Vector2Control());
            delta = Add("delta", new Vector2Control { _resets = true });
            scroll = Add("scroll", new Vector2Control { _resets = true });
            leftButton = Add("leftButton", new ButtonControl());
            rightButton = Add("rightButton", new ButtonControl());
            middleButton = Add("middleButton", new ButtonControl());
            press = leftButton;
            Alias("press", leftButton);
            All.Add(this);
        }
    }

    public class Keyboard : InputDevice
    {
        internal static Keyboard _current;
        public static Keyboard current => _current ??= new Keyboard();
        readonly Dictionary<Key, KeyControl> _keys = new();

        Keyboard() : base("Keyboard") { All.Add(this); }

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = Add(key.ToString(), new KeyControl { keyCode = key });

        internal override InputControl Find(string controlPath) =>
            base.Find(controlPath) ?? (Enum.TryParse(controlPath, true, out Key key) ? this[key] : null);
    }

    /// <summary>Present once the host has used a gamepad (StandIn.Input), as a connected pad would be.</summary>
    public class Gamepad : InputDevice
    {
        internal static Gamepad _current;
        public static Gamepad current => _current;

        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }

        internal Gamepad() : base("Gamepad")
        {
            leftStick = Add("leftStick", new StickControl());
            rightStick = Add("rightStick", new StickControl());
            buttonSouth = Add("buttonSouth", new ButtonControl());
            buttonEast = Add("buttonEast", new ButtonControl());
            All.Add(this);
        }
    }

    /// <summary>Present once the host has touched it (StandIn.Input).</summary>
    public class Touchscreen : Pointer
    {
        internal static Touchscreen _current;
        public static Touchscreen current => _current;

        public TouchControl primaryTouch { get; }
        public IReadOnlyList<TouchControl> touches { get; }

        internal Touchscreen() : base("Touchscreen")
        {
            var list = new List<TouchControl>();
            for (int i = 0; i < 10; i++) list.Add(NewTouch("touch" + i));
            touches = list;
            primaryTouch = touches[0];
            Alias("primaryTouch", primaryTouch);
            position = primaryTouch.position;
            press = primaryTouch.press;
            All.Add(this);
        }

        TouchControl NewTouch(string touchName)
        {
            var t = Add(touchName, new TouchControl());
            t.position = new Vector2Control { name = "position", device = this };
            t.press = new ButtonControl { name = "press", device = this };
            return t;
        }

        internal override InputControl Find(string controlPath)
        {
            var parts = controlPath.Split('/');
            var c = base.Find(parts[0]);
            if (parts.Length == 1 || c is not TouchControl t) return c;
            return parts[1] == "press" ? t.press : parts[1] == "position" ? t.position : null;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal float _raw, _value, _previous;
        internal int _changedFrame = -1;
        /// <summary>
        /// The press point starts at a fixed 0.5 here; in the Input System it starts at -1, which
        /// means the default press point from the input settings is used.
        /// </summary>
        public float pressPoint = 0.5f;

        public bool isPressed => _value >= pressPoint;
        public bool wasPressedThisFrame => _changedFrame == Time.frameCount && isPressed;
        public override float ReadValue() => _value;
        internal override float Magnitude => _value;
        internal override Vector2 Vector => new Vector2(_value, 0f);

        internal override void Update()
        {
            _previous = _value;
            _value = _raw;
            if ((_previous >= pressPoint) != (_value >= pressPoint)) _changedFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 _raw, _value;
        internal bool _resets;
        public override Vector2 ReadValue() => _value;
        internal override float Magnitude => _value.magnitude;
        internal override Vector2 Vector => _value;

        internal override void Update()
        {
            _value = _raw;
            if (_resets) _raw = Vector2.zero;
        }
    }

    public class StickControl : Vector2Control { }

    public class TouchControl : InputControl<Vector2>
    {
        public Vector2Control position { get; internal set; }
        public ButtonControl press { get; internal set; }
        public override Vector2 ReadValue() => position.ReadValue();
        internal override float Magnitude => press.Magnitude;
        internal override Vector2 Vector => position.Vector;
        internal override void Update() { position.Update(); press.Update(); }
    }
}
