// Stand-in for UnityEngine.SceneManagement: scenes are registered by the host by name with a method that builds
// their objects (scene files are not written); loading unloads the active scene's objects (DontDestroyOnLoad
// ones stay), builds the new one and raises sceneLoaded. Async operations advance over frames.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int _nextHandle;
        public readonly int handle = ++_nextHandle;
        public string name;
        public int buildIndex = -1;
        public bool isLoaded;
        public static SceneData DontDestroy = new SceneData { name = "DontDestroyOnLoad", isLoaded = true };
    }

    public struct Scene
    {
        internal readonly SceneData _data;
        internal Scene(SceneData data) { _data = data; }
        public string name => _data?.name;
        public bool isLoaded => _data != null && _data.isLoaded;
        public int buildIndex => _data?.buildIndex ?? -1;
        public int handle => _data?.handle ?? 0;
        public bool IsValid() => _data != null;
        public static bool operator ==(Scene a, Scene b) => a._data == b._data;
        public static bool operator !=(Scene a, Scene b) => a._data != b._data;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => _data?.handle ?? 0;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, (Action build, int index)> Registered = new();
        internal static readonly List<SceneData> Loaded = new();
        internal static readonly List<AsyncOperation> Operations = new();
        internal static SceneData Active;
        static readonly List<(string name, LoadSceneMode mode)> _pending = new();

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;

        internal static bool IsRegistered(string name) => name != null && Registered.ContainsKey(name);

        internal static void Reset()
        {
            Registered.Clear();
            Loaded.Clear();
            Operations.Clear();
            _pending.Clear();
            sceneLoaded = null;
            sceneUnloaded = null;
            Active = new SceneData { name = "Untitled", isLoaded = true };
            Loaded.Add(Active);
            SceneData.DontDestroy = new SceneData { name = "DontDestroyOnLoad", isLoaded = true };
        }

        public static Scene GetActiveScene() => new Scene(Active);
        public static Scene GetSceneByName(string name) => new Scene(Loaded.FirstOrDefault(s => s.name == name));
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            Active = scene._data;
            return true;
        }
        public static Scene CreateScene(string sceneName)
        {
            var data = new SceneData { name = sceneName, isLoaded = true };
            Loaded.Add(data);
            return new Scene(data);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!IsRegistered(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            _pending.Add((sceneName, mode));
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!IsRegistered(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            return new AsyncOperation(op =>
            {
                // Progress rises by a fixed 0.45 per Tick and holds at 0.9 after two frames until
                // allowSceneActivation is set; in Unity it follows the actual loading.
                if (op.progress < 0.9f) { op.progress = Math.Min(0.9f, op.progress + 0.45f); return false; }
                if (!op.allowSceneActivation) return false;
                Load(sceneName, mode);
                return true;
            });
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // Nothing here stops the last loaded scene from being unloaded; Unity refuses to
            // unload the last loaded scene.
            if (!scene.isLoaded) return null;
            var data = scene._data;
            return new AsyncOperation(op => { Unload(data); return true; });
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        internal static void Tick()
        {
            foreach (var (name, mode) in _pending.ToArray()) { _pending.RemoveAt(0); Load(name, mode); }
            foreach (var op in Operations.ToArray())
            {
                if (op.isDone) { Operations.Remove(op); continue; }
                if (op._tick(op)) { Operations.Remove(op); op.Finish(); }
            }
        }

        internal static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in Loaded.ToArray()) Unload(s);
            var data = new SceneData { name = name, isLoaded = true, buildIndex = Registered[name].index };
            Loaded.Add(data);
            if (mode == LoadSceneMode.Single || Active == null) Active = data;
            Build(data, Registered[name].build);
            sceneLoaded?.Invoke(new Scene(data), mode);
        }

        internal static void Build(SceneData scene, Action build)
        {
            var previous = Loop.BuildingScene;
            Loop.BuildingScene = scene;
            Loop.BeginBuild();
            try { build(); }
            catch (Exception e) { Loop.Report(e); }
            finally
            {
                Loop.BuildingScene = previous;
                Loop.EndBuild();
            }
        }

        internal static void Unload(SceneData data)
        {
            if (!data.isLoaded) return;
            foreach (var go in Loop.LiveGameObjects().Where(g => g._transform._parent == null && g._scene == data).ToArray())
                Loop.DestroyNow(go);
            data.isLoaded = false;
            Loaded.Remove(data);
            if (Active == data) Active = Loaded.FirstOrDefault();
            sceneUnloaded?.Invoke(new Scene(data));
        }
    }
}
