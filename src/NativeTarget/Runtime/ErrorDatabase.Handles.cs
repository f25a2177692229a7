using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.NativeTarget.Runtime
{
    public static partial class ErrorDatabase
    {
        /// <summary>
        /// Reads the text of a native string handle (a 4-byte length followed by that many bytes of
        /// ANSI text); null for a null handle.
        /// </summary>
        private static string _ANSILStrHandleToManagedString(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }

            IntPtr text = Marshal.ReadIntPtr(handle);
            int length = Marshal.ReadInt32(text);
            var bytes = new byte[length];
            Marshal.Copy(text + sizeof(int), bytes, 0, length);
            return Encoding.Default.GetString(bytes);
        }

        /// <summary>
        /// Disposes a handle the native error database handed out; a null handle is ignored.
        /// </summary>
        private static void _DisposeHandle(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                _ffrtDsDisposeHandle(handle).LogIfError(1730946218u, "DSDisposeHandle");
            }
        }
    }
}
