// Host-only hooks of the engine stand-in: the example and the tests play Unity's part through these (run frames,
// register scenes and assets, build objects as a scene file would, set private serialized fields, send engine
// messages). The game's code never calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static partial class Engine
    {
        /// <summary>Echo Debug messages to the console.</summary>
        public static bool EchoLogs = false;

        /// <summary>Exceptions thrown by the game's code inside frames (engine messages, coroutines, async continuations).</summary>
        public static IReadOnlyList<Exception> Exceptions => Loop.Exceptions;

        /// <summary>Everything logged through UnityEngine.Debug since the last reset.</summary>
        public static IReadOnlyList<(LogType type, string message)> Logs => Debug.History;

        /// <summary>Enters play mode afresh: destroys every object, forgets scenes, assets and time.</summary>
        public static void Reset(float frameStep = 1f / 60f)
        {
            Loop.Reset();
            DG.Tweening.DOTween.KillAll();
            SceneManager.Reset();
            Resources.Assets.Clear();
            Debug.History.Clear();
            Application.ResetEvents();
            Time.Step = frameStep;
            UnityEngine.Random.Seed(1);
            FMODUnity.RuntimeManager.LoadedBanks.Clear();
            Modules.Reset();
            foreach (var m in AppDomain.CurrentDomain.GetAssemblies()
                         .Where(a => !a.IsDynamic && !a.FullName.StartsWith("System") && !a.FullName.StartsWith("Microsoft") && !a.FullName.StartsWith("xunit"))
                         .SelectMany(SafeTypes)
                         .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                         .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)))
                m.Invoke(null, null);
        }
        static Type[] SafeTypes(Assembly a) { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } }

        public static void RunFrames(int count = 1) { for (int i = 0; i < count; i++) Loop.RunFrame(); }
        public static void RunSeconds(float seconds) => RunFrames(Mathf.CeilToInt(seconds / Time.unscaledDeltaTime - 1e-3f));
        /// <summary>Runs frames until the condition holds; false when it still fails after maxFrames.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 6000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Loop.RunFrame();
            }
            return condition();
        }

        /// <summary>Adds a scene to the build settings: its name and the method that builds its objects.</summary>
        public static void AddScene(string name, Action build) =>
            SceneManager.Registered[name] = (build, SceneManager.Registered.Count);

        /// <summary>Builds objects in the active scene as a scene file would: Awake and OnEnable run after the builder returns.</summary>
        public static void Build(Action build) => SceneManager.Build(SceneManager.Active, build);

        /// <summary>Makes a prefab: a GameObject that lives outside every scene, never awakes and is only instantiated.</summary>
        public static GameObject Prefab(string name, Action<GameObject> build = null)
        {
            var go = new GameObject(name, true);
            bool was = Loop.BuildingAsset;
            Loop.BuildingAsset = true;
            try { build?.Invoke(go); }
            finally { Loop.BuildingAsset = was; }
            return go;
        }

        /// <summary>Makes a UI GameObject whose transform is a RectTransform.</summary>
        public static GameObject UIObject(string name, Transform parent = null)
        {
            var go = new GameObject(name, false, true);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>Registers an asset for Resources.Load.</summary>
        public static void Asset(string path, UnityEngine.Object asset) => Resources.Assets[path] = asset;

        /// <summary>Sets a field as the inspector would, private ones included (also [field: SerializeField] properties).</summary>
        public static T Set<T>(T target, string field, object value)
        {
            FieldFor(target.GetType(), field).SetValue(target, value);
            return target;
        }
        public static TValue Get<TValue>(object target, string field) => (TValue)FieldFor(target.GetType(), field).GetValue(target);

        static FieldInfo FieldFor(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        ?? t.GetField($"<{name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            throw new MissingFieldException(type.Name, name);
        }

        /// <summary>Sends an engine message (Update, OnTriggerEnter, OnPointerClick...) to every component of a GameObject.</summary>
        public static void Send(GameObject target, string message, params object[] args)
        {
            foreach (var c in target._components.ToArray()) Loop.Message(c, message, args);
            Loop.Drain();
        }

        /// <summary>Wires a listener as the inspector does (a persistent listener).</summary>
        public static void AddPersistentListener(UnityEventBase unityEvent, Delegate call) => unityEvent._persistent.Add(call);
    }
}
