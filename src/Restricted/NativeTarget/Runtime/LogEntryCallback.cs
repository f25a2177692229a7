using System.Runtime.InteropServices;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    /// <summary>
    /// Called by the native runtime for each log entry at or above the registered minimum level.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogEntryCallback(
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string file,
        int line,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string rcsid,
        DebugOutputLevel level,
        int uid,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string message);
}
