using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Extension methods for checking MgErr values returned by native code.
    /// </summary>
    public static class MgErrExtensions
    {
        /// <summary>
        /// Throws an exception if an MgErr is returned.
        /// </summary>
        /// <param name="mgErr"> This MgErr's value will be used to determine if an error occurred. </param>
        /// <param name="nativeMethod"> The native method name that returned this MgErr. Used to determine the underlying
        /// call to fix this problem in the ThrowIf block. </param>
        public static void ThrowIfError(this MgErr mgErr, string nativeMethod)
        {
            // Note that we can't call ThrowIf( NativeExceptionReason.ErrorMgErr, ...
            // because the ThrowIf has a conditional attribute that is passed at compile time.
            // But right now, this native library does not get compiled with the proper environment
            // defines.
            if (mgErr != MgErr.mgNoErr)
            {
                // The numeric MgErr becomes the exception code, and the method name identifies
                // which native call failed.
                throw new Core.NIErrorException((int) mgErr, nativeMethod);
            }
        }

        /// <summary>
        /// Logs an exception if an MgErr is returned.
        /// </summary>
        /// <param name="mgErr">This MgErr's value will be used to determine if an error occurred.</param>
        /// <param name="errorId">The error id that should be logged.</param>
        /// <param name="nativeMethod">The native method name that returned this MgErr. Used to determine the underlying
        /// call to fix this problem in the ThrowIf block.</param>
        public static void LogIfError(this MgErr mgErr, uint errorId, string nativeMethod)
        {
            if (mgErr != MgErr.mgNoErr)
            {
                // Same check as ThrowIfError, but the failure is logged under the caller's error
                // id and execution continues.
                Core.Log.ReportErrorInternal(errorId, new Core.NIErrorException((int)mgErr, nativeMethod));
            }
        }
    }

    /// <summary>
    /// A struct representing native int** - int is an LVHandle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct NativeArrayHandlePointer
    {
        /// <summary>
        /// Holds the address of a native handle, a pointer to a pointer to the data pointer, passed
        /// by value to native code.
        /// </summary>
        internal IntPtr Value;

        public NativeArrayHandlePointer(byte*** nativeArrayHandlePointer)
        {
            Value = (IntPtr) nativeArrayHandlePointer;
        }
    }
}
