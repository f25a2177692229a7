using NationalInstruments.DataTypes;
using System.Collections.Generic;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    /// <summary> This class creates a cache mapping of DataTypes to JSON format. </summary>
    /// <remarks> Since DataTypes are immutable it's fine at the time of writing to share a cache of this information across threads. </remarks>
    internal class JsonSerializedTypeCache
    {
        /// <summary> Attempts to get the serialized type from the cache. </summary>
        /// <param name="type"> NIType of the serialized type </param>
        /// <param name="serializedType"> The serialized type. </param>
        /// <returns> Returns true if the serialized type is found; otherwise, returns false. </returns>
        public bool TryGetSerializedType(NIType type, out string serializedType)
        {
            // Every read and write goes through this lock because Dictionary is not safe for
            // concurrent access.
            lock (_cache)
            {
                //If a serialized type exists in the cache, then out string serializedType is populated
                //and the function returns true. If not the out string serializedType is set to null
                //and the function returns false.
                return _cache.TryGetValue(type, out serializedType);
            }
        }

        /// <summary> Adds a serialized type to the cache if it is missing, gets the serialized type from the cache. </summary>
        /// <param name="type"> NIType of the serialized type </param>
        /// <param name="serializedType"> The serialized type. </param>
        /// <returns> Returns the serialized type found in the cache. </returns>
        public string AddTypeToCacheIfMissing(NIType type, string serializedType)
        {
            string cachedJson;

            // Lookup and add share one lock, so when two threads race on the same type the first
            // string stored wins and Add never sees a duplicate key.
            lock (_cache)
            {
                //If a serialized type exists in the cache, then out string cachedJson is populated, and
                //it is returned, since we don't need to add the type. If there is
                //no serialized type in the cache, the given serializedType is added to the cache.
                if (!_cache.TryGetValue(type, out cachedJson))
                {
                    _cache.Add(type, serializedType);
                    return serializedType;
                }
                // The caller's serializedType is dropped here; callers should use the returned
                // string, which is the first one cached for this type.
                return cachedJson;
            }
        }

        /// <summary>
        /// The dictionary is also the lock object; it is private and readonly, so no other code can
        /// lock on it or replace it.
        /// </summary>
        private readonly Dictionary<NIType, string> _cache =
            new Dictionary<NIType, string>();
    }
}
