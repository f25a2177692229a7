using System.Runtime.InteropServices;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Called by the native runtime when an instance of a VI is removed from a test set.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void RemovedFromTestSetCallback(MarshallableExecutableId id);

    /// <summary>
    /// Called by the native runtime when a VI reports an execution error.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ReportExecutionErrorCallback(
        MarshallableExecutableId topLevel,
        MarshallableExecutableId source,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string sourceId,
        MgErr errorCode,
        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string message);

    /// <summary>
    /// Called by the native runtime to copy managed data into a data item of a VI's dataspace.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void ManagedToUnmanagedCopyProc(byte* buffer, DcoIndex dataIndex);

    /// <summary>
    /// Called by the native runtime to copy a data item of a VI's dataspace out to managed data.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void UnmanagedCopyProc(byte* buffer, DcoIndex dataIndex);
}
