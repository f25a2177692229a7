using NationalInstruments.Core;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Custom marshaler to convert between .NET strings and UTF-8.
    /// Since these strings are marshaled into LabVIEW, they must be UTF-8 Encoded.
    /// </summary>
    public partial class Utf8Marshaler : ICustomMarshaler
    {
        /// <summary>
        /// Converts a UTF-8 buffer from native memory to a .NET String.
        /// </summary>
        /// <param name="nativeString">Buffer in native (unmanaged) memory.</param>
        /// <param name="byteCount">Number of bytes not including a null terminator.</param>
        /// <returns>The .NET String containing the data from the unmanaged memory.</returns>
        public static string NativeToString(IntPtr nativeString, int byteCount)
        {
            // A null pointer gives null, not an empty string. Otherwise exactly byteCount bytes
            // are read, so the buffer need not be null-terminated. A count of 0 gives an empty
            // string, and a negative count throws.
            if (nativeString == IntPtr.Zero)
            {
                return null;
            }

            var buffer = new byte[byteCount];
            Marshal.Copy(nativeString, buffer, 0, byteCount);
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// Provides a custom marshaller to marshal string objects, using UTF-8 encoding.
        /// </summary>
        /// <param name="unusedCookie">This parameter is ignored in this implementation.</param>
        /// <returns>An initialized <see cref="Utf8Marshaler"/>.</returns>
        public static ICustomMarshaler GetInstance(string unusedCookie)
        {
            // The cookie is ignored, and every caller shares one stateless instance.
            return _singleton;
        }

        /// <inheritdoc/>
        public void CleanUpManagedData(object managedString)
        {
        }

        /// <inheritdoc/>
        public void CleanUpNativeData(IntPtr nativeString)
        {
            // This frees memory from the AllocHGlobal calls in MarshalManagedToNative. Memory from
            // any other allocator must not reach it.
            Marshal.FreeHGlobal(nativeString);
        }

        /// <inheritdoc/>
        public int GetNativeDataSize()
        {
            // Returning -1 marks the native data as having no fixed size.
            return -1;
        }

        /// <inheritdoc/>
        public IntPtr MarshalManagedToNative(object managedString)
        {
            // Null maps to IntPtr.Zero, which FreeHGlobal ignores during cleanup.
            if (managedString == null)
            {
                return IntPtr.Zero;
            }

            var nativeString = IntPtr.Zero;

            if (managedString is Utf8StringBuilder)
            {
                var utf8String = (Utf8StringBuilder)managedString;
                int byteCount = (int)utf8String.Length;
                // The extra byte holds the terminating zero written below, so native readers can
                // find the end of the string.
                nativeString = Marshal.AllocHGlobal(byteCount + 1);
                Marshal.Copy(utf8String.GetUtf8Bytes(), 0, nativeString, byteCount);
                Marshal.WriteByte(nativeString + byteCount, 0);
            }
            else
            {
                // Anything that is not a Utf8StringBuilder must be a string; any other type throws
                // InvalidCastException here.
                var utf8String = Encoding.UTF8.GetBytes((string)managedString);
                int byteCount = utf8String.Length;
                nativeString = Marshal.AllocHGlobal(byteCount + 1);
                Marshal.Copy(utf8String, 0, nativeString, byteCount);
                Marshal.WriteByte(nativeString + byteCount, 0);
            }

            return nativeString;
        }

        /// <inheritdoc/>
        public object MarshalNativeToManaged(IntPtr nativeString)
        {
            return NativeToString(nativeString);
        }

        private static readonly Utf8Marshaler _singleton = new Utf8Marshaler();
    }
}
