using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using NationalInstruments.Composition.Hosting;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;

namespace RunVI
{
    /// <summary>
    /// The host program's part of joining the engine and the library: the engine's main thread
    /// pumps the host's dispatcher queue (as a real main thread pumps the platform's messages),
    /// the host creates application contexts and execution targets, and opens the VIs it compiled.
    /// </summary>
    public static class EngineHost
    {
        private static readonly MessagePump _pump = PumpPendingWork;
        private static readonly IUnknownForHandle _iUnknownForHandle = handle => Marshal.GetIUnknownForObject(GCHandle.FromIntPtr(handle).Target);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MessagePump();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetMainThreadPump(MessagePump pump);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr IUnknownForHandle(IntPtr handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetIUnknownForHandle(IUnknownForHandle function);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CreateContextDelegate();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetVIFolderDelegate([MarshalAs(UnmanagedType.LPStr)] string folder);

        /// <summary>The engine the library loads, for the host's own calls into it.</summary>
        public static NativeSharedLibrary Engine { get; } = new NativeSharedLibrary(NCGLibrary.GetRuntimeLibraryPath(NCGLibraryKind.Execution), false);

        /// <summary>
        /// Hands the engine the pump for its main thread, and the host's way to turn the library's
        /// GCHandle of an object into the object's COM IUnknown; call before starting the library.
        /// </summary>
        public static void Join()
        {
            Engine.LoadFunction<SetMainThreadPump>("LVStubSetMainThreadPump")(_pump);
            Engine.LoadFunction<SetIUnknownForHandle>("LVStubSetIUnknownForHandle")(_iUnknownForHandle);
        }

        /// <summary>Creates a new application context in the engine.</summary>
        public static NativeLVContext CreateContext() => new NativeLVContext(Engine.LoadFunction<CreateContextDelegate>("LVStubCreateContext")());

        /// <summary>Names the folder the engine loads VIs from.</summary>
        public static void SetVIFolder(string folder) => Engine.LoadFunction<SetVIFolderDelegate>("LVStubSetVIFolder")(folder);

        /// <summary>
        /// Creates an execution target on a new application context of the engine, initialized; its
        /// automatic error handling setting is the default the host's parts give. The target's own
        /// handler shows each execution error the engine reports in a dialog; with
        /// <paramref name="hostReportsErrors"/> the host takes them instead, and each reaches the
        /// executable it happened in, whose ErrorReported event tells of it.
        /// </summary>
        /// <param name="hostReportsErrors">Whether the host takes the execution errors.</param>
        /// <param name="hostParts">The host program's own exported parts, besides the library's.</param>
        public static LocalNativeRuntimeExecutionTarget CreateTarget(bool hostReportsErrors = false, params Type[] hostParts)
        {
            var context = CreateContext();
            var host = new CompositionHost(new TypeCatalog(LibraryTypes().Concat(hostParts)));
            var target = LocalNativeRuntimeExecutionTarget.CreateInstance(host, host.IsAutomaticErrorHandlingEnabledByDefault);
            if (hostReportsErrors)
            {
                GetExecutable getExecutable = id => target.TryGetNativeExecutable(id.ToManagedRuntimeId());
                target.Initialize(context, getExecutable, (topLevel, source, sourceId, error, message) =>
                {
                    var sourceExecutable = getExecutable(source);
                    sourceExecutable?.OnExecutionError(new NativeErrorReportedEventArgs(
                        (ITopLevelExecutable)getExecutable(topLevel), (ITopLevelExecutable)sourceExecutable, sourceId, error, message));
                }, null, null, false);
            }
            else
            {
                target.Initialize(context);
            }
            return target;
        }

        /// <summary>
        /// Gets the VI from the engine and creates its runtime executable with its dataspace; the
        /// engine's main thread is the host's UI thread.
        /// </summary>
        public static LocalNativeRuntimeExecutableFunction OpenVI(LocalNativeRuntimeExecutionTarget target, ViDefinition vi)
        {
            SetVIFolder(vi.Folder);
            var viReference = NativeRuntimeExecutionLibrary.Instance.GetVIReference(vi.RuntimeName, 0, target.LVContext);
            return target.GetOrCreateRuntimeVI(viReference, vi.RuntimeName, null, vi.DataItemMap, vi.DataItemStorages, NativeRuntimeExecutionLibrary.Instance.MainNativeThreadDispatcher);
        }

        /// <summary>Waits until the condition holds or the time is up; says whether it holds.</summary>
        public static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < timeout)
            {
                System.Threading.Thread.Sleep(1);
            }
            return condition();
        }

        /// <summary>
        /// The library's exported parts. MEF is handed just these, since under Mono, which has no
        /// WPF, the dialog windows cannot be reflected over.
        /// </summary>
        public static IEnumerable<Type> LibraryTypes()
        {
            Type[] types;
            try
            {
                types = typeof(NativeRuntimeExecutionLibrary).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException partlyLoaded)
            {
                types = partlyLoaded.Types;
            }
            return types.Where(type => type != null && type.BaseType?.Name != nameof(BaseWindow) && type.IsDefined(typeof(ExportAttribute), false));
        }

        private static void PumpPendingWork()
        {
            PlatformDispatcher.Current.PushFrame(new DispatcherFrame { Continue = false });
        }
    }
}
