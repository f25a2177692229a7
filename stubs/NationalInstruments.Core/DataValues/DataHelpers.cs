// Stand-in for the outside framework's helpers on data values: copying, comparing, showing, typing and defaulting them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using NationalInstruments.DataTypes;

namespace NationalInstruments.DataValues
{
    /// <summary>A value that makes its own display text.</summary>
    public interface IDataValueDisplayProvider
    {
        /// <summary>The value as text of at most maxLength characters; condensed tells whether it was shortened.</summary>
        string GetDisplayString(NIType niType, int maxLength, out bool condensed);
    }

    /// <summary>A class value whose elements a reader may fill in place.</summary>
    public class ReusableClass
    {
    }

    /// <summary>Helpers on arrays.</summary>
    public static class ListHelper
    {
        /// <summary>The element type of the array.</summary>
        public static Type GetElementType(Array array)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            return array.GetType().GetElementType();
        }
    }

    /// <summary>Deep copies of data values.</summary>
    public static class DataCopyHelper
    {
        /// <summary>
        /// A copy sharing no mutable state: values that copy themselves do so, arrays are copied
        /// element by element, and immutable values (numbers, strings, paths...) are returned as they are.
        /// </summary>
        public static object DeepCopy(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case IDeepCopyData data:
                    return data.DeepCopy();
                case Array array:
                    var copy = (Array)array.Clone();
                    var elementType = array.GetType().GetElementType();
                    if (!elementType.IsPrimitive && !elementType.IsEnum && elementType != typeof(string))
                    {
                        DataValueEquality.ForEachIndex(copy, index => copy.SetValue(DeepCopy(copy.GetValue(index)), index));
                    }
                    return copy;
                default:
                    return value;
            }
        }
    }

    /// <summary>Extension methods on data values.</summary>
    public static class DataCopyExtensions
    {
        /// <summary>A deep copy of the value (see <see cref="DataCopyHelper.DeepCopy"/>).</summary>
        public static object DeepCopy(this object value) => DataCopyHelper.DeepCopy(value);

        /// <summary>The type of a data value: void for null; arrays, clusters and .NET enums are described from their contents.</summary>
        public static NIType GetNIType(this object value)
        {
            switch (value)
            {
                case null:
                    return PFTypes.Void;
                case Array array:
                    var elementType = DataTypeMap.FromClrType(array.GetType().GetElementType());
                    if (elementType == null && array.Length > 0)
                    {
                        elementType = GetNIType(array.Cast<object>().First());
                    }
                    return (elementType ?? throw NotSupported(value)).MakeArray(array.Rank);
                case ICluster cluster:
                    var builder = PFTypes.Factory.DefineCluster();
                    var names = cluster.Names;
                    int i = 0;
                    foreach (var field in cluster)
                    {
                        builder.DefineField(GetNIType(field), names != null && i < names.Count ? names[i] : string.Empty);
                        i++;
                    }
                    return builder.CreateType();
                default:
                    return DataTypeMap.FromClrType(value.GetType()) ?? throw NotSupported(value);
            }
        }

        private static NotSupportedException NotSupported(object value) =>
            new NotSupportedException("No data type is known for a value of " + value.GetType() + ".");
    }

    /// <summary>Default values of data types.</summary>
    public static class DataValueSerializer
    {
        /// <summary>
        /// The default value of a type: zero, false, empty string, empty path, the 1904 epoch, empty
        /// arrays, clusters of defaults, empty waveforms and, for a variant, an empty variant; null
        /// for void and for types without a managed value.
        /// </summary>
        public static object GetDefaultDataValueForType(NIType type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            type = type.GetUnderlyingTypeIfTypeDefinition().GetDataType().GetUnderlyingTypeIfTypeDefinition();
            if (type.IsArray())
            {
                var elementType = DataTypeMap.ToClrType(type.GetElementType().GetUnderlyingTypeIfTypeDefinition()) ?? typeof(object);
                return Array.CreateInstance(elementType, new int[type.GetArrayRank()]);
            }
            if (type.IsCluster())
            {
                var fields = type.GetFields();
                return new DynamicCluster(fields.Select(f => f.GetName()).ToArray(), fields.Select(f => GetDefaultDataValueForType(f)).ToArray());
            }
            if (type.Equals(PFTypes.Variant))
            {
                return new NIVariant(null, PFTypes.Void);
            }
            if (type.Equals(PFTypes.String))
            {
                return string.Empty;
            }
            if (type.Equals(PFTypes.Path))
            {
                return new NIPath(NIPathType.Absolute, new string[0]);
            }
            var clrType = DataTypeMap.ToClrType(type);
            if (clrType == null)
            {
                return null;
            }
            if (clrType == typeof(DigitalWaveform))
            {
                return new DigitalWaveform(0, 0);
            }
            if (clrType.IsGenericType && clrType.GetGenericTypeDefinition() == typeof(AnalogWaveform<>))
            {
                return Activator.CreateInstance(clrType, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { 0 }, CultureInfo.InvariantCulture);
            }
            if (clrType.IsGenericType && clrType.GetGenericTypeDefinition() == typeof(ComplexWaveform<>))
            {
                return Activator.CreateInstance(clrType, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { 0 }, CultureInfo.InvariantCulture);
            }
            return clrType.IsValueType ? Activator.CreateInstance(clrType) : null;
        }
    }

    /// <summary>Display text of data values.</summary>
    public static class DataDisplayHelper
    {
        private const string Ellipsis = "...";

        /// <summary>
        /// Appends the value's display text, shortened at its end to maxLength characters (no
        /// limit when negative); returns whether it was shortened.
        /// </summary>
        public static bool AppendElementString(StringBuilder builder, object value, int maxLength, NIType type)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }
            bool condensed = false;
            string text = value is IDataValueDisplayProvider provider
                ? provider.GetDisplayString(type, maxLength, out condensed)
                : Format(value);
            if (maxLength >= 0 && text.Length > maxLength)
            {
                text = maxLength > Ellipsis.Length ? text.Substring(0, maxLength - Ellipsis.Length) + Ellipsis : text.Substring(0, maxLength);
                condensed = true;
            }
            builder.Append(text);
            return condensed;
        }

        /// <summary>The text shortened at its beginning to maxLength characters (no limit when negative), keeping its end.</summary>
        public static string CondenseStringIfNeededTrimFromBeginning(string text, int maxLength, out bool condensed)
        {
            text = text ?? string.Empty;
            condensed = maxLength >= 0 && text.Length > maxLength;
            if (!condensed)
            {
                return text;
            }
            return maxLength > Ellipsis.Length
                ? Ellipsis + text.Substring(text.Length - (maxLength - Ellipsis.Length))
                : text.Substring(text.Length - maxLength);
        }

        /// <summary>The display text of a value: arrays as [a, b, ...], clusters as {name: value, ...}.</summary>
        internal static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return string.Empty;
                case string text:
                    return text;
                case ICluster cluster:
                    return cluster.GetStringRepresentation();
                case Array array:
                    return "[" + string.Join(", ", array.Cast<object>().Select(Format)) + "]";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.CurrentCulture);
                default:
                    return value.ToString();
            }
        }
    }

    /// <summary>Equivalence of data values.</summary>
    internal static class DataValueEquality
    {
        /// <summary>Arrays by shape and elements, clusters by fields, anything else by its own equality.</summary>
        internal static bool AreEquivalent(object a, object b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }
            if (a is Array x && b is Array y)
            {
                if (x.Rank != y.Rank || Enumerable.Range(0, x.Rank).Any(d => x.GetLength(d) != y.GetLength(d)))
                {
                    return false;
                }
                return x.Cast<object>().Zip(y.Cast<object>(), AreEquivalent).All(same => same);
            }
            if (a is ICluster c && b is ICluster d)
            {
                return c.Count == d.Count && c.Zip(d, AreEquivalent).All(same => same);
            }
            return a.Equals(b);
        }

        /// <summary>Calls the action with every index of the array, last dimension fastest.</summary>
        internal static void ForEachIndex(Array array, Action<int[]> action)
        {
            if (array.Length == 0)
            {
                return;
            }
            var index = new int[array.Rank];
            while (true)
            {
                action(index);
                int dimension = array.Rank - 1;
                while (dimension >= 0 && ++index[dimension] == array.GetLength(dimension))
                {
                    index[dimension--] = 0;
                }
                if (dimension < 0)
                {
                    return;
                }
            }
        }
    }

    /// <summary>The standard data types and the managed types of their values.</summary>
    internal static class DataTypeMap
    {
        private static readonly KeyValuePair<NIType, Type>[] Map =
        {
            Pair(PFTypes.Boolean, typeof(bool)),
            Pair(PFTypes.Int8, typeof(sbyte)),
            Pair(PFTypes.Int16, typeof(short)),
            Pair(PFTypes.Int32, typeof(int)),
            Pair(PFTypes.Int64, typeof(long)),
            Pair(PFTypes.UInt8, typeof(byte)),
            Pair(PFTypes.UInt16, typeof(ushort)),
            Pair(PFTypes.UInt32, typeof(uint)),
            Pair(PFTypes.UInt64, typeof(ulong)),
            Pair(PFTypes.Single, typeof(float)),
            Pair(PFTypes.Double, typeof(double)),
            Pair(PFTypes.ComplexSingle, typeof(ComplexSingle)),
            Pair(PFTypes.ComplexDouble, typeof(ComplexDouble)),
            Pair(PFTypes.String, typeof(string)),
            Pair(PFTypes.Path, typeof(NIPath)),
            Pair(PFTypes.Timestamp, typeof(PrecisionDateTime)),
            Pair(PFTypes.Variant, typeof(NIVariant)),
            Pair(PFTypes.Int8AnalogWaveform, typeof(AnalogWaveform<sbyte>)),
            Pair(PFTypes.Int16AnalogWaveform, typeof(AnalogWaveform<short>)),
            Pair(PFTypes.Int32AnalogWaveform, typeof(AnalogWaveform<int>)),
            Pair(PFTypes.Int64AnalogWaveform, typeof(AnalogWaveform<long>)),
            Pair(PFTypes.UInt8AnalogWaveform, typeof(AnalogWaveform<byte>)),
            Pair(PFTypes.UInt16AnalogWaveform, typeof(AnalogWaveform<ushort>)),
            Pair(PFTypes.UInt32AnalogWaveform, typeof(AnalogWaveform<uint>)),
            Pair(PFTypes.UInt64AnalogWaveform, typeof(AnalogWaveform<ulong>)),
            Pair(PFTypes.SingleAnalogWaveform, typeof(AnalogWaveform<float>)),
            Pair(PFTypes.DoubleAnalogWaveform, typeof(AnalogWaveform<double>)),
            Pair(PFTypes.ComplexSingleAnalogWaveform, typeof(ComplexWaveform<ComplexSingle>)),
            Pair(PFTypes.ComplexDoubleAnalogWaveform, typeof(ComplexWaveform<ComplexDouble>)),
            Pair(PFTypes.DigitalWaveform, typeof(DigitalWaveform)),
            Pair(PFTypes.DigitalTable, typeof(DigitalWaveform)),
        };

        /// <summary>The data type of values of the managed type (a .NET enum becomes an enum of its members); null when none is known.</summary>
        internal static NIType FromClrType(Type clrType)
        {
            if (clrType.IsEnum)
            {
                var builder = FromClrType(Enum.GetUnderlyingType(clrType)).DefineEnumeration();
                foreach (var member in Enum.GetValues(clrType))
                {
                    builder.DefineEnumerationMember(Enum.GetName(clrType, member), unchecked((uint)Convert.ToInt64(member, CultureInfo.InvariantCulture)));
                }
                return builder.CreateType();
            }
            foreach (var pair in Map)
            {
                if (pair.Value == clrType)
                {
                    return pair.Key;
                }
            }
            return null;
        }

        /// <summary>The managed type of values of the data type; null when none is known.</summary>
        internal static Type ToClrType(NIType type)
        {
            foreach (var pair in Map)
            {
                if (pair.Key.Equals(type))
                {
                    return pair.Value;
                }
            }
            return null;
        }

        private static KeyValuePair<NIType, Type> Pair(NIType type, Type clrType) => new KeyValuePair<NIType, Type>(type, clrType);
    }
}
