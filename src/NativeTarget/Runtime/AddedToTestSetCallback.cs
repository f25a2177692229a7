using NationalInstruments.ExecutionFramework;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary>Called when an executable has been added to a test set.</summary>
    ///<param name="viReference">VIReference of executable added to test set.</param>
    ///<param name="nativeExecutableId">MarshallableExecutableId of executable added to test set.</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void AddedToTestSetCallback(VIReference viReference, MarshallableExecutableId nativeExecutableId);
}
