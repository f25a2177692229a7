using System;
using System.Collections;
using System.Collections.Generic;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Cache the cluster information using the native datatype's TypeKey as the look-up key.  This class can be
    /// removed if the execution system is made register-centric instead of being descriptor-centric.
    /// </summary>
    internal sealed class NativeClusterInfo
    {
        private readonly Dictionary<IntPtr, IList<string>> _cacheEntries;
        private readonly IList<NativeDataType> _cacheKeys;

        /// <summary>
        /// Singleton ensures only one cache for the entire process.
        /// </summary>
        private static readonly NativeClusterInfo _instance = new NativeClusterInfo();

        /// <summary>
        /// The cluster info cache is a singleton class.  Use the Instance property to get a reference to this object.
        /// </summary>
        private NativeClusterInfo()
        {
            _cacheEntries = new Dictionary<IntPtr, IList<string>>();
            _cacheKeys = new List<NativeDataType>();
        }

        /// <summary>
        /// Returns the singleton instance of this cache class.
        /// </summary>
        public static NativeClusterInfo Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Queries the list of cluster names contained within a native data buffer.  If the cache contains the info,
        /// it is returned (without a Win32 call) otherwise the cluster info is queried, cached, and then returned.
        /// </summary>
        /// <param name="nativeDataType">The data type of the data item.  Must be a cluster type.</param>
        /// <returns>A list of cluster element names.</returns>
        public IList<string> GetClusterNames(NativeDataType nativeDataType)
        {
            // The lookup, the native query and the insert share one lock, so two threads asking
            // for the same type cannot both add it; Dictionary.Add would throw on the duplicate
            // key.
            lock (_cacheEntries)
            {
                IList<string> info;
                // Keyed by TypeKey, so identical types allocated separately share one entry, while
                // types differing only in typedef information get separate entries.
                if (_cacheEntries.TryGetValue(nativeDataType.TypeKey, out info))
                {
                    return info;
                }

                // A count of zero caches and returns an empty name list.
                uint count = NativeRuntimeExecutionLibrary.Instance.GetNativeDataTypeNumberOfElements(nativeDataType);
                string[] names = new string[count];

                for (uint i = 0; i < count; i++)
                {
                    // Each element type is released right after its name is read; only the names
                    // are kept.
                    using (NativeDataType elementType = NativeRuntimeExecutionLibrary.Instance.GetNativeDataTypeElementType(nativeDataType, i))
                    {
                        names[i] = NativeRuntimeExecutionLibrary.Instance.GetNativeDataTypeName(elementType);
                    }
                }

                _cacheKeys.Add(nativeDataType); //We run "no deps" for perf reasons so we must ensure the scope of the NDTs we use is contained by our cache scope (or receive unspecified results!)

                _cacheEntries.Add(nativeDataType.TypeKey, names);
                return names;
            }
        }
    }
}
