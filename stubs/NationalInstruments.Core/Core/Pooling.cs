// Stand-in for the outside framework's pooled buffers: byte arrays and string builders that go
// back to a pool when disposed, so that frequent short-lived buffers are reused.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading;

namespace NationalInstruments.Core
{
    /// <summary>A zeroed byte array of a given length, rented from a pool and returned on Dispose.</summary>
    [Serializable]
    public sealed class PooledByteArray : IDisposable
    {
        private const int MaxPooledLength = 1 << 20;
        private const int MaxPooledPerLength = 8;
        private static readonly ConcurrentDictionary<int, ConcurrentBag<byte[]>> _pool = new ConcurrentDictionary<int, ConcurrentBag<byte[]>>();
        private byte[] _bytes;

        /// <summary>Rents a zeroed array of exactly <paramref name="size"/> bytes.</summary>
        public PooledByteArray(int size)
        {
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }
            if (_pool.TryGetValue(size, out var bag) && bag.TryTake(out var bytes))
            {
                Array.Clear(bytes, 0, bytes.Length);
                _bytes = bytes;
            }
            else
            {
                _bytes = new byte[size];
            }
            Length = size;
        }

        /// <summary>Number of bytes.</summary>
        public int Length { get; }

        /// <summary>The array (exactly <see cref="Length"/> bytes); not to be used after Dispose.</summary>
        public byte[] GetBytes() => _bytes ?? throw new ObjectDisposedException(nameof(PooledByteArray));

        /// <summary>Returns the array to the pool; later calls do nothing.</summary>
        public void Dispose()
        {
            var bytes = Interlocked.Exchange(ref _bytes, null);
            if (bytes != null && bytes.Length > 0 && bytes.Length <= MaxPooledLength)
            {
                var bag = _pool.GetOrAdd(bytes.Length, _ => new ConcurrentBag<byte[]>());
                if (bag.Count < MaxPooledPerLength)
                {
                    bag.Add(bytes);
                }
            }
        }
    }

    /// <summary>A string builder rented from a pool and returned on Dispose.</summary>
    public sealed class PooledStringBuilder : IDisposable
    {
        private const int MaxPooledCapacity = 4096;
        private const int MaxPooled = 16;
        private static readonly ConcurrentBag<StringBuilder> _pool = new ConcurrentBag<StringBuilder>();
        private StringBuilder _builder;

        /// <summary>Rents a builder holding the initial text.</summary>
        public PooledStringBuilder(string initial)
        {
            if (!_pool.TryTake(out _builder))
            {
                _builder = new StringBuilder();
            }
            _builder.Append(initial);
        }

        /// <summary>Appends the number, formatted invariantly.</summary>
        public PooledStringBuilder Append(int value)
        {
            Builder.Append(value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        /// <summary>Appends the text.</summary>
        public PooledStringBuilder Append(string value)
        {
            Builder.Append(value);
            return this;
        }

        /// <summary>The text built so far.</summary>
        public override string ToString() => Builder.ToString();

        /// <summary>Returns the builder to the pool; later calls do nothing.</summary>
        public void Dispose()
        {
            var builder = Interlocked.Exchange(ref _builder, null);
            if (builder != null && builder.Capacity <= MaxPooledCapacity && _pool.Count < MaxPooled)
            {
                builder.Clear();
                _pool.Add(builder);
            }
        }

        private StringBuilder Builder => _builder ?? throw new ObjectDisposedException(nameof(PooledStringBuilder));
    }
}
