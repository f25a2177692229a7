// Stand-in for the outside framework's standard types (PFTypes) and NIType extension helpers.
using System;

namespace NationalInstruments.DataTypes
{
    /// <summary>The standard types.</summary>
    public static class PFTypes
    {
        private static readonly NIType _boolean = new NIType(NITypeKind.Boolean);
        private static readonly NIType _int8 = new NIType(NITypeKind.Int8);
        private static readonly NIType _int16 = new NIType(NITypeKind.Int16);
        private static readonly NIType _int32 = new NIType(NITypeKind.Int32);
        private static readonly NIType _int64 = new NIType(NITypeKind.Int64);
        private static readonly NIType _uInt8 = new NIType(NITypeKind.UInt8);
        private static readonly NIType _uInt16 = new NIType(NITypeKind.UInt16);
        private static readonly NIType _uInt32 = new NIType(NITypeKind.UInt32);
        private static readonly NIType _uInt64 = new NIType(NITypeKind.UInt64);
        private static readonly NIType _single = new NIType(NITypeKind.Single);
        private static readonly NIType _double = new NIType(NITypeKind.Double);
        private static readonly NIType _complexSingle = new NIType(NITypeKind.ComplexSingle);
        private static readonly NIType _complexDouble = new NIType(NITypeKind.ComplexDouble);
        private static readonly NIType _string = new NIType(NITypeKind.String);

        /// <summary>Makes the built-up types (classes, clusters, fixed point...).</summary>
        public static NITypeFactory Factory { get; } = new NITypeFactory();

        /// <summary>The void type.</summary>
        public static NIType Void { get; } = new NIType(NITypeKind.Void);

        /// <summary>Boolean.</summary>
        public static NIType Boolean => _boolean;

        /// <summary>Signed 8-bit integer.</summary>
        public static NIType Int8 => _int8;

        /// <summary>Signed 16-bit integer.</summary>
        public static NIType Int16 => _int16;

        /// <summary>Signed 32-bit integer.</summary>
        public static NIType Int32 => _int32;

        /// <summary>Signed 64-bit integer.</summary>
        public static NIType Int64 => _int64;

        /// <summary>Unsigned 8-bit integer.</summary>
        public static NIType UInt8 => _uInt8;

        /// <summary>Unsigned 16-bit integer.</summary>
        public static NIType UInt16 => _uInt16;

        /// <summary>Unsigned 32-bit integer.</summary>
        public static NIType UInt32 => _uInt32;

        /// <summary>Unsigned 64-bit integer.</summary>
        public static NIType UInt64 => _uInt64;

        /// <summary>Single-precision floating point.</summary>
        public static NIType Single => _single;

        /// <summary>Double-precision floating point.</summary>
        public static NIType Double => _double;

        /// <summary>Extended-precision floating point.</summary>
        public static NIType Extended { get; } = new NIType(NITypeKind.Extended);

        /// <summary>Complex single.</summary>
        public static NIType ComplexSingle => _complexSingle;

        /// <summary>Complex double.</summary>
        public static NIType ComplexDouble => _complexDouble;

        /// <summary>Complex extended.</summary>
        public static NIType ComplexExtended { get; } = new NIType(NITypeKind.ComplexExtended);

        /// <summary>String.</summary>
        public static NIType String => _string;

        /// <summary>Path.</summary>
        public static NIType Path { get; } = new NIType(NITypeKind.Path);

        /// <summary>Timestamp.</summary>
        public static NIType Timestamp { get; } = new NIType(NITypeKind.Timestamp);

        /// <summary>Variant.</summary>
        public static NIType Variant { get; } = new NIType(NITypeKind.Variant);

        /// <summary>1-D array of Boolean.</summary>
        public static NIType BooleanArray1D { get; } = _boolean.MakeArray(1);

        /// <summary>1-D array of Int8.</summary>
        public static NIType Int8Array1D { get; } = _int8.MakeArray(1);

        /// <summary>1-D array of Int16.</summary>
        public static NIType Int16Array1D { get; } = _int16.MakeArray(1);

        /// <summary>1-D array of Int32.</summary>
        public static NIType Int32Array1D { get; } = _int32.MakeArray(1);

        /// <summary>1-D array of Int64.</summary>
        public static NIType Int64Array1D { get; } = _int64.MakeArray(1);

        /// <summary>1-D array of UInt8.</summary>
        public static NIType UInt8Array1D { get; } = _uInt8.MakeArray(1);

