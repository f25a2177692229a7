using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.DataInfrastructure;
using NationalInstruments.DataInfrastructure.Descriptors;
using NationalInstruments.DataValues;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// A ICluster that stores an array of values and a NativeDataType for its type. 
    /// This is to serve as an intermediary until Shared.DataValues supports a dynamic DataValueInfo
    /// and, hence, dynamic clusters and their type definitions. Until that time, this is the C# representation
    /// of LabVIEW clusters.
    /// </summary>
    [DataTypeDescriptor(typeof(ClusterDescriptor<>))]
    internal sealed class NativeCluster : ICluster, IEquatable<NativeCluster>
    {
        /// <summary>
        /// Every field starts as null until set through the indexer.
        /// </summary>
        internal NativeCluster(NativeDataType nativeDataType, int fieldCount)
        {
            _nativeDataType = nativeDataType;
            _values = new object[fieldCount];
        }

        public IList<string> Names
        {
            // Names are looked up from the type on each access instead of being stored in the
            // cluster.
            get { return NativeClusterInfo.Instance.GetClusterNames(_nativeDataType); }
        }

        public object this[int index]
        {
            get
            {
                return _values[index] ;
            }
            set
            {
                _values[index] = value;
            }
        }

        public int Count
        {
            get
            {
                return _values.Length;
            }
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Count; ++i)
            {
                yield return this[i];
            }
        }

        IEnumerator<object> IEnumerable<object>.GetEnumerator()
        {
            for (int i = 0; i < Count; ++i)
            {
                yield return this[i];
            }
        }

        public NativeCluster DeepCopyTyped()
        {
            // Storing changed values also deep copies.
            NativeCluster copiedData = new NativeCluster(_nativeDataType, _values.Count());
            int index = 0;
            foreach (var value in _values)
            {
                copiedData[index] = DataCopyHelper.DeepCopy(value);
                index++;
            }

            return copiedData;
        }

        public object DeepCopy()
        {
            return DeepCopyTyped();
        }

        public override string ToString()
        {
            return this.GetStringRepresentation();
        }

        /// <summary>
        /// Compares another ICluster with this object.
        /// </summary>
        public bool Equals(NativeCluster other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Two clusters are equal when their field names and values match in order; the type
            // object itself is not compared.
            return Names.SequenceEqual(other.Names) && _values.SequenceEqual(other._values);
        }

        /// <summary>
        /// Compares another ICluster with this object.
        /// </summary> 
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Any ICluster with the same names and the same values in order counts as equal, not
            // only a NativeCluster.
            if (!(obj is ICluster)) return false;
            var other = obj as ICluster;
            return Names.SequenceEqual(other.Names) && this.SequenceEqual(other);
        }

        /// <summary>
        /// Returns hash code values for (.NET) ICluster.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int rc = 0;
                if (Names != null)
                {
                    foreach(var name in Names)
                    {
                        // A multiply by 397 and XOR chain, so field order affects the hash;
                        // unchecked lets the product wrap instead of throwing.
                        rc = (rc*397) ^ name.GetHashCode();
                    }
                }
                if (_values != null)
                {
                    foreach (var value in _values)
                    {
                        rc = (rc * 397) ^ (value == null ? 0 : value.GetHashCode());
                    }
                }
                return rc;
            }
        }

        /// <summary>
        /// The default == operator.
        /// </summary>
        public static bool operator ==(NativeCluster left, NativeCluster right)
        {
            return Equals(left, right);
        }

        /// <summary>
        /// The default != operator.
        /// </summary>
        public static bool operator !=(NativeCluster left, NativeCluster right)
        {
            return !Equals(left, right);
        }

        private readonly NativeDataType _nativeDataType;
        private readonly object[] _values; // Boxed.
    }
}
