// Stand-in for UnityEngine.Animator and its data types. The Animator holds parameters and layer weights; its
// state per layer comes from a plain controller description (RuntimeAnimatorController, built by the host with
// StandIn.Animators): a default state tag, and per trigger a tag held for a clip length (with the clip's animation
// events fired at its end), then back to the default. The state advances once per frame after Update.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum DurationUnit { Fixed, Normalized }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    public partial class AnimationClip : Motion
    {
        public float length { get; internal set; }
        public float frameRate { get; set; } = 60f;
        public bool isLooping { get; set; }
        internal readonly List<AnimationEvent> _events = new();
        public AnimationEvent[] events { get => _events.ToArray(); set { _events.Clear(); _events.AddRange(value ?? Array.Empty<AnimationEvent>()); } }
        public void AddEvent(AnimationEvent evt) => _events.Add(evt);
    }

    public class Motion : Object { }

    public struct AnimatorClipInfo
    {
        internal AnimationClip _clip;
        internal float _weight;
        public AnimationClip clip => _clip;
        public float weight => _weight;
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
        public float time { get; set; }
        public AnimatorClipInfo animatorClipInfo { get; internal set; }
        public AnimatorStateInfo animatorStateInfo { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        internal string _tag;
        internal float _length;
        internal bool _loop;
        public bool IsTag(string tag) => _tag != null && tag == _tag;
        public float length => _length;
        public bool loop => _loop;
    }

    public struct AnimatorTransitionInfo
    {
        /// <summary>
        /// These members always report a zero-length transition that matches no name, whereas
        /// Unity's reflect the transition the layer is in.
        /// </summary>
        public float duration => 0f;
        public DurationUnit durationUnit => DurationUnit.Fixed;
        public float normalizedTime => 0f;
        public bool IsName(string name) => false;
    }

    public partial class RuntimeAnimatorController : Object
    {
        internal sealed class Rule
        {
            public string Trigger, Tag;
            public int Layer;
            public AnimationClip Clip;
        }

        internal string _defaultTag = "Idle";
        internal readonly List<string> _layers = new() { "Base Layer" };
        internal readonly List<AnimatorControllerParameter> _parameters = new();
        internal readonly List<Rule> _rules = new();
    }

    public partial class Animator : Behaviour
    {
        sealed class Layer
        {
            public string Name, Tag;
            public float Weight, Time, Length = 1f;
            public RuntimeAnimatorController.Rule Rule;
        }

        static readonly Dictionary<int, string> _hashes = new();
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                _hashes[(int)h] = name;
                return (int)h;
            }
        }
        /// <summary>
        /// A hash that never went through StringToHash resolves to its decimal text, so an int
        /// overload given such an id addresses a parameter or state of that name; Unity's int
        /// overloads work on the hash itself.
        /// </summary>
        static string Name(int id) => _hashes.TryGetValue(id, out var n) ? n : id.ToString();

        RuntimeAnimatorController _controller;
        readonly Dictionary<string, object> _values = new();
        readonly List<string> _triggers = new();
        List<Layer> _layers = new();
        bool _playback;

        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public Vector3 rootPosition { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Both always give zero because no root motion is computed here, unlike Unity, where they
        /// carry the frame's root motion.
        /// </summary>
        public Vector3 deltaPosition => Vector3.zero;
        public Vector3 velocity => Vector3.zero;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set { _controller = value; Rebind(); }
        }

        public AnimatorControllerParameter[] parameters => _controller?._parameters.ToArray() ?? Array.Empty<AnimatorControllerParameter>();

        List<Layer> Layers()
        {
            if (_layers.Count == 0 && _controller != null) Rebind();
            return _layers;
        }

        public void Rebind()
        {
            _layers = new List<Layer>();
            _triggers.Clear();
            if (_controller == null) return;
            for (int i = 0; i < _controller._layers.Count; i++)
                _layers.Add(new Layer { Name = _controller._layers[i], Weight = i == 0 ? 1f : 0f, Tag = _controller._defaultTag });
        }

        T Get<T>(string name) => _values.TryGetValue(name, out var v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Name(id), value);
        /// <summary>
        /// The damping arguments are ignored and the value is set at once, where Unity moves the
        /// parameter toward the value over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => Get<float>(name);
        public float GetFloat(int id) => GetFloat(Name(id));
        public void SetBool(string name, bool value) => _values[name] = value;
        public void SetBool(int id, bool value) => SetBool(Name(id), value);
        public bool GetBool(string name) => Get<bool>(name);
        public bool GetBool(int id) => GetBool(Name(id));
        public void SetTrigger(string name) { if (!_triggers.Contains(name)) _triggers.Add(name); }
        public void SetTrigger(int id) => SetTrigger(Name(id));
        public void ResetTrigger(string name) => _triggers.Remove(name);
        public void ResetTrigger(int id) => ResetTrigger(Name(id));
        internal bool IsTriggerSet(string name) => _triggers.Contains(name);

        public int GetLayerIndex(string layerName) => Layers().FindIndex(l => l.Name == layerName);
        public float GetLayerWeight(int layerIndex) => layerIndex >= 0 && layerIndex < Layers().Count ? _layers[layerIndex].Weight : 0f;
        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (layerIndex > 0 && layerIndex < Layers().Count) _layers[layerIndex].Weight = weight;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= Layers().Count) return default;
            var l = _layers[layerIndex];
            return new AnimatorStateInfo { _tag = l.Tag, _length = l.Length, _loop = l.Rule == null };
        }
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex) => default;

        /// <summary>Enters a state by name: a triggered clip whose tag or clip has that name, else a looping state with the default tag.</summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f)
        {
            int index = Math.Max(0, layer);
            if (index >= Layers().Count) return;
            var rule = _controller._rules.FirstOrDefault(r => r.Layer == index && (r.Tag == stateName || r.Clip.name == stateName));
            if (rule != null) Enter(_layers[index], rule);
            else { var l = _layers[index]; l.Tag = _controller._defaultTag; l.Rule = null; l.Time = 0; l.Length = 1f; }
            _layers[index].Time = normalizedTime * _layers[index].Length;
        }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) => Play(Name(stateNameHash), layer, normalizedTime);
        public void StartPlayback() => _playback = true;
        public void StopPlayback() => _playback = false;

        static void Enter(Layer l, RuntimeAnimatorController.Rule rule)
        {
            l.Rule = rule;
            l.Tag = rule.Tag;
            l.Length = Math.Max(rule.Clip.length, 1e-4f);
            l.Time = 0;
        }

        internal void Step(float deltaTime)
        {
            if (_controller == null) return;
            var layers = Layers();
            var entered = new HashSet<Layer>();
            foreach (var rule in _controller._rules)
            {
                if (!_triggers.Contains(rule.Trigger) || rule.Layer >= layers.Count) continue;
                _triggers.Remove(rule.Trigger);
                Enter(layers[rule.Layer], rule);
                entered.Add(layers[rule.Layer]);
            }
            if (_playback) return;
            foreach (var l in layers)
            {
                if (entered.Contains(l)) continue;
                l.Time += deltaTime * speed;
                if (l.Rule == null || l.Time < l.Length) continue;
                var rule = l.Rule;
                var info = GetCurrentAnimatorStateInfo(layers.IndexOf(l));
                l.Rule = null;
                l.Tag = _controller._defaultTag;
                l.Time = 0;
                l.Length = 1f;
                // Every event of the clip fires when the state ends, in list order, whatever its
                // time; Unity fires each event as playback passes its time.
                foreach (var e in rule.Clip._events) Fire(e, rule.Clip, info);
            }
        }

        internal void Fire(AnimationEvent e, AnimationClip clip, AnimatorStateInfo info, float weight = 1f)
        {
            e.animatorClipInfo = new AnimatorClipInfo { _clip = clip, _weight = weight };
            e.animatorStateInfo = info;
            foreach (var c in gameObject._components.ToArray())
            {
                var m = c is Behaviour && !c._destroyed ? Loop.Find(c.GetType(), e.functionName) : null;
                if (m == null) continue;
                var ps = m.GetParameters();
                object arg = ps.Length == 0 ? null : ps[0].ParameterType switch
                {
                    Type t when t == typeof(float) => e.floatParameter,
                    Type t when t == typeof(int) => e.intParameter,
                    Type t when t == typeof(string) => e.stringParameter,
                    Type t when typeof(Object).IsAssignableFrom(t) => e.objectReferenceParameter,
                    _ => e,
                };
                Loop.Message(c, e.functionName, arg);
            }
        }

        internal static void Frame()
        {
            foreach (var a in FindAll<Animator>(false).ToArray())
            {
                if (!a.isActiveAndEnabled) continue;
                a.Step(a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
                foreach (var c in a.gameObject._components.ToArray())
                    if (c is MonoBehaviour mb && mb.isActiveAndEnabled && Loop.HasMessage(mb, "OnAnimatorMove")) Loop.Message(mb, "OnAnimatorMove");
            }
        }
    }

    internal static partial class Modules
    {
        static partial void AnimationFrame() => Animator.Frame();
    }
}

namespace UnityEngine.Animations
{
    internal static class NamespaceAnchor { }
}
