using System.Runtime.InteropServices;
using System.Windows.Threading;
using NationalInstruments.Core;
using NationalInstruments.NativeTarget.Runtime;

namespace RunVI
{
    /// <summary>
    /// The host program's part of joining the engine: the engine's main thread pumps the host's
    /// dispatcher queue, as a real main thread pumps the platform's messages.
    /// </summary>
    public static class EngineHost
    {
        private static readonly MessagePump _pump = PumpPendingWork;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MessagePump();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetMainThreadPump(MessagePump pump);

        /// <summary>The engine the library loads, for the host's own calls into it.</summary>
        public static NativeSharedLibrary Engine { get; } = new NativeSharedLibrary(NCGLibrary.GetRuntimeLibraryPath(NCGLibraryKind.Execution), false);

        /// <summary>Hands the engine the pump for its main thread; call before starting the library.</summary>
        public static void Join()
        {
            Engine.LoadFunction<SetMainThreadPump>("LVStubSetMainThreadPump")(_pump);
        }

        private static void PumpPendingWork()
        {
            PlatformDispatcher.Current.PushFrame(new DispatcherFrame { Continue = false });
        }
    }
}
