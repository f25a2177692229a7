using NationalInstruments.Core;
using NationalInstruments.DataValues;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Creates unsafe copy delegates between native and CLR representations of DataValue types
    /// </summary>
    internal static class ClusterDataCopiers
    {
        /// <summary>
        /// Pairs a field reader with the byte offset of that field, worked out once when the reader
        /// is created so each read only adds the offset to the cluster's base pointer.
        /// </summary>
        private struct OffsetBufferToDataCopier
        {
            public BufferToDataCopier Reader;
            /// <summary>
            /// Native element's name
            /// </summary>
            public string Name;
            /// <summary>
            /// Element's byte offset in the cluster
            /// </summary>
            public int Offset;
        }

        private struct OffsetDataToBufferCopier
        {
            public DataToBufferCopier Writer;
            /// <summary>
            /// Element's byte offset in the cluster
            /// </summary>
            public int Offset;
        }

        /// <summary>
        /// Create a delegate that copies from native data to CLR data
        /// </summary>
        /// <returns>The data copier delegate</returns>
        public static unsafe BufferToDataCopier CreateClusterReader(NativeMarshal marshaler, NativeDataType clusterType)
        {
            // Create the readers for each of the native cluster elements
            OffsetBufferToDataCopier[] fieldReaders = new OffsetBufferToDataCopier[marshaler.InteropLibrary.GetNativeDataTypeNumberOfElements(clusterType)];
            // Running byte position in the cluster; after each field it points just past that
            // field's data, before alignment padding is applied.
            int size = 0;
            for (uint i = 0; i < fieldReaders.Length; ++i)
            {
                using (NativeDataType fieldType = marshaler.InteropLibrary.GetNativeDataTypeElementType(clusterType, i))
                {
                    // Aligns the running position for this field's type first, so padding before a
                    // field is skipped and the offset stored is where the field actually starts.
                    size = (int)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(fieldType, size);
                    fieldReaders[i] = new OffsetBufferToDataCopier()
                    {
                        Reader = marshaler.GetReader(fieldType),
                        Name = marshaler.InteropLibrary.GetNativeDataTypeName(fieldType),
                        Offset = size,
                    };
                    // Advances past this field so the next field's alignment starts from its end;
                    // offsets therefore depend on processing fields in element order.
                    size = size + marshaler.InteropLibrary.GetNativeDataSize(fieldType);
                }
            }

            // The offsets and readers are captured, so the same delegate can be reused for every
            // read of this cluster type.
            return (buffer, currentData) =>
                {
                    NativeCluster result = new NativeCluster(clusterType, fieldReaders.Length);
                    ICluster clrData = (ICluster)currentData;
                    for (int i = 0; i < fieldReaders.Length; ++i)
                    {
                        // A null current value gives each field reader null, so a missing CLR
                        // cluster still yields a full new cluster.
                        object fieldCLRData = (clrData == null) ? null : clrData[i];
                        // Each field reader receives the matching field of the existing CLR
                        // cluster, so it can reuse or compare against that field's previous value.
                        result[i] = fieldReaders[i].Reader(((byte*)buffer) + fieldReaders[i].Offset, fieldCLRData);
                    }
                    return result;
                };
        }

        /// <summary>
        /// Create a delegate that copies from CLR data to a native definition
        /// </summary>
        /// <returns>The data copier delegate</returns>
        public static unsafe DataToBufferCopier CreateClusterWriter(NativeMarshal marshaler, NativeDataType clusterType)
        {
            // Create the Writer delegate for each of the native cluster elements
            OffsetDataToBufferCopier[] fieldWriters = new OffsetDataToBufferCopier[marshaler.InteropLibrary.GetNativeDataTypeNumberOfElements(clusterType)];
            // Same layout walk as the reader: align, record the offset, then add the field size,
            // so both directions agree on field positions.
            int size = 0;
            for (uint i = 0; i < fieldWriters.Length; ++i)
            {
                using (NativeDataType fieldType = marshaler.InteropLibrary.GetNativeDataTypeElementType(clusterType, i))
                {
                    size = (int)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(fieldType, size);
                    fieldWriters[i] = new OffsetDataToBufferCopier()
                    {
                        Writer = marshaler.GetWriter(fieldType),
                        Offset = size,
                    };
                    size = size + marshaler.InteropLibrary.GetNativeDataSize(fieldType);
                }
            }

            return (nativeData, data) =>
                {
                    ICluster clrData = (ICluster)data;
                    // A count mismatch is rejected before any field is written, so the native
                    // buffer is never left partly updated by this check.
                    if (clrData.Count != fieldWriters.Length)
                    {
                        throw new NativeMarshalException("Invalid cluster: field count mismatch.");
                    }

                    for (int i = 0; i < fieldWriters.Length; ++i)
                    {
                        fieldWriters[i].Writer(((byte*)nativeData) + fieldWriters[i].Offset, clrData[i]);
                    }
                };
        }
    }
}
