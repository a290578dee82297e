// Stand-in for the Input System's actions (UnityEngine.InputSystem): actions bound to device controls by path
// ("<Mouse>/leftButton", "<Keyboard>/w", a "2DVector" composite), action maps, assets read from their JSON, and
// references. Each frame start, every enabled action reads its bindings (or the value the host gave its name through
// StandIn.Input), steps its interactions and raises started/performed/canceled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using UnityEngine.InputSystem.Interactions;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public sealed class InputAction
    {
        internal static readonly List<InputAction> Enabled = new();

        public struct CallbackContext
        {
            internal InputAction _action;
            internal IInputInteraction _interaction;
            internal InputActionPhase _phase;
            internal double _startTime;

            public InputAction action => _action;
            public IInputInteraction interaction => _interaction;
            public InputActionPhase phase => _phase;
            public bool started => _phase == InputActionPhase.Started;
            public bool performed => _phase == InputActionPhase.Performed;
            public bool canceled => _phase == InputActionPhase.Canceled;
            /// <summary>
            /// Here time is the frame's unscaled time, not the timestamp of the input event as in
            /// the Input System, so duration runs from the start to the frame that raises the
            /// callback.
            /// </summary>
            public double time => Time.unscaledTimeAsDouble;
            public double startTime => _startTime;
            public double duration => time - _startTime;
            public TValue ReadValue<TValue>() where TValue : struct => _action.ReadValue<TValue>();
        }

        readonly List<(string path, string part)> _bindings = new();
        readonly List<(IInputInteraction face, Interaction step)> _interactions = new();
        Interaction _default;
        int _driver = -1;
        Vector2 _value;
        bool _on;
        int _pressedFrame = -1, _releasedFrame = -1, _performedFrame = -1;

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; }
        public string interactions { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        /// <summary>
        /// The processors argument is ignored here, so no processor ever changes a value, unlike
        /// the Input System.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name ?? "";
            this.type = type;
            this.interactions = interactions ?? "";
            this.expectedControlType = expectedControlType ?? (type == InputActionType.Button ? "Button" : "");
            if (!string.IsNullOrEmpty(binding)) _bindings.Add((binding, null));
            foreach (var spec in this.interactions.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                AddInteraction(spec.Trim());
            _default = type == InputActionType.Button ? new DefaultButton() : new DefaultValue();
        }

        /// <summary>"Hold(duration=0.8)", "Press(behavior=1)".</summary>
        void AddInteraction(string spec)
        {
            int open = spec.IndexOf('(');
            string kind = (open < 0 ? spec : spec[..open]).Trim().ToLowerInvariant();
            var args = new Dictionary<string, float>();
            if (open >= 0)
                foreach (var kv in spec[(open + 1)..].TrimEnd(')').Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = kv.Split('=');
                    args[p[0].Trim()] = float.Parse(p[1], CultureInfo.InvariantCulture);
                }
            // Only Hold and Press are recognised here; any other interaction name, such as Tap or
            // SlowTap, is dropped without error, whereas the Input System supports them.
            if (kind == "hold")
            {
                var hold = new HoldInteraction();
                if (args.TryGetValue("duration", out var d)) hold.duration = d;
                if (args.TryGetValue("pressPoint", out var pp)) hold.pressPoint = pp;
                _interactions.Add((hold, hold.Stepper));
            }
            else if (kind == "press")
            {
                var press = new PressInteraction();
                if (args.TryGetValue("behavior", out var b)) press.behavior = (PressBehavior)(int)b;
                if (args.TryGetValue("pressPoint", out var pp)) press.pressPoint = pp;
                _interactions.Add((press, press.Stepper));
            }
        }

        internal void AddBinding(string path, string part) => _bindings.Add((path, part));

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            Read();
            if (type != InputActionType.Value) _on = _value.magnitude >= 0.5f;
            else _on = false;
            Enabled.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            Enabled.Remove(this);
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed)
                Raise(canceled, InputActionPhase.Canceled, _driver >= 0 ? _interactions[_driver].face : null, 0);
            ResetSteps();
            _driver = -1;
            _value = Vector2.zero;
            phase = InputActionPhase.Disabled;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            // Here bool is answered from IsPressed, and any type other than Vector2, float or bool
            // gives default. The Input System instead throws when TValue does not match the value
            // type of the bound control.
            object v = typeof(TValue) == typeof(Vector2) ? _value
                : typeof(TValue) == typeof(float) ? _value.x
                : typeof(TValue) == typeof(bool) ? IsPressed()
                : default(TValue);
            return (TValue)v;
        }

        public bool triggered => _performedFrame == Time.frameCount;
        public bool IsPressed() => enabled && _value.magnitude >= 0.5f;
        public override string ToString() => actionMap != null ? $"{actionMap.name}/{name}" : name;

        /// <summary>The value of the strongest binding.</summary>
        void Read()
        {
            Vector2 best = Vector2.zero;
            Vector2 composite = Vector2.zero;
            foreach (var (path, part) in _bindings)
            {
                var control = Resolve(path);
                if (control == null) continue;
                if (part != null)
                {
                    float m = control.Magnitude;
                    switch (part.ToLowerInvariant())
                    {
                        case "up": composite.y += m; break;
                        case "down": composite.y -= m; break;
                        case "left": composite.x -= m; break;
                        case "right": composite.x += m; break;
                    }
                }
                else if (control.Vector.magnitude > best.magnitude) best = control.Vector;
            }
            if (composite.magnitude > 0f) composite = composite.normalized;
            _value = composite.magnitude > best.magnitude ? composite : best;
        }

        static InputControl Resolve(string path)
        {
            int close = path.IndexOf('>');
            if (!path.StartsWith("<") || close < 0 || close + 2 > path.Length) return null;
            string device = path[1..close], control = path[(close + 2)..];
            InputDevice d = device switch
            {
                "Keyboard" => Keyboard.current,
                "Mouse" => Mouse.current,
                "Pointer" => Pointer.current,
                "Gamepad" => Gamepad.current,
                "Touchscreen" => Touchscreen.current,
                _ => null,
            };
            return d?.Find(control);
        }

        internal void Frame()
        {
            var before = _value;
            bool was = _on;
            Read();
            _on = _value.magnitude >= 0.5f;
            if (_on && !was) _pressedFrame = Time.frameCount;
            if (!_on && was) _releasedFrame = Time.frameCount;
            bool on = type == InputActionType.Value && _interactions.Count == 0 ? _value.magnitude > 1e-3f : _on;
            bool wasOn = type == InputActionType.Value && _interactions.Count == 0 ? before.magnitude > 1e-3f : was;
            double now = Time.unscaledTimeAsDouble;

            if (_interactions.Count == 0)
            {
                var s = _default.Advance(on, wasOn, before != _value, now);
                Apply(s, null, _default.StartTime);
                return;
            }

            var steps = _interactions.Select(i => i.step.Advance(on, wasOn, before != _value, now)).ToArray();
            if (_driver < 0)
            {
                int i = Array.FindIndex(steps, s => (s & (Step.Started | Step.Performed)) != 0);
                if (i < 0) return;
                _driver = i;
                Apply(steps[i], _interactions[i].face, _interactions[i].step.StartTime);
                return;
            }

            var d = steps[_driver];
            if ((d & Step.Canceled) != 0)
            {
                int j = Array.FindIndex(steps, s => (s & Step.Performed) != 0);
                if (j < 0) j = _interactions.FindIndex(x => x.step.Phase == InputActionPhase.Started);
                if (j >= 0) { _driver = j; Apply(steps[j] & ~Step.Started, _interactions[j].face, _interactions[j].step.StartTime); return; }
            }
            Apply(d, _interactions[_driver].face, _interactions[_driver].step.StartTime);
        }

        void Apply(Step s, IInputInteraction interaction, double startTime)
        {
            if ((s & Step.Started) != 0)
            {
                phase = InputActionPhase.Started;
                Raise(started, InputActionPhase.Started, interaction, startTime);
            }
            if ((s & Step.Performed) != 0)
            {
                phase = InputActionPhase.Performed;
                _performedFrame = Time.frameCount;
                foreach (var other in _interactions)
                    if (other.face != interaction) other.step.Phase = InputActionPhase.Waiting;
                Raise(performed, InputActionPhase.Performed, interaction, startTime);
                if ((s & Step.Done) != 0) { phase = InputActionPhase.Waiting; _driver = -1; }
            }
            if ((s & Step.Canceled) != 0)
            {
                phase = InputActionPhase.Canceled;
                Raise(canceled, InputActionPhase.Canceled, interaction, startTime);
                phase = enabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
                _driver = -1;
            }
        }

        void Raise(Action<CallbackContext> handlers, InputActionPhase p, IInputInteraction interaction, double startTime)
        {
            if (handlers == null) return;
            var context = new CallbackContext { _action = this, _interaction = interaction, _phase = p, _startTime = startTime };
            foreach (Action<CallbackContext> h in handlers.GetInvocationList())
            {
                try { h(context); }
                catch (Exception e) { Loop.Report(e); }
            }
        }

        void ResetSteps()
        {
            _default.Phase = InputActionPhase.Waiting;
            foreach (var i in _interactions) i.step.Phase = InputActionPhase.Waiting;
        }
    }

    public sealed class InputActionMap
    {
        readonly List<InputAction> _actions = new();

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => _actions;
        public bool enabled => _actions.Any(a => a.enabled);

        public InputActionMap(string name = null) { this.name = name ?? ""; }

        public InputAction AddAction(string name, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            // The groups argument is ignored here.
            var action = new InputAction(name, type, binding, interactions, processors, expectedControlLayout) { actionMap = this };
            _actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // This stub matches only names, without case; the Input System also accepts an
            // action's ID.
            var action = _actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'");
            return action;
        }

        public void Enable() { foreach (var a in _actions) a.Enable(); }
        public void Disable() { foreach (var a in _actions) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> _maps = new();

        public bool enabled => _maps.Any(m => m.enabled);

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var map = _maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound) throw new ArgumentException($"No action map '{nameOrId}' in asset '{name}'");
            return map;
        }

        /// <summary>"Map/Action", or an action's name in any map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            var action = slash >= 0
                ? FindActionMap(actionNameOrId[..slash])?.FindAction(actionNameOrId[(slash + 1)..])
                : _maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in asset '{name}'");
            return action;
        }

        public void Enable() { foreach (var m in _maps) m.Enable(); }
        public void Disable() { foreach (var m in _maps) m.Disable(); }
        void OnDestroy() => Disable();

        /// <summary>Reads the .inputactions JSON: maps, their actions (type, interactions, expected control type)
        /// and bindings (paths, composites and their parts).</summary>
        public static InputActionAsset FromJson(string json)
        {
            // This stub reads only maps, actions and bindings; the processors, groups, IDs and
            // control schemes in the JSON are skipped.
            var asset = CreateInstance<InputActionAsset>();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("name", out var assetName)) asset.name = assetName.GetString();
            foreach (var m in root.GetProperty("maps").EnumerateArray())
            {
                var map = new InputActionMap(m.GetProperty("name").GetString()) { asset = asset };
                foreach (var a in m.GetProperty("actions").EnumerateArray())
                    map.AddAction(a.GetProperty("name").GetString(),
                        Enum.Parse<InputActionType>(Text(a, "type") ?? "Value"),
                        interactions: Text(a, "interactions"), expectedControlLayout: Text(a, "expectedControlType"));
                string compositeAction = null;
                foreach (var b in m.GetProperty("bindings").EnumerateArray())
                {
                    bool part = b.TryGetProperty("isPartOfComposite", out var p) && p.GetBoolean();
                    bool composite = b.TryGetProperty("isComposite", out var c) && c.GetBoolean();
                    if (composite) { compositeAction = Text(b, "action"); continue; }
                    var action = map.FindAction(part ? compositeAction : Text(b, "action"));
                    action?.AddBinding(Text(b, "path"), part ? Text(b, "name") : null);
                }
                asset._maps.Add(map);
            }
            return asset;
        }

        static string Text(JsonElement e, string property) =>
            e.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() != "" ? v.GetString() : null;
    }

    public class InputActionReference : ScriptableObject
    {
        InputAction _action;
        public InputAction action => _action;
        public void Set(InputAction action) { _action = action; name = action?.ToString() ?? ""; }

        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.Set(action);
            return reference;
        }
    }
}

namespace UnityEngine
{
    internal static partial class Modules
    {
        static partial void InputFrame() => StandIn.Input.Frame();
        static partial void ResetInput() => StandIn.Input.Reset();
    }
}
