using System;
using NationalInstruments.DataValues;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    internal static partial class ArrayDataCopiers
    {
        private static partial class ArrayReader
        {
            /// <summary>
            /// Reads the elements of a native array into a managed array (reusing the current one
            /// when it matches), or into a cluster collection for one-dimensional cluster arrays.
            /// </summary>
            public static unsafe object CreateArray(BufferToDataCopier scalarCopier, int[] sizes, Type elementType, bool isClusterArray1D,
                byte* data, int elementSize, bool reuseArrayElements, object currentData)
            {
                if (isClusterArray1D)
                {
                    return GetOptimizedClusterFieldCollection(sizes[0], scalarCopier, data, elementSize);
                }

                bool isReuse;
                Array managedArray = ReuseOrCreateArray(currentData, elementType, sizes, out isReuse);
                if (managedArray == null || managedArray.Length == 0)
                {
                    return managedArray;
                }

                // Primitive elements laid out as in managed memory are copied as one block.
                if (elementType.IsPrimitive && Buffer.ByteLength(managedArray) == managedArray.Length * elementSize
                    && TryCopyEntireArrayAtOnce(managedArray, (IntPtr)data, elementSize))
                {
                    return managedArray;
                }

                CopyArrayOneElementAtATime(managedArray, scalarCopier, data, elementSize, sizes, reuseArrayElements && isReuse);
                return managedArray;
            }
        }
    }
}
