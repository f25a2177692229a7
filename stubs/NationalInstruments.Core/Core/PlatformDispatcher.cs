// Stand-in for the outside framework's UI-dispatcher abstraction. Each thread gets its own
// dispatcher with a queue of work; work sent from another thread runs on the owning thread when
// that thread pumps its queue (PushFrame), the way a UI thread's message loop runs it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace NationalInstruments.Core
{
    /// <summary>Says whether queued work is still wanted when its turn comes.</summary>
    public delegate bool CheckAsyncOperationValid();

    /// <summary>Priority of dispatched work.</summary>
    public enum PlatformDispatcherPriority
    {
        /// <summary>Ordinary work.</summary>
        Normal,
    }

    /// <summary>Priority of scheduled tasks.</summary>
    public enum AsyncTaskPriority
    {
        /// <summary>Ordinary work.</summary>
        Normal,

        /// <summary>Urgent work.</summary>
        High,
    }

    /// <summary>Runs work on the thread that owns the dispatcher.</summary>
    public abstract class PlatformDispatcher
    {
        [ThreadStatic]
        private static ThreadDispatcher _current;
        private static PlatformDispatcher _uiDispatcher;

        /// <summary>The dispatcher of the calling thread, created on first use.</summary>
        public static PlatformDispatcher Current
        {
            get
            {
                if (_current == null)
                {
                    _current = new ThreadDispatcher();
                    Interlocked.CompareExchange(ref _uiDispatcher, _current, null);
                }
                return _current;
            }
        }

        /// <summary>The dispatcher of the host's UI thread: the first thread that asked for one.</summary>
        public static PlatformDispatcher UIDispatcher => _uiDispatcher ?? Current;

        /// <summary>A validity check that always passes.</summary>
        public static bool AsyncOperationAlwaysValid() => true;

        /// <summary>Managed id of the owning thread.</summary>
        public abstract int ManagedThreadId { get; }

        /// <summary>Whether the caller is on the owning thread.</summary>
        public abstract bool CheckAccess();

        /// <summary>Queues work and returns at once.</summary>
        public abstract void BeginInvoke(PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "");

        /// <summary>Queues work and returns at once.</summary>
        public void BeginInvoke(CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "") =>
            BeginInvoke(PlatformDispatcherPriority.Normal, isValid, action, description);

        /// <summary>Queues work and returns at once.</summary>
        public void BeginInvoke(AsyncTaskPriority priority, CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "") =>
            BeginInvoke(PlatformDispatcherPriority.Normal, isValid, action, description);

        /// <summary>Queues work; the task ends when it has run.</summary>
        public abstract Task InvokeAsync(PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid, Action action, CancellationToken cancellationToken, [CallerMemberName] string description = "");

        /// <summary>Queues work; the task ends with its result.</summary>
        public abstract Task<T> InvokeAsync<T>(PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid, Func<T> func, CancellationToken cancellationToken, [CallerMemberName] string description = "");

        /// <summary>Runs work on the owning thread and waits for it.</summary>
        public abstract void Invoke(Action action, [CallerMemberName] string description = "");

        /// <summary>Runs work on the owning thread and waits for it.</summary>
        public abstract void Invoke(PlatformDispatcherPriority priority, Action action, [CallerMemberName] string description = "");

        /// <summary>Calls a delegate on the owning thread and returns its result.</summary>
        public abstract object Invoke(CheckAsyncOperationValid isValid, Delegate method, params object[] args);

        /// <summary>Runs work at once when on the owning thread, else queues it.</summary>
        public abstract void BeginInvokeIfNecessary(CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "");

        /// <summary>Runs work at once when on the owning thread, else queues it.</summary>
        public abstract void BeginInvokeIfNecessary(PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "");

        /// <summary>Runs work at once when on the owning thread, else queues it.</summary>
        public abstract void BeginInvokeIfNecessary(AsyncTaskPriority priority, CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "");

        /// <summary>Runs work at once when on the owning thread, else on it, waiting.</summary>
        public abstract void InvokeIfNecessary(CheckAsyncOperationValid isValid, Action action, [CallerMemberName] string description = "");

        /// <summary>Calls a delegate at once when on the owning thread, else on it, waiting.</summary>
        public abstract object InvokeIfNecessary(CheckAsyncOperationValid isValid, Delegate method, params object[] args);

        /// <summary>Runs work at once when on the owning thread, else on it, waiting.</summary>
        public abstract void InvokeIfNecessary(PlatformDispatcherPriority priority, Action action, [CallerMemberName] string description = "");

        /// <summary>Runs queued work on the calling (owning) thread until the frame stops.</summary>
        public abstract void PushFrame(DispatcherFrame frame);

        /// <summary>The dispatcher of one thread.</summary>
        private sealed class ThreadDispatcher : PlatformDispatcher
        {
            private readonly Queue<Action> _queue = new Queue<Action>();
            private readonly int _threadId = Thread.CurrentThread.ManagedThreadId;

            public override int ManagedThreadId => _threadId;

            public override bool CheckAccess() => Thread.CurrentThread.ManagedThreadId == _threadId;

            public override void BeginInvoke(PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid, Action action, string description = "") =>
                Enqueue(() =>
                {
                    if (isValid())
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception e) when (ExceptionHelper.ShouldExceptionBeCaught(e))
                        {
                            Log.ReportError(0u, e, description);
                        }
                    }
                });

            public override Task InvokeAsync(PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid, Action action, CancellationToken cancellationToken, string description = "") =>
                InvokeAsync(priority, isValid, () => { action(); return true; }, cancellationToken, description);

            public override Task<T> InvokeAsync<T>(PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid, Func<T> func, CancellationToken cancellationToken, string description = "")
            {
                var completion = new TaskCompletionSource<T>();
                Enqueue(() =>
                {
                    if (cancellationToken.IsCancellationRequested || !isValid())
                    {
                        completion.TrySetCanceled();
                        return;
                    }
                    try
                    {
                        completion.TrySetResult(func());
                    }
                    catch (Exception e)
                    {
                        completion.TrySetException(e);
                    }
                });
                return completion.Task;
            }

            public override void Invoke(Action action, string description = "") => Run(action);

            public override void Invoke(PlatformDispatcherPriority priority, Action action, string description = "") => Run(action);

            public override object Invoke(CheckAsyncOperationValid isValid, Delegate method, params object[] args)
            {
                object result = null;
                Run(() => { if (isValid()) { result = method.DynamicInvoke(args); } });
                return result;
            }

            public override void BeginInvokeIfNecessary(CheckAsyncOperationValid isValid, Action action, string description = "") =>
                BeginInvokeIfNecessary(PlatformDispatcherPriority.Normal, isValid, action, description);

            public override void BeginInvokeIfNecessary(PlatformDispatcherPriority priority, CheckAsyncOperationValid isValid, Action action, string description = "")
            {
                if (CheckAccess())
                {
                    action();
                }
                else
                {
                    BeginInvoke(priority, isValid, action, description);
                }
            }

            public override void BeginInvokeIfNecessary(AsyncTaskPriority priority, CheckAsyncOperationValid isValid, Action action, string description = "") =>
                BeginInvokeIfNecessary(PlatformDispatcherPriority.Normal, isValid, action, description);

            public override void InvokeIfNecessary(CheckAsyncOperationValid isValid, Action action, string description = "") =>
                Run(() => { if (isValid()) { action(); } });

            public override object InvokeIfNecessary(CheckAsyncOperationValid isValid, Delegate method, params object[] args) =>
                Invoke(isValid, method, args);

            public override void InvokeIfNecessary(PlatformDispatcherPriority priority, Action action, string description = "") => Run(action);

            public override void PushFrame(DispatcherFrame frame)
            {
                while (true)
                {
                    Action next;
                    lock (_queue)
                    {
                        while (_queue.Count == 0)
                        {
                            if (!frame.Continue)
                            {
                                return;
                            }
                            // The frame may be stopped from another thread, which does not pulse.
                            Monitor.Wait(_queue, 10);
                        }
                        next = _queue.Dequeue();
                    }
                    next();
                }
            }

            /// <summary>Runs the action on the owning thread, at once when already there, and rethrows what it throws.</summary>
            private void Run(Action action)
            {
                if (CheckAccess())
                {
                    action();
                    return;
                }
                Exception failure = null;
                using (var done = new ManualResetEventSlim(false))
                {
                    Enqueue(() =>
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception e)
                        {
                            failure = e;
                        }
                        done.Set();
                    });
                    done.Wait();
                }
                if (failure != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                }
            }

            private void Enqueue(Action action)
            {
                lock (_queue)
                {
                    _queue.Enqueue(action);
                    Monitor.PulseAll(_queue);
                }
            }
        }
    }
}
