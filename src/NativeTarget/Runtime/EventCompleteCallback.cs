using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary>Called when the event is being handled from a event dispatcher</summary>
    ///<param name="eventData">The event data that needs to be flushed, is already alloced, must be freed.</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void EventCompleteCallback(IntPtr eventData);
}