        /// <summary>1-D array of UInt16.</summary>
        public static NIType UInt16Array1D { get; } = _uInt16.MakeArray(1);

        /// <summary>1-D array of UInt32.</summary>
        public static NIType UInt32Array1D { get; } = _uInt32.MakeArray(1);

        /// <summary>1-D array of UInt64.</summary>
        public static NIType UInt64Array1D { get; } = _uInt64.MakeArray(1);

        /// <summary>1-D array of Single.</summary>
        public static NIType SingleArray1D { get; } = _single.MakeArray(1);

        /// <summary>1-D array of Double.</summary>
        public static NIType DoubleArray1D { get; } = _double.MakeArray(1);

        /// <summary>1-D array of String.</summary>
        public static NIType StringArray1D { get; } = _string.MakeArray(1);

        /// <summary>Analog waveform of Int8 samples.</summary>
        public static NIType Int8AnalogWaveform { get; } = AnalogWaveformOf(_int8);

        /// <summary>Analog waveform of Int16 samples.</summary>
        public static NIType Int16AnalogWaveform { get; } = AnalogWaveformOf(_int16);

        /// <summary>Analog waveform of Int32 samples.</summary>
        public static NIType Int32AnalogWaveform { get; } = AnalogWaveformOf(_int32);

        /// <summary>Analog waveform of Int64 samples.</summary>
        public static NIType Int64AnalogWaveform { get; } = AnalogWaveformOf(_int64);

        /// <summary>Analog waveform of UInt8 samples.</summary>
        public static NIType UInt8AnalogWaveform { get; } = AnalogWaveformOf(_uInt8);

        /// <summary>Analog waveform of UInt16 samples.</summary>
        public static NIType UInt16AnalogWaveform { get; } = AnalogWaveformOf(_uInt16);

        /// <summary>Analog waveform of UInt32 samples.</summary>
        public static NIType UInt32AnalogWaveform { get; } = AnalogWaveformOf(_uInt32);

        /// <summary>Analog waveform of UInt64 samples.</summary>
        public static NIType UInt64AnalogWaveform { get; } = AnalogWaveformOf(_uInt64);

        /// <summary>Analog waveform of Single samples.</summary>
        public static NIType SingleAnalogWaveform { get; } = AnalogWaveformOf(_single);

        /// <summary>Analog waveform of Double samples.</summary>
        public static NIType DoubleAnalogWaveform { get; } = AnalogWaveformOf(_double);

        /// <summary>Waveform of complex single samples.</summary>
        public static NIType ComplexSingleAnalogWaveform { get; } = AnalogWaveformOf(_complexSingle);

        /// <summary>Waveform of complex double samples.</summary>
        public static NIType ComplexDoubleAnalogWaveform { get; } = AnalogWaveformOf(_complexDouble);

        /// <summary>Digital waveform.</summary>
        public static NIType DigitalWaveform { get; } = new NIType(NITypeKind.DigitalWaveform);

        /// <summary>Digital table (digital data without timing).</summary>
        public static NIType DigitalTable { get; } = new NIType(NITypeKind.DigitalTable);

        /// <summary>The error cluster: a typedef of the cluster {status: Boolean, code: Int32, source: String}.</summary>
        public static NIType Error { get; } = CreateErrorCluster();

        /// <summary>Whether the type is a class the user defined.</summary>
        public static bool IsUserDefinedClass(NIType type) =>
            type != null && type.Kind == NITypeKind.Class && type.Numbers[0] != 0;

        /// <summary>Gives the class being built the keyword provider with the given name.</summary>
        public static void AddTypeKeywordProviderAttribute(NIClassBuilder builder, string provider)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }
            builder.KeywordProvider = provider;
        }

        private static NIType AnalogWaveformOf(NIType sampleType) => new NIType(NITypeKind.AnalogWaveform, inner: sampleType);

        private static NIType CreateErrorCluster()
        {
            var builder = Factory.DefineCluster();
            builder.DefineField(_boolean, "status");
            builder.DefineField(_int32, "code");
            builder.DefineField(_string, "source");
            return builder.CreateType().MakeTypedef("Error Cluster");
        }
    }

    /// <summary>Extension helpers on <see cref="NIType"/>.</summary>
    public static class NITypeExtensions
    {
        /// <summary>True for the unset type (and for no type at all).</summary>
        public static bool IsUnset(this NIType type) => ReferenceEquals(type, null) || type.Kind == NITypeKind.Unset;
    }
}
