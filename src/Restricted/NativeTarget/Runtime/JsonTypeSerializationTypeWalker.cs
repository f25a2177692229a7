using System;
using System.Collections.Generic;
using NationalInstruments.DataTypes;
using NationalInstruments.NativeTarget.Runtime;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    /// <summary>
    /// Writes the runtime's JSON type text for an NIType: a type code meant to stand inside a JSON
    /// string (quoted when asked), e.g. "I32" or "String".
    /// </summary>
    internal static class JsonTypeSerializationTypeWalker
    {
        private static readonly KeyValuePair<NIType, string>[] _scalarCodes =
        {
            new KeyValuePair<NIType, string>(PFTypes.Void, "Void"),
            new KeyValuePair<NIType, string>(PFTypes.Int8, "I8"),
            new KeyValuePair<NIType, string>(PFTypes.Int16, "I16"),
            new KeyValuePair<NIType, string>(PFTypes.Int32, "I32"),
            new KeyValuePair<NIType, string>(PFTypes.Int64, "I64"),
            new KeyValuePair<NIType, string>(PFTypes.UInt8, "U8"),
            new KeyValuePair<NIType, string>(PFTypes.UInt16, "U16"),
            new KeyValuePair<NIType, string>(PFTypes.UInt32, "U32"),
            new KeyValuePair<NIType, string>(PFTypes.UInt64, "U64"),
            new KeyValuePair<NIType, string>(PFTypes.Single, "F32"),
            new KeyValuePair<NIType, string>(PFTypes.Double, "F64"),
            new KeyValuePair<NIType, string>(PFTypes.Boolean, "Bool"),
            new KeyValuePair<NIType, string>(PFTypes.String, "String"),
        };

        /// <summary>
        /// Serializes the type, through the cache; the refnum helpers describe refnum types the
        /// walker does not know itself.
        /// </summary>
        /// <exception cref="NotSupportedException">For a kind of type that has no type text.</exception>
        public static string SerializeType(NIType type, JsonSerializedTypeCache cache, IJsonSourceBasedTypeInfo typeInfo,
            IEnumerable<Lazy<IRefnumNativeExecutionJSONSerializerHelper>> refnumHelpers, bool needQuoting)
        {
            string serializedType;
            if (!cache.TryGetSerializedType(type, out serializedType))
            {
                serializedType = cache.AddTypeToCacheIfMissing(type, Walk(type));
            }
            return needQuoting ? JsonSerializationHelper.Quote(serializedType) : serializedType;
        }

        private static string Walk(NIType type)
        {
            foreach (var scalar in _scalarCodes)
            {
                if (scalar.Key.Equals(type))
                {
                    return scalar.Value;
                }
            }
            throw new NotSupportedException("No runtime type text for " + type);
        }
    }
}
