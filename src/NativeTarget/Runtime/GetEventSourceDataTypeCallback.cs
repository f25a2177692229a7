using NationalInstruments.ExecutionFramework;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary>Callback to get event source data type</summary>
    ///<param name="nativeExecutableId">Represents an executable, can be a VI or Application in LabVIEW</param>
    ///<param name="eventIndex">Index of the event type to obtain data type for.</param>
    ///<param name="sourceId">Source ID of the event.</param>
    ///<returns>TdrPointer representing event data type.</returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate TdrPointer GetEventSourceDataTypeCallback(MarshallableExecutableId nativeExecutableId, uint eventIndex, uint sourceId);
}
