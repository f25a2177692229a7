// Stand-in for the outside framework's cluster data values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.DataValues
{
    /// <summary>A value that can make a copy of itself sharing no mutable state.</summary>
    public interface IDeepCopyData
    {
        /// <summary>A deep copy of this value.</summary>
        object DeepCopy();
    }

    /// <summary>A cluster value: ordered, named fields.</summary>
    public interface ICluster : IEnumerable<object>, IDeepCopyData
    {
        /// <summary>The field names, in order.</summary>
        IList<string> Names { get; }

        /// <summary>The number of fields.</summary>
        int Count { get; }

        /// <summary>The value of a field.</summary>
        object this[int index] { get; set; }
    }

    /// <summary>A cluster whose field names and values are given when it is made.</summary>
    public class DynamicCluster : ICluster, IEquatable<DynamicCluster>
    {
        private readonly string[] _names;
        private readonly object[] _values;

        /// <summary>Makes the cluster from its field names and values (both copied; same length).</summary>
        public DynamicCluster(string[] names, object[] values)
        {
            if (names == null)
            {
                throw new ArgumentNullException(nameof(names));
            }
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }
            if (names.Length != values.Length)
            {
                throw new ArgumentException("A cluster needs one name per value.", nameof(names));
            }
            _names = (string[])names.Clone();
            _values = (object[])values.Clone();
        }

        /// <inheritdoc />
        public IList<string> Names => Array.AsReadOnly(_names);

        /// <inheritdoc />
        public int Count => _values.Length;

        /// <inheritdoc />
        public object this[int index]
        {
            get => _values[index];
            set => _values[index] = value;
        }

        /// <inheritdoc />
        public IEnumerator<object> GetEnumerator() => ((IEnumerable<object>)_values).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <inheritdoc />
        public object DeepCopy() => new DynamicCluster(_names, _values.Select(DataCopyHelper.DeepCopy).ToArray());

        /// <inheritdoc />
        public bool Equals(DynamicCluster other) =>
            !ReferenceEquals(other, null) && _names.SequenceEqual(other._names) && DataValueEquality.AreEquivalent(this, other);

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as DynamicCluster);

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 0;
                foreach (var name in _names)
                {
                    hash = (hash * 397) ^ (name?.GetHashCode() ?? 0);
                }
                return hash ^ _values.Length;
            }
        }

        /// <inheritdoc />
        public override string ToString() => this.GetStringRepresentation();
    }

    /// <summary>A one-dimensional array of clusters, each with its own values.</summary>
    public class ClusterFieldCollection : IReadOnlyList<ICluster>, IDeepCopyData, IEquatable<ClusterFieldCollection>
    {
        private readonly ICluster[] _clusters;

        /// <summary>Makes the collection with the given number of (null) clusters.</summary>
        public ClusterFieldCollection(int length)
        {
            _clusters = new ICluster[length];
        }

        /// <summary>The number of clusters.</summary>
        public int Count => _clusters.Length;

        /// <summary>A cluster of the collection.</summary>
        public ICluster this[int index]
        {
            get => _clusters[index];
            set => _clusters[index] = value;
        }

        /// <inheritdoc />
        public IEnumerator<ICluster> GetEnumerator() => ((IEnumerable<ICluster>)_clusters).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <inheritdoc />
        public object DeepCopy()
        {
            var copy = new ClusterFieldCollection(_clusters.Length);
            for (int i = 0; i < _clusters.Length; i++)
            {
                copy._clusters[i] = (ICluster)_clusters[i]?.DeepCopy();
            }
            return copy;
        }

        /// <inheritdoc />
        public bool Equals(ClusterFieldCollection other) =>
            !ReferenceEquals(other, null) && _clusters.Length == other._clusters.Length
            && _clusters.Zip(other._clusters, DataValueEquality.AreEquivalent).All(same => same);

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as ClusterFieldCollection);

        /// <inheritdoc />
        public override int GetHashCode() => _clusters.Length;
    }

    /// <summary>Helpers on clusters.</summary>
    public static class ClusterExtensions
    {
        /// <summary>The cluster as text: its fields as "name: value" in braces (values only when the names do not match the fields).</summary>
        public static string GetStringRepresentation(this ICluster cluster)
        {
            if (cluster == null)
            {
                throw new ArgumentNullException(nameof(cluster));
            }
            var names = cluster.Names;
            bool withNames = names != null && names.Count == cluster.Count;
            var fields = cluster.Select((value, i) => (withNames ? names[i] + ": " : string.Empty) + DataDisplayHelper.Format(value));
            return "{" + string.Join(", ", fields) + "}";
        }
    }
}
