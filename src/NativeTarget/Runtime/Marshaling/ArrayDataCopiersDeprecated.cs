/*
 * Supplies fixed readers that copy a one-dimensional run of numeric elements from native memory
 * into a new managed array. GetNumeric1DArrayReader picks one by exact element type. The chosen
 * delegate allocates an array of the given length and block-copies that many elements, so the
 * pointer must address at least length times element size readable bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    internal static class ArrayDataCopiersDeprecated
    {
        /// <summary>GetNumeric1DArrayReader</summary>
        /// <param name="elementType">elementType</param>
        internal static ArrayDataCopiersDeprecated.Numeric1DArrayReaderFromNative GetNumeric1DArrayReader(Type elementType)
        {
            // Matching is by exact type: only byte, short, int, long, float and double have
            // readers, so sbyte, ushort or a complex type, for example, gets null.
            if (elementType == typeof(byte))
            {
                return Byte1DArrayReaderFromNative;
            }
            if (elementType == typeof(short))
            {
                return Short1DArrayReaderFromNative;
            }
            if (elementType == typeof(int))
            {
                return Int1DArrayReaderFromNative;
            }
            if (elementType == typeof(long))
            {
                return Long1DArrayReaderFromNative;
            }
            if (elementType == typeof(float))
            {
                return Float1DArrayReaderFromNative;
            }
            if (elementType == typeof(double))
            {
                return Double1DArrayReaderFromNative;
            }
            // Callers must handle null, which means no reader exists for the type.
            return null;
        }

        private static object Byte1DArrayReaderFromNative(int dimensionSize, IntPtr nativeArrayDataPointer)
        {
            var managedArray = new byte[dimensionSize];
            // A negative dimensionSize fails at the allocation above, before any memory is read.
            Marshal.Copy(nativeArrayDataPointer, managedArray, 0, dimensionSize);
            return managedArray;
        }

        private static object Short1DArrayReaderFromNative(int dimensionSize, IntPtr nativeArrayDataPointer)
        {
            var managedArray = new short[dimensionSize];
            Marshal.Copy(nativeArrayDataPointer, managedArray, 0, dimensionSize);
            return managedArray;
        }

        /// <summary>
        /// With dimensionSize 4 this allocates int[4] and copies 16 bytes, since Marshal.Copy
        /// counts elements, not bytes.
        /// </summary>
        private static object Int1DArrayReaderFromNative(int dimensionSize, IntPtr nativeArrayDataPointer)
        {
            var managedArray = new int[dimensionSize];
            Marshal.Copy(nativeArrayDataPointer, managedArray, 0, dimensionSize);
            return managedArray;
        }

        private static object Long1DArrayReaderFromNative(int dimensionSize, IntPtr nativeArrayDataPointer)
        {
            var managedArray = new long[dimensionSize];
            Marshal.Copy(nativeArrayDataPointer, managedArray, 0, dimensionSize);
            return managedArray;
        }

        private static object Float1DArrayReaderFromNative(int dimensionSize, IntPtr nativeArrayDataPointer)
        {
            var managedArray = new float[dimensionSize];
            Marshal.Copy(nativeArrayDataPointer, managedArray, 0, dimensionSize);
            return managedArray;
        }

        private static object Double1DArrayReaderFromNative(int dimensionSize, IntPtr nativeArrayDataPointer)
        {
            var managedArray = new double[dimensionSize];
            Marshal.Copy(nativeArrayDataPointer, managedArray, 0, dimensionSize);
            return managedArray;
        }

        /// <summary>
        /// Takes the element count of the single dimension and the address of the first element,
        /// and returns the new managed array boxed as object.
        /// </summary>
        internal delegate object Numeric1DArrayReaderFromNative(int dimensionSize, IntPtr nativeArrayDataPointer);
    }
}
