// Stand-in for the outside framework's prioritized task scheduling: every scheduler of a manager
// feeds one set of queues, one per priority, that a few thread-pool workers drain, higher
// priorities first.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Core
{
    /// <summary>A task scheduler that runs its tasks through its manager at its priority.</summary>
    public sealed class PrioritizedTaskScheduler : TaskScheduler
    {
        private readonly PrioritizedTaskSchedulerManager _manager;

        internal PrioritizedTaskScheduler(PrioritizedTaskSchedulerManager manager, AsyncTaskPriority priority, string name)
        {
            _manager = manager;
            Priority = priority;
            Name = name;
        }

        internal AsyncTaskPriority Priority { get; }

        internal string Name { get; }

        /// <inheritdoc />
        public override int MaximumConcurrencyLevel => _manager.MaximumConcurrencyLevel;

        /// <inheritdoc />
        public override string ToString() => Name + " (" + Priority + ")";

        internal bool Execute(Task task) => TryExecuteTask(task);

        /// <inheritdoc />
        protected override void QueueTask(Task task) => _manager.Enqueue(this, task);

        /// <inheritdoc />
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) =>
            _manager.TryExecuteInline(this, task, taskWasPreviouslyQueued);

        /// <inheritdoc />
        protected override IEnumerable<Task> GetScheduledTasks() => _manager.GetScheduledTasks(this);
    }

    /// <summary>
    /// Hands out prioritized schedulers and runs their tasks on at most one thread-pool worker per
    /// processor. Queued tasks of a higher <see cref="AsyncTaskPriority"/> (a higher value) run
    /// before those of a lower one; tasks of one priority run in the order they were queued.
    /// </summary>
    public sealed class PrioritizedTaskSchedulerManager
    {
        [ThreadStatic]
        private static PrioritizedTaskSchedulerManager _workerOf;

        private readonly object _lock = new object();
        private readonly SortedDictionary<AsyncTaskPriority, LinkedList<KeyValuePair<PrioritizedTaskScheduler, Task>>> _queues =
            new SortedDictionary<AsyncTaskPriority, LinkedList<KeyValuePair<PrioritizedTaskScheduler, Task>>>(
                Comparer<AsyncTaskPriority>.Create((a, b) => ((int)b).CompareTo((int)a)));
        private readonly ConcurrentDictionary<Tuple<AsyncTaskPriority, string>, PrioritizedTaskScheduler> _schedulers =
            new ConcurrentDictionary<Tuple<AsyncTaskPriority, string>, PrioritizedTaskScheduler>();
        private int _runningWorkers;

        private PrioritizedTaskSchedulerManager(int maximumConcurrencyLevel)
        {
            MaximumConcurrencyLevel = maximumConcurrencyLevel;
        }

        /// <summary>The process-wide manager.</summary>
        public static PrioritizedTaskSchedulerManager ActiveManager { get; } =
            new PrioritizedTaskSchedulerManager(Math.Max(2, Environment.ProcessorCount));

        internal int MaximumConcurrencyLevel { get; }

        /// <summary>The scheduler for the priority and name (the same one for the same pair).</summary>
        public PrioritizedTaskScheduler GetTaskScheduler(AsyncTaskPriority priority, string name) =>
            _schedulers.GetOrAdd(Tuple.Create(priority, name ?? string.Empty), key => new PrioritizedTaskScheduler(this, key.Item1, key.Item2));

        internal void Enqueue(PrioritizedTaskScheduler scheduler, Task task)
        {
            bool startWorker = false;
            lock (_lock)
            {
                if (!_queues.TryGetValue(scheduler.Priority, out var queue))
                {
                    queue = new LinkedList<KeyValuePair<PrioritizedTaskScheduler, Task>>();
                    _queues.Add(scheduler.Priority, queue);
                }
                queue.AddLast(new KeyValuePair<PrioritizedTaskScheduler, Task>(scheduler, task));
                if (_runningWorkers < MaximumConcurrencyLevel)
                {
                    _runningWorkers++;
                    startWorker = true;
                }
            }
            if (startWorker)
            {
                ThreadPool.UnsafeQueueUserWorkItem(_ => RunWorker(), null);
            }
        }

        internal bool TryExecuteInline(PrioritizedTaskScheduler scheduler, Task task, bool taskWasPreviouslyQueued)
        {
            // Only this manager's workers run tasks inline, so the concurrency limit holds.
            if (_workerOf != this)
            {
                return false;
            }
            if (taskWasPreviouslyQueued)
            {
                lock (_lock)
                {
                    if (!_queues.TryGetValue(scheduler.Priority, out var queue) || !Remove(queue, task))
                    {
                        return false;
                    }
                }
            }
            return scheduler.Execute(task);
        }

        internal IEnumerable<Task> GetScheduledTasks(PrioritizedTaskScheduler scheduler)
        {
            lock (_lock)
            {
                return _queues.Values.SelectMany(queue => queue).Where(item => item.Key == scheduler).Select(item => item.Value).ToArray();
            }
        }

        private static bool Remove(LinkedList<KeyValuePair<PrioritizedTaskScheduler, Task>> queue, Task task)
        {
            for (var node = queue.First; node != null; node = node.Next)
            {
                if (node.Value.Value == task)
                {
                    queue.Remove(node);
                    return true;
                }
            }
            return false;
        }

        private void RunWorker()
        {
            _workerOf = this;
            try
            {
                while (true)
                {
                    KeyValuePair<PrioritizedTaskScheduler, Task> item;
                    lock (_lock)
                    {
                        var queue = _queues.Values.FirstOrDefault(q => q.Count > 0);
                        if (queue == null)
                        {
                            _runningWorkers--;
                            return;
                        }
                        item = queue.First.Value;
                        queue.RemoveFirst();
                    }
                    item.Key.Execute(item.Value);
                }
            }
            finally
            {
                _workerOf = null;
            }
        }
    }
}
