// Stand-in for the outside framework's shared data wrapper: an array shared between UI and engine through locked views.
using System;
using System.Linq;
using System.Threading;

namespace NationalInstruments.DataValues
{
    /// <summary>A view of a wrapper's array taken for reading.</summary>
    public interface IReadLockedArrayView
    {
        /// <summary>The array.</summary>
        object Value { get; }
    }

    /// <summary>A view of a wrapper's array taken for writing.</summary>
    public interface IWriteLockedArrayView
    {
        /// <summary>The array; its elements may be replaced while the view is held.</summary>
        Array Value { get; }

        /// <summary>The wrapper the view belongs to.</summary>
        NativeDataWrapper Parent { get; }
    }

    /// <summary>Write access to a wrapper's data, held until disposed.</summary>
    public interface IWriteLockedDataView : IDisposable
    {
    }

    /// <summary>Wraps an array so that one writer at a time can change it.</summary>
    public class NativeDataWrapper
    {
        private readonly Array _array;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        internal NativeDataWrapper(Array array)
        {
            _array = array ?? throw new ArgumentNullException(nameof(array));
        }

        /// <summary>A new wrapper of the same array (telling holders of this one that the data changed).</summary>
        public NativeDataWrapper CreateShallowCopy() => new NativeDataWrapper(_array);

        /// <summary>
        /// Takes write access, waiting at most timeout; false when another holder keeps it. The view
        /// (also an <see cref="IWriteLockedArrayView"/> and an <see cref="IReadLockedArrayView"/>)
        /// gives the access back when disposed.
        /// </summary>
        public bool TryGetWriteLockedDataView(TimeSpan timeout, out IWriteLockedDataView dataView)
        {
            if (_writeLock.Wait(timeout))
            {
                dataView = new WriteLockedView(this);
                return true;
            }
            dataView = null;
            return false;
        }

        private sealed class WriteLockedView : IWriteLockedDataView, IWriteLockedArrayView, IReadLockedArrayView
        {
            private NativeDataWrapper _parent;

            public WriteLockedView(NativeDataWrapper parent)
            {
                _parent = parent;
            }

            public Array Value => Parent._array;

            object IReadLockedArrayView.Value => Value;

            public NativeDataWrapper Parent => _parent ?? throw new ObjectDisposedException(nameof(IWriteLockedDataView));

            public void Dispose()
            {
                var parent = Interlocked.Exchange(ref _parent, null);
                parent?._writeLock.Release();
            }
        }
    }

    /// <summary>Makes and opens wrappers of arrays.</summary>
    public static class NativeDataWrapperArrayHelper
    {
        /// <summary>A wrapper of the array; null for no array.</summary>
        public static NativeDataWrapper Create(Array array) => array == null ? null : new NativeDataWrapper(array);

        /// <summary>The first element of the viewed array; null for no view or an empty array.</summary>
        public static object UnwrapSingleItem(IReadLockedArrayView view) => FirstItem(view?.Value as Array);

        /// <summary>The first element of the viewed array; null for no view or an empty array.</summary>
        public static object UnwrapSingleItem(IWriteLockedArrayView view) => FirstItem(view?.Value);

        private static object FirstItem(Array array) => array == null || array.Length == 0 ? null : array.Cast<object>().First();
    }

    /// <summary>
    /// Whether data wrappers are used for arrays and waveforms. Both are off unless the AppContext
    /// switches "NationalInstruments.DataValues.NativeDataWrapper.EnableArrays" / ".EnableWaveforms" are set.
    /// </summary>
    public static class NativeDataWrapperFeatureToggle
    {
        /// <summary>Whether arrays travel in data wrappers.</summary>
        public static bool EnableArrays => IsOn("NationalInstruments.DataValues.NativeDataWrapper.EnableArrays");

        /// <summary>Whether waveforms travel in data wrappers.</summary>
        public static bool EnableWaveforms => IsOn("NationalInstruments.DataValues.NativeDataWrapper.EnableWaveforms");

        private static bool IsOn(string switchName) => AppContext.TryGetSwitch(switchName, out bool isEnabled) && isEnabled;
    }

    /// <summary>The copy-on-write mode of data wrappers.</summary>
    public static class NativeDataWrapperHelper
    {
        private static int _copyOnWriteScopes;

        /// <summary>Turns copy-on-write mode on until the result is disposed (scopes nest).</summary>
        public static IDisposable AllowCopyOnWrite()
        {
            Interlocked.Increment(ref _copyOnWriteScopes);
            return new Scope();
        }

        /// <summary>Whether copy-on-write mode is on.</summary>
        public static bool IsCopyOnWriteActive() => Volatile.Read(ref _copyOnWriteScopes) > 0;

        private sealed class Scope : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                {
                    Interlocked.Decrement(ref _copyOnWriteScopes);
                }
            }
        }
    }
}
