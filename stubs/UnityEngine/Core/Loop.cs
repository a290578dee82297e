// Stand-in for Unity's player loop: one thread, virtual time, a SynchronizationContext for async continuations,
// the MonoBehaviour lifecycle (Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy), coroutines,
// frame-counted waits and end-of-frame destruction. The host drives it through StandIn.Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Posted continuations are run by Drain, which RunFrame calls after every phase, so queued
    /// work can run several times within one frame, unlike Unity's context, which runs its queue
    /// once per frame.
    /// </summary>
    internal sealed class LoopContext : SynchronizationContext
    {
        internal readonly Queue<(SendOrPostCallback callback, object state)> Queue = new();
        public override void Post(SendOrPostCallback d, object state) { lock (Queue) Queue.Enqueue((d, state)); }
        public override void Send(SendOrPostCallback d, object state) => d(state);
        public override SynchronizationContext CreateCopy() => this;
    }

    internal sealed class Waiter
    {
        public Func<bool> Ready;
        public TaskCompletionSource<bool> Source;
        public CancellationToken Token;
        public int MinFrame;
    }

    internal static class Loop
    {
        internal static LoopContext Context = new LoopContext();
        static readonly List<GameObject> _objects = new();
        static readonly List<Behaviour> _behaviours = new();
        static readonly List<Behaviour> _pendingStart = new();
        static readonly List<Coroutine> _coroutines = new();
        static readonly List<Waiter> _waiters = new();
        static readonly List<(Object obj, double time)> _destroyQueue = new();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new();
        static int _buildDepth;
        static readonly List<GameObject> _built = new();
        internal static SceneData BuildingScene;
        internal static bool BuildingAsset;
        internal static readonly List<Exception> Exceptions = new();

        internal static SceneData SceneForNewObjects => BuildingScene ?? SceneManager.Active;

        internal static void Install() => SynchronizationContext.SetSynchronizationContext(Context);

        internal static void Register(GameObject go)
        {
            _objects.Add(go);
            if (_buildDepth > 0) _built.Add(go);
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            foreach (var go in _objects.ToArray())
            {
                if (go._destroyed || go._isAsset) continue;
                var scene = go._transform.root._gameObject._scene;
                if (scene != null && scene.isLoaded) yield return go;
            }
        }

        // ---------------------------------------------------------------- lifecycle

        internal static void Added(Component c)
        {
            if (c is not Behaviour b) return;
            _behaviours.Add(b);
            if (_buildDepth > 0 || c._gameObject._isAsset) return;
            if (c._gameObject.activeInHierarchy) Activate(b);
        }

        internal static void Activate(Behaviour b)
        {
            if (b._destroyed) return;
            if (!b._awakened)
            {
                b._awakened = true;
                Message(b, "Awake");
            }
            if (b._enabled && !b._enableCalled && !b._destroyed && b._gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            b._enableCalled = true;
            if (!b._started && !_pendingStart.Contains(b)) _pendingStart.Add(b);
            Message(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (!b._enableCalled) return;
            b._enableCalled = false;
            Message(b, "OnDisable");
        }

        internal static List<(GameObject go, bool active)> ActiveStates(GameObject root)
        {
            var list = new List<(GameObject, bool)>();
            void Walk(Transform t)
            {
                list.Add((t._gameObject, t._gameObject.activeInHierarchy));
                foreach (var c in t._children) Walk(c);
            }
            Walk(root._transform);
            return list;
        }

        internal static void ApplyActivation(List<(GameObject go, bool active)> before)
        {
            foreach (var (go, was) in before)
            {
                if (go._isAsset || go._destroyed) continue;
                bool now = go.activeInHierarchy;
                if (was == now) continue;
                foreach (var c in go._components.ToArray())
                {
                    if (c is not Behaviour b) continue;
                    if (now) { if (_buildDepth == 0) Activate(b); }
                    else
                    {
                        if (b._awakened) Disable(b);
                        StopCoroutines(b as MonoBehaviour, null);
                    }
                }
            }
        }

        internal static void BeginBuild() => _buildDepth++;
        internal static void EndBuild()
        {
            if (--_buildDepth > 0) return;
            var built = _built.ToArray();
            _built.Clear();
            foreach (var go in built)
            {
                if (go._destroyed || go._isAsset || !go.activeInHierarchy) continue;
                foreach (var c in go._components.ToArray())
                    if (c is Behaviour b) Activate(b);
            }
        }

        // ---------------------------------------------------------------- messages

        internal static MethodInfo Find(Type type, string name)
        {
            if (_messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && !x.IsGenericMethodDefinition);
                if (m != null) break;
            }
            return _messages[(type, name)] = m;
        }

        internal static bool HasMessage(object target, string name) => Find(target.GetType(), name) != null;

        internal static void Message(object target, string name, params object[] args)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            var ps = m.GetParameters();
            var call = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++) call[i] = i < args.Length ? args[i] : ps[i].DefaultValue;
            try
            {
                var result = m.Invoke(target, call);
                if (result is IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        internal static void Report(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        // ---------------------------------------------------------------- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner._gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { _owner = owner, _root = routine };
            co._stack.Push(routine);
            _coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            if (owner == null) return;
            foreach (var co in _coroutines)
                if (ReferenceEquals(co._owner, owner) && (routine == null || co._root == routine)) co._stopped = true;
        }

        static void Step(Coroutine co)
        {
            while (true)
            {
                if (co._stack.Count == 0) { co._done = true; return; }
                var top = co._stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Report(e); co._done = true; return; }
                if (!moved) { co._stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested) { co._stack.Push(nested); continue; }
                co._current = current;
                co._waitEnd = current switch
                {
                    WaitForSeconds w => Time.timeAsDouble + w._seconds,
                    WaitForSecondsRealtime w => Time.unscaledTimeAsDouble + w._seconds,
                    _ => 0,
                };
                co._frame = Time.frameCount;
                return;
            }
        }

        /// <summary>
        /// Any yielded value not matched here, such as an unrecognised YieldInstruction, resumes on
        /// the next frame; in Unity some of its own instructions have other timing, e.g.
        /// WaitForEndOfFrame resumes at the end of the same frame and WaitForFixedUpdate after the
        /// physics step.
        /// </summary>
        static bool Ready(Coroutine co) => co._current switch
        {
            null => Time.frameCount > co._frame,
            WaitForSeconds => Time.timeAsDouble >= co._waitEnd - 1e-5,
            WaitForSecondsRealtime => Time.unscaledTimeAsDouble >= co._waitEnd - 1e-5,
            Coroutine c => c._done || c._stopped,
            AsyncOperation op => op.isDone,
            CustomYieldInstruction y => !y.keepWaiting,
            _ => Time.frameCount > co._frame,
        };

        // ---------------------------------------------------------------- waits

        internal static Task Wait(Func<bool> ready, CancellationToken token, int minFrameDelay = 1)
        {
            if (token.IsCancellationRequested) return Task.FromCanceled(token);
            var w = new Waiter
            {
                Ready = ready,
                Source = new TaskCompletionSource<bool>(),
                Token = token,
                MinFrame = Time.frameCount + minFrameDelay,
            };
            _waiters.Add(w);
            return w.Source.Task;
        }

        static void CheckWaiters()
        {
            foreach (var w in _waiters.ToArray())
            {
                bool done;
                if (w.Token.IsCancellationRequested) { w.Source.TrySetCanceled(w.Token); done = true; }
                else
                {
                    try { done = Time.frameCount >= w.MinFrame && w.Ready(); }
                    catch (Exception e) { w.Source.TrySetException(e); done = true; }
                    if (done) w.Source.TrySetResult(true);
                }
                if (done) _waiters.Remove(w);
            }
        }

        internal static void Drain()
        {
            for (int guard = 0; guard < 1_000_000; guard++)
            {
                (SendOrPostCallback callback, object state) item;
                lock (Context.Queue)
                {
                    if (Context.Queue.Count == 0) return;
                    item = Context.Queue.Dequeue();
                }
                try { item.callback(item.state); }
                catch (Exception e) { Report(e); }
            }
        }

        // ---------------------------------------------------------------- destruction

        internal static void QueueDestroy(Object obj, float t)
        {
            if (obj._destroyQueued && t > 0) return;
            obj._destroyQueued = true;
            _destroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0, t)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var all = new List<GameObject>();
                    void Walk(Transform t) { all.Add(t._gameObject); foreach (var c in t._children) Walk(c); }
                    Walk(go._transform);
                    foreach (var g in all)
                        foreach (var c in g._components.ToArray())
                            if (c is Behaviour b && b._awakened) Disable(b);
                    foreach (var g in all)
                        foreach (var c in g._components.ToArray()) Finish(c);
                    go._transform._parent?._children.Remove(go._transform);
                    go._transform._parent = null;
                    foreach (var g in all) { g._destroyed = true; _objects.Remove(g); }
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component comp:
                    if (comp is Behaviour cb && cb._awakened) Disable(cb);
                    Finish(comp);
                    comp._gameObject._components.Remove(comp);
                    break;
                default:
                    Message(obj, "OnDisable");
                    Message(obj, "OnDestroy");
                    obj._destroyed = true;
                    break;
            }
        }

        static void Finish(Component c)
        {
            if (c is Behaviour b)
            {
                if (b._awakened) Message(b, "OnDestroy");
                _behaviours.Remove(b);
                _pendingStart.Remove(b);
                if (b is MonoBehaviour mb) { StopCoroutines(mb, null); mb._destroyCts?.Cancel(); }
            }
            c._destroyed = true;
        }

        // ---------------------------------------------------------------- the frame

        internal static void RunFrame()
        {
            Install();
            Time.Advance();
            Modules.FrameStart();
            SceneManager.Tick();
            Drain();
            Modules.BeforeUpdate();
            Drain();

            foreach (var b in _pendingStart.ToArray())
            {
                _pendingStart.Remove(b);
                if (b._destroyed || b._started || !b.isActiveAndEnabled) continue;
                b._started = true;
                Message(b, "Start");
            }
            Drain();

            foreach (var b in _behaviours.ToArray())
                if (b._started && b.isActiveAndEnabled && HasMessage(b, "Update")) Message(b, "Update");
            Drain();

            foreach (var co in _coroutines.ToArray())
            {
                if (co._done || co._stopped || co._owner._destroyed || !co._owner._gameObject.activeInHierarchy) { _coroutines.Remove(co); continue; }
                if (Ready(co)) Step(co);
                if (co._done) _coroutines.Remove(co);
            }
            Drain();

            DG.Tweening.DOTween.Tick();
            Modules.AfterUpdate();
            CheckWaiters();
            Drain();

            foreach (var b in _behaviours.ToArray())
                if (b._started && b.isActiveAndEnabled && HasMessage(b, "LateUpdate")) Message(b, "LateUpdate");
            Drain();

            GUI.BeginFrame();
            foreach (var b in _behaviours.ToArray())
                if (b._started && b.isActiveAndEnabled && HasMessage(b, "OnGUI")) Message(b, "OnGUI");
            Drain();

            // Queued destruction runs last, after LateUpdate and OnGUI; Unity destroys objects
            // after the Update loop but before rendering, and so before OnGUI.
            foreach (var entry in _destroyQueue.ToArray())
            {
                if (entry.time > Time.timeAsDouble + 1e-6) continue;
                _destroyQueue.Remove(entry);
                DestroyNow(entry.obj);
            }
            Drain();
        }

        internal static void Reset()
        {
            Install();
            foreach (var go in _objects.ToArray())
                if (!go._destroyed && go._transform._parent == null) DestroyNow(go);
            _objects.Clear();
            _behaviours.Clear();
            _pendingStart.Clear();
            _coroutines.Clear();
            _waiters.Clear();
            _destroyQueue.Clear();
            _built.Clear();
            _buildDepth = 0;
            BuildingScene = null;
            BuildingAsset = false;
            lock (Context.Queue) Context.Queue.Clear();
            Exceptions.Clear();
            Time.Reset();
        }
    }

    /// <summary>
    /// Per-frame and reset steps of the stand-in packages; each package implements its partial methods in its own
    /// folder (unimplemented ones compile to nothing).
    /// </summary>
    internal static partial class Modules
    {
        internal static void FrameStart() { InputFrame(); }
        internal static void BeforeUpdate() { PhysicsFrame(); }
        internal static void AfterUpdate() { AnimationFrame(); NavigationFrame(); AudioFrame(); VideoFrame(); UIFrame(); }
        internal static void Reset() { ResetInput(); ResetPhysics(); ResetAudio(); ResetYarn(); ResetLocalization(); ResetUI(); ResetRendering(); ResetPlatform(); }
        static partial void InputFrame();
        static partial void PhysicsFrame();
        static partial void AnimationFrame();
        static partial void NavigationFrame();
        static partial void AudioFrame();
        static partial void VideoFrame();
        static partial void UIFrame();
        static partial void ResetInput();
        static partial void ResetPhysics();
        static partial void ResetAudio();
        static partial void ResetYarn();
        static partial void ResetLocalization();
        static partial void ResetUI();
        static partial void ResetRendering();
        static partial void ResetPlatform();
    }

    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal IEnumerator _root;
        internal readonly Stack<IEnumerator> _stack = new();
        internal object _current;
        internal double _waitEnd;
        internal int _frame;
        internal bool _done, _stopped;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float _seconds;
        public WaitForSecondsRealtime(float time) { _seconds = time; }
    }
}
