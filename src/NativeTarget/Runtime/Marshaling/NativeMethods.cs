using System;
using System.Runtime.InteropServices;
using System.Security;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// Methods wrapping msvcrt dll methods.
    /// </summary>
    internal static class NativeMethods
    {
        #region DLL Externs

        /// <summary>
        /// Cdecl matches the C runtime export, and SuppressUnmanagedCodeSecurity skips the per-call
        /// stack walk on this hot copy path.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        private static extern unsafe void* memcpy(void* destination, void* source, IntPtr count);

        #endregion

        /// <summary>
        /// Copy memory from one location to another.
        /// </summary>
        /// <param name="destination">Destination pointer.</param>
        /// <param name="source">Source pointer.</param>
        /// <param name="count">Number of bytes to copy.</param>
        public static unsafe void CopyMemory(IntPtr destination, IntPtr source, IntPtr count)
        {
            // The pointers are passed straight through; the caller must ensure both ranges hold
            // count bytes and do not overlap, since memcpy gives no guarantee for overlapping
            // ranges.
            memcpy(destination.ToPointer(), source.ToPointer(), count);
        }
    }
}
