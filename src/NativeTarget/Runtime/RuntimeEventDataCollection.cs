/*
 * Presents the public fields of any event object as a cluster. Field metadata is read once in the
 * constructor, and the indexer reads and writes the object's fields directly through reflection.
 * Names and enumerated values are built lazily, on first use. A null event object gives an empty
 * cluster with a count of zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NationalInstruments.DataValues;

namespace NationalInstruments.NativeTarget.Runtime
{
    internal class RuntimeEventDataCollection : ICluster
    {
        private Lazy<List<string>> _names;
        private Lazy<List<object>> _values;
        private object _eventData;        
        private List<FieldInfo> _fields = new List<FieldInfo>();

        public RuntimeEventDataCollection(object eventData)
        {
            _eventData = eventData;
            if (eventData != null)
            {
                _fields.AddRange(eventData.GetType().GetFields());
            }

            _names = new Lazy<List<string>>(() => _fields.Select(f => f.Name).ToList());
            // The value list is filled only once, on the first enumeration, so values written
            // later through the indexer will not appear in enumerations.
            _values = new Lazy<List<object>>(() => new List<object>(eventData != null ? eventData.GetType().GetFields().Select(f => f.GetValue(_eventData)) : Enumerable.Empty<object>()));
        }

        public IList<string> Names
        {
            get { return _names.Value; }
        }

        /// <summary>
        /// Indexes follow the same field order as Names. An index outside 0 to Count minus one
        /// throws from the underlying list.
        /// </summary>
        public object this[int index]
        {
            get { return _fields[index].GetValue(_eventData); }
            set { _fields[index].SetValue(_eventData, value); }
        }

        public int Count
        {
            get { return _fields.Count; }
        }

        /// <summary>
        /// This lets foreach operators extract out the values of a cluster easily.
        /// </summary>
        /// <returns>
        /// The enumerator for this object collection.
        /// </returns>
        public IEnumerator<object> GetEnumerator()
        {
            return _values.Value.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _values.Value.GetEnumerator();
        }

        public object DeepCopy()
        {
            throw new NotSupportedException();
        }
    }
}
