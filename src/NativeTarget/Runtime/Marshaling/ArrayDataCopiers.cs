using System;
using System.Collections;
using System.Linq;
using System.Diagnostics;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    internal static partial class ArrayDataCopiers
    {
        #region Array Reading

        /// <summary>Create a buffer reader for array</summary>
        internal static unsafe BufferToDataCopier CreateArrayReader(NativeMarshal marshaler, NativeDataType arrayType)
        {
            // The native array header holds one 4-byte size per dimension ahead of the data, so
            // element data begins at an aligned offset after 4*rank bytes, for example 8 bytes
            // plus alignment padding for rank 2.
            int rank = arrayType.ArrayRank;

            // The element type handle is disposed once the size, offset and readers have been
            // captured, so the lambda relies only on those values and never on the handle itself.
            using (NativeDataType elementType = marshaler.InteropLibrary.GetNativeDataTypeElementType(arrayType, 0u))
            {
                int elementSize = marshaler.InteropLibrary.GetNativeDataSize(elementType);
                long dataOffset = marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(elementType, 4*rank);

                var scalarCopier = marshaler.GetReader(elementType);

                // For array copying, attempt to determine the clr element type that will be used to create the array.
                // If that's not possible, we'll assume it's object.
                var tmpElementClrType = marshaler.GetClrType(elementType, true);
                // A CLR type obtained in fast-copy mode signals that whole-block copying can be
                // attempted; otherwise the element-by-element path is used.
                bool canFastCopy = tmpElementClrType != null;
                Type elementTypeClr = tmpElementClrType ?? marshaler.GetClrType(elementType, false);

                // One-dimensional cluster arrays take a dedicated path in ArrayReader.CreateArray.
                bool isClusterArray1D = (elementTypeClr == typeof(ICluster)) && (rank == 1);
                bool isUserDefinedClass = NativeDataTypeHelper.IsUserDefinedClass(elementType);
                return (buffer, data) =>
                {
                    int[] sizes;
                    NativeDataType[] subTypes;
                    marshaler.InteropLibrary.GetArrayInformation((IntPtr)buffer, out sizes, out subTypes);
                    // Sizes are read from the buffer on every call, since the native dimensions
                    // can differ between calls.
                    long dataStart = (long)**(byte***)buffer + dataOffset;
                    if (canFastCopy)
                    {
                        bool success;
                        var reusableData = data as ReusableData;
                        // Existing data, unwrapped from ReusableData, is passed so DSPtrToArray
                        // can fill it in place when it fits.
                        var currentData = reusableData != null ? reusableData.Value : data;
                        var result = marshaler.InteropLibrary.DSPtrToArray((IntPtr)dataStart, elementSize, sizes, currentData, canFastCopy, out success);
                        if (success)
                        {
                            // When copying arrays of enums, Native LabVIEW marshaling converts the unique enum pieces
                            // of the data like BackingType and EnumValues to string values.  This requires that these
                            // arrays be marshaled scalar by scalar.  The call to DSPtrToArray sets the success variable to
                            // false in this instance.  Therefore, careful consideration need to be taken when changing the
                            // circumstances in which DSPtrToArray is called.
                            return result;
                        }
                    }

                    bool reuseArrayElements = false;
                    // Class elements are reused only when the caller supplied a ReusableClass;
                    // otherwise every element is read fresh.
                    if (isUserDefinedClass && data != null)
                    {
                        reuseArrayElements = data is ReusableClass;
                    }

                    return ArrayReader.CreateArray(scalarCopier, sizes, elementTypeClr, isClusterArray1D, (byte*)(dataStart),
                                            elementSize, reuseArrayElements, data);

                };
            }
        }

        /// <summary>Returns delegate to unpack array data from an ArraySegment</summary>
        /// <param name="fastCopyType">The data type that can be fast copied</param>
        /// <returns>The delegate to unpack the array segment data. Null if no delegate exists.</returns>
        private static UnpackArrayFromArraySegmentDelegate GetDelegatetoUnpackArrayFromArraySegment(Type fastCopyType)
        {
            // Only primitive numeric and complex types have a segment unpacker; any other type
            // returns null.
            UnpackArrayFromArraySegmentDelegate unpackArrayFromArraySegment;
            if (fastCopyType == typeof(float))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<float>;
            }
            else if (fastCopyType == typeof(double))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<double>;
            }
            else if (fastCopyType == typeof(sbyte))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<sbyte>;
            }
            else if (fastCopyType == typeof(short))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<short>;
            }
            else if (fastCopyType == typeof(int))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<int>;
            }
            else if (fastCopyType == typeof(long))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<long>;
            }
            else if (fastCopyType == typeof(byte))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<byte>;
            }
            else if (fastCopyType == typeof(ushort))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<ushort>;
            }
            else if (fastCopyType == typeof(uint))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<uint>;
            }
            else if (fastCopyType == typeof(ulong))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<ulong>;
            }
            else if (fastCopyType == typeof(ComplexSingle))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<ComplexSingle>;
            }
            else if (fastCopyType == typeof(ComplexDouble))
            {
                unpackArrayFromArraySegment = UnpackArrayFromArraySegment<ComplexDouble>;
            }
            else
            {
                unpackArrayFromArraySegment = null;
            }
            return unpackArrayFromArraySegment;
        }

        private static void UnpackArrayFromArraySegment<T>(object data, out IList list, out int offset, out long count)
        {
            // Data must be an ArraySegment of exactly T; any other type throws
            // InvalidCastException.
            ArraySegment<T> arraySegment = (ArraySegment<T>)data;
            list = arraySegment.Array;
            offset = arraySegment.Offset;
            count = arraySegment.Count;
        }
        
        #endregion

        #region Reading Delegate Containers

        private static partial class ArrayReader
        {
            /// <summary>
            /// returns a unique instance of a cluster array, where each element has a unique cluster data model.
            /// </summary>
            public static unsafe ClusterFieldCollection GetOptimizedClusterFieldCollection(int length, BufferToDataCopier scalarCopier, byte* currentElement, int elementSize)
            {
                var clusterArray = new ClusterFieldCollection(length);
                // Each element is read with null current data, so every cluster gets its own new
                // model and none is shared.
                for (int i = 0; i < length; i++)
                {
                    clusterArray[i] = (ICluster)scalarCopier(currentElement, null);

                    currentElement = currentElement + elementSize; // skip all byte offset
                }
                return clusterArray;
            }

            public static Array ReuseOrCreateArray(object currentData, Type elementTypeClr, int[] sizes, out bool isReuse)
            {
                // An existing array is reused only when rank, element type and every dimension
                // length match exactly.
                var currentArray = ReusableData.UnwrapTo<Array>(currentData);
                isReuse = IsMatch(currentArray, elementTypeClr, sizes);
                
                return isReuse ? currentArray : CreateManagedArray(elementTypeClr, sizes);
            }

            private static bool IsMatch(Array array, Type elementTypeClr, int[] sizes)
            {
                if (array != null && sizes.Length == array.Rank && elementTypeClr == ListHelper.GetElementType(array))
                {
                    for (int i = 0; i < sizes.Length; i++)
                    {
                        if (sizes[i] != array.GetLength(i))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }

            private static Array CreateManagedArray(Type elementTypeClr, int[] sizes)
            {
                try
                {
                    // Out-of-memory returns null rather than throwing, so callers must handle a
                    // null array.
                    return Array.CreateInstance(elementTypeClr, sizes);
                }
                catch (OutOfMemoryException)
                {
                    // This exception happens frequently when a large array is manually set into a
                    // place where no memory exists for the copying to occur.  Downstream code
                    // has been hardened to handle this case somewhat.
                    return null;
                }
            }

            public static bool TryCopyEntireArrayAtOnce(Array managedArray, IntPtr currentElement, int elementSize)
            {
                // Pinning fails for arrays of non-blittable elements, and then the caller must
                // copy element by element.
                var pinnedDataCopy = PinArray(managedArray);
                if (pinnedDataCopy.IsAllocated)
                {
                    try
                    {
                        // The byte count is Length times elementSize, for example 100 doubles
                        // times 8 gives 800 bytes, so the managed and native element sizes must
                        // agree.
                        NativeMethods.CopyMemory(
                            pinnedDataCopy.AddrOfPinnedObject(),
                            currentElement,
                            (IntPtr)(managedArray.Length * elementSize));
                        return true;
                    }
                    finally
                    {
                        pinnedDataCopy.Free();
                    }
                }
                return false;
            }

            public static unsafe void CopyArrayOneElementAtATime(
                Array managedArray, 
                BufferToDataCopier scalarCopier, 
                byte* dataStart, 
                int elementSize, 
                int[] sizes,
                bool reuseArrayElements)
            {
                byte* currentElement = dataStart;
                int rank = managedArray.Rank;
                var index = new int[rank];
                // The index counts in row-major order, with the last dimension varying fastest to
                // match the native layout; for sizes {2,3} it visits [0,0],[0,1],[0,2],[1,0] and
                // so on.
                for (;;)
                {
                    // A reused element is wrapped so the scalar reader can fill it instead of
                    // allocating a new one.
                    object currentElementData = reuseArrayElements ? ReusableData.Wrap(managedArray.GetValue(index)) : null;
                    var copyResult = scalarCopier(currentElement, currentElementData);
                    managedArray.SetValue(copyResult, index);
                    currentElement = currentElement + elementSize; // skip all byte offset
                    int node = rank;
                    while (--node >= 0)
                    {
                        if (++index[node] == sizes[node])
                        {
                            index[node] = 0;
                        }
                        else
                        {
                            break;
                        }
                    }
                    // The loop ends when every dimension has wrapped back to 0. It always copies
                    // at least one element, so callers must not pass arrays with a zero dimension.
                    if (node < 0)
                    {
                        break;
                    }
                }
            }
        }

        #endregion

        #region Array Writing

        /// <summary>Create a buffer writer for arrays</summary>
        internal static unsafe DataToBufferCopier CreateArrayWriter(NativeMarshal marshaler, NativeDataType arrayType)
        {
            int rank = arrayType.ArrayRank;

            var dimInfos = marshaler.InteropLibrary.GetArrayInfo(arrayType, out NativeDataType elementType);
            // Four bytes per dimension for the size header; element data follows at dataOffset.
            long sizeOfRankSizes = rank * 4;
            long dataOffset;
            int elementSize;
            DataToBufferCopier scalarCopier;
            Type fastCopyType;
            using (elementType)
            {
                elementSize = marshaler.InteropLibrary.GetNativeDataSize(elementType);
                dataOffset = marshaler.InteropLibrary.GetNativeDataSpaceAlignmentOffset(elementType, sizeOfRankSizes);

                scalarCopier = marshaler.GetWriter(elementType);
                fastCopyType = marshaler.GetClrType(elementType, true);
            }

            // All dims were dynamic.
            if (dimInfos.All(info => info.ArrayType == NativeDataLibrary.ArrayType.Variable))
            {
                dimInfos = null;
            }

            UnpackArrayFromArraySegmentDelegate unpackArrayFromArraySegment = null;
            if (fastCopyType != null)
            {
                unpackArrayFromArraySegment = GetDelegatetoUnpackArrayFromArraySegment(fastCopyType);
            }

            return (buffer, data) =>
            {
                bool successfulFastArrayCopy = false;
                bool dataIsArraySegment = data != null && data.GetType().IsGenericType && data.GetType().GetGenericTypeDefinition() == typeof(ArraySegment<>);

                // Fast copy of arrays only works if we know all the fixed dimension sizes ahead of time.
                if (fastCopyType != null && dimInfos != null)
                {
                    if (dataIsArraySegment)
                    {
                        // Backing array of ArraySegment needs to be fully unpacked in this case.
                        unpackArrayFromArraySegment(data, out var list, out int offset, out long count);

                        if (list != null && list.Count != 0)
                        {
                            // Only the segment's window (offset, count) is copied into a new
                            // array, not the whole backing array.
                            var newArray = list.Cast<object>().Skip(offset).Take((int)count).ToArray();
                            if (TryCopyValidatedFixedSizedArray(newArray, buffer))
                            {
                                successfulFastArrayCopy = true;
                            }
                        }
                    }
                    else
                    {
                        // Null data is left to the null-data branch below.
                        var backingArray = data as Array ?? ReusableData.UnwrapTo<Array>(data);
                        if (backingArray != null && TryCopyValidatedFixedSizedArray(backingArray, buffer))
                        {
                            successfulFastArrayCopy = true;
                        }
                    }
                }

                if (successfulFastArrayCopy)
                {
                    // Done here
                }
                else if (data is string[] && rank == 2)
                {
                    // Happens on settings of multi-dimensional string arrays. dataIsArraySegment is false in both cases.
                    // The strings fill rows of the type's fixed width, or make one row.
                    var dims = new NativeDataLibrary.DimInfo[2];
                    var strings = (string[])data;
                    dims[0] = new NativeDataLibrary.DimInfo(NativeDataLibrary.ArrayType.Fixed, 0);
                    dims[1] = new NativeDataLibrary.DimInfo(NativeDataLibrary.ArrayType.Fixed,
                        dimInfos != null && dimInfos[1].ArrayType == NativeDataLibrary.ArrayType.Fixed ? dimInfos[1].Size : strings.Length);
                    // Integer division drops any remainder, so strings beyond the last full row
                    // are neither written nor counted in the dimension.
                    dims[0].Size = dims[1].Size == 0 ? 0 : strings.Length / dims[1].Size;
                    marshaler.InteropLibrary.SetArrayDim((IntPtr)buffer, dims);
                    // The elements start in the array's handle, which SetArrayDim has sized.
                    byte* currentElement = **(byte***)buffer + dataOffset;

                    for (int i = 0; i < dims[0].Size * dims[1].Size; i++)
                    {
                        scalarCopier(currentElement, strings[i]);
                        currentElement = currentElement + elementSize; // skip all byte offset
                    }
                }
                else
                {
                    int[] dims = Array.Empty<int>();
                    object unpackedData;
                    if (dataIsArraySegment)
                    {
                        unpackArrayFromArraySegment(data, out var list, out int offset, out long count);
                        
                        if (list != null && list.Count != 0)
                        {
                            var newArray = list.Cast<object>().Skip(offset).Take((int)count).ToArray();
                            unpackedData = newArray;
                            dims = new[] { newArray.Length };
                        }
                        else
                        {
                            unpackedData = null;
                        }
                    }
                    else
                    {
                        unpackedData = data;
                    }

                    if (unpackedData != null)
                    {
                        // This only works if our data is an array. Else, we will raise an exception.
                        Array arrayData = unpackedData as Array ?? ReusableData.UnwrapTo<Array>(unpackedData);
                        // dims are not set for array segments.
                        if (!dataIsArraySegment)
                        {
                            dims = new int[rank];
                            for (int i = 0; i < rank; i++)
                            {
                                dims[i] = arrayData.GetUpperBound(i) + 1;
                            }
                        }
                        // Without fixed dimensions, default (variable) dim info is supplied for
                        // each rank.
                        var newDimInfos = dimInfos ?? Enumerable.Repeat(new NativeDataLibrary.DimInfo(), rank).ToArray();

                        marshaler.InteropLibrary.ValidateArrayDims((IntPtr)buffer, unpackedData, newDimInfos, sizeOfRankSizes, dataOffset, elementSize, 0, 0, null);
                        byte* currentElement = **(byte***)buffer + dataOffset;

                        var index = new int[rank];
                        // If any dimension is zero, no elements are copied and only the dims are
                        // written.
                        if (Enumerable.All(dims, t => t > 0))
                        {
                            for (;;)
                            {
                                // Doing the GetValue also has the side effect of throwing an exception if the array
                                // is of the wrong type, is multi-dimensional, or any of the other things that could be wrong.
                                // This is a throw of an InvalidCastException, which we will want to catch and wrap with a
                                // LabVIEWException in order to indicate to the caller what went wrong.  
                                var elementValue = arrayData.GetValue(index);
                                scalarCopier(currentElement, elementValue);

                                currentElement = currentElement + elementSize; // skip all byte offset
                                int node = rank;
                                while (--node >= 0)
                                {
                                    // Same row-major odometer as the reader: the last index varies
                                    // fastest.
                                    if (++index[node] == dims[node])
                                    {
                                        index[node] = 0;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                if (node < 0)
                                {
                                    break;
                                }
                            }
                        }

                        // Dimensions are written after the elements, so the header is set only
                        // once copying has finished without throwing.
                        marshaler.InteropLibrary.SetArrayDims((IntPtr)buffer, newDimInfos, dims);
                    }
                    else
                    {
                        // Null data sets zero dimensions.
                        marshaler.InteropLibrary.SetArrayDims((IntPtr)buffer, dimInfos, dims);
                    }               
                }
            };

            // Validate the dimension sizes and try to do a fast copy
            bool TryCopyValidatedFixedSizedArray(Array arrayData, void* targetBuffer)
            {
                int[] newDims = new int[rank];
                for (int i = 0; i < rank; i++)
                {
                    newDims[i] = arrayData.GetUpperBound(i) + 1;
                }

                bool validOnly = true;
                // When validation fails, this call reports it instead of returning false, so this
                // helper only ever returns true.
                marshaler.InteropLibrary.ValidateArrayDims((IntPtr)targetBuffer, arrayData, dimInfos, sizeOfRankSizes, dataOffset, elementSize, 0, 0, validOnly);

                var dataStart = **(byte***)targetBuffer + dataOffset;
                marshaler.InteropLibrary.CopyArrayData((IntPtr)dataStart, arrayData, fastCopyType);

                // The main benefit we get out of the fast copy is that we will not have to
                // go one at a time through the array.  But we still need to fill the dimensions in
                // the target, so we will run through them quickly at the end.
                marshaler.InteropLibrary.SetArrayDims((IntPtr)targetBuffer, dimInfos, newDims);
                return true;
            }
        }

        [DebuggerStepThrough]
        private static GCHandle PinArray(IList array)
        {
            try
            {
                // Pinning throws ArgumentException for non-blittable content; a default handle
                // with IsAllocated false is returned instead.
                return GCHandle.Alloc(array, GCHandleType.Pinned);
            }
            catch (ArgumentException)
            {
                // This crash can occur with jagged arrays.
                return new GCHandle();
            }
        }

        #endregion

        #region Sub-Array

        /// <summary>Create a reader for sub-array</summary>
        internal static unsafe BufferToDataCopier CreateSubArrayReader(NativeMarshal marshaler, NativeDataType nativeSubArrayType)
        {
            // The sub-array type is checked in as permanent so the handle stays valid for the
            // lifetime of the returned reader.
            NativeDataType permanentSubArrayType = marshaler.TdrCache.CheckInPermanentType(nativeSubArrayType);
            BufferToDataCopier arrayReader;
            using (var nativeArrayType = marshaler.InteropLibrary.GetArrayTypeFromSubArrayType(permanentSubArrayType))
            {
                arrayReader = CreateArrayReader(marshaler, nativeArrayType);
            }
            return (buffer, currentData) =>
            {
                IntPtr arrayHandle;
                // Each read converts the sub-array into a temporary native array handle, reads it
                // as a normal array and then frees that handle.
                marshaler.InteropLibrary.ConvertSubArrayToArray(permanentSubArrayType.TdrPointer, (IntPtr)buffer, out arrayHandle);
                // The array reader expects a pointer to the handle, so the address of the local
                // handle is passed.
                var result = arrayReader(&arrayHandle, currentData);
                // If arrayReader throws, this dispose is skipped.
                marshaler.InteropLibrary.DSDisposeHandle(arrayHandle);
                return result;
            };
        }

        /// <summary>Create a writer for sub-array</summary>
        internal static DataToBufferCopier CreateSubArrayWriter(NativeDataType nativeType)
        {
            // Sub-arrays are read-only; asking for a writer always throws.
            throw new NativeMarshalException("Can't write sub-arrays.");
        }

        #endregion

        private delegate void UnpackArrayFromArraySegmentDelegate(object data, out IList list, out int offset, out long count);
    }
}
