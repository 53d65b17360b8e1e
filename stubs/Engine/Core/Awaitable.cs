// Stand-in for the Unity engine: Awaitable and Awaitable<T> (task-like types with their own builders).
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine
{
    // The shared state of an Awaitable: completion, result, continuations and the boxed state machine.
    internal sealed class AwaitablePromise
    {
        private readonly object gate = new object();
        private bool completed;
        private bool observed;
        private Exception error;
        private object result;
        private Action continuation;
        internal IAsyncStateMachine machine;

        internal bool IsCompleted
        {
            get
            {
                lock (gate)
                {
                    return completed;
                }
            }
        }

        internal void Complete(Exception e, object value)
        {
            Action next;
            lock (gate)
            {
                if (completed)
                {
                    return;
                }
                completed = true;
                error = e;
                result = value;
                next = continuation;
                continuation = null;
            }
            if (next != null)
            {
                next();
            }
            else if (e != null && e is not OperationCanceledException)
            {
                // Nobody awaits yet: log it a frame later unless it has been awaited by then.
                StandInPlayer.WaitForFrame(() => true, () =>
                {
                    if (!observed)
                    {
                        Debug.LogException(e);
                    }
                });
            }
        }

        internal void OnCompleted(Action next)
        {
            bool now;
            lock (gate)
            {
                observed = true;
                now = completed;
                if (!now)
                {
                    // Several continuations can wait on one instance in this stub, while Unity
                    // pools its Awaitable objects and supports only one await per instance.
                    continuation += next;
                }
            }
            if (now)
            {
                next();
            }
        }

        internal object GetResult()
        {
            lock (gate)
            {
                observed = true;
                if (!completed)
                {
                    throw new InvalidOperationException("The Awaitable has not completed.");
                }
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        internal Action MoveNextOf<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            machine ??= stateMachine;
            return machine.MoveNext;
        }
    }

    [AsyncMethodBuilder(typeof(Awaitable.AwaitableAsyncMethodBuilder))]
    public class Awaitable
    {
        internal readonly AwaitablePromise promise = new AwaitablePromise();

        public Awaiter GetAwaiter() => new Awaiter(this);

        /// <summary>Completes on the main thread in the next frame.</summary>
        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            var awaitable = new Awaitable();
            if (cancellationToken.IsCancellationRequested)
            {
                awaitable.promise.Complete(new OperationCanceledException(cancellationToken), null);
                return awaitable;
            }
            StandInPlayer.WaitForFrame(() => true, () => awaitable.promise.Complete(
                cancellationToken.IsCancellationRequested ? new OperationCanceledException(cancellationToken) : null, null));
            return awaitable;
        }

        // Completes on the main thread in the frame in which the operation is done.
        internal static Awaitable FromAsyncOperation(AsyncOperation op)
        {
            var awaitable = new Awaitable();
            if (op.isDone)
            {
                awaitable.promise.Complete(null, null);
                return awaitable;
            }
            StandInPlayer.WaitForFrame(() => op.isDone, () => awaitable.promise.Complete(null, null));
            return awaitable;
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Awaitable awaitable;

            internal Awaiter(Awaitable awaitable)
            {
                this.awaitable = awaitable;
            }

            public bool IsCompleted => awaitable.promise.IsCompleted;

            public void GetResult() => awaitable.promise.GetResult();

            public void OnCompleted(Action continuation) => awaitable.promise.OnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation) => awaitable.promise.OnCompleted(continuation);
        }

        public struct AwaitableAsyncMethodBuilder
        {
            private Awaitable task;

            public static AwaitableAsyncMethodBuilder Create() => new AwaitableAsyncMethodBuilder { task = new Awaitable() };

            public Awaitable Task => task;

            public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

            public void SetStateMachine(IAsyncStateMachine stateMachine)
            {
            }

            public void SetResult() => task.promise.Complete(null, null);

            public void SetException(Exception exception) => task.promise.Complete(exception, null);

            public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
                => awaiter.OnCompleted(task.promise.MoveNextOf(ref stateMachine));

            public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
                where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
                => awaiter.UnsafeOnCompleted(task.promise.MoveNextOf(ref stateMachine));
        }
    }

    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder<>))]
    public class Awaitable<T>
    {
        internal readonly AwaitablePromise promise = new AwaitablePromise();

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Awaitable<T> awaitable;

            internal Awaiter(Awaitable<T> awaitable)
            {
                this.awaitable = awaitable;
            }

            public bool IsCompleted => awaitable.promise.IsCompleted;

            public T GetResult() => (T)awaitable.promise.GetResult();

            public void OnCompleted(Action continuation) => awaitable.promise.OnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation) => awaitable.promise.OnCompleted(continuation);
        }
    }

    // The builder of async Awaitable<T> methods (C# wants it outside the generic type).
    public struct AwaitableAsyncMethodBuilder<T>
    {
        private Awaitable<T> task;

        public static AwaitableAsyncMethodBuilder<T> Create() => new AwaitableAsyncMethodBuilder<T> { task = new Awaitable<T>() };

        public Awaitable<T> Task => task;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult(T result) => task.promise.Complete(null, result);

        public void SetException(Exception exception) => task.promise.Complete(exception, null);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(task.promise.MoveNextOf(ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(task.promise.MoveNextOf(ref stateMachine));
    }

    public static class AsyncOperationAwaitableExtensions
    {
        public static Awaitable.Awaiter GetAwaiter(this AsyncOperation op) => Awaitable.FromAsyncOperation(op).GetAwaiter();
    }
}
