using System;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.NativeTarget.Runtime.Marshaling;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>   Buffer containing native data.  Automatically managed by the CLR. </summary>
    public sealed class NativeDataBuffer : IDisposable
    {
        /// <summary>
        /// Guards DataPointer and _managedData so reads, custom reads and Dispose never interleave
        /// on the same native pointer.
        /// </summary>
        private readonly object _lockObject = new object();
        private NativeDataType _dataType;
        private readonly NativeMarshal _marshaler;
        private object _managedData;
        private DateTime _lastUpdate;

        /// <summary>
        /// Primitive values are read into managed memory at once and keep no native pointer; every
        /// other type is deep-copied, so the buffer owns data that does not depend on the caller's
        /// pointer.
        /// </summary>
        public static NativeDataBuffer CreateNativeDataBuffer(NativeMarshal marshaler, IntPtr data, NativeDataType type)
        {
            NativeTypeCode typeCode = type.NativeTypeCode;

            //Primitive data types are marshaled directly into managed data.
            if (typeCode.IsPrimitive())
            {
                // DataPointer stays IntPtr.Zero here, which GetManagedValue and the custom reader
                // treat as managed-only data. The passed type is neither stored nor copied.
                return new NativeDataBuffer(marshaler, MarshalData(marshaler, data, type, null), typeCode);
            }

            IntPtr copiedDataPointer;
            if (typeCode == NativeTypeCode.subArrayCode)
            {
                NativeRuntimeExecutionLibrary.Instance.CopyNativeSubArrayToArray(type, data, out copiedDataPointer);
                // The copy is a full array, so the stored type is switched to match; later
                // marshaling and deflating must use the type that describes the copied data, not
                // the sub-array type.
                type = marshaler.InteropLibrary.GetArrayTypeFromSubArrayType(type);
            }
            else if (typeCode == NativeTypeCode.substringCode)
            {
                NativeRuntimeExecutionLibrary.Instance.CopyNativeSubStringToString(type, data, out copiedDataPointer);
                type = marshaler.InteropLibrary.GetStringTypeFromSubStringType(type);
            }
            else
            {
                NativeRuntimeExecutionLibrary.Instance.CopyNativeData(type, data, out copiedDataPointer);
            }

            // The type is copied because Dispose releases _dataType; the caller keeps ownership of
            // the type it passed in.
            return new NativeDataBuffer(marshaler, copiedDataPointer, type.Copy(), typeCode);
        }

        /// <summary>   Constructs a data value from a flattened data value. </summary>
        /// <param name="flattenedData">    Flattened data. </param>
        /// <param name="type">         Type of the data value. </param>
        /// <param name="marshaler">    The marshaler to use to marshal data. </param>
        public static NativeDataBuffer CreateNativeDataBuffer(byte[] flattenedData, NativeDataType type, NativeMarshal marshaler)
        {
            IntPtr buffer = NativeRuntimeExecutionLibrary.Instance.AllocateTdrDataBuffer(type, false);
            var dataBuffer = new NativeDataBuffer(marshaler, buffer, type.Copy(), type.NativeTypeCode);
            try
            {
                // Unflattens the whole byte array, starting at offset 0, into the newly allocated
                // buffer.
                NativeRuntimeExecutionLibrary.Instance.UnflattenDataToTdrDataPointer(flattenedData, //data
                    flattenedData.Length, //sizeInBytes
                    0, //offset
                    type, //type
                    buffer); //buffer
            }
            catch
            {
                // The buffer is freed when unflattening fails.
                dataBuffer.Dispose();
                throw;
            }
            return dataBuffer;
        }

        /// <summary>   Initializes from a native data type. </summary>
        /// <param name="data">     The data. </param>
        /// <param name="type"> The data type of the data value. </param>
        private NativeDataBuffer(NativeMarshal marshaler, IntPtr dataPointer, NativeDataType type, NativeTypeCode typeCode)
        {
            _marshaler = marshaler;
            DataPointer = dataPointer;
            _dataType = type;
            DataTypeCode = typeCode;
        }

        /// <summary>   Initializes from a managed data value. </summary>
        /// <param name="data"> The data. </param>
        private NativeDataBuffer(NativeMarshal marshaler, object managedData, NativeTypeCode typeCode)
        {
            _marshaler = marshaler;            
            _managedData = managedData;
            _lastUpdate = DateTime.UtcNow;
            DataTypeCode = typeCode;
        }

        /// <summary> Gets a pointer to the native data. </summary>
        /// <value> The data pointer. </value>
        internal IntPtr DataPointer
        {
            get;
            private set;
        }

        /// <summary> Gets or sets the type of the data. </summary>
        /// <value> The type of the data. </value>
        public NativeTypeCode DataTypeCode { get; private set; }

        /// <summary>   Gets the ni type from native data type. </summary>
        /// <param name="nativeDataType">   The native data type. </param>
        /// <returns>   The ni type from native data type. </returns>
        public NIType GetNITypeFromNativeDataType(NativeDataType nativeDataType)
        {
            return this._marshaler.GetNIType(nativeDataType);
        }

        /// <summary>   Gets the value as a generic object. </summary>
        /// <returns>   null if it fails, else the managed value. </returns>
        public object GetManagedValue()
        {
            lock (_lockObject)
            {
                // In the case where the Native DataValue_Ref is based on managed memory
                // (this is indicated by a NULL Native pointer).  The managed memory will
                // be safe to directly return.
                if (DataPointer == IntPtr.Zero)
                {
                    return _managedData;
                }

                try
                {
                    // Marshaling happens only once: the native data is released afterwards even
                    // when the reader throws, and later calls return the stored value from the
                    // zero-pointer branch. _lastUpdate therefore records the first successful
                    // read, not each call.
                    _managedData = MarshalData(_marshaler, DataPointer, _dataType, null);
                    _lastUpdate = DateTime.UtcNow;
                }
                finally
                {
                    //Release the native data now that it has been marshaled into managed data.
                    DisposeDataPointer();
                }

                return _managedData;
            }
        }

        /// <summary> Gets the value as a generic object. </summary>
        /// <param name="customDataReader"> The function to read this particular value. </param>
        /// <param name="value"> The value. </param>
        /// <returns> <c>true</c>, if it successful. </returns>
        public bool TryGetManagedValueUsingCustomReader(BufferToRawDataCopier customDataReader, out object value)
        {
            Verifier.VerifyArgumentIsNotNull(customDataReader, "customDataReader");
            value = null;

            lock (_lockObject)
            {
                //If we have no native data then we cannot use the custom reader, this could be managed based data.
                if (DataPointer == IntPtr.Zero)
                {
                    // After the first GetManagedValue the pointer is zero, so a custom reader only
                    // works before the value has been read in managed form.
                    return false;
                }
                // The reader runs under the lock, so Dispose cannot free the pointer while it is
                // being read.
                value = customDataReader(DataPointer);
            }

            return true;
        }

        /// <summary>   Gets the last update. </summary>
        /// <returns>   The last update. </returns>
        public DateTime GetLastUpdate()
        {
            return _lastUpdate;
        }

        private static unsafe object MarshalData(NativeMarshal marshaler, IntPtr dataPtr, NativeDataType dataType, object currentValue)
        {
            // No existing value is passed in for the reader to update.
            return marshaler.GetReader(dataType)((void*)dataPtr, currentValue);
        }

        /// <summary>   Releases any native data owned by this DataValue_Ref. </summary>
        public void Dispose()
        {
            lock (_lockObject)
            {
                Dispose(true);
            }
            // Suppressed only after the native data is released; the finalizer would otherwise
            // repeat the cleanup.
            GC.SuppressFinalize(this);
        }

        /// <summary> Releases unmanaged and - optionally - managed resources. </summary>
        /// <param name="disposing"> true to release both managed and unmanaged resources; false to release only unmanaged resources. </param>
        private void Dispose(bool disposing)
        {
            // The pointer is released before the type because deflating it needs _dataType.
            DisposeDataPointer();

            if (_dataType != null)
            {
                _dataType.Dispose();
                _dataType = null;
            }
        }

        /// <summary> Releases data pointer resources. </summary>
        private void DisposeDataPointer()
        {
            // Make sure we have a DataPointer to delete
            if (DataPointer != IntPtr.Zero)
            {
                try
                {
                    // Deflating releases the data the buffer refers to; DSDisposePointer then
                    // frees the buffer itself. Deflate errors are swallowed so the buffer is still
                    // freed.
                    NativeRuntimeExecutionLibrary.Instance.DeflateNativeData(_dataType, DataPointer);
                }
                catch (NIErrorException)
                {
                    // Catch error when trying to deflate strings in 64-bit space.
                }

                NativeRuntimeExecutionLibrary.Instance.DSDisposePointer(DataPointer);
                // Zeroing makes repeated calls no-ops and marks the value as managed-only.
                DataPointer = IntPtr.Zero;
            }
        }

        /// <summary> Finalizes the data value.</summary>
        ~NativeDataBuffer()
        {
            try
            {
                // The finalizer path does the same cleanup as Dispose, just without taking the
                // lock.
                Dispose(false);
            }
            catch (Exception e) when (ExceptionHelper.ShouldExceptionBeCaught(e))
            {
                // Ignore finalizer exceptions since there is no way to recover from them.
            }
        }
    }
}
