// Stand-in for UnityEngine's static services: Time (virtual, per frame), Debug (to the console), Application,
// Resources (assets the host registers by path), Screen, AsyncOperation and Awaitable (frame-counted waits).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static partial class Time
    {
        /// <summary>
        /// Each frame advances by this fixed Step (1/60 s by default) of virtual time, so deltaTime
        /// is Step times timeScale, unlike Unity, where deltaTime is the measured duration of the
        /// previous frame.
        /// </summary>
        internal static float Step = 1f / 60f;
        static double _time, _unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static float unscaledDeltaTime => Step;
        public static float deltaTime => Step * timeScale;
        public static float time => (float)_time;
        public static double timeAsDouble => _time;
        public static float unscaledTime => (float)_unscaledTime;
        internal static double unscaledTimeAsDouble => _unscaledTime;
        public static int frameCount { get; private set; }
        internal static void Advance()
        {
            frameCount++;
            _time += deltaTime;
            _unscaledTime += unscaledDeltaTime;
        }
        internal static void Reset() { _time = _unscaledTime = 0; frameCount = 0; timeScale = 1f; Step = 1f / 60f; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        internal static readonly List<(LogType type, string message)> History = new();
        /// <summary>
        /// Always true in this stub; Unity returns true only in the Editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => true;
        static void Write(LogType type, object message, string stack = "")
        {
            string text = message?.ToString() ?? "Null";
            if (stack == "") stack = new System.Diagnostics.StackTrace(2).ToString(); // the caller's stack, as Unity gives scripts' logs
            History.Add((type, text));
            if (StandIn.Engine.EchoLogs) Console.WriteLine($"[{type}] {text}");
            Application.Raise(text, stack, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here, as in the other context overloads; Unity uses it to
        /// link the console entry to that object in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        internal static void Raise(string condition, string stack, LogType type)
        {
            logMessageReceived?.Invoke(condition, stack, type);
            logMessageReceivedThreaded?.Invoke(condition, stack, type);
        }
        internal static void ResetEvents() { logMessageReceived = null; logMessageReceivedThreaded = null; }
        /// <summary>
        /// Defaults to 1.0 unless the host sets it; Unity reads the version from the project's
        /// Player Settings.
        /// </summary>
        public static string version { get; internal set; } = "1.0";
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.IsRegistered(levelName);
    }

    public static partial class Resources
    {
        internal static readonly Dictionary<string, Object> Assets = new();
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var a) ? a as T : null;
        public static Object Load(string path) => Assets.TryGetValue(path, out var a) ? a : null;
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string prefix = path.TrimEnd('/') + "/";
            return Assets.Where(kv => kv.Key == path || kv.Key.StartsWith(prefix)).Select(kv => kv.Value).OfType<T>().ToArray();
        }
        /// <summary>
        /// Unloads nothing, and every registered asset stays in the registry, whereas Unity frees
        /// assets that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation(op => true);
    }

    public class AsyncOperation : YieldInstruction
    {
        internal readonly Func<AsyncOperation, bool> _tick;
        public AsyncOperation() : this(op => true) { }
        internal AsyncOperation(Func<AsyncOperation, bool> tick)
        {
            _tick = tick;
            SceneManagement.SceneManager.Operations.Add(this);
        }
        public float progress { get; internal set; }
        public bool isDone { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        internal void Finish()
        {
            progress = 1f;
            isDone = true;
            completed?.Invoke(this);
        }
    }

    public static class AsyncOperationAwaitableExtensions
    {
        public static TaskAwaiter GetAwaiter(this AsyncOperation op) =>
            (op.isDone ? Task.CompletedTask : Loop.Wait(() => op.isDone, CancellationToken.None)).GetAwaiter();
    }

    [AsyncMethodBuilder(typeof(AwaitableMethodBuilder))]
    public partial class Awaitable
    {
        internal Task _task;
        internal Awaitable(Task task) { _task = task; }
        public TaskAwaiter GetAwaiter() => _task.GetAwaiter();
        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default) =>
            new Awaitable(Loop.Wait(() => true, cancellationToken));
        public static Awaitable WaitForSecondsAsync(float seconds, CancellationToken cancellationToken = default)
        {
            double end = Time.timeAsDouble + seconds;
            return new Awaitable(Loop.Wait(() => Time.timeAsDouble >= end - 1e-5, cancellationToken));
        }
    }

    public struct AwaitableMethodBuilder
    {
        AsyncTaskMethodBuilder _builder;
        public static AwaitableMethodBuilder Create() => new AwaitableMethodBuilder { _builder = AsyncTaskMethodBuilder.Create() };
        public Awaitable Task => new Awaitable(_builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult() => _builder.SetResult();
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
