// Stand-in for the outside framework's disposal helpers.
using System;
using System.Threading;

namespace NationalInstruments.Core
{
    /// <summary>Base of objects that release managed resources once, on Dispose.</summary>
    public abstract class Disposable : IDisposable
    {
        private int _disposed;

        /// <summary>Releases the resources; later calls do nothing.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                DisposeManagedResources();
            }
        }

        /// <summary>Releases managed resources; called once, by the first Dispose.</summary>
        protected virtual void DisposeManagedResources()
        {
        }

        /// <summary>Throws <see cref="ObjectDisposedException"/> once disposed.</summary>
        protected void ThrowIfDisposed()
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }

    /// <summary>Runs an action when disposed, once.</summary>
    public sealed class DisposeAction : IDisposable
    {
        private Action _action;

        /// <summary>Creates the object for the action.</summary>
        public DisposeAction(Action action)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        /// <summary>Runs the action the first time; later calls do nothing.</summary>
        public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
    }
}
