// Stand-in for the outside execution framework's periodic updates: registered listeners are
// updated on the UI dispatcher about ten times a second while any are registered.
using System;
using System.Collections.Generic;
using System.Threading;
using NationalInstruments.Core;

namespace NationalInstruments.ExecutionFramework
{
    /// <summary>The occasion of an update.</summary>
    public enum PeriodicUpdateCondition
    {
        /// <summary>Every periodic update: everything that changed is refreshed, observed or not.</summary>
        Always = 0,

        /// <summary>The update after a VI finished running: only observed data is refreshed.</summary>
        AfterEveryVIExecution = 1,
    }

    /// <summary>Something updated periodically.</summary>
    public interface IPeriodicUpdateListener
    {
        /// <summary>Refreshes for the given occasion.</summary>
        void Update(PeriodicUpdateCondition condition);
    }

    /// <summary>
    /// Updates registered listeners with <see cref="PeriodicUpdateCondition.Always"/> on the UI
    /// dispatcher, periodically, while any are registered. At most one update is queued at a time,
    /// so a dispatcher that is not pumped collects no backlog.
    /// </summary>
    public static class DispatcherPeriodicUpdateManager
    {
        private const int IntervalMilliseconds = 100;
        private static readonly object _lock = new object();
        private static readonly List<IPeriodicUpdateListener> _listeners = new List<IPeriodicUpdateListener>();
        private static Timer _timer;
        private static PlatformDispatcher _dispatcher;
        private static int _updateQueued;

        /// <summary>Starts updating the listener; registering it again has no effect.</summary>
        public static void Register(IPeriodicUpdateListener listener)
        {
            if (listener == null)
            {
                throw new ArgumentNullException(nameof(listener));
            }
            lock (_lock)
            {
                if (!_listeners.Contains(listener))
                {
                    _listeners.Add(listener);
                }
                if (_timer == null)
                {
                    _dispatcher = PlatformDispatcher.UIDispatcher;
                    _timer = new Timer(OnTick, null, IntervalMilliseconds, IntervalMilliseconds);
                }
            }
        }

        /// <summary>Stops updating the listener; a listener that is not registered is ignored.</summary>
        public static void Unregister(IPeriodicUpdateListener listener)
        {
            lock (_lock)
            {
                _listeners.Remove(listener);
                if (_listeners.Count == 0 && _timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private static void OnTick(object state)
        {
            PlatformDispatcher dispatcher;
            lock (_lock)
            {
                dispatcher = _dispatcher;
                if (_timer == null || Interlocked.Exchange(ref _updateQueued, 1) != 0)
                {
                    return;
                }
            }
            dispatcher.BeginInvoke(PlatformDispatcher.AsyncOperationAlwaysValid, UpdateListeners, nameof(DispatcherPeriodicUpdateManager));
        }

        private static void UpdateListeners()
        {
            Volatile.Write(ref _updateQueued, 0);
            IPeriodicUpdateListener[] listeners;
            lock (_lock)
            {
                listeners = _listeners.ToArray();
            }
            foreach (var listener in listeners)
            {
                lock (_lock)
                {
                    if (!_listeners.Contains(listener))
                    {
                        continue;
                    }
                }
                try
                {
                    listener.Update(PeriodicUpdateCondition.Always);
                }
                catch (Exception e) when (ExceptionHelper.ShouldExceptionBeCaught(e))
                {
                    Log.ReportError(2216350721u, e, "A periodic update failed.");
                }
            }
        }
    }
}
