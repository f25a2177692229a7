using System.Runtime.InteropServices;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary> Called when an event callback is registered or unregistered. </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void EventRegisteredCallback(MarshallableExecutableId nativeExecutableId,
                                                     uint sourceId,
                                                     uint eventType,
                                                     uint ddoId,
                                                     uint eventOracleId,
                                                     bool register);

    /// <summary>
    /// Explicit values 0 and 1 keep the numbering independent of member order, so reordering or
    /// inserting members does not change them.
    /// </summary>
    internal enum ListenerAddedOrRemoved
    {
        /// <summary> Whether the first listener was added. </summary>
        FirstListenerAdded = 0,

        /// <summary> Whether the last listener was removed. </summary>
        LastListenerRemoved = 1
    }
}
