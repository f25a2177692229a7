// Stand-in for the outside framework's history buffers (chart histories): bounded ring buffers keeping the newest entries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.DataValues
{
    /// <summary>A bounded history of entries.</summary>
    public interface IHistoryBuffer
    {
        /// <summary>The most entries kept.</summary>
        int Capacity { get; }

        /// <summary>The entries kept now.</summary>
        int Count { get; }
    }

    /// <summary>A bounded history of values, enumerated oldest first.</summary>
    public interface IHistoryBuffer<T> : IHistoryBuffer, IEnumerable<T>
    {
    }

    /// <summary>A bounded history of rows of values.</summary>
    public interface I2DHistoryBuffer : IHistoryBuffer
    {
    }

    /// <summary>A bounded history of rows of values, row 0 the oldest.</summary>
    public interface I2DHistoryBuffer<T> : I2DHistoryBuffer
    {
        /// <summary>The number of values in each row.</summary>
        int Width { get; }

        /// <summary>A value of a kept row.</summary>
        T this[int row, int column] { get; }
    }

    /// <summary>A ring buffer of the newest values.</summary>
    public class HistoryBuffer<T> : IHistoryBuffer<T>
    {
        private readonly object _lock = new object();
        private readonly T[] _items;
        private int _start;
        private int _count;

        /// <summary>Makes an empty buffer keeping at most capacity values.</summary>
        public HistoryBuffer(int capacity)
        {
            if (capacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            _items = new T[capacity];
        }

        /// <inheritdoc />
        public int Capacity => _items.Length;

        /// <inheritdoc />
        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _count;
                }
            }
        }

        /// <summary>Appends the first count values of data (all of them when data is shorter), dropping the oldest values beyond the capacity.</summary>
        public void Append(T[] data, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            int n = Math.Max(0, Math.Min(count, data.Length));
            lock (_lock)
            {
                for (int i = Math.Max(0, n - Capacity); i < n; i++)
                {
                    if (_count < Capacity)
                    {
                        _items[(_start + _count++) % Capacity] = data[i];
                    }
                    else
                    {
                        _items[_start] = data[i];
                        _start = (_start + 1) % Capacity;
                    }
                }
            }
        }

        /// <inheritdoc />
        public IEnumerator<T> GetEnumerator()
        {
            T[] snapshot;
            lock (_lock)
            {
                snapshot = Enumerable.Range(0, _count).Select(i => _items[(_start + i) % Capacity]).ToArray();
            }
            return ((IEnumerable<T>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A ring buffer of the newest rows; all rows have the same width.</summary>
    public class HistoryBuffer2D<T> : I2DHistoryBuffer<T>
    {
        private readonly object _lock = new object();
        private readonly T[][] _rows;
        private int _start;
        private int _count;
        private int _width;

        /// <summary>Makes an empty buffer keeping at most capacity rows.</summary>
        public HistoryBuffer2D(int capacity)
        {
            if (capacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            _rows = new T[capacity][];
        }

        /// <inheritdoc />
        public int Capacity => _rows.Length;

        /// <inheritdoc />
        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _count;
                }
            }
        }

        /// <inheritdoc />
        public int Width
        {
            get
            {
                lock (_lock)
                {
                    return _width;
                }
            }
        }

        /// <inheritdoc />
        public T this[int row, int column]
        {
            get
            {
                lock (_lock)
                {
                    if (row < 0 || row >= _count)
                    {
                        throw new ArgumentOutOfRangeException(nameof(row));
                    }
                    if (column < 0 || column >= _width)
                    {
                        throw new ArgumentOutOfRangeException(nameof(column));
                    }
                    return _rows[(_start + row) % Capacity][column];
                }
            }
        }

        /// <summary>Appends the first count rows of data (all of them when data has fewer).</summary>
        public void Append(T[,] data, int count)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            int n = Math.Max(0, Math.Min(count, data.GetLength(0)));
            int width = data.GetLength(1);
            AppendRows(Enumerable.Range(0, n).Select(r => Enumerable.Range(0, width).Select(c => data[r, c]).ToArray()).ToList());
        }

        /// <summary>
        /// Appends the first count records of data (all of them when data is shorter), one row per
        /// record: a record that is a cluster makes a row of its fields, any other a row of one value.
        /// </summary>
        public void Append(int count, T[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            int n = Math.Max(0, Math.Min(count, data.Length));
            AppendRows(data.Take(n).Select(record => record is ICluster cluster ? cluster.Cast<T>().ToArray() : new[] { record }).ToList());
        }

        /// <summary>Appends rows, dropping the oldest beyond the capacity; rows of another width than the kept ones replace them all.</summary>
        private void AppendRows(IList<T[]> rows)
        {
            if (rows.Count == 0)
            {
                return;
            }
            lock (_lock)
            {
                foreach (var row in rows.Skip(Math.Max(0, rows.Count - Capacity)))
                {
                    if (row.Length != _width)
                    {
                        Array.Clear(_rows, 0, _rows.Length);
                        _start = 0;
                        _count = 0;
                        _width = row.Length;
                    }
                    if (_count < Capacity)
                    {
                        _rows[(_start + _count++) % Capacity] = row;
                    }
                    else
                    {
                        _rows[_start] = row;
                        _start = (_start + 1) % Capacity;
                    }
                }
            }
        }
    }
}
