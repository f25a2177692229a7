using System;
using System.Linq;
using System.Reflection;
using NationalInstruments.Core;
using NationalInstruments.DataValues;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Creates unsafe copy delegates between native and CLR representations of history buffers
    /// </summary>
    internal static class HistoryBufferDataCopiers
    {
        #region Creator Delegates

        private delegate object HistoryBufferCreator(object historyBuffer);
        #endregion

        #region Reader Delegates

        // Puts new data on end of buffer and maintains maximum history buffer length
        private delegate void HistoryBufferReader(object currentData, IntPtr arrayData, IntPtr elementPtr,
                                                  int elementSize, int numberNewElements, int startIndex,
                                                  int newDataWidth, BufferToDataCopier elementReader);

        private delegate object HistoryBufferCloner(object historyBuffer);
        #endregion

        #region Writer Delegates

        private unsafe delegate void HistoryBufferWriter(DataToBufferCopier elementWriter, byte* arrayData,
                                                         object data, int elementSize);
        #endregion

        #region Reader Methods
        /// <summary>
        /// Byte offsets inside the protected history record, measured from its start; the number of
        /// new elements and the insert index are read there as 32-bit ints.
        /// </summary>
        private const int OffsetToNumberOfNewElements = 4;
        private const int OffsetToInsertIndex = 8;
        private const int OffsetToArrayHandle = 12;

        /// <summary>
        /// Create a delegate that copies a native history buffer to a CLR history buffer
        /// </summary>
        /// <returns>The data copier delegate</returns>
        internal static BufferToDataCopier CreateHistoryBufferReader(NativeMarshal marshaler, Type clrType, NativeDataType nativeType)
        {
            var clrElementType = clrType.GetGenericArguments()[0];

            // The element type is only known at run time, so the generic builder is found by name
            // and closed over it; renaming that method breaks this lookup.
            return (BufferToDataCopier)typeof(HistoryBufferDataCopiers)
                .GetMethod("GetHistoryBufferReaderGeneric", BindingFlags.Static | BindingFlags.NonPublic)
                .MakeGenericMethod(clrElementType)
                .Invoke(null, new object[] { marshaler, clrType, nativeType });
        }

        private static unsafe BufferToDataCopier GetHistoryBufferReaderGeneric<T>(NativeMarshal marshaler, Type clrType,
            NativeDataType nativeType)
        {
            var offsets = GetHistoryBufferOffsets(marshaler, nativeType);

            var clrElementType = typeof(T);

            // Create Reader delegate for the elements
            // Since the native history buffer is a variant array of data
            // need to get the data type inside of the data so we can create the writer
            BufferToDataCopier elementReader;
            // The element type sits three levels deep: element 0 of the history buffer, then
            // element 3 of that, then element 0 of that; the indices must match the native layout.
            using (NativeDataType elementTypeInVariant = marshaler.InteropLibrary.GetNativeDataTypeElementType(nativeType, 0))
            using (NativeDataType variantTypeInArray = marshaler.InteropLibrary.GetNativeDataTypeElementType(elementTypeInVariant, 3))
            using (NativeDataType nativeElementType = marshaler.InteropLibrary.GetNativeDataTypeElementType(variantTypeInArray, 0))
            {
                elementReader = marshaler.GetReader(nativeElementType);
            }

            //Check if it is a downscaling 2D/3D history buffer
            //If so, used the adapter reader; else, use the simple reader
            bool is2DHistoryBuffer = Is2DHistoryBuffer(clrType);

            HistoryBufferReader readBuffer;
            HistoryBufferCreator newBuffer;

            // Order matters: a 2D buffer is picked before the cluster case, so a 2D buffer of
            // clusters uses the 2D reader.
            if(is2DHistoryBuffer)
            {
                readBuffer = Read2DHistoryBuffer<T>;
                newBuffer = New2DHistoryBuffer<T>;
            }
            else if(clrElementType == typeof(ICluster))
            {
                readBuffer = ReadClusterHistoryBuffer;
                // Cluster history is kept as a 2D buffer of objects, matching the cast in
                // ReadClusterHistoryBuffer.
                newBuffer = New2DHistoryBuffer<object>;
            }
            else
            {
                readBuffer = Get1DHistoryBufferReader<T>(clrElementType);
                newBuffer = New1DHistoryBuffer<T>;
            }

            return (void* buffer, object historyBuffer) =>
                {
                    byte* nativeData = (byte*)buffer;
                    int numberOfNewElements = *(int*)( nativeData + offsets.NumberOfNewElements );
                    int insertIndex = *(int*)( nativeData + offsets.InsertIndex );
                    IntPtr arrayHandle = *(IntPtr*)( nativeData + offsets.ArrayHandle );

                    // Source of the newest data: the insert index counted in elements from the
                    // array start, so index 3 with 8-byte elements is 24 bytes in.
                    IntPtr src = arrayHandle + insertIndex * offsets.ElementSize;

                    // Check if it is the same size buffer and if the wrong number of elements were actually returned
                    // if so fix and reset insert index
                    var hb = (IHistoryBuffer)historyBuffer;
                    int newNumberOfDimensions = *(int*)(nativeData + offsets.NumberOfDimensions);
                    // A full CLR buffer whose capacity differs from the reported count is re-read
                    // whole, so the native count is not trusted in that case: a 1-D ring in order
                    // from its oldest entry, the one after the newest entries; other data from 0.
                    if (historyBuffer != null && hb.Capacity != numberOfNewElements && hb.Count == hb.Capacity)
                    {
                        insertIndex = newNumberOfDimensions > 1 ? 0 : (insertIndex + numberOfNewElements) % hb.Capacity;
                        numberOfNewElements = hb.Capacity;
                        src = arrayHandle + insertIndex * offsets.ElementSize;
                    }

                    int newDataWidth = 1;
                    // If the history buffer does not exist create a new one; data of more than one
                    // dimension is read by its dimension sizes either way
                    if (historyBuffer == null || newNumberOfDimensions > 1)
                    {
                        if (newNumberOfDimensions > 1)
                        {
                            int firstElementOffset = *(int*) (nativeData + offsets.FirstElementOffset);

                            ulong* dimensionSizes = (ulong*)(arrayHandle.ToPointer()) ;

                            switch (newNumberOfDimensions)
                            {
                                case 2:
                                    // Dimension sizes are 64-bit; values above int.MaxValue are
                                    // clamped so the cast cannot wrap negative.
                                    if (dimensionSizes[1] > int.MaxValue)
                                    {
                                        newDataWidth = int.MaxValue;
                                    }
                                    else
                                    {
                                        newDataWidth = (int) dimensionSizes[1];
                                    }
                                    break;
                                // For 3 dimensions the width is the product of dimensions 0 and 2,
                                // for example 4 and 5 giving 20; the product itself can still
                                // overflow.
                                default:
                                    if (dimensionSizes[0] > int.MaxValue)
                                    {
                                        newDataWidth = int.MaxValue;
                                    }
                                    else
                                    {
                                        newDataWidth = (int) dimensionSizes[0];
                                    }

                                    if (newNumberOfDimensions == 3)
                                    {
                                        if (dimensionSizes[2] > int.MaxValue)
                                        {
                                            newDataWidth *= int.MaxValue;
                                        }
                                        else
                                        {
                                            newDataWidth *= (int)dimensionSizes[2];
                                        }
                                    }
                                    break;
                            }
                            // Moves past the dimension-size header so later reads start at the
                            // first element rather than at the sizes.
                            arrayHandle = IntPtr.Add(arrayHandle, firstElementOffset);
                            src = arrayHandle + insertIndex * offsets.ElementSize;

                            // The arrayHandle, that was previously pointing to dimensionSizes[0], now points to the first element
                            // So take the elementSize to get the proper Size of the first dimension
                            int totalSize = offsets.ElementSize;

                            for (int i=0; i < newNumberOfDimensions; i++)
                            {
                                totalSize *= (int)dimensionSizes[i];
                            }
                            // totalSize is the byte size of all elements, for example 8 * 2 * 3 =
                            // 48; divided by width 3 and then by 8 it gives the 2 rows. Rows of
                            // no elements add nothing.
                            numberOfNewElements = newDataWidth == 0 ? 0 : (totalSize / newDataWidth) / offsets.ElementSize;
                        }
                        // The creator receives the null buffer and makes one of the default length.
                        historyBuffer = historyBuffer ?? newBuffer(historyBuffer);
                    }

                    // New data has more elements than the history buffer, only take the latest elements
                    if (historyBuffer.GetType().IsGenericType && ((IHistoryBuffer)historyBuffer).Capacity < numberOfNewElements)
                    {
                        int truncatedIndex = numberOfNewElements - ((IHistoryBuffer)historyBuffer).Capacity;

                        src += (truncatedIndex * offsets.ElementSize);
                        arrayHandle += (truncatedIndex * offsets.ElementSize);
                    }

                    readBuffer(historyBuffer, arrayHandle, src, offsets.ElementSize, numberOfNewElements, insertIndex, newDataWidth, elementReader);

                    return historyBuffer;
                };
        }

        /// <summary>
        /// True for any type implementing I2DHistoryBuffer, which picks the row-by-width read and
        /// write paths.
        /// </summary>
        private static bool Is2DHistoryBuffer(Type clrType)
        {
            return typeof(I2DHistoryBuffer).IsAssignableFrom(clrType);
        }

        private static HistoryBufferReader Get1DHistoryBufferReader<T>(Type elementType)
        {
            // Numeric element types use a bulk array copier; others fall back to reading element
            // by element.
            var numericCopier = ArrayDataCopiersDeprecated.GetNumeric1DArrayReader(elementType);
            if (numericCopier == null)
            {
                return Read1DHistoryBuffer<T>;
            }
            else
            {
                return (currentData, arrayData, elementPtr, elementSize, numberNewElements, startIndex, newDataWidth, elementReader) =>
                {
                    var historyBuffer = (HistoryBuffer<T>)currentData;

                    // Make sure new buffer is smaller than history buffer
                    int maxBufferSize = Math.Min(numberNewElements, historyBuffer.Capacity);

                    T[] newData;
                    // Since representation is an array if wrap around is needed need to merge arrays together
                    if (startIndex + maxBufferSize > historyBuffer.Capacity)
                    {
                        newData = new T[maxBufferSize];
                        var split = historyBuffer.Capacity - startIndex;
                        Array.Copy(((T[])numericCopier(split, elementPtr)), newData, split);
                        elementPtr = arrayData;
                        maxBufferSize -= split;
                        Array.Copy(((T[])numericCopier(maxBufferSize, elementPtr)), 0, newData, split, maxBufferSize);
                    }
                    else
                    {
                        // Our native array is contiguous so just create the array with the appropriate pointer to the first element
                        newData = (T[])numericCopier(maxBufferSize, elementPtr);
                    }

                    // The full new count is passed, not the clamped one, so the buffer can tell
                    // how much data was dropped.
                    historyBuffer.Append(newData, numberNewElements);
                };
            }
        }

        private static void Read1DHistoryBuffer<T>(object currentData, IntPtr arrayData, IntPtr elementPtr,
                                                   int elementSize, int numberNewElements, int startIndex,
                                                   int newDataWidth, BufferToDataCopier elementReader)
        {
            var historyBuffer = (HistoryBuffer<T>)currentData;
            var newData = Read1DArray<T>(arrayData, elementPtr, elementSize, numberNewElements, startIndex, elementReader, historyBuffer);
            historyBuffer.Append(newData, numberNewElements);
        }

        /// <summary>
        /// Reads up to Capacity elements starting at elementPtr and jumps back to arrayData when
        /// the ring index reaches Capacity; only one wrap is handled.
        /// </summary>
        private static unsafe T[] Read1DArray<T>(IntPtr arrayData, IntPtr elementPtr, int elementSize, int numberNewElements, int startIndex,
            BufferToDataCopier elementReader, IHistoryBuffer historyBuffer)
        {
            // Only write in the result of the history buffer
            int resultSize = Math.Min(numberNewElements, historyBuffer.Capacity);
            T[] result = new T[resultSize];

            for (int i = 0; i < resultSize; ++i)
            {
                // If wrap around reached need to set the source ot the beginning
                if(startIndex + i == historyBuffer.Capacity)
                {
                    elementPtr = arrayData;
                }
                result[i] = (T)elementReader(elementPtr.ToPointer(), null);
                elementPtr = IntPtr.Add(elementPtr, elementSize);
            }
            return result;
        }

        private static void ReadClusterHistoryBuffer(object currentData, IntPtr arrayData, IntPtr elementPtr,
            int elementSize, int numberNewElements, int startIndex,
            int newDataWidth, BufferToDataCopier elementReader)
        {
            var historyBuffer = (HistoryBuffer2D<object>)currentData;
            var newData = Read1DArray<ICluster>(arrayData, elementPtr, elementSize, numberNewElements, startIndex, elementReader, historyBuffer);
            historyBuffer.Append(numberNewElements, newData);
        }

        private static unsafe void Read2DHistoryBuffer<T>(object currentData, IntPtr arrayData, IntPtr elementPtr,
                                                          int elementSize, int numberNewElements, int startIndex,
                                                          int newDataWidth, BufferToDataCopier elementReader)
        {
            var historyBuffer = (HistoryBuffer2D<T>)currentData;
            int resultHeight = Math.Min(numberNewElements, historyBuffer.Capacity);
            // Each row holds newDataWidth elements read in order, so a row wraps as a whole when
            // its index reaches Capacity.
            T[,] result = new T[resultHeight, newDataWidth];

            for (int i = 0; i < resultHeight; ++i)
            {
                // If wrap around reached need to set the source ot the beginning
                if(startIndex + i == historyBuffer.Capacity)
                {
                    elementPtr = arrayData;
                }
                for (int j = 0; j < newDataWidth; ++j)
                {
                    result[i, j] = (T)elementReader(elementPtr.ToPointer(), null);
                    elementPtr = IntPtr.Add(elementPtr, elementSize);
                }
            }
            historyBuffer.Append(result, numberNewElements);
        }
        #endregion

        private struct HistoryBufferOffsets
        {
            public int NumberOfNewElements { get; set; }
            public int InsertIndex { get; set; }
            public int ArrayHandle { get; set; }
            public int ElementSize { get; set; }
            public int NumberOfDimensions { get; set; }
            public int FirstElementOffset { get; set; }
            public int ProtectedHistoryRecordRightsOffset { get; set; }
            public int ProtectedHistoryRecordOffset { get; set; }
        }

        #region Writer Methods
        /// <summary>
        /// Creates the history buffer writer.
        /// Creates a writer that copies a CLR history buffer to a native history buffer
        /// And also updates the native history buffer attributes accordingly
        /// </summary>
        /// <returns>The data copier delegate</returns>
        internal static DataToBufferCopier GetHistoryBufferWriter(
            NativeMarshal marshaler, Type clrType, NativeDataType nativeType)
        {
            var clrElementType = clrType.GetGenericArguments().First();

            return (DataToBufferCopier)typeof(HistoryBufferDataCopiers)
                .GetMethod("GetHistoryBufferWriterGeneric",BindingFlags.Static | BindingFlags.NonPublic)
                .MakeGenericMethod(clrElementType)
                .Invoke(null, new object[] { marshaler, clrType, nativeType });
        }

        private static unsafe DataToBufferCopier GetHistoryBufferWriterGeneric<T>(
            NativeMarshal marshaler, Type clrType, NativeDataType nativeType)
        {
            var offsets = GetHistoryBufferOffsets(marshaler, nativeType);

            // Create writer delegate for the elements
            // Since the native history buffer is a variant array of data
            // need to get the data type inside of the data so we can create the writer
            DataToBufferCopier elementWriter;
            using (NativeDataType elementTypeInVariant = marshaler.InteropLibrary.GetNativeDataTypeElementType(nativeType, 0))
            using (NativeDataType variantTypeInArray = marshaler.InteropLibrary.GetNativeDataTypeElementType(elementTypeInVariant, 3))
            using (NativeDataType nativeElementType = marshaler.InteropLibrary.GetNativeDataTypeElementType(variantTypeInArray, 0))
            {
                elementWriter = marshaler.GetWriter(nativeElementType);
            }

            //Check if it is a downscaling 2D/3D history buffer
            //If so, used the adapter writer; else, use the simple writer
            bool is2DHistoryBuffer = Is2DHistoryBuffer(clrType);
            HistoryBufferWriter writeBuffer;

            if (is2DHistoryBuffer)
            {
                writeBuffer = Write2DHistoryBuffer<T>;
            }
            else if (typeof(T) == typeof(ICluster))
            {
                writeBuffer = WriteClusterHistoryBuffer;
            }
            else
            {
                writeBuffer = Write1DHistoryBuffer<T>;
            }

            return (void* nativeData, object data) =>
                {
                    // Copied into a local so each call reads a stable copy of the captured struct.
                    HistoryBufferOffsets localOffsets = offsets;

                    // Get the handle so we can write to the array
                    IntPtr arrayHandle = *(IntPtr*)((byte*)nativeData + localOffsets.ArrayHandle);

                    // Elements are written from the array start in order, oldest first; the insert
                    // index and counts in the native record are not changed here.
                    writeBuffer(elementWriter, (byte*)arrayHandle.ToPointer(), data, localOffsets.ElementSize);
                };
        }

        private static unsafe void Write1DHistoryBuffer<T>(DataToBufferCopier elementWriter, byte* arrayData, object data, int elementSize)
        {
            var historyBuffer = (IHistoryBuffer<T>)data;
            foreach (var element in historyBuffer)
            {
                elementWriter(arrayData, element);
                arrayData += elementSize;
            }
        }

        private static unsafe void WriteClusterHistoryBuffer(DataToBufferCopier elementWriter, byte* arrayData, object data, int elementSize)
        {
            var historyBuffer = (I2DHistoryBuffer<object>)data;
            // Field names are built once per write as "Element 0", "Element 1" and so on, and
            // reused for every row.
            var clrClusterFieldNames = Enumerable.Range(0, historyBuffer.Width).Select(i => LocalizationHelpers.NotLocalized("Element ") + i).ToArray();
            // One values array is refilled for every row and handed to each new DynamicCluster, so
            // the element writer must finish with it before the next row.
            var clrClusterFieldValues = new object[historyBuffer.Width];

            for (int i = 0; i < historyBuffer.Count; ++i)
            {
                for (int j = 0; j < historyBuffer.Width; ++j)
                {
                    clrClusterFieldValues[j] = historyBuffer[i, j];
                }
                var newCluster = new DynamicCluster(clrClusterFieldNames, clrClusterFieldValues);
                elementWriter(arrayData, newCluster);
                arrayData += elementSize;
            }
        }

        private static unsafe void Write2DHistoryBuffer<T>(DataToBufferCopier elementWriter, byte* arrayData, object data, int elementSize)
        {
            var historyBuffer = (I2DHistoryBuffer<T>)data;
            for (int i = 0; i < historyBuffer.Count; ++i)
            {
                for (int j = 0; j < historyBuffer.Width; ++j)
                {
                    elementWriter(arrayData, historyBuffer[i, j]);
                    arrayData += elementSize;
                }
            }
        }

        /// <summary>
        /// Only the capacity of the passed buffer is kept; its contents are not copied. Without
        /// a buffer, the new one keeps the default history length.
        /// </summary>
        private static object New1DHistoryBuffer<T>(object historyBuffer)
        {
            return new HistoryBuffer<T>(((HistoryBuffer<T>)historyBuffer)?.Capacity ?? DefaultHistoryLength);
        }

        private static object New2DHistoryBuffer<T>(object historyBuffer)
        {
            return new HistoryBuffer2D<T>(((HistoryBuffer2D<T>)historyBuffer)?.Capacity ?? DefaultHistoryLength);
        }

        private const int DefaultHistoryLength = 1024;
        #endregion

        #region Offset Methods
        /// <summary>
        /// Works out byte offsets by walking the native history layout in order: each step aligns
        /// the end of the one before it for the next type.
        /// </summary>
        private static HistoryBufferOffsets GetHistoryBufferOffsets(NativeMarshal marshaler, NativeDataType nativeType)
        {
            var offsets = new HistoryBufferOffsets();

            using (NativeDataType elementType = marshaler.InteropLibrary.GetNativeDataTypeElementType(nativeType, 0))
            {
                // 1) simple varient array data (cluster[type, name])
                // First element is the element size and type of the array
                var size = marshaler.InteropLibrary.GetNativeDataSize(elementType);
                using (NativeDataType elementSizeType = marshaler.InteropLibrary.GetNativeDataTypeElementType(nativeType, 1))
                {
                    offsets.ElementSize = (int)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(elementSizeType, size);
                }

                // Second item is an int for the number of dimensions
                using (NativeDataType numberOfDimensionsType = marshaler.InteropLibrary.GetNativeDataTypeElementType(nativeType, 2))
                {
                    // Adds 4 bytes after the element size field before aligning for the dimension
                    // count.
                    offsets.NumberOfDimensions = (int)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(numberOfDimensionsType,
                        (offsets.ElementSize + 4));
                }

                // Third item is the element data's type which contains dimensionality data (ulong array dimSize[])
                using (NativeDataType dimensionalityType = marshaler.InteropLibrary.GetNativeDataTypeElementType(nativeType, 3))
                {
                    // Adds 2 bytes after the dimension count before aligning for the element data.
                    offsets.FirstElementOffset = (int)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(dimensionalityType,
                        (offsets.NumberOfDimensions + 2));
                }

                // 2) ProtectedHistoryRecordRights data
                using (NativeDataType protectedHistoryRecordRightsType = marshaler.InteropLibrary.GetNativeDataTypeElementType(nativeType, 4))
                {
                    offsets.ProtectedHistoryRecordRightsOffset = (int) marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(protectedHistoryRecordRightsType,
                        offsets.FirstElementOffset + 2);

                    // 3) ProtectedHistoryRecord data
                    var protectedHistoryRecordRightsSize = marshaler.InteropLibrary.GetNativeDataSize(protectedHistoryRecordRightsType);
                    using (NativeDataType protectedHistoryRecordType = marshaler.InteropLibrary.GetNativeDataTypeElementType(elementType, 3))
                    {
                        offsets.ProtectedHistoryRecordOffset = (int)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(protectedHistoryRecordType,
                            (offsets.ProtectedHistoryRecordRightsOffset + protectedHistoryRecordRightsSize));

                        // 1) NumberOfNewElements
                        offsets.NumberOfNewElements = offsets.ProtectedHistoryRecordOffset + OffsetToNumberOfNewElements;

                        // 2) InsertIndex
                        offsets.InsertIndex = offsets.ProtectedHistoryRecordOffset + OffsetToInsertIndex;

                        // 3) ArrayHandle
                        offsets.ArrayHandle = (int)marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(protectedHistoryRecordType,
                            (offsets.ProtectedHistoryRecordOffset + OffsetToArrayHandle));
                    }
                }
            }
            return offsets;
        }
        #endregion
    }
}
