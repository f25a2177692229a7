using NationalInstruments.ExecutionFramework;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary>Callback to get event source data type</summary>
    ///<param name="nativeExecutableId">Represents an executable, can be a VI or Application in LabVIEW</param>
    ///<param name="eventTypeId">Event type to obtain data type for.</param>
    ///<param name="instanceId">Instance the event belongs to, the control id.</param>
    ///<returns>TdrPointer representing event data type.</returns>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate TdrPointer GetEventSourceDataTypeCallback(MarshallableExecutableId nativeExecutableId, uint eventTypeId, uint instanceId);
}
