/*
 * Converts measurement values between .NET objects and native buffers: timestamps, analog and
 * complex waveforms, digital waveforms and digital tables. The three public entry points switch on
 * the native type's MeasurementDataFlavor and return a reader or writer delegate. The waveform and
 * digital-table builders compute field offsets once from the native type and capture them,
 * together with element copiers taken from the marshaler, inside the returned delegate. Each call
 * then only does pointer arithmetic and element copies. A timestamp is stored as a 64-bit fraction
 * followed by 64-bit seconds. Delta times that .NET timing cannot hold are kept in the
 * "NI.DeltaTimeOverride" extended property, which the writers read back so the native value
 * round-trips.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.Restricted;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Provides implementations of IMarshalCopier that can be used to convert NIAnalogWaveforms, NIComplexWaveforms, NIDigitalWaveforms, and PrecisionDateTimes between .NET and Custom Native representations.
    /// </summary>
    internal static unsafe class MeasurementDataCopiers
    {
        /// <summary>
        /// Byte offsets of each field inside the native waveform cluster, plus copiers for the
        /// fields that need one. Timestamp and delta are read and written inline here, so they have
        /// offsets but no copiers. TCopier is BufferToDataCopier for readers and DataToBufferCopier
        /// for writers; ErrorCopier is used only by ReadErrorInfo in this class.
        /// </summary>
        private struct WaveformInfo<TCopier>
        {
            /// <summary>
            /// GetWaveformInfo always sets this to 0, because the timestamp is the first field.
            /// </summary>
            public Int32 TimestampOffset { get; set; }
            public Int32 DeltaOffset { get; set; }
            public Int32 YOffset { get; set; }
            public Int32 ErrorOffset { get; set; }
            public Int32 AttributesOffset { get; set; }

            public TCopier YCopier { get; set; }
            public TCopier ErrorCopier { get; set; }
            public TCopier AttributesCopier { get; set; }
        }

        /// <summary>
        /// Offsets and copiers for the two arrays in a native digital table's data cluster:
        /// transitions first, then the data.
        /// </summary>
        private struct DigitalTableInfo<TCopier>
        {
            /// <summary>
            /// Always 0; the transitions array is the first element of the data cluster.
            /// </summary>
            public Int32 TransitionsOffset { get; set; }

            /// <summary>
            /// The aligned end of the transitions field, as computed by GetDigitalTableInfo.
            /// </summary>
            public Int32 DataOffset { get; set; }

            public TCopier TransitionCopier { get; set; }

            public TCopier DataCopier { get; set; }
        }

        /// <summary>
        /// Computes the field offsets of a native waveform from the native data type. Element 0 of
        /// waveformType is the inner cluster, whose elements 0 to 4 must be, in order, timestamp,
        /// delta time, Y data, error and attributes. The element types are disposed on return, so
        /// createCopier must build its copiers while they are still alive.
        /// </summary>
        private static WaveformInfo<TCopier> GetWaveformInfo<TCopier>(NativeMarshal marshaler, NativeDataType waveformType, Func<NativeDataType, TCopier> createCopier)
        {
            using (NativeDataType pfAnalogWaveformType = waveformType.GetElementType(0))
            using (NativeDataType sampleType = pfAnalogWaveformType.GetElementType(0))
            using (NativeDataType deltaTimeType = pfAnalogWaveformType.GetElementType(1))
            using (NativeDataType yType = pfAnalogWaveformType.GetElementType(2))
            using (NativeDataType errorType = pfAnalogWaveformType.GetElementType(3))
            using (NativeDataType attributesType = pfAnalogWaveformType.GetElementType(4))
            {
                // The timestamp starts at offset 0, so its size is where the delta field would
                // begin before alignment.
                Int32 sampleSize = marshaler.InteropLibrary.GetNativeDataSize(sampleType);
                // Each offset is the previous field's offset plus its size, passed through
                // GetNativeDataSpaceAlignmentOffset for the cluster type. For example, if the
                // timestamp is 16 bytes and that call returns 16, delta starts at 16; with an
                // 8-byte delta the Y field starts at the value returned for 24.
                Int32 deltaOffset = (Int32)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(pfAnalogWaveformType, sampleSize);

                Int32 deltaSize = marshaler.InteropLibrary.GetNativeDataSize(deltaTimeType);
                Int32 yOffset = (Int32)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(pfAnalogWaveformType, deltaOffset + deltaSize);

                Int32 ySize = marshaler.InteropLibrary.GetNativeDataSize(yType);
                Int32 errorOffset = (Int32)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(pfAnalogWaveformType, yOffset + ySize);

                Int32 errorSize = marshaler.InteropLibrary.GetNativeDataSize(errorType);
                Int32 attributesOffset = (Int32)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(pfAnalogWaveformType, errorOffset + errorSize);

                var info = new WaveformInfo<TCopier>();
                info.TimestampOffset = 0;
                info.DeltaOffset = deltaOffset;
                info.YOffset = yOffset;
                info.ErrorOffset = errorOffset;
                info.AttributesOffset = attributesOffset;
                info.YCopier = createCopier(yType);
                info.ErrorCopier = createCopier(errorType);
                info.AttributesCopier = createCopier(attributesType);
                return info;
            }
        }

        /// <summary>
        /// Builds its native type from PFTypes.DigitalTable, so the layout is the same whichever
        /// native type the caller holds. Element 0 of that header type is the data cluster, whose
        /// element 0 is the transitions array and element 1 the data.
        /// </summary>
        private static DigitalTableInfo<TCopier> GetDigitalTableInfo<TCopier>(NativeMarshal marshaler, Func<NativeDataType, TCopier> createCopier)
        {
            // Grab metadata for the header to figure out header size and get the data type.
            using (NativeDataType headerType = NativeDataType.FromNIType(PFTypes.DigitalTable, JsonTypeSerialization.Default, marshaler.InteropLibrary))
            using (NativeDataType dataType = headerType.GetElementType(0))
            using (NativeDataType transitionsType = dataType.GetElementType(0))
            using (NativeDataType datumType = dataType.GetElementType(1))
            {
                var transitionsSize = marshaler.InteropLibrary.GetNativeDataSize(transitionsType);
                // The data field follows the transitions field at the aligned end of the
                // transitions field.
                var dataOffset = (Int32)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(dataType, transitionsSize);
                var info = new DigitalTableInfo<TCopier>();
                info.TransitionsOffset = 0;
                info.DataOffset = dataOffset;
                info.TransitionCopier = createCopier(transitionsType);
                info.DataCopier = createCopier(datumType);
                return info;
            }
        }

        /// <summary>
        /// Returns the delegate that turns a native buffer into a .NET value for this flavor. Both
        /// complex flavors go through CreateAnalogWaveformReader, where WaveformHelper picks
        /// complex handling from T. Any other flavor throws NativeMarshalException. This switch
        /// must stay in step with GetMeasurementDataClrType and CreateMeasurementDataWriter.
        /// </summary>
        public static BufferToDataCopier CreateMeasurementDataReader(NativeMarshal marshaler, NativeDataType type)
        {
            switch (type.MeasurementDataFlavor)
            {
                case NativeDataLibrary.MeasurementDataFlavor.Timestamp:
                    return ReadTimestamp;
                case NativeDataLibrary.MeasurementDataFlavor.UniformFloat32Waveform:
                    return CreateAnalogWaveformReader<Single>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformFloat64Waveform:
                    return CreateAnalogWaveformReader<Double>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt8Waveform:
                    return CreateAnalogWaveformReader<SByte>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt16Waveform:
                    return CreateAnalogWaveformReader<Int16>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt32Waveform:
                    return CreateAnalogWaveformReader<Int32>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt64Waveform:
                    return CreateAnalogWaveformReader<Int64>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt8Waveform:
                    return CreateAnalogWaveformReader<Byte>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt16Waveform:
                    return CreateAnalogWaveformReader<UInt16>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt32Waveform:
                    return CreateAnalogWaveformReader<UInt32>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt64Waveform:
                    return CreateAnalogWaveformReader<UInt64>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformComplex64Waveform:
                    return CreateAnalogWaveformReader<ComplexSingle>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformComplex128Waveform:
                    return CreateAnalogWaveformReader<ComplexDouble>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.DigitalTable:
                    return CreateDigitalTableReader(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.DigitalWaveform:
                    return CreateDigitalWaveformReader(marshaler, type);
                default:
                    throw new NativeMarshalException(String.Format(CultureInfo.InvariantCulture, "Cannot marshal measurement type <{0}>.", type.MeasurementDataFlavor));
            }
        }

        /// <summary>
        /// Gives the .NET type that the reader for each flavor returns. DigitalTable and
        /// DigitalWaveform both map to DigitalWaveform, because both digital readers build one.
        /// </summary>
        public static Type GetMeasurementDataClrType(NativeDataType type)
        {
            switch (type.MeasurementDataFlavor)
            {
                case NativeDataLibrary.MeasurementDataFlavor.Timestamp:
                    return typeof(PrecisionDateTime);
                case NativeDataLibrary.MeasurementDataFlavor.UniformFloat32Waveform:
                    return typeof(AnalogWaveform<Single>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformFloat64Waveform:
                    return typeof(AnalogWaveform<Double>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt8Waveform:
                    return typeof(AnalogWaveform<SByte>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt16Waveform:
                    return typeof(AnalogWaveform<Int16>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt32Waveform:
                    return typeof(AnalogWaveform<Int32>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt64Waveform:
                    return typeof(AnalogWaveform<Int64>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt8Waveform:
                    return typeof(AnalogWaveform<Byte>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt16Waveform:
                    return typeof(AnalogWaveform<UInt16>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt32Waveform:
                    return typeof(AnalogWaveform<UInt32>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt64Waveform:
                    return typeof(AnalogWaveform<UInt64>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformComplex64Waveform:
                    return typeof(ComplexWaveform<ComplexSingle>);
                case NativeDataLibrary.MeasurementDataFlavor.UniformComplex128Waveform:
                    return typeof(ComplexWaveform<ComplexDouble>);
                case NativeDataLibrary.MeasurementDataFlavor.DigitalTable:
                case NativeDataLibrary.MeasurementDataFlavor.DigitalWaveform:
                    return typeof(DigitalWaveform);
                default:
                    throw new NativeMarshalException(String.Format(CultureInfo.InvariantCulture, "Cannot marshal measurement type <{0}>.", type.MeasurementDataFlavor));
            }
        }

        /// <summary>
        /// Writer counterpart of CreateMeasurementDataReader. Complex flavors use
        /// GetAnalogWaveformWriter, which casts the data to ComplexWaveform&lt;T&gt; when T is a
        /// complex type.
        /// </summary>
        public static DataToBufferCopier CreateMeasurementDataWriter(NativeMarshal marshaler, NativeDataType type)
        {
            switch (type.MeasurementDataFlavor)
            {
                case NativeDataLibrary.MeasurementDataFlavor.Timestamp:
                    return WriteTimestamp;
                case NativeDataLibrary.MeasurementDataFlavor.UniformFloat32Waveform:
                    return GetAnalogWaveformWriter<Single>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformFloat64Waveform:
                    return GetAnalogWaveformWriter<Double>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt8Waveform:
                    return GetAnalogWaveformWriter<SByte>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt16Waveform:
                    return GetAnalogWaveformWriter<Int16>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt32Waveform:
                    return GetAnalogWaveformWriter<Int32>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformInt64Waveform:
                    return GetAnalogWaveformWriter<Int64>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt8Waveform:
                    return GetAnalogWaveformWriter<Byte>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt16Waveform:
                    return GetAnalogWaveformWriter<UInt16>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt32Waveform:
                    return GetAnalogWaveformWriter<UInt32>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformUInt64Waveform:
                    return GetAnalogWaveformWriter<UInt64>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformComplex64Waveform:
                    return GetAnalogWaveformWriter<ComplexSingle>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.UniformComplex128Waveform:
                    return GetAnalogWaveformWriter<ComplexDouble>(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.DigitalTable:
                    return GetDigitalTableWriter(marshaler, type);
                case NativeDataLibrary.MeasurementDataFlavor.DigitalWaveform:
                    return GetDigitalWaveformWriter(marshaler, type);
                default:
                    throw new NativeMarshalException(String.Format(CultureInfo.InvariantCulture, "Cannot marshal measurement type <{0}>.", type.MeasurementDataFlavor));
            }
        }

        /// <summary>
        /// Reads only the error field of a native waveform. The offsets are recomputed on each
        /// call. Elements 0, 1 and 2 of the native error cluster are copied, in that order, into a
        /// DynamicCluster with fields named status, errorCode and source.
        /// </summary>
        public static DynamicCluster ReadErrorInfo(NativeMarshal marshaler, IntPtr buffer, NativeDataType waveformType)
        {
            unsafe
            {
                var info = GetWaveformInfo(marshaler, waveformType, marshaler.GetReader);
                // Null is passed as the current data, so the copier has no earlier value to reuse.
                var errorCluster = (NativeCluster)info.ErrorCopier((byte*)buffer + info.ErrorOffset, null);
                return new DynamicCluster(new string[] { LocalizationHelpers.NotLocalized("status"), "errorCode".NotLocalized(), LocalizationHelpers.NotLocalized("source") }, new object[] { errorCluster[0], errorCluster[1], errorCluster[2] });
            }
        }

        /// <summary>
        /// Reads 16 bytes: an unsigned 64-bit fraction at offset 0, then signed 64-bit seconds at
        /// offset 8. currentData is ignored.
        /// </summary>
        internal static unsafe Object ReadTimestamp(void* buffer, Object currentData)
        {
            UInt64 fraction = *(UInt64*)buffer;
            Int64 seconds = *(Int64*)((byte*)buffer + sizeof(UInt64));
            try
            {
                // The result is always UTC, because the native value carries no time zone.
                return PrecisionDateTime.FromLabViewTime(seconds, fraction, DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Seconds outside the range PrecisionDateTime can hold are clamped instead of
                // thrown. Positive seconds give MaxValue; zero or negative seconds give MinValue.
                return seconds > 0 ? PrecisionDateTime.MaxValue : PrecisionDateTime.MinValue;
            }
        }

        /// <summary>
        /// Writes the same 16-byte layout that ReadTimestamp reads. data must be a boxed
        /// PrecisionDateTime, otherwise the unboxing cast throws; the writers in this class always
        /// pass one.
        /// </summary>
        internal static unsafe void WriteTimestamp(void* buffer, Object data)
        {
            // Converting to UTC first makes the stored seconds UTC, matching the DateTimeKind.Utc
            // used when reading.
            PrecisionDateTime value = ((PrecisionDateTime)data).ToUniversalTime();
            Int64 seconds;
            UInt64 fraction;
            value.ToLabViewTime(out seconds, out fraction);
            // StructureToPtr on a boxed UInt64 or Int64 writes 8 bytes: fraction first, then
            // seconds at offset 8.
            Marshal.StructureToPtr(fraction, (IntPtr)buffer, false);
            Marshal.StructureToPtr(seconds, (IntPtr)buffer + sizeof(UInt64), false);
        }

        /// <summary>
        /// Offsets, copiers and the complex check are computed once per writer; the returned
        /// delegate is called per value. When data is null it writes a default timestamp, a delta
        /// of 1.0, an empty ArraySegment and an attribute-free variant.
        /// </summary>
        private static DataToBufferCopier GetAnalogWaveformWriter<T>(NativeMarshal marshaler, NativeDataType waveformType)
        {
            WaveformInfo<DataToBufferCopier> info = GetWaveformInfo(marshaler, waveformType, marshaler.GetWriter);
            Boolean isComplexWaveform = typeof(T) == typeof(ComplexSingle) || typeof(T) == typeof(ComplexDouble);
            return (nativeData, data) =>
            {
                PrecisionDateTime timestamp = new PrecisionDateTime();
                Double delta = 1.0;
                NIVariant variant = new NIVariant(null, PFTypes.Void);
                // A default ArraySegment has a null Array; it reaches YCopier unchanged when data
                // is null.
                ArraySegment<T> waveformData = new ArraySegment<T>();
                if (data != null)
                {
                    if (isComplexWaveform)
                    {
                        ComplexWaveform<T> complexWaveform = (ComplexWaveform<T>)data;
                        // Overwrites timestamp and delta only where the waveform supplies them,
                        // and adds its extended properties to variant as attributes.
                        GetWaveformAttributeData(variant, complexWaveform.PrecisionTiming, complexWaveform.ExtendedProperties, ref timestamp, ref delta);

                        IComplexWaveformService2<T> waveformService = complexWaveform.GetService<IComplexWaveformService2<T>>();
                        // GetBuffer returns a segment of the waveform's storage, and the segment
                        // is what YCopier receives.
                        waveformData = waveformService.GetBuffer();
                    }
                    else
                    {
                        AnalogWaveform<T> analogWaveform = (AnalogWaveform<T>)data;
                        GetWaveformAttributeData(variant, analogWaveform.PrecisionTiming, analogWaveform.ExtendedProperties, ref timestamp, ref delta);

                        IAnalogWaveformService2<T> waveformService = analogWaveform.GetService<IAnalogWaveformService2<T>>();
                        waveformData = waveformService.GetBuffer();
                    }
                }

                unsafe
                {
                    // Fields are written in layout order: timestamp, then delta as a raw Double at
                    // its offset, then Y data, then attributes.
                    WriteTimestamp((byte*)nativeData + info.TimestampOffset, timestamp);
                    *((Double*)((byte*)nativeData + info.DeltaOffset)) = delta;
                    info.YCopier((byte*)nativeData + info.YOffset, waveformData);
                    info.AttributesCopier((byte*)nativeData + info.AttributesOffset, variant);
                }
            };
        }

        /// <summary>
        /// Fills the writer's timestamp, delta and attribute variant from a waveform's timing and
        /// extended properties. The timestamp is kept at the caller's default unless the timing has
        /// one. A stored override wins over the timing, so a NaN, infinite or zero delta saved by a
        /// reader is written back unchanged. Without an override, Regular mode gives SampleInterval
        /// in seconds, while None and Irregular throw NotSupportedException.
        /// </summary>
        private static void GetWaveformAttributeData(NIVariant variant, PrecisionWaveformTiming precisionTiming, ExtendedPropertyDictionary extendedProperties, ref PrecisionDateTime timestamp, ref Double delta)
        {
            if (precisionTiming.HasTimeStamp)
            {
                timestamp = precisionTiming.StartTime;
            }

            if (extendedProperties.Contains("NI.DeltaTimeOverride"))
            {
                delta = (Double)extendedProperties["NI.DeltaTimeOverride"];
            }
            else
            {
                switch (precisionTiming.SampleIntervalMode)
                {
                    case WaveformSampleIntervalMode.Regular:
                        // For example, a 1 ms regular interval gives a delta of 0.001.
                        delta = precisionTiming.SampleInterval.TotalSeconds;
                        break;
                    case WaveformSampleIntervalMode.None:
                    case WaveformSampleIntervalMode.Irregular:
                        throw new NotSupportedException();
                }
            }

            // Every extended property except the override becomes a variant attribute, typed from
            // its value with GetNIType.
            foreach (String key in extendedProperties.Keys)
            {
                if (key != "NI.DeltaTimeOverride".NotLocalized())
                {
                    Object value = extendedProperties[key];
                    variant.AddAttribute(key, new NIVariant(value, value.GetNIType()));
                }
            }
        }

        /// <summary>
        /// Converts a DigitalWaveform to the native digital-table layout from GetDigitalTableInfo.
        /// A null source passes null to both the transitions and data copiers.
        /// </summary>
        private static DataToBufferCopier GetDigitalTableWriter(NativeMarshal marshaler, NativeDataType waveformType)
        {
            DigitalTableInfo<DataToBufferCopier> info = GetDigitalTableInfo<DataToBufferCopier>(marshaler, marshaler.GetWriter);

            return (nativeData, source) =>
            {
                UInt32[] transitions = null;
                Byte[,] data = null;
                if (source != null)
                {
                    DigitalWaveform waveform = (DigitalWaveform)source;
                    DigitalState[,] originalData = waveform.GetService<IDigitalWaveformService>().GetData();
                    // Copies element by element into a byte array of the same shape. For example,
                    // a 2 by 3 state table becomes a 2 by 3 byte array holding each state's
                    // numeric value.
                    data = new Byte[originalData.GetLength(0), originalData.GetLength(1)];
                    for (int i = 0; i < originalData.GetLength(0); i++)
                    {
                        for (int j = 0; j < originalData.GetLength(1); j++)
                        {
                            data[i, j] = ((byte)originalData[i, j]);
                        }
                    }
                    // The transitions come only from the "NI.TransitionsToCompressData" extended
                    // property, which CreateDigitalTableReader sets when the native table has
                    // transitions.
                    transitions = (UInt32[])waveform.ExtendedProperties["NI.TransitionsToCompressData"];
                }

                unsafe
                {
                    info.TransitionCopier(((byte*)nativeData) + info.TransitionsOffset, transitions);
                    info.DataCopier(((byte*)nativeData) + info.DataOffset, data);
                }
            };
        }

        /// <summary>
        /// Writes a DigitalWaveform into the native waveform layout, passing the whole waveform
        /// object to YCopier, or null when source is null. Unlike GetWaveformAttributeData, timing
        /// that is not Regular and has no override keeps the default delta of 1.0 instead of
        /// throwing.
        /// </summary>
        private static DataToBufferCopier GetDigitalWaveformWriter(NativeMarshal marshaler, NativeDataType waveformType)
        {
            WaveformInfo<DataToBufferCopier> info = GetWaveformInfo(marshaler, waveformType, marshaler.GetWriter);
            return (nativeData, source) =>
            {
                PrecisionDateTime timestamp = new PrecisionDateTime();
                Double delta = 1.0;
                NIVariant variant = new NIVariant(null, PFTypes.Void);
                DigitalWaveform waveform = null;
                if (source != null)
                {
                    waveform = (DigitalWaveform)source;
                    if (waveform.PrecisionTiming.HasTimeStamp)
                    {
                        timestamp = waveform.PrecisionTiming.StartTime;
                    }
                    if (waveform.ExtendedProperties.Contains("NI.DeltaTimeOverride"))
                    {
                        delta = (Double)waveform.ExtendedProperties["NI.DeltaTimeOverride"];
                    }
                    else if (waveform.PrecisionTiming.SampleIntervalMode == WaveformSampleIntervalMode.Regular)
                    {
                        delta = waveform.PrecisionTiming.SampleInterval.TotalSeconds;
                    }

                    foreach (String key in waveform.ExtendedProperties.Keys)
                    {
                        // Both the delta override and the transitions property are excluded,
                        // because they are carried by the delta field and by the digital data
                        // rather than as attributes.
                        if (!key.Equals("NI.DeltaTimeOverride".NotLocalized()) && !key.Equals("NI.TransitionsToCompressData".NotLocalized()))
                        {
                            variant.AddAttribute(key, new NIVariant(waveform.ExtendedProperties[key], waveform.ExtendedProperties[key].GetNIType()));
                        }
                    }
                }

                unsafe
                {
                    WriteTimestamp((byte*)nativeData + info.TimestampOffset, timestamp);
                    *((Double*)((byte*)nativeData + info.DeltaOffset)) = delta;
                    // Writes in the same field order as the analog writer.
                    info.YCopier((byte*)nativeData + info.YOffset, waveform);
                    info.AttributesCopier((byte*)nativeData + info.AttributesOffset, variant);
                }
            };
        }

        /// <summary>
        /// Builds a reader that reuses the previous waveform when it can. The old waveform's array,
        /// or null if there is no suitable old waveform, is offered to YCopier. If the copier
        /// returns that same array, the old waveform object is kept and its timing and attributes
        /// are updated. Otherwise a new waveform is built around the returned array.
        /// </summary>
        internal static BufferToDataCopier CreateAnalogWaveformReader<T>(NativeMarshal marshaler, NativeDataType waveformType)
        {
            WaveformInfo<BufferToDataCopier> info = GetWaveformInfo(marshaler, waveformType, marshaler.GetReader);
            return (buffer, oldData) =>
            {
                // oldData may be wrapped reusable data; unwrapping yields the waveform from the
                // previous read, if any.
                ITimedWaveform analogWaveform = ReusableData.UnwrapTo<ITimedWaveform>(oldData);
                T[] reusableArray = WaveformHelper<T>.GetReusableArray(analogWaveform);

                T[] newArray = GetNewArray(info, reusableArray, buffer);
                // This is a reference comparison. With no old array, GetNewArray returns a
                // non-null array, so a new waveform is always created on the first read.
                if (reusableArray != newArray)
                {
                    analogWaveform = WaveformHelper<T>.CreateWaveformFromArray(newArray);
                }

                unsafe
                {
                    PrecisionDateTime timestamp = (PrecisionDateTime)ReadTimestamp((byte*)buffer + info.TimestampOffset, null);
                    Double delta = *((Double*)((byte*)buffer + info.DeltaOffset));
                    // Timing is set after the data is loaded, because SetWaveformTiming sizes
                    // irregular timestamps from SampleCount.
                    SetWaveformTiming(analogWaveform, timestamp, delta);
                    NIVariant attributeData = (NIVariant)info.AttributesCopier((byte*)buffer + info.AttributesOffset, null);
                    // Attributes are only added or overwritten, so keys absent from the variant
                    // stay as they were on a reused waveform.
                    SetWaveformAttributeData(analogWaveform, attributeData);
                }

                return analogWaveform;
            };
        }

        /// <summary>
        /// The old array is wrapped so the Y copier may fill it in place. A null result becomes an
        /// empty array, so the caller never builds a waveform on null.
        /// </summary>
        private static unsafe T[] GetNewArray<T>(WaveformInfo<BufferToDataCopier> info, T[] oldArray, void* buffer)
        {
            T[] newArray = (T[])info.YCopier((Byte*)buffer + info.YOffset, ReusableData.Wrap(oldArray));
            return newArray ?? new T[0];
        }

        /// <summary>
        /// Maps a native delta in seconds onto .NET timing. NaN and infinity cannot be an interval,
        /// so they are stored in the override. Digital waveforms then get a zero regular interval,
        /// while other waveforms get irregular timing with every sample at the start timestamp. A
        /// zero delta is also stored in the override, with a placeholder 1.0 interval. Any other
        /// delta becomes the regular interval and clears an override left from an earlier read.
        /// </summary>
        private static void SetWaveformTiming(ITimedWaveform waveform, PrecisionDateTime timestamp, Double delta)
        {
            if (Double.IsInfinity(delta) || Double.IsNaN(delta))
            {
                waveform.ExtendedProperties["NI.DeltaTimeOverride"] = delta;
                if (waveform is DigitalWaveform)
                {
                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(PrecisionTimeSpan.Zero, timestamp);
                }
                else
                {
                    // SampleCount must already reflect the loaded data, so the timestamp array has
                    // one entry per sample.
                    PrecisionDateTime[] timestamps = new PrecisionDateTime[waveform.SampleCount];
                    for (int i = 0; i < timestamps.Length; i++)
                    {
                        timestamps[i] = timestamp;
                    }
                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithIrregularInterval(timestamps);
                }
            }
            else
            {
                if (delta == 0)
                {
                    waveform.ExtendedProperties["NI.DeltaTimeOverride"] = delta;
                    // Example: a delta of 0 stores override 0 and an interval of 1.0; on write the
                    // override wins and 0 goes back to the buffer.
                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan(1.0), timestamp);
                }
                else
                {
                    // Example: a delta of 0.002 gives a 0.002 interval, which the writer reads
                    // back through SampleInterval.TotalSeconds.
                    waveform.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(new PrecisionTimeSpan(delta), timestamp);
                    // Removing the override matters on a reused waveform; otherwise a stale
                    // override would win over this interval when the waveform is written.
                    waveform.ExtendedProperties.Remove("NI.DeltaTimeOverride");
                }
            }
        }

        /// <summary>
        /// Copies each variant attribute into the waveform's extended properties.
        /// </summary>
        private static void SetWaveformAttributeData(ITimedWaveform waveform, NIVariant variant)
        {
            ExtendedPropertyDictionary extendedProperties = waveform.ExtendedProperties;
            foreach (var item in variant.VariantAttributes)
            {
                // Strings, integers, doubles, booleans and arrays of them are stored as plain .NET
                // data; any other attribute is stored as its NIVariant. The writers rewrap both
                // kinds through GetNIType.
                if (item.Value.InnerType.IsNITypeBasicDotNetType())
                {
                    extendedProperties[item.Name] = item.Value.Data;
                }
                else
                {
                    extendedProperties[item.Name] = item.Value;
                }
            }
        }

        /// <summary>
        /// True for a string, integer, double or boolean type, or an array of any dimension whose
        /// element type is one of these.
        /// </summary>
        private static Boolean IsNITypeBasicDotNetType(this NIType type)
        {
            if (type.IsString() || type.IsArrayOfTypeAnyDimensions(x => x.IsString()) ||
                type.IsInteger() || type.IsArrayOfTypeAnyDimensions(x => x.IsInteger()) ||
                type.IsDouble() || type.IsArrayOfTypeAnyDimensions(x => x.IsDouble()) ||
                type.IsBoolean() || type.IsArrayOfTypeAnyDimensions(x => x.IsBoolean()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Always builds a new DigitalWaveform; oldData is ignored. Native data always goes through
        /// the fixed digital-table layout from GetDigitalTableInfo.
        /// </summary>
        internal static BufferToDataCopier CreateDigitalTableReader(NativeMarshal marshaler, NativeDataType waveformType)
        {
            DigitalTableInfo<BufferToDataCopier> info = GetDigitalTableInfo(marshaler, marshaler.GetReader);
            return (buffer, oldData) =>
            {
                DigitalWaveform digitalTable = null;
                UInt32[] transitions;

                unsafe
                {
                    // Null copier results become empty arrays, so an empty native table yields a 0
                    // by 0 waveform rather than null.
                    transitions = (UInt32[])info.TransitionCopier((byte*)buffer + info.TransitionsOffset, null) ?? new UInt32[0];
                    Byte[,] data = (Byte[,])info.DataCopier((byte*)buffer + info.DataOffset, null) ?? new Byte[0, 0];
                    DigitalState[,] originalData = new DigitalState[data.GetLength(0), data.GetLength(1)];
                    for (int i = 0; i < data.GetLength(0); i++)
                    {
                        for (int j = 0; j < data.GetLength(1); j++)
                        {
                            // Each byte is cast back to DigitalState, reversing the conversion in
                            // GetDigitalTableWriter.
                            originalData[i, j] = (DigitalState)data[i, j];
                        }
                    }
                    digitalTable = WaveformHelpers.CreateDigitalWaveform(originalData.GetLength(0), originalData.GetLength(1));
                    IDigitalWaveformService service = digitalTable.GetService<IDigitalWaveformService>();
                    service.LoadData(originalData);
                    // A digital table has no timing, so empty timing is set, without raising a
                    // changed event.
                    service.SetTimingNoChangedEvent(PrecisionWaveformTiming.Empty);
                }
                if (transitions != null && transitions.Length != 0)
                {
                    // Transitions are kept only when there are some, in the same property that
                    // GetDigitalTableWriter reads.
                    digitalTable.ExtendedProperties["NI.TransitionsToCompressData"] = transitions;
                }
                return digitalTable;
            };
        }

        /// <summary>
        /// Builds each DigitalWaveform from the Y field's copier, then applies timing and
        /// attributes from the other fields. oldData is ignored.
        /// </summary>
        internal static BufferToDataCopier CreateDigitalWaveformReader(NativeMarshal marshaler, NativeDataType waveformType)
        {
            WaveformInfo<BufferToDataCopier> info = GetWaveformInfo(marshaler, waveformType, marshaler.GetReader);
            return (buffer, oldData) =>
            {
                unsafe
                {
                    DigitalWaveform digitalWaveform = (DigitalWaveform)info.YCopier((byte*)buffer + info.YOffset, null);
                    PrecisionDateTime timestamp = (PrecisionDateTime)ReadTimestamp((byte*)buffer + info.TimestampOffset, null);
                    Double delta = *((Double*)((byte*)buffer + info.DeltaOffset));
                    // Because the result is a DigitalWaveform, a NaN or infinite delta gives a
                    // zero regular interval here rather than irregular timing.
                    SetWaveformTiming(digitalWaveform, timestamp, delta);
                    NIVariant attributeData = (NIVariant)info.AttributesCopier((byte*)buffer + info.AttributesOffset, null);
                    SetWaveformAttributeData(digitalWaveform, attributeData);
                    return digitalWaveform;
                }
            };
        }

        /// <summary>
        /// Chooses complex or analog waveform handling for an element type T, so
        /// CreateAnalogWaveformReader can serve both families with one code path.
        /// </summary>
        abstract class WaveformHelper<T>
        {
            /// <summary>
            /// Static fields in a generic class are separate for each T, so each element type
            /// caches its own helper.
            /// </summary>
            private static WaveformHelper<T> _instance;

            protected abstract ITimedWaveform CreateFromArrayCore(T[] array);

            protected abstract T[] GetReusableArrayCore(ITimedWaveform waveform);

            internal static ITimedWaveform CreateWaveformFromArray(T[] array)
            {
                return Instance.CreateFromArrayCore(array);
            }

            internal static T[] GetReusableArray(ITimedWaveform waveform)
            {
                return Instance.GetReusableArrayCore(waveform);
            }

            private static WaveformHelper<T> Instance
            {
                get
                {
                    // Created on first use and then reused.
                    return _instance ?? (_instance = CreateInstance());
                }
            }

            private static WaveformHelper<T> CreateInstance()
            {
                // Uses the same complex test as GetAnalogWaveformWriter. Every other T is treated
                // as an analog element type.
                if (typeof(T) == typeof(ComplexSingle) || typeof(T) == typeof(ComplexDouble))
                {
                    return new Complex();
                }

                return new Analog();
            }

            private sealed class Complex : WaveformHelper<T>
            {
                protected override ITimedWaveform CreateFromArrayCore(T[] array)
                {
                    // Starts from an empty waveform and loads the array without raising a changed
                    // event, because the reader is still filling in timing and attributes.
                    ITimedWaveform waveform = WaveformHelpers.CreateComplexWaveform<T>(0);
                    GetService(waveform).LoadDataNoChangedEvent(array);
                    return waveform;
                }

                protected override T[] GetReusableArrayCore(ITimedWaveform waveform)
                {
                    var service = GetService(waveform);
                    if (service == null)
                    {
                        return null;
                    }
                    // Returns the whole backing array, not just the segment, because the reader
                    // compares this reference with what the Y copier returns.
                    return service.GetBuffer().Array;
                }

                private IComplexWaveformService2<T> GetService(ITimedWaveform waveform)
                {
                    // A null waveform gives a null service, so GetReusableArrayCore returns null
                    // and the reader builds a new waveform.
                    if (waveform == null)
                    {
                        return null;
                    }
                    return waveform.GetService<IComplexWaveformService2<T>>();
                }
            }

            private sealed class Analog : WaveformHelper<T>
            {
                protected override ITimedWaveform CreateFromArrayCore(T[] array)
                {
                    // Same approach as the complex helper, but for analog waveforms.
                    ITimedWaveform waveform = WaveformHelpers.CreateAnalogWaveform<T>(0);
                    GetService(waveform).LoadDataNoChangedEvent(array);
                    return waveform;
                }

                protected override T[] GetReusableArrayCore(ITimedWaveform waveform)
                {
                    var service = GetService(waveform);
                    if (service == null)
                    {
                        return null;
                    }
                    // Like the complex helper, returns the whole backing array for the reader's
                    // reference comparison.
                    return service.GetBuffer().Array;
                }

                private IAnalogWaveformService2<T> GetService(ITimedWaveform waveform)
                {
                    if (waveform == null)
                    {
                        return null;
                    }
                    return waveform.GetService<IAnalogWaveformService2<T>>();
                }
            }
        }
    }
}
