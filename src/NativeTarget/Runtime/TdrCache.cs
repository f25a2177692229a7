/*
 * Keeps one shared native data type per type key, so later check-ins with the same key get the
 * first stored instance back. The lock makes the lookup and insertion a single step across
 * threads.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.NativeTarget.Runtime
{
    internal class TdrCache
    {
        public TdrCache()
        {
            _tdrCache = new Dictionary<IntPtr, NativeDataType>();
        }

        public NativeDataType CheckInPermanentType(NativeDataType type)
        {
            // A type whose TDR pointer is null is refused with the same exception as a null type.
            if (type == null || type.TdrPointer.IsNull())
            {
                throw new ArgumentNullException(nameof(type));
            }

            var typeKey = type.TypeKey;

            lock (_tdrCache)
            {
                NativeDataType existingType;

                if (_tdrCache.TryGetValue(typeKey, out existingType))
                {
                    return existingType;
                }
                else
                {
                    // The cache keeps and returns the result of Copy, never the caller's own
                    // instance.
                    var copy = type.Copy();
                    _tdrCache.Add(typeKey, copy);

                    return copy;
                }
            }
        }

        private Dictionary<IntPtr, NativeDataType> _tdrCache;
    }
}
