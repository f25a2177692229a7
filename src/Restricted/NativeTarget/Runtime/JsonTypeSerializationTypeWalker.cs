/*
 * Turns an NIType into the runtime's type text by recursion. SerializeType looks in the cache
 * first and, only on a miss, walks the type with a new Walker that carries this call's type
 * information and refnum helpers; the walked text is added to the cache before any quoting. Walk
 * tries the kinds of type in a fixed order (typedef, array, cluster, enum, fixed point, scalar
 * table, user-defined class, refnum helpers) and recurses into underlying, element and field
 * types, so nested types give nested text. A type that no branch accepts ends in
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NationalInstruments.DataTypes;
using NationalInstruments.NativeTarget.Runtime;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    /// <summary>
    /// Writes the runtime's JSON type text for an NIType: a type code meant to stand inside a JSON
    /// string (quoted when asked), e.g. "I32", "[*,*]F64", "{\"x\":I32,\"list\":[*]String}",
    /// "E16(\"Red\",\"Green\")", "FX(s,16,4)" or "TD(\"Color\",E16(...))"; "Variant", "Waveform(F64)",
    /// "DigitalWaveform", "Class(\"name\")" (the runtime name the type information gives), refnums as
    /// their helper describes them, "Refnum(22)" or "Refnum(20,\"type\",\"class\")", and tags as
    /// JsonSerializationHelper.SerializeTag writes them, "T1:\"class\"". Names inside the code are
    /// quoted and escaped twice (JsonSerializationHelper.EscapeStringLiteralTwiceForJsonSerialization),
    /// so the whole text stays one JSON string. The grammar is in the engine stand-in (types.c).
    /// </summary>
    internal static class JsonTypeSerializationTypeWalker
    {
        /// <summary>
        /// Searched in order with Equals, and the first equal key wins; a type that matches no
        /// entry goes on to the class and refnum checks.
        /// </summary>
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
            new KeyValuePair<NIType, string>(PFTypes.ComplexSingle, "CF32"),
            new KeyValuePair<NIType, string>(PFTypes.ComplexDouble, "CF64"),
            new KeyValuePair<NIType, string>(PFTypes.Boolean, "Bool"),
            new KeyValuePair<NIType, string>(PFTypes.String, "String"),
            new KeyValuePair<NIType, string>(PFTypes.Path, "Path"),
            new KeyValuePair<NIType, string>(PFTypes.Timestamp, "Timestamp"),
            new KeyValuePair<NIType, string>(NativeTargetTypes.ActiveXVariant, "ActiveXVariant"),
            new KeyValuePair<NIType, string>(PFTypes.Variant, "Variant"),
            new KeyValuePair<NIType, string>(PFTypes.Int8AnalogWaveform, "Waveform(I8)"),
            new KeyValuePair<NIType, string>(PFTypes.Int16AnalogWaveform, "Waveform(I16)"),
            new KeyValuePair<NIType, string>(PFTypes.Int32AnalogWaveform, "Waveform(I32)"),
            new KeyValuePair<NIType, string>(PFTypes.Int64AnalogWaveform, "Waveform(I64)"),
            new KeyValuePair<NIType, string>(PFTypes.UInt8AnalogWaveform, "Waveform(U8)"),
            new KeyValuePair<NIType, string>(PFTypes.UInt16AnalogWaveform, "Waveform(U16)"),
            new KeyValuePair<NIType, string>(PFTypes.UInt32AnalogWaveform, "Waveform(U32)"),
            new KeyValuePair<NIType, string>(PFTypes.UInt64AnalogWaveform, "Waveform(U64)"),
            new KeyValuePair<NIType, string>(PFTypes.SingleAnalogWaveform, "Waveform(F32)"),
            new KeyValuePair<NIType, string>(PFTypes.DoubleAnalogWaveform, "Waveform(F64)"),
            new KeyValuePair<NIType, string>(PFTypes.ComplexSingleAnalogWaveform, "Waveform(CF32)"),
            new KeyValuePair<NIType, string>(PFTypes.ComplexDoubleAnalogWaveform, "Waveform(CF64)"),
            new KeyValuePair<NIType, string>(PFTypes.DigitalTable, "DigitalTable"),
            new KeyValuePair<NIType, string>(PFTypes.DigitalWaveform, "DigitalWaveform"),
        };

        /// <summary>The enum code for each backing integer type.</summary>
        private static readonly KeyValuePair<NIType, string>[] _enumCodes =
        {
            new KeyValuePair<NIType, string>(PFTypes.Int8, "E8"),
            new KeyValuePair<NIType, string>(PFTypes.UInt8, "E8"),
            new KeyValuePair<NIType, string>(PFTypes.Int16, "E16"),
            new KeyValuePair<NIType, string>(PFTypes.UInt16, "E16"),
            new KeyValuePair<NIType, string>(PFTypes.Int32, "E32"),
            new KeyValuePair<NIType, string>(PFTypes.UInt32, "E32"),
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
                // The cache is given the walked text, and the string that AddTypeToCacheIfMissing
                // returns is the one this call uses.
                serializedType = cache.AddTypeToCacheIfMissing(type, new Walker { TypeInfo = typeInfo, RefnumHelpers = refnumHelpers }.Walk(type));
            }
            // Quoting comes after the cache, so one cached, unquoted text serves callers that want
            // quotes and callers that do not.
            return needQuoting ? JsonSerializationHelper.Quote(serializedType) : serializedType;
        }

        /// <summary>Walks a type with the type information and refnum helpers it was given.</summary>
        private sealed class Walker
        {
            /// <summary>
            /// May be null; then a user-defined class is named by its own GetName rather than by
            /// its runtime name.
            /// </summary>
            public IJsonSourceBasedTypeInfo TypeInfo;
            /// <summary>
            /// May be null; then no refnum helper is tried, and a refnum type ends in
            /// NotSupportedException.
            /// </summary>
            public IEnumerable<Lazy<IRefnumNativeExecutionJSONSerializerHelper>> RefnumHelpers;

            public string Walk(NIType type)
            {
                // The type's own name is not part of its type text (the runtime is given it apart).
                type = type.GetDataType();
                // Typedef is tested first, so its name wraps the whole text of the underlying
                // type, e.g. a typedef over an enum gives TD(name,E16(...)).
                if (type.IsTypedef())
                {
                    return "TD(" + Name(type.GetTypedefName()) + "," + Walk(type.GetUnderlyingTypeIfTypeDefinition()) + ")";
                }
                if (type.IsArray())
                {
                    var sizes = type.GetArrayFixedSizes();
                    // With fixed sizes, each dimension is written as its number, so sizes 3 and 4
                    // give "[3,4]". Without them, each of the rank's dimensions is written "*", so
                    // a two-dimensional array of doubles gives "[*,*]F64".
                    var dimensions = sizes?.Select(size => size.ToString(CultureInfo.InvariantCulture)) ?? Enumerable.Repeat("*", type.GetArrayRank());
                    return "[" + string.Join(JsonSerializationHelper.Comma, dimensions) + "]" + Walk(type.GetElementType());
                }
                if (type.IsCluster())
                {
                    // Fields are taken in the order GetFields returns them. Walk is called on the
                    // field itself, and its first step reduces the field to its data type.
                    return "{" + string.Join(JsonSerializationHelper.Comma,
                        type.GetFields().Select(field => Name(field.GetName()) + JsonSerializationHelper.Colon + Walk(field))) + "}";
                }
                if (type.IsEnum())
                {
                    var backingType = type.GetEnumBackingType();
                    // FirstOrDefault on key/value pairs returns a default pair whose Value is
                    // null. So a backing type with no entry, such as a 64-bit integer, leaves code
                    // null and falls through to the later checks. Signed and unsigned backings of
                    // the same width share a code, e.g. Int16 and UInt16 both give E16.
                    var code = _enumCodes.FirstOrDefault(entry => entry.Key.Equals(backingType)).Value;
                    if (code != null)
                    {
                        return code + "(" + string.Join(JsonSerializationHelper.Comma, type.GetEnumNames().Select(Name)) + ")";
                    }
                }
                if (type.IsFixedPoint() || type.IsComplexFixedPoint())
                {
                    // A signed type with word length 16 and integer word length 4 gives
                    // "FX(s,16,4)". With an overflow state it gives "FX(s,16,4,o)". A complex
                    // fixed-point type gives "CFX(...)".
                    return string.Format(CultureInfo.InvariantCulture, "{0}({1},{2},{3}{4})", type.IsFixedPoint() ? "FX" : "CFX",
                        type.IsFixedPointSigned() ? "s" : "u", type.GetFixedPointWordLength(), type.GetFixedPointIntegerWordLength(),
                        type.HasFixedPointOverflowState() ? ",o" : string.Empty);
                }
                foreach (var scalar in _scalarCodes)
                {
                    if (scalar.Key.Equals(type))
                    {
                        return scalar.Value;
                    }
                }
                // Tested only after the scalar table, so a type found in that table never reaches
                // this check.
                if (PFTypes.IsUserDefinedClass(type))
                {
                    return "Class(" + Name(TypeInfo != null ? TypeInfo.GetRuntimeName(type) : type.GetName()) + ")";
                }
                // The first helper whose HandlesRefnumType accepts the type is used. Reading Value
                // creates each lazy helper the first time it is tested.
                var helper = RefnumHelpers?.FirstOrDefault(candidate => candidate.Value.HandlesRefnumType(type));
                if (helper != null)
                {
                    var info = helper.Value.GetNativeExecutionInformation(type);
                    // This kind is written as a tag, not in the Refnum(...) form.
                    if (info.RefnumKind == RefnumKind.Unused1Refnum)
                    {
                        return JsonSerializationHelper.SerializeTag(info);
                    }
                    var names = new[] { info.TypeName, info.ClassName, info.AdditionalStringToSerialize };
                    int count = names.Length;
                    // Trailing null names are dropped, so the last non-null name sets how many are
                    // written. For example, TypeName "t" with the other two null gives a count of
                    // 1; TypeName null with ClassName "c" gives a count of 2.
                    while (count > 0 && names[count - 1] == null)
                    {
                        --count;
                    }
                    // The kind is written as its integer value in invariant culture. A null name
                    // before the last non-null one keeps its place as an empty escaped name.
                    return "Refnum(" + ((int)info.RefnumKind).ToString(CultureInfo.InvariantCulture) +
                        string.Concat(names.Take(count).Select(name => JsonSerializationHelper.Comma + Name(name ?? string.Empty))) + ")";
                }
                // Reached for any type that no earlier branch accepted, including an enum whose
                // backing type has no code.
                throw new NotSupportedException("No runtime type text for " + type);
            }
        }

        /// <summary>A name (of a cluster element, enum value or typedef) as it stands in the type text.</summary>
        private static string Name(string name)
        {
            // Every name in the text passes through here: field, enum value, typedef, class and
            // refnum names.
            return JsonSerializationHelper.EscapeStringLiteralTwiceForJsonSerialization(name);
        }
    }
}
