// Stand-in for Yarn Spinner's YarnTask / YarnTask<T> (Yarn.Unity): async return types that run on the engine
// stand-in's frame loop; Delay, WaitUntil and Yield count frames of virtual time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Yarn.Unity
{
    [AsyncMethodBuilder(typeof(YarnTaskMethodBuilder))]
    public readonly partial struct YarnTask
    {
        internal readonly Task _task;
        internal YarnTask(Task task) { _task = task; }
        internal Task Task => _task ?? Task.CompletedTask;
        public TaskAwaiter GetAwaiter() => Task.GetAwaiter();
        public bool IsCompleted() => Task.IsCompleted;

        public static YarnTask CompletedTask => default;
        public static YarnTask<T> FromResult<T>(T value) => new YarnTask<T>(System.Threading.Tasks.Task.FromResult(value));

        public static YarnTask Delay(int milliseconds, CancellationToken token = default) => Delay(TimeSpan.FromMilliseconds(milliseconds), token);
        public static YarnTask Delay(TimeSpan timeSpan, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return new YarnTask(System.Threading.Tasks.Task.FromCanceled(token));
            if (timeSpan <= TimeSpan.Zero) return CompletedTask;
            double end = Time.timeAsDouble + timeSpan.TotalSeconds;
            return new YarnTask(Loop.Wait(() => Time.timeAsDouble >= end - 1e-5, token));
        }
        public static YarnTask WaitUntil(Func<bool> predicate, CancellationToken token = default)
        {
            if (token.IsCancellationRequested) return new YarnTask(System.Threading.Tasks.Task.FromCanceled(token));
            if (predicate()) return CompletedTask;
            return new YarnTask(Loop.Wait(predicate, token));
        }
        public static YarnTask WaitUntilCanceled(CancellationToken token)
        {
            if (token.IsCancellationRequested) return CompletedTask;
            var source = new TaskCompletionSource<bool>();
            token.Register(() => source.TrySetResult(true));
            return new YarnTask(source.Task);
        }
        public static YarnTask Yield() => new YarnTask(Loop.Wait(() => true, default));
        public static YarnTask WhenAll(IEnumerable<YarnTask> tasks) => new YarnTask(System.Threading.Tasks.Task.WhenAll(tasks.Select(t => t.Task)));
        public static YarnTask WhenAll(params YarnTask[] tasks) => WhenAll((IEnumerable<YarnTask>)tasks);

        /// <summary>Runs the task without waiting for it; a failure other than cancellation is logged.</summary>
        public void Forget()
        {
            Task.ContinueWith(t =>
            {
                if (t.IsFaulted && t.Exception.InnerException is not OperationCanceledException) Loop.Report(t.Exception.InnerException);
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>Completes with true when the task was cancelled, false when it ran to completion.</summary>
        public YarnTask<bool> SuppressCancellationThrow()
        {
            async Task<bool> Run(Task task)
            {
                try { await task; return false; }
                catch (OperationCanceledException) { return true; }
            }
            return new YarnTask<bool>(Run(Task));
        }
    }

    [AsyncMethodBuilder(typeof(YarnTaskMethodBuilder<>))]
    public readonly partial struct YarnTask<T>
    {
        internal readonly Task<T> _task;
        internal YarnTask(Task<T> task) { _task = task; }
        internal Task<T> Task => _task ?? System.Threading.Tasks.Task.FromResult(default(T));
        public TaskAwaiter<T> GetAwaiter() => Task.GetAwaiter();
        public static YarnTask<T> FromResult(T value) => new YarnTask<T>(System.Threading.Tasks.Task.FromResult(value));
        public void Forget() => new YarnTask(Task).Forget();
        public static implicit operator YarnTask(YarnTask<T> task) => new YarnTask(task.Task);
    }

    public class YarnTaskCompletionSource
    {
        readonly TaskCompletionSource<bool> _source = new();
        public YarnTask Task => new YarnTask(_source.Task);
        public bool TrySetResult() => _source.TrySetResult(true);
        public bool TrySetCanceled() => _source.TrySetCanceled();
        public bool TrySetException(Exception exception) => _source.TrySetException(exception);
    }

    public class YarnTaskCompletionSource<T>
    {
        readonly TaskCompletionSource<T> _source = new();
        public YarnTask<T> Task => new YarnTask<T>(_source.Task);
        public bool TrySetResult(T value) => _source.TrySetResult(value);
        public bool TrySetCanceled() => _source.TrySetCanceled();
        public bool TrySetException(Exception exception) => _source.TrySetException(exception);
    }

    public struct YarnTaskMethodBuilder
    {
        AsyncTaskMethodBuilder _builder;
        public static YarnTaskMethodBuilder Create() => new YarnTaskMethodBuilder { _builder = AsyncTaskMethodBuilder.Create() };
        public YarnTask Task => new YarnTask(_builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult() => _builder.SetResult();
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct YarnTaskMethodBuilder<T>
    {
        AsyncTaskMethodBuilder<T> _builder;
        public static YarnTaskMethodBuilder<T> Create() => new YarnTaskMethodBuilder<T> { _builder = AsyncTaskMethodBuilder<T>.Create() };
        public YarnTask<T> Task => new YarnTask<T>(_builder.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => _builder.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => _builder.SetStateMachine(stateMachine);
        public void SetResult(T result) => _builder.SetResult(result);
        public void SetException(Exception exception) => _builder.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }
}
