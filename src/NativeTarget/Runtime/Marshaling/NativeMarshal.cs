using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.Restricted;
using NationalInstruments.Restricted.NativeTarget;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Converts between managed values and native buffers, keeping one reader and one writer per
    /// native type, built lazily and shared across threads.
    /// </summary>
    public class NativeMarshal
    {
        /// <summary>
        /// Creates a new NativeMarshal.
        /// </summary>
        /// <param name="interopLibrary">Interop library.</param>
        public NativeMarshal(NativeDataLibrary interopLibrary)
            : this(interopLibrary, null)
        {
        }

        /// <summary>
        /// Creates a new NativeMarshal with or without a serialization method.
        /// </summary>
        /// <param name="interopLibrary">Interop library.</param>
        /// <param name="serializer">Serializer to serialize the data with.</param>
        public NativeMarshal(NativeDataLibrary interopLibrary, IJsonTypeSerialization serializer)
            : this(interopLibrary, serializer, NativeLVContext.NullContext)
        {
        }

        /// <summary>
        /// Creates a new NativeMarshal with or without a Json serialization method.
        /// </summary>
        /// <param name="interopLibrary">Interop library.</param>
        /// <param name="serializer">Serializer to serialize the data with.</param>
        /// <param name="context">Some types such as variants need a lvexports accessor to serialize themselves.
        /// This accessor will come from the root vi whose cgbuilders have called the constructor. Passing a 
        /// NULL context is also possible.</param>
        public NativeMarshal(NativeDataLibrary interopLibrary, IJsonTypeSerialization serializer, NativeLVContext context)
        {
            InteropLibrary = interopLibrary;
            TdrCache = new TdrCache();
            Serializer = serializer;
            LVContext = context;

            // Both caches share one TdrCache so a type checked in for reading and for writing maps
            // to the same permanent key.
            _readerCache = new ThreadSafeCopierCache<BufferToDataCopier>(CreateReader, TdrCache);
            _writerCache = new ThreadSafeCopierCache<DataToBufferCopier>(CreateWriter, TdrCache);

        }

        /// <summary>
        /// Gets the parent marhsaling library.
        /// </summary>
        public NativeDataLibrary InteropLibrary { get; private set; }

        /// <summary>
        /// Gets the tdr cache instance for this marshaler.
        /// </summary>
        internal TdrCache TdrCache { get; private set; }

        /// <summary>
        /// Serializer we wish to use with this marshaling library.
        /// </summary>
        public IJsonTypeSerialization Serializer { get; private set; }

        /// <summary>
        /// LV Context to serialize variants with.
        /// </summary>
        public NativeLVContext LVContext { get; }

        /// <summary>
        /// Write the buffer with the type and data.
        /// </summary>
        /// <param name="buffer">Buffer to write.</param>
        /// <param name="tdr">Pointer to the type descriptor.</param>
        /// <param name="value">Data to write.</param>
        public void Write(IntPtr buffer, TdrPointer tdr, object value)
        {
            var nativeType = new NativeDataType(tdr, InteropLibrary);
            Write(buffer, nativeType, value);
            // The type wraps a caller-owned tdr; clearing it keeps the wrapper from acting on a
            // descriptor it does not own.
            nativeType.SetTdrToNull();
        }

        /// <summary>
        /// Writes the value to the buffer based on LV native data format. Use NativeDataType(tdr) 
        /// when converting a tdr pointer to a native type format.
        /// </summary>
        /// <param name="buffer">Buffer to write.</param>
        /// <param name="nativeType">The LV native data type format.</param>
        /// <param name="value">The value to write.</param>
        public unsafe void Write(IntPtr buffer, NativeDataType nativeType, object value)
        {
            try
            {
                GetWriter(nativeType)((void*) buffer, value);
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                // Errors are logged and rethrown unchanged, since a failed write may leave the
                // native buffer partly written.
                Log.ReportError(2985493982u, ex, $"Marshaling exception thrown. This may corrupt lvffrt.dll");
                throw;
            }
        }

        /// <summary>
        /// Allocates a data buffer for the native type in LV data space, writes the
        /// value into it and returns the handle which can be used later 
        /// to deallocate memory. 
        /// </summary>
        /// <param name="nativeType">LV data format.</param>
        /// <param name="value">Data to serialize.</param>
        /// <returns>The handle of the allocated data buffer.</returns>
        public IntPtr WriteIntoNativeHandle(NativeDataType nativeType, object value)
        {
            // The caller owns the returned handle and must free it; if the write throws, the
            // handle is freed and not returned.
            IntPtr handle = NativeRuntimeExecutionLibrary.Instance.AllocateTdrDataBuffer(nativeType, false);
            try
            {
                Write(handle, nativeType, value);
            }
            catch
            {
                NativeRuntimeExecutionLibrary.Instance.DeflateNativeData(nativeType, handle);
                NativeRuntimeExecutionLibrary.Instance.DSDisposePointer(handle);
                throw;
            }
            return handle;
        }

        /// <summary>
        /// Returns the data value contained in the buffer pointing to the native data.
        /// Use NativeDataType(tdr) when creating the native type format.
        /// </summary>
        /// <param name="buffer">Native data buffer.</param>
        /// <param name="tdr">Pointer to the type descriptor.</param>
        public object Read(IntPtr buffer, TdrPointer tdr)
        {
            var nativeType = new NativeDataType(tdr, InteropLibrary);
            var value = Read(buffer, nativeType);
            nativeType.SetTdrToNull();
            return value;
        }

        /// <summary>
        /// Returns the data value contained in the buffer pointing to the native data.
        /// </summary>
        /// <param name="buffer">Native data buffer.</param>
        /// <param name="nativeType">The LV native data type format.</param>
        public unsafe object Read(IntPtr buffer, NativeDataType nativeType)
        {
            try
            {
                return GetReader(nativeType)((void*)buffer, null);
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                Log.ReportError(2616369207u, ex, $"Marshaling exception thrown. This may corrupt lvffrt.dll");
                throw;
            }
        }

        /// <summary>
        /// Returns NI Type for the given native data type.
        /// </summary>
        /// <param name="nativeType">The LV native data type.</param>
        /// <returns>NI Type equivalent of LV native data type.</returns>
        public NIType GetNIType(NativeDataType nativeType)
        {
            // If the serializer is not a NativeJsonTypeSerialization, the visitor gets null.
            var visitor = new NativeDataTypeToNITypeVisitor(Serializer as NativeJsonTypeSerialization);
            visitor.Visit(nativeType);
            return visitor.NIType;
        }

        /// <summary>
        /// Use this helper function to read the contents of a buffer.
        /// </summary>
        /// <param name="buffer">The data buffer.</param>
        /// <param name="nativeDataNIType">The type needed to read the data in buffer.</param>
        /// <returns>The read data.</returns>
        public object ReadBufferHelper(IntPtr buffer, NIType nativeDataNIType)
        {
            using (var nativeType = NativeDataType.FromNIType(nativeDataNIType, Serializer, InteropLibrary))
            {
                return Read(buffer, nativeType);
            }
        }

        /// <summary>
        /// Given a NIType and a .NET object, generate a pointer to a LV DSHandle 
        /// containing the memory address and handle to a buffer storing the data.
        /// This pointer can then be transferred to a non net component.
        /// </summary>
        /// <param name="data">Argument data to serialize.</param>
        /// <param name="dataNIType">NIType associated with the data.</param>
        /// <returns>A pointer to a DSHandle on the LV data space.</returns>
        public IntPtr CreateNativeInformationForDataCopy(object data, NIType dataNIType)
        {
            using (var nativeType = NativeDataType.FromNIType(dataNIType, Serializer, InteropLibrary))
            {
                var dataHandle = WriteIntoNativeHandle(nativeType, data);
                // The block holds two pointer-sized slots: the data size, then the data pointer.
                // On 64-bit this is 16 bytes.
                var size = new UIntPtr((uint)(Marshal.SizeOf(typeof(IntPtr))*2)); //LV DSHandle has 2 pointers

                var dsHandle = NativeRuntimeExecutionLibrary.Instance.DSNewPointer(size);

                var nativeSize = NativeRuntimeExecutionLibrary.Instance.GetNativeDataSize(nativeType);
                //Write the DataSize
                Marshal.WriteInt64(dsHandle, nativeSize);
                //Write Data Pointer
                Marshal.WriteInt64(dsHandle + Marshal.SizeOf(typeof(IntPtr)), dataHandle.ToInt64());
                return dsHandle;
            }
        }

        /// <summary>
        /// Return the buffer to data reader.
        /// </summary>
        /// <param name="nativeType">The target data TD in LabVIEW.</param>
        /// <returns>Returns the buffer to data reader.</returns>
        public BufferToDataCopier GetReader(NativeDataType nativeType)
        {
            return _readerCache.GetCopier(nativeType);
        }


        /// <summary>
        /// Return the data to buffer writer.
        /// </summary>
        /// <param name="nativeType">The target data TD in LabVIEW.</param>
        /// <returns>Returns the data to buffer writer.</returns>
        internal DataToBufferCopier GetWriter(NativeDataType nativeType)
        {
            return _writerCache.GetCopier(nativeType);
        }

        private unsafe BufferToDataCopier CreateReader(NativeDataType type)
        {
            switch (type.NativeTypeCode)
            {
                case NativeTypeCode.iB:
                    // Each scalar reader dereferences the buffer as the matching CLR type and
                    // boxes the result; the buffer must be aligned and large enough for that type.
                    return (buffer, currentData) => *(sbyte*)buffer;
                case NativeTypeCode.iW:
                    return (buffer, currentData) => *(short*)buffer;
                case NativeTypeCode.iL:
                    return (buffer, currentData) => *(int*)buffer;
                case NativeTypeCode.iQ:
                    return (buffer, currentData) => *(long*)buffer;

                case NativeTypeCode.uB:
                // Enum codes share the storage of the unsigned integer of the same width.
                case NativeTypeCode.eB:
                    return (buffer, currentData) => *(byte*)buffer;
                case NativeTypeCode.uW:
                case NativeTypeCode.eW:
                    return (buffer, currentData) => *(ushort*)buffer;
                case NativeTypeCode.uL:
                case NativeTypeCode.eL:
                    return (buffer, currentData) => *(uint*)buffer;
                case NativeTypeCode.uQ:
                    // The 64-bit unsigned value is read through a signed pointer and cast, which
                    // keeps the bit pattern; for example, all bits set reads as ulong.MaxValue.
                    return (buffer, currentData) => (ulong)(*(long*)buffer);

                case NativeTypeCode.fS:
                    return (buffer, currentData) => *(float*)buffer;
                case NativeTypeCode.fD:
                    return (buffer, currentData) => *(double*)buffer;

                case NativeTypeCode.cS:
                    return (buffer, currentData) => *(ComplexSingle*)buffer;
                case NativeTypeCode.cD:
                    return (buffer, currentData) => *(ComplexDouble*)buffer;
                case NativeTypeCode.cX:
                case NativeTypeCode.fxpCode:
                    return ScalarDataCopiers.CreateFixedPointReader(this, type);
                case NativeTypeCode.boolCode:
                    // Any nonzero byte reads as true.
                    return (buffer, currentData) => *(byte*)buffer != 0;
                case NativeTypeCode.stringCode:
                case NativeTypeCode.tagCode:
                    return ScalarDataCopiers.ReadString;
                case NativeTypeCode.pathCode:
                    return (buffer, currentData) => ScalarDataCopiers.ReadPath(this, buffer, currentData);
                case NativeTypeCode.substringCode:
                    return ScalarDataCopiers.CreateSubStringReader(this, type);

                case NativeTypeCode.arrayCode:
                    return ArrayDataCopiers.CreateArrayReader(this, type);
                case NativeTypeCode.subArrayCode:
                    return ArrayDataCopiers.CreateSubArrayReader(this, type);
                case NativeTypeCode.clusterCode:
                    return ClusterDataCopiers.CreateClusterReader(this, type);
                case NativeTypeCode.measureDataCode:
                    return MeasurementDataCopiers.CreateMeasurementDataReader(this, type);

                case NativeTypeCode.cfpCode:
                    return ScalarDataCopiers.CreateComplexFixedPointReader(this, type);
                case NativeTypeCode.refNumCode:
                    return ScalarDataCopiers.CreateRefnumReader(this, type);
                // LVVariant's RW
                case NativeTypeCode.lvVariantCode:
                    return NIVariantDataCopiers.CreateVariantReader(this, type);

                // ActiveXExternal Data
                case NativeTypeCode.extDataCode:
                    return ActiveXExternalDataCopiers.CreateReaderForExternalData(this, type);

                default:
                    throw new NativeMarshalException(string.Format(CultureInfo.InvariantCulture,
                        "Cannot marshal-read type code <{0}>.", type.NativeTypeCode));
            }
        }

        private unsafe DataToBufferCopier CreateWriter(NativeDataType type)
        {
            switch (type.NativeTypeCode)
            {
                case NativeTypeCode.iB:
                    // Writers unbox with an exact cast, so the boxed value must be of the matching
                    // CLR type; a boxed int passed for a short code throws InvalidCastException.
                    return (buffer, data) => *(sbyte*)buffer = (sbyte)data;
                case NativeTypeCode.iW:
                    return (buffer, data) => *(short*)buffer = (short)data;
                case NativeTypeCode.iL:
                    return (buffer, data) => *(int*)buffer = (int)data;
                case NativeTypeCode.iQ:
                    return (buffer, data) => *(long*)buffer = (long)data;

                case NativeTypeCode.uB:
                case NativeTypeCode.eB:
                    return (buffer, data) => *(byte*)buffer = (byte)data;
                case NativeTypeCode.uW:
                case NativeTypeCode.eW:
                    return (buffer, data) => *(ushort*)buffer = (ushort)data;
                case NativeTypeCode.uL:
                case NativeTypeCode.eL:
                    // Stored through a signed pointer after unboxing as unsigned; the bit pattern
                    // is unchanged.
                    return (buffer, data) => *(int*)buffer = (int)(uint)data;
                case NativeTypeCode.uQ:
                    return (buffer, data) => *(long*)buffer = (long)(ulong)data;

                case NativeTypeCode.fS:
                    return (buffer, data) => *(float*)buffer = (float)data;
                case NativeTypeCode.fD:
                    return (buffer, data) => *(double*)buffer = (double)data;

                case NativeTypeCode.cS:
                    return (buffer, data) => *(ComplexSingle*)buffer = (ComplexSingle)data;
                case NativeTypeCode.cD:
                    return (buffer, data) => *(ComplexDouble*)buffer = (ComplexDouble)data;
                case NativeTypeCode.cfpCode:
                    return ScalarDataCopiers.CreateComplexFixedPointWriter(this, type);
                case NativeTypeCode.boolCode:
                    // True is written as 1 and false as 0 in a single byte.
                    return (buffer, data) => *(sbyte*)buffer = ((bool)data) ? (sbyte)1 : (sbyte)0;
                case NativeTypeCode.stringCode:
                case NativeTypeCode.tagCode:
                    return (buffer, data) => ScalarDataCopiers.WriteString(this, buffer, data);
                case NativeTypeCode.pathCode:
                    return (buffer, data) => ScalarDataCopiers.WritePath(this, buffer, data);
                case NativeTypeCode.substringCode:
                    return ScalarDataCopiers.CreateSubStringWriter(type);

                case NativeTypeCode.arrayCode:
                    return NativeDataWrapperDataCopiers.CreateArrayWriter(this, type);
                case NativeTypeCode.subArrayCode:
                    return ArrayDataCopiers.CreateSubArrayWriter(type);
                case NativeTypeCode.clusterCode:
                    return ClusterDataCopiers.CreateClusterWriter(this, type);
                case NativeTypeCode.measureDataCode:
                    return NativeDataWrapperDataCopiers.CreateWaveformWriter(this, type);

                // Like the reader and the CLR type, cX is written as fixed point.
                case NativeTypeCode.cX:
                case NativeTypeCode.fxpCode:
                    return ScalarDataCopiers.CreateFixedPointWriter(this, type);
                case NativeTypeCode.refNumCode:
                    return ScalarDataCopiers.CreateRefnumWriter(this, type);

                case NativeTypeCode.lvVariantCode:
                    // Variant writing needs a non-null context; a marshaler built without one
                    // fails here when a variant writer is first requested.
                    if (LVContext.IsNull())
                    {
                        //Variant serialization goes through a sub vi for creation which requires a valid context
                        throw new NotSupportedException($"LVContext should not be empty when serializing Variants." +
                                                        $"We should have used the constructor of NativeMarshal that takes the Target's LVContext.");
                    }

                    return NIVariantDataCopiers.CreateVariantWriter(this, type, Serializer, LVContext);
                // ActiveXExternal Data
                case NativeTypeCode.extDataCode:
                    return ActiveXExternalDataCopiers.CreateWriterForExternalData(this, type);

                default:
                    throw new NativeMarshalException(string.Format(CultureInfo.InvariantCulture,
                        "Cannot marshal-write type code <{0}>.", type.NativeTypeCode));
            }
        }

        /// <summary>
        /// Maps a native type code to the CLR type its reader produces. With blittableOnly set,
        /// every type that has no fixed in-memory layout returns null.
        /// </summary>
        internal Type GetClrType(NativeDataType type, bool blittableOnly)
        {
            switch (type.NativeTypeCode)
            {
                case NativeTypeCode.iB:
                    return typeof(sbyte);
                case NativeTypeCode.iW:
                    return typeof(short);
                case NativeTypeCode.iL:
                    return typeof(int);
                case NativeTypeCode.iQ:
                    return typeof(long);

                case NativeTypeCode.uB:
                case NativeTypeCode.eB:
                    return typeof(byte);
                case NativeTypeCode.uW:
                case NativeTypeCode.eW:
                    return typeof(ushort);
                case NativeTypeCode.uL:
                case NativeTypeCode.eL:
                    return typeof(uint);
                case NativeTypeCode.uQ:
                    return typeof(ulong);

                case NativeTypeCode.fS:
                    return typeof(float);
                case NativeTypeCode.fD:
                    return typeof(double);

                case NativeTypeCode.cS:
                    return typeof(ComplexSingle);
                case NativeTypeCode.cD:
                    return typeof(ComplexDouble);
                case NativeTypeCode.cX:
                case NativeTypeCode.fxpCode:
                    return blittableOnly ? null : typeof(Number);
                case NativeTypeCode.boolCode:
                    return typeof(bool);
                case NativeTypeCode.stringCode:
                case NativeTypeCode.tagCode:
                case NativeTypeCode.substringCode:
                    return blittableOnly ? null : typeof(string);
                case NativeTypeCode.pathCode:
                    return blittableOnly ? null : typeof(NIPath);

                case NativeTypeCode.arrayCode:
                case NativeTypeCode.subArrayCode:
                    return blittableOnly ? null : typeof(Array);
                case NativeTypeCode.clusterCode:
                    return blittableOnly ? null : typeof(ICluster);
                case NativeTypeCode.measureDataCode:
                    return blittableOnly ? null : MeasurementDataCopiers.GetMeasurementDataClrType(type);

                case NativeTypeCode.cfpCode:
                    return blittableOnly ? null : typeof(ComplexNumber);

                case NativeTypeCode.refNumCode:
                    return blittableOnly ? null : ScalarDataCopiers.GetRefnumClrType(this, type);
                case NativeTypeCode.lvVariantCode:
                    return blittableOnly? null: typeof(NIVariant);

                // ActiveXExternal Data
                case NativeTypeCode.extDataCode:
                    return blittableOnly ? null : ActiveXExternalDataCopiers.GetClrTypeForExternalData(type);

                default:
                    throw new NativeMarshalException(string.Format(CultureInfo.InvariantCulture,
                        "Cannot get CLR type for type code <{0}>.", type.NativeTypeCode));
            }
        }

        private readonly ThreadSafeCopierCache<BufferToDataCopier> _readerCache;
        private readonly ThreadSafeCopierCache<DataToBufferCopier> _writerCache;

        /// <summary>
        /// Caches one copier per permanent type. The lock is not held while a copier is built,
        /// because building one can recurse into GetCopier for inner types.
        /// </summary>
        private sealed class ThreadSafeCopierCache<TCopier>
        {
            private readonly Dictionary<NativeDataType, TCopier> _cache = new Dictionary<NativeDataType, TCopier>();
            private readonly Func<NativeDataType, TCopier> _createCopier;
            private TdrCache _tdrCache;
            public ThreadSafeCopierCache(Func<NativeDataType, TCopier> createCopier, TdrCache tdrCache)
            {
                _createCopier = createCopier;
                _tdrCache = tdrCache;
            }

            public TCopier GetCopier(NativeDataType nativeType)
            {
                if (nativeType == null || nativeType.TdrPointer.IsNull())
                {
                    throw new NativeMarshalException("Type cannot be null.");
                }

                // Types are keyed by their permanent checked-in form so equal descriptors from
                // different callers share one entry.
                var permanentType = _tdrCache.CheckInPermanentType(nativeType);

                lock (_cache)
                {
                    TCopier cachedCopier;
                    if (_cache.TryGetValue(permanentType, out cachedCopier))
                    {
                        return cachedCopier;
                    }
                }

                // Two threads may both build a copier for the same type; only the first one stored
                // is kept and returned to all later callers.
                var copier = _createCopier(permanentType);

                lock (_cache)
                {
                    TCopier cachedCopier;
                    if (_cache.TryGetValue(permanentType, out cachedCopier))
                    {
                        // another thread snuck in and created this copier while we were creating it
                        return cachedCopier;
                    }

                    _cache.Add(permanentType, copier);

                    return copier;
                }
            }
        }
    }
}
