using System;
using System.Runtime.InteropServices;
using NationalInstruments.Core;
using NationalInstruments.Design;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Utility class for getting error descriptions from LabVIEW's error database.
    /// </summary>
    public static partial class ErrorDatabase
    {
        private static readonly object _lock = new object();
        private static bool _isInitialized = false;

        private static GGetOneErrorCodeDelegate _ffrtGGetOneErrorCode = null;
        private static DsDisposeHandleDelegate _ffrtDsDisposeHandle = null;
        private static GetFormattedErrorDescriptionDelegate _getFormattedErrorDescription = null;

        private static void _Initialize()
        {
            // Every entry point calls this. The lock makes the three function lookups happen once,
            // even under concurrent first use.
            lock (_lock)
            {
                if (_isInitialized)
                {
                    return;
                }

                NativeSharedLibrary nativeSharedLibrary = NativeRuntimeExecutionLibrary.Instance.NativeInstance;
                _ffrtGGetOneErrorCode = nativeSharedLibrary.LoadFunction<GGetOneErrorCodeDelegate>(@"GGetOneErrorCode");
                _ffrtDsDisposeHandle = nativeSharedLibrary.LoadFunction<DsDisposeHandleDelegate>(@"DSDisposeHandle");
                // Unlike the two names above, this one is a regular literal; the @ prefix makes no
                // difference for these names.
                _getFormattedErrorDescription = nativeSharedLibrary.LoadFunction<GetFormattedErrorDescriptionDelegate>("NCGGetFormattedDescription");

                _isInitialized = true;
            }
        }

        /// <summary>
        /// LabVIEW consolidated way to get error descriptions for either warnings or errors.
        /// </summary>
        /// <param name="code">The error or warning code.
        /// Negative values are errors and positive values are warnings.</param>
        /// <param name="description">When this method returns, contains the description
        /// associated with the code</param>
        /// <returns>This method returns true if an error description was found.
        /// Otherwise, it returns false.</returns>
        public static bool TryGetDescription(Int32 code, out string description)
        {
            _Initialize();
            description = null;
            IntPtr descPtr = IntPtr.Zero;

            // A nonzero result means found. The handle is disposed whether or not the lookup
            // succeeded, and it may still be IntPtr.Zero.
            if (_ffrtGGetOneErrorCode(code, out descPtr) != 0)
            {
                description = _ANSILStrHandleToManagedString(descPtr);
            }
            _DisposeHandle(descPtr);

            // A found code whose text converts to null is reported as not found.
            return description != null;
        }

        /// <summary>
        /// LabVIEW consolidated way to get error descriptions for either warnings or errors.
        /// Returns a default string if an error description can not be found.
        /// </summary>
        /// <param name="code">The error or warning code.
        /// Negative values are errors and positive values are warnings.</param>
        /// <param name="defaultDescription">The default value to return if an error description
        /// can not be found.</param>
        /// <returns>The error or warning description from LabVIEW.</returns>
        public static string GetDescriptionOrDefault(Int32 code, string defaultDescription)
        {
            string description;
            if (!TryGetDescription(code, out description))
            {
                description = defaultDescription;
            }

            return description;
        }

        /// <summary>
        /// LabVIEW consolidated way to get error descriptions for either warnings or errors.
        /// Returns an empty string if an error description can not be found.
        /// </summary>
        /// <param name="code">The error or warning code.
        /// Negative values are errors and positive values are warnings.</param>
        /// <returns>The error or warning description from LabVIEW.</returns>
        public static string GetDescriptionOrDefault(Int32 code)
        {
            // Callers cannot tell an empty description from a missing one here. Use
            // TryGetDescription to distinguish them.
            return GetDescriptionOrDefault(code, string.Empty);
        }

        /// <summary>
        /// LabVIEW consolidated way to get error descriptions for either warnings or errors.
        /// </summary>
        /// <param name="code">The error or warning code.
        /// Negative values are errors and positive values are warnings.</param>
        /// <returns>The error or warning description from LabVIEW.
        /// Throws ArgumentException if the code is unmapped.</returns>
        /// <exception cref="ArgumentException">Code is unmapped.</exception>
        public static string GetDescription(Int32 code)
        {
            string description;
            if (!TryGetDescription(code, out description))
            {
                throw new ArgumentException("Code not found");
            }

            return description;
        }

        /// <summary>
        /// Resolves a code produced by a call to NIError into a displayable summary.
        /// </summary>
        /// <param name="status">false - Warning, true - Error.</param>
        /// <param name="code">The code in a LabVIEW format.</param>
        /// <param name="source">The source string.</param>
        /// <returns>The formatted error information.</returns>
        public static ErrorInformation GetFormattedErrorDescription(bool status, Int32 code, string source)
        {
            _Initialize();

            int[] boldStart;
            int[] boldLengths;
            int boldArraySizeOut;
            string sourceOut;
            string detailsOut;
            // boldArraySizeOut is argument index 5, and it sets the marshaled length of both bold
            // arrays, so the start and length arrays always match in size.
            _getFormattedErrorDescription(status, code, source, out boldStart, out boldLengths, out boldArraySizeOut, out sourceOut, out detailsOut);
            return new ErrorInformation(sourceOut, detailsOut, boldStart, boldLengths);
        }

        /// <summary>
        /// Returns a byte rather than bool, so TryGetDescription compares it against 0 explicitly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate byte GGetOneErrorCodeDelegate(Int32 errCode, out IntPtr errText);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr DsDisposeHandleDelegate(IntPtr handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void GetFormattedErrorDescriptionDelegate(
            [MarshalAs(UnmanagedType.U1)]bool status,
            Int32 code,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")]string source,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]out Int32[] boldStart,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)]out Int32[] boldLengths,
            out Int32 boldArraySizeOut,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")]out string sourceOut,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")]out string detailsOut);
    }
}
