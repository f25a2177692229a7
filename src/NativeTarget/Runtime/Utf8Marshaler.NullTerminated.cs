using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime
{
    public partial class Utf8Marshaler
    {
        /// <summary>
        /// Converts a null-terminated UTF-8 string in native memory to a .NET String.
        /// </summary>
        /// <param name="nativeString">Null-terminated buffer in native (unmanaged) memory.</param>
        /// <returns>The .NET String, or null for a null pointer.</returns>
        public static string NativeToString(IntPtr nativeString)
        {
            if (nativeString == IntPtr.Zero)
            {
                return null;
            }

            int byteCount = 0;
            while (Marshal.ReadByte(nativeString, byteCount) != 0)
            {
                ++byteCount;
            }
            return NativeToString(nativeString, byteCount);
        }
    }
}
