using NationalInstruments.ExecutionFramework;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Declaration of ExecutionStateChangedCallback (based on C typed def) that is invoked by method
    /// in the managed classes so that the managed code can notify us that its execution state has
    /// changed in some way (try and match as closely as LabVIEW w.r.t. what this event offers)
    /// Used in native execution by client code to listen for changes to execution state,
    /// in particular, when an execution run is completed.
    /// </summary>
    /// <param name="nativeExecutableId">
    /// Context of the method of execution that triggered the call
    /// </param>
    /// <param name="oldState">Old Execution State</param>
    /// <param name="oldActive">Previously, was the executable active?</param>
    /// <param name="newState">New Execution State</param>
    /// <param name="newActive">Now, is the executable active?</param>
    /// <param name="reason">Reason for the change in execution state.</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ExecutionStateChangedCallback(
        MarshallableExecutableId nativeExecutableId,
        int oldState,
        [MarshalAs(UnmanagedType.Bool)]bool oldActive,
        int newState,
        [MarshalAs(UnmanagedType.Bool)]bool newActive,
        int reason
    );
}
