/*
 * Turns the exports of the native execution shim into managed methods that find VIs, run and abort
 * them, read call stacks and clones, move data in and out of VI dataspaces, raise events, map .NET
 * and ActiveX objects to native handles, and register managed callbacks with a native context. The
 * single instance is built lazily, and its constructor binds each named export to a private Cdecl
 * delegate field that a wrapper method later calls. Some wrappers route the call through
 * MainNativeThreadDispatcher, either waiting for a result or queuing the work, and the rest call
 * the export directly on the caller's thread. Exceptions raised during a native call are logged
 * under a per-site id and rethrown, and returned MgErr codes become exceptions through
 * ThrowIfError, except where bogusError is turned into a null result. Callback delegates given to
 * the registration methods are not stored here, so the caller must keep them referenced for as
 * long as native code may invoke them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using NationalInstruments.Core;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Provides access to the underlying C API of the CLR Execution Shim.
    /// </summary>
    public class NativeRuntimeExecutionLibrary : NativeDataLibrary
    {
        #region Data

        /// <summary>
        /// Each of these fields holds one native export bound to a delegate type, assigned once by
        /// InitializeEntryPointDelegates during construction; no method in this class assigns them
        /// again, so wrappers can read them without locking.
        /// </summary>
        private GetVIReferenceDelegate _getVIReference;
        private NCGUnflattenDataToTdrDataPointerDelegate _unflattenDataToTdrDataPointer;
        private GetVIIdentityDelegate _getVIIdentity;
        private NCGLoadFrontPanelWithoutShowingDelegate _loadFrontPanelWithoutShowing;
        private RunVirtualInstrumentDelegate _runVirtualInstrument;
        private AbortVirtualInstrumentDelegate _abortVirtualInstrument;
        private GetFullCallStackDelegate _getFullCallStack;
        private GetCloneCallStackDelegate _getCloneCallStack;
        private GetImmediateCallerDelegate _getImmediateCaller;
        private GetCloneFullCallStackDelegate _getCloneFullCallStack;
        private GetExecutionStateDelegate _getExecutionState;
        private RegisterExecutionStateChangedCallbackDelegate _registerExecutionStateChangedCallback;
        private RegisterNativeDialogHelperCallbacksDelegate _registerNativeDialogHelperCallbacks;
        private GetVIReferenceAppDomainDelegate _getVIReferenceAppDomain;
        private ReleaseClassReferenceDelegate _releaseClassReference;
        private GetApplicationReferenceFromLVContextDelegate _getApplicationReferenceFromLVContext;
        private GetDataItemTypeDelegate _getDataItemType;
        private GetOperateDataPointerDelegate _getOperateDataPointer;
        private WriteToVirtualInstrumentDataspaceDelegate _writeToVirtualInstrumentDataspace;
        private ReadFromVirtualInstrumentDataspaceDelegate _readFromVirtualInstrumentDataspace;
        private DoesBindingNeedUpdateDelegate _doesBindingNeedUpdate;
        private SetUnSetHackyCheatingFlags _setUnSetHackyCheatingFlags;
        private RegisterReportExecutionErrorCallbackDelegate _registerReportExecutionErrorCallback;
        private NCGRegisterMemoryAllocatorCallbacks _registerMemoryAllocatorCallbacks;
        private NCGPurgeDelegate _purge;
        private NCGAllocateTdrDataBufferDelegate _allocateTdrDataBuffer;
        private GetAllClonesDelegate _getAllClones;
        private RegisterGetVIPanelCallbacksDelegate _registerGetVIPanelCallbacks;
        private RegisterLifetimeCallbacksDelegate _registerLifetimeCallbacks;
        private UnregisterLifetimeCallbacksDelegate _unregisterLifetimeCallbacks;
        private OccurEventDelegate _occurEvent;
        private RegisterEventRegisteredCallbackDelegate _registerEventRegisteredCallback;
        private SetDotNetAppDomainDelegate _setDotNetAppDomain;
        private GetCookieForDotNetObjectDelegate _getCookieForDotNetObject;
        private DotNetReleaseCookieDelegate _dotNetReleaseCookie;
        private SetGetEventSourceDataTypeCallbackDelegate _setGetEventSourceDataTypeCallback;
        private GetDotNetObjectForCookieDelegate _getDotNetObjectForCookie;
        private GetActiveXRefnumDelegate _getActiveXRefnum;
        private ReleaseActiveXRefnumDelegate _releaseActiveXRefnum;
        private GetIUnknownPointerForActiveXRefnumDelegate _getIUnknownPointerForActiveXRefnum;

        #endregion

        #region Singleton Access

        /// <summary>
        /// Lazy with a factory and no mode argument is thread-safe, so concurrent first reads of
        /// Instance build the library only once; if the constructor throws, that exception is
        /// cached and thrown again on every later read.
        /// </summary>
        private static Lazy<NativeRuntimeExecutionLibrary> _lazyNativeRuntimeExecutionLibrary =
            new Lazy<NativeRuntimeExecutionLibrary>(() => new NativeRuntimeExecutionLibrary());

        /// <summary>
        /// Gets the singleton instance of this object.
        /// </summary>
        public static NativeRuntimeExecutionLibrary Instance
        {
            // The first read runs the constructor, and with it every LoadFunction call, so the
            // cost and any failure of loading the entry points land on whichever caller touches
            // Instance first.
            get { return _lazyNativeRuntimeExecutionLibrary.Value; }
        }

        /// <summary>
        /// Checks validity for this class's static members.  Audits failure.
        /// </summary>
        public static void VerifyLoaded()
        {
            // Reading Instance here forces the lazy construction, so calling VerifyLoaded early
            // moves any entry point loading failure to a known point instead of the first wrapper
            // call.
            Instance.Log.Assert(446444766u, Instance != null, "Runtime execution library not loaded");
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of NativeRuntimeExecutionLibrary
        /// </summary>
        protected NativeRuntimeExecutionLibrary()
            : base(NCGLibraryKind.Execution)
        {
            // Runs after the base constructor has received NCGLibraryKind.Execution, and fills
            // every delegate field before any wrapper can be reached through Instance.
            InitializeEntryPointDelegates();
        }

        #endregion

        #region Methods

        /// <summary>
        /// The runtime name goes through the custom Utf8Marshaler, so native code receives UTF-8
        /// bytes rather than the default ANSI conversion; Cdecl must match how the export was built
        /// or the stack is unbalanced on return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate VIReference GetVIReferenceDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string runtimeName, Int32 cloneNumber, NativeLVContext context);

        /// <summary>
        /// Returns the marshallable identity struct by value, so its layout must match the native
        /// return type exactly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MarshallableExecutableId GetVIIdentityDelegate(VIReference viReference);

        /// <summary>
        /// Calls NCGGetVIReference() to get a native handle to the VI referred to by the passed in runtime name
        /// and activation chain.
        /// </summary>
        /// <param name="runtimeName">Runtime string for given VI</param>
        /// <param name="cloneNumber">Clone number for the first clone in the activation chain</param>
        /// <param name="context">Context containing the Application Instance for this activation chain</param>
        public VIReference GetVIReference(String runtimeName, Int32 cloneNumber, NativeLVContext context)
        {
            try
            {
                // The arguments are boxed into an object array whose order must match the
                // delegate's parameters (name, clone number, context); the dispatcher invokes the
                // delegate dynamically and the boxed VIReference result is unboxed by the cast.
                return (VIReference)MainNativeThreadDispatcher.InvokeIfNecessary(PlatformDispatcher.AsyncOperationAlwaysValid, _getVIReference, new Object[] { runtimeName, cloneNumber, context });
            }
            catch (Exception err) when (NationalInstruments.Core.ExceptionHelper.ShouldExceptionBeCaught(err))
            {
                // Only exceptions accepted by ShouldExceptionBeCaught reach this block, and others
                // propagate without being logged; the bare throw keeps the original stack trace
                // after logging.
                Log.ReportError(2428624436u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        /// <summary>
        /// Calls NCGGetVIIdentifier() to get the executable's ID.
        /// </summary>
        public NationalInstruments.Restricted.NativeTarget.Runtime.MarshallableExecutableId GetVIIdentity(VIReference viReference)
        {
            try
            {
                // Called directly on the caller's thread with no dispatcher, and this catch has no
                // filter, so every exception from the call is logged before being rethrown.
                return _getVIIdentity(viReference);
            }
            catch (Exception err)
            {
                Log.ReportError(3038850591u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }
       
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr NCGLoadFrontPanelWithoutShowingDelegate(VIReference viReference);

        /// <summary>
        /// Calls NCGLoadFrontPanelWithoutShowing() to load and prepare the front panel without making it visisble.
        /// </summary>
        public MgErr LoadFrontPanelWithoutShowing(VIReference viReference)
        {
            // Starts as mgNoErr and is overwritten inside the lambda through the closure; the
            // value returned is only the native one if the dispatcher has run the lambda by the
            // time InvokeIfNecessary returns.
            MgErr result = MgErr.mgNoErr;

            // Delegate calls to library to the main UI thread
            MainNativeThreadDispatcher.InvokeIfNecessary(PlatformDispatcher.AsyncOperationAlwaysValid, () =>
            {
                // Assigning to the captured local is how the native result leaves the dispatched
                // lambda, since this InvokeIfNecessary overload takes an action and a label rather
                // than returning a value.
                result = _loadFrontPanelWithoutShowing(viReference);
            }, "LoadFrontPanelWithoutShowing");

            // Returned as-is without ThrowIfError, so callers must check the MgErr themselves.
            return result;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr RunVirtualInstrumentDelegate(VIReference viReference);

        /// <summary>
        /// Calls NCGRunVirtualInstrument() to run the VI via the shim.
        /// </summary>
        public void RunVirtualInstrument(VIReference viReference)
        {
            // The run is queued and this method returns without waiting; the MgErr from the export
            // goes to BeginInvokeLogMgErr together with the label instead of coming back to the
            // caller, so a failed run is not visible here.
            MainNativeThreadDispatcher.BeginInvokeLogMgErr(
                "NCGRunVirtualInstrument",
                PlatformDispatcher.AsyncOperationAlwaysValid,
                () => _runVirtualInstrument(viReference));
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr AbortVirtualInstrumentDelegate(VIReference viReference);

        /// <summary>
        /// Calls NCGAbortVirtualInstrument() to abort the VI via the shim.
        /// </summary>
        public void AbortVirtualInstrument(VIReference viReference)
        {
            // Queued the same way as RunVirtualInstrument, so returning from this method does not
            // mean the abort has already reached the shim.
            MainNativeThreadDispatcher.BeginInvokeLogMgErr(
                "NCGAbortVirtualInstrument",
                PlatformDispatcher.AsyncOperationAlwaysValid,
                () => _abortVirtualInstrument(viReference));
        }

        /// <summary>
        /// Converts the native call stack records into managed entries, decoding the UTF-8 name
        /// pointers and deriving a component name for each. It reads exactly entryCount elements,
        /// so data must hold at least that many; with an entryCount of 0 it returns an empty array,
        /// not null.
        /// </summary>
        private CallStackEntry[] MarshalCallStackEntryData(CallStackEntryData[] data, Int32 entryCount)
        {
            // Sized from the native count, not from data.Length; for the call stack delegates the
            // marshaller builds data with that same count through SizeParamIndex.
            CallStackEntry[] callStack = new CallStackEntry[entryCount];

            for (int i = 0; i < entryCount; i++)
            {
                // A null native pointer becomes a null string instead of being passed to
                // NativeToString, so an entry with no name still yields a CallStackEntry.
                string runtimeName = data[i].VIName == IntPtr.Zero ? null : Utf8Marshaler.NativeToString(data[i].VIName);
                // The caller identifier follows the same null-pointer rule as the VI name.
                string caller = data[i].CallerIdentifier == IntPtr.Zero ? null : Utf8Marshaler.NativeToString(data[i].CallerIdentifier);
                // The clone number is copied unchanged from the native record.
                Int32 cloneNumber = data[i].CloneNumber;
                // The component name is derived from runtimeName, which may be null here if the native
                // record had no name.
                string compiledComponentName = RuntimeNameHelper.GetComponentNameFromRuntimeString(runtimeName);

                // Entries stay in the order the native buffer gave them, so index 0 here is
                // whatever the shim put first.
                callStack[i] = new CallStackEntry(runtimeName,
                                                caller,
                                                cloneNumber,
                                                compiledComponentName);
            }

            // The same conversion serves the full call stack, clone call stack, clone full call
            // stack and immediate caller wrappers.
            return callStack;
        }

        /// <summary>
        /// SizeParamIndex = 2 counts parameters from zero (viReference 0, resultBuffer 1,
        /// entryCount 2), telling the marshaller to build the out array with entryCount elements;
        /// for out arrays the interop marshaller then frees the native buffer with CoTaskMemFree.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetFullCallStackDelegate(VIReference viReference,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out CallStackEntryData[] resultBuffer,
            out Int32 entryCount);

        /// <summary>
        /// Calls the export directly on the caller's thread, returns null when the shim answers
        /// bogusError, throws for any other error code and converts the records otherwise.
        /// </summary>
        internal CallStackEntry[] GetFullCallStack(VIReference viReference)
        {
            Int32 entryCount;
            CallStackEntryData[] entryData;
            MgErr err;
            try
            {
                // Only exceptions thrown during the native call and its marshalling are caught and
                // logged; the error checks below run outside the try.
                err = _getFullCallStack(viReference, out entryData, out entryCount);
            }
            catch (Exception error)
            {
                Log.ReportError(3588638686u, error, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            // bogusError is treated as a no-result answer rather than a failure, and the caller
            // gets null instead of an exception.
            if (err == MgErr.bogusError)
            {
                return null;
            }
            // Any remaining code other than success becomes an exception labelled with the native
            // function name, so the conversion below only runs on success.
            err.ThrowIfError("NCGGetVICallStack");

            // entryData and entryCount come from the same native call, so the count used for the
            // loop matches the marshalled array.
            return MarshalCallStackEntryData(entryData, entryCount);
        }

        /// <summary>
        /// Unlike the call stack delegates, the clone array comes back as a raw pointer with a
        /// separate count, so GetAllClones walks the buffer and frees it itself.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetAllClonesDelegate(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string runtimeName,
            NativeLVContext context,
            out IntPtr clones,
            out Int32 numberOfClones);

        /// <summary>
        /// Gets information about all clones of the VI with the given runtime name
        /// in the given context.
        /// </summary>
        public unsafe IEnumerable<CloneVIInfo> GetAllClones(String runtimeName, NativeLVContext context)
        {
            // Starts empty and stays empty unless the native call succeeds, so on error nothing
            // partial is returned, since the method throws.
            List<CloneVIInfo> clones = new List<CloneVIInfo>();
            MgErr error = MgErr.mgNoErr;
            // Initialised to zero so the finally block can tell whether native code handed back a
            // buffer that needs freeing, even if the dispatch threw before the call.
            IntPtr unmanagedClones = IntPtr.Zero;
            Int32 numberOfClones = 0;
            try
            {
                // The lambda writes error, unmanagedClones and numberOfClones through the closure;
                // they are read only after InvokeIfNecessary returns, so the dispatch has to run
                // the action before returning for these values to be set.
                var dispatchAction = new Action(() =>
                {
                    error = _getAllClones(runtimeName, context, out unmanagedClones, out numberOfClones);
                });
                // Delegate call to get all clones to main UI thread.
                MainNativeThreadDispatcher.InvokeIfNecessary(PlatformDispatcher.AsyncOperationAlwaysValid, dispatchAction, "GetAllClones");

                // The buffer is converted only on success, so a failed call never has its pointer
                // or count trusted.
                if (error == MgErr.mgNoErr)
                {
                    // Convert all the returned structures to CloneVIInfo instances.
                    for (var currentIndex = 0; currentIndex < numberOfClones; currentIndex++)
                    {
                        // Element i is read at base + i × sizeof(CloneVIInfo), which needs an
                        // unsafe context for sizeof on a struct; with a 16-byte struct, index 2
                        // starts 32 bytes in. The native array must be contiguous at that stride.
                        clones.Add((CloneVIInfo)Marshal.PtrToStructure(unmanagedClones + (currentIndex * sizeof(CloneVIInfo)), typeof(CloneVIInfo)));
                    }
                }
            }
            catch (Exception err) when (NationalInstruments.Core.ExceptionHelper.ShouldExceptionBeCaught(err))
            {
                // Only exceptions passing ShouldExceptionBeCaught are logged here; the finally
                // still frees the buffer on every path.
                Log.ReportError(466194004u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            finally
            {
                if (unmanagedClones != IntPtr.Zero)
                {
                    // Freed with FreeCoTaskMem on success, failure or exception alike, so the
                    // native side must allocate this buffer with a CoTaskMem-compatible allocator;
                    // the CloneVIInfo copies made above remain valid afterwards.
                    Marshal.FreeCoTaskMem(unmanagedClones);
                }
            }

            // Checked after the finally has freed the buffer and outside the try, so an error code
            // becomes an exception that the catch above does not log.
            error.ThrowIfError("NCGGetAllClones");
            return clones;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetCloneCallStackDelegate(VIReference viReference,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out CallStackEntryData[] resultBuffer,
            out Int32 entryCount);

        /// <summary>
        /// Same pattern as GetFullCallStack except that bogusError gets no special case here and
        /// goes to ThrowIfError like any other code.
        /// </summary>
        internal CallStackEntry[] GetCloneCallStack(VIReference viReference)
        {
            Int32 entryCount;
            CallStackEntryData[] entryData;
            MgErr error;
            try
            {
                // Called on the caller's thread; the out array and count are filled by the
                // marshaller from the native buffer.
                error = _getCloneCallStack(viReference, out entryData, out entryCount);
            }
            catch (Exception err)
            {
                Log.ReportError(2586078287u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            error.ThrowIfError("NCGGetCloneCallStack");

            // Converted only after ThrowIfError has let a success code through.
            return MarshalCallStackEntryData(entryData, entryCount);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetCloneFullCallStackDelegate(VIReference viReference,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out CallStackEntryData[] resultBuffer,
            out Int32 entryCount);

        /// <summary>
        /// Given a VIReference, generate the call stack (fully qualified runtime names)
        /// associated with the calling VI and its caller that is not a clone (or NULL if
        /// the entire call stack is made of clones).
        /// </summary>
        public CallStackEntry[] GetCloneFullCallStack(VIReference viReference)
        {
            // Same as GetCloneCallStack apart from the export it calls; there is no
            // null-on-bogusError branch, so a null result from this method never comes from an
            // error code.
            Int32 entryCount;
            CallStackEntryData[] entryData;
            MgErr error;
            try
            {
                error = _getCloneFullCallStack(viReference, out entryData, out entryCount);
            }
            catch (Exception err)
            {
                Log.ReportError(148467899u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            // An error code reaches the caller as an exception that the catch above did not log,
            // since this check is outside the try.
            error.ThrowIfError("NCGGetCloneFullCallStack");

            return MarshalCallStackEntryData(entryData, entryCount);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetImmediateCallerDelegate(VIReference viReference,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out CallStackEntryData[] resultBuffer,
            out Int32 entryCount);

        /// <summary>
        /// Shares its shape with GetFullCallStack: null for bogusError, an exception for other
        /// error codes, converted entries on success.
        /// </summary>
        internal CallStackEntry[] GetImmediateCaller(VIReference viReference)
        {
            Int32 entryCount;
            CallStackEntryData[] entryData;
            MgErr err;
            try
            {
                // Called directly, without the dispatcher, like the other call stack queries.
                err = _getImmediateCaller(viReference, out entryData, out entryCount);
            }
            catch (Exception error)
            {
                Log.ReportError(1820790577u, error, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            if (err == MgErr.bogusError)
            {
                // This is how we communicate that we are exiting a run-time topmost VI.
                return null;
            }
            // Reached only for codes other than bogusError, so only real failures throw.
            err.ThrowIfError("NCGGetImmediateCaller");

            // The native side may return any number of entries; this wrapper does not limit the
            // array to one caller.
            return MarshalCallStackEntryData(entryData, entryCount);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ExecutionState GetExecutionStateDelegate(VIReference viReference);

        /// <summary>
        /// Retrieves the execution state of the given <see cref="VIReference"/>.
        /// </summary>
        public ExecutionState GetExecutionState(VIReference viReference)
        {
            // Dispatched synchronously to the main native thread with the VI reference boxed as
            // the only argument; unlike the sibling below, this path has no try/catch, so
            // exceptions are not logged here.
            return (ExecutionState)MainNativeThreadDispatcher.InvokeIfNecessary(PlatformDispatcher.AsyncOperationAlwaysValid, _getExecutionState, new object[] { viReference });
        }

        /// <summary>
        /// Calls the export directly with no dispatcher; the name implies the caller is already on
        /// the right thread, which the code does not check.
        /// </summary>
        internal ExecutionState GetExecutionStateFromUIThread(VIReference viReference)
        {
            try
            {
                return _getExecutionState(viReference);
            }
            catch (Exception err)
            {
                Log.ReportError(989438573u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        /// <summary>
        /// Registration is per context, and the callback is converted to a native function pointer
        /// at call time.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RegisterExecutionStateChangedCallbackDelegate(
            NativeLVContext context,
            ExecutionStateChangedCallback callback);

        /// <summary>
        /// Registers a callback for receiving notifications of VI execution state changes from
        /// the shim through the context.
        /// </summary>
        internal void RegisterExecutionStateChangedCallback(
            NativeLVContext context,
            ExecutionStateChangedCallback callback)
        {
            try
            {
                // The delegate is kept alive only for the duration of this call; after it returns,
                // the caller's own reference keeps the function pointer valid for later native
                // calls.
                _registerExecutionStateChangedCallback(context, callback);
            }
            catch (Exception err)
            {
                Log.ReportError(1134030176u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        /// <summary>
        /// Native code invokes this to show a one-button dialog. The message and button title
        /// arrive as UTF-8, but dialogTitle alone is ANSI, where BestFitMapping = false with
        /// ThrowOnUnmappableChar = true makes unmappable characters throw instead of being
        /// replaced.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal delegate void RunOneButtonDialogCallback(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string message,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string okButtonTitle,
            [MarshalAs(UnmanagedType.LPStr)] string dialogTitle);

        /// <summary>
        /// boldLengths and boldStart are both sized by boldCount (parameter index 2), so the two
        /// arrays must have the same length; stopEventPropagated is an out value the managed
        /// handler sets and native code reads after the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, BestFitMapping=false, ThrowOnUnmappableChar = true)]
        internal delegate void RunDetailsDisplayDialogCallback(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] boldLengths,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] boldStart,
            int boldCount,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string source,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string details,
            int typeOfDialog,
            int errorOrWarning,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string continueTitle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string stopTitle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string okTitle,
            UserErrorType userErrorType,
            out int stopEventPropagated);

        /// <summary>
        /// The managed side writes the owner window handle that native code should use for the
        /// modal dialog it is about to run.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void BeginModalDialogCallback(out IntPtr ownerWindow);

        /// <summary>
        /// Pairs with BeginModalDialogCallback, taking no arguments and returning nothing.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void EndModalDialogCallback();

        /// <summary>
        /// Structure used to marshal keyboard accelerator information from the native side.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeExecutionThreeButtonDialogShortcutKey
        {
            /// <summary>
            /// Boolean indicator whether to include the Ctrl key.
            /// </summary>
            [MarshalAs(UnmanagedType.I4)]
            public int WithControl;

            /// <summary>
            /// Boolean indicator whether to include the Shift key.
            /// </summary>
            [MarshalAs(UnmanagedType.I4)]
            public int WithShift;

            /// <summary>
            /// An ASCII letter for the action key.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string Key;
        };

        /// <summary>
        /// This structure is used to marshal keyboard shortcuts for three-button dialogs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct NativeExecutionThreeButtonDialogKeyboardShortcuts
        {
            /// <summary>
            /// With sequential layout the three keys follow in this order, each laid out as two
            /// 4-byte ints and an ANSI string pointer, so the native struct must declare the same
            /// fields in the same order.
            /// </summary>
            public NativeExecutionThreeButtonDialogShortcutKey ButtonOneKey;
            public NativeExecutionThreeButtonDialogShortcutKey ButtonTwoKey;
            public NativeExecutionThreeButtonDialogShortcutKey ButtonThreeKey;
        }

        /// <summary>
        /// The return is marshalled as a 4-byte int; as in the one-button callback, dialogTitle is
        /// ANSI while the other strings are UTF-8.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal delegate int RunTwoButtonDialogCallback(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string message,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string okButtonTitle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string cancelTitle,
            [MarshalAs(UnmanagedType.I4)] int defaultButton,
            [MarshalAs(UnmanagedType.LPStr)] string dialogTitle);

        /// <summary>
        /// Unlike the one- and two-button callbacks, dialogTitle here is UTF-8; the shortcut struct
        /// is passed by value, and justification, defaultButton and allowClose are 4-byte ints.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal delegate int RunThreeButtonDialogCallback(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string message,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string oneTitle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string twoTitle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string threeTitle,
            [MarshalAs(UnmanagedType.I4)] int defaultButton,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string dialogTitle,
            [MarshalAs(UnmanagedType.I4)] int justification,
            NativeExecutionThreeButtonDialogKeyboardShortcuts shortcuts,
            [MarshalAs(UnmanagedType.I4)] int allowClose);

        /// <summary>
        /// All six dialog callbacks are registered for one context in a single call, and their
        /// order must match the native signature position by position.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RegisterNativeDialogHelperCallbacksDelegate(
            NativeLVContext owningContext,
            RunOneButtonDialogCallback runOneButtonDialogCallback,
            RunTwoButtonDialogCallback runTwoButtonDialogCallback,
            RunThreeButtonDialogCallback runThreeButtonDialogCallback,
            RunDetailsDisplayDialogCallback runDetailsDisplayDialogCallback,
            BeginModalDialogCallback beginModalDialogCallback,
            EndModalDialogCallback endModalDialogCallback);

        /// <summary>
        /// Calls NCGSetNativeDialogHelperCallbacks to register callbacks for Native dialogs.
        /// </summary>
        internal void RegisterNativeDialogHelperCallbacks(
            NativeLVContext context,
            RunOneButtonDialogCallback runOneButtonDialogCallback,
            RunTwoButtonDialogCallback runTwoButtonDialogCallback,
            RunThreeButtonDialogCallback runThreeButtonDialogCallback,
            RunDetailsDisplayDialogCallback runDetailsDisplayDialogCallback,
            BeginModalDialogCallback beginModalDialogCallback,
            EndModalDialogCallback endModalDialogCallback)
        {
            try
            {
                // Arguments are forwarded unchanged; a null delegate would reach native code as a
                // null function pointer.
                _registerNativeDialogHelperCallbacks(context, runOneButtonDialogCallback, runTwoButtonDialogCallback, runThreeButtonDialogCallback, runDetailsDisplayDialogCallback, beginModalDialogCallback, endModalDialogCallback);
            }
            catch (Exception err)
            {
                Log.ReportError(261073190u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetVIReferenceAppDomainDelegate(VIReference viReference);

        /// <summary>
        /// Gets the COM IUnknown of the VI's AppDomain from native code and wraps it as a managed
        /// AppDomain, returning null when the native side reports none.
        /// </summary>
        public AppDomain GetVIReferenceAppDomain(VIReference viReference)
        {
            try
            {
                IntPtr appDomainIUnknown = _getVIReferenceAppDomain(viReference);

                // A zero pointer means the shim has no AppDomain for this VI and gives a null
                // result instead of an exception.
                if (appDomainIUnknown == IntPtr.Zero)
                {
                    return null;
                }

                // GetObjectForIUnknown returns a managed wrapper for the COM object; if it cannot
                // be cast to AppDomain an InvalidCastException is thrown, and the catch logs and
                // rethrows it.
                return (AppDomain)Marshal.GetObjectForIUnknown(appDomainIUnknown);
            }
            catch (Exception err)
            {
                Log.ReportError(2011003344u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr ReleaseClassReferenceDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string className, NativeLVContext containingContext);

        /// <summary>
        /// Dispatched synchronously with the arguments boxed in delegate order (class name,
        /// context); the MgErr is returned unchecked and exceptions are not logged on this path.
        /// </summary>
        internal MgErr ReleaseClassReference(string className, NativeLVContext context)
        {
            return (MgErr)MainNativeThreadDispatcher.InvokeIfNecessary(PlatformDispatcher.AsyncOperationAlwaysValid, _releaseClassReference, new Object[] { className, context });
        }
        
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate ApplicationReference GetApplicationReferenceFromLVContextDelegate(NativeLVContext context);

        /// <summary>
        /// Get the native Application Reference for a given <see cref="NativeLVContext"/>
        /// </summary>
        /// <param name="context">The <see cref="NativeLVContext"/> containing the Application instance.</param>
        /// <returns>The <see cref="ApplicationReference"/> for the given context, if the context is not a remote context.  If the context is remote, the return value is a null object reference.</returns>
        public ApplicationReference GetApplicationReferenceFromContext(NativeLVContext context)
        {
            // Null and remote contexts never reach native code, so only a local, non-null context
            // calls the export.
            try
            {
                // Not necessary to use the dispatcher here
                if (context.IsNull() || context.IsRemote())
                {
                    // Built with the parameterless constructor, the value the summary describes as
                    // a null reference for remote contexts; a null context gets the same value.
                    return new ApplicationReference();
                }
                else 
                {
                    // Called on the caller's thread; the native ApplicationReference is returned
                    // by value.
                    return _getApplicationReferenceFromLVContext(context);
                }
            }
            catch (Exception err)
            {
                Log.ReportError(157090555u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate TdrPointer GetDataItemTypeDelegate(VIReference viReference, int dataIndex);

        /// <summary>
        /// Returns the native type descriptor of one dataspace item, wrapped with this library so
        /// later operations on the type can reach the native side.
        /// </summary>
        internal NativeDataType GetDataItemType(VIReference viReference, DcoIndex dataIndex)
        {
            try
            {
                // DcoIndex is unwrapped to its int value because the native signature takes a
                // plain int.
                var tdr = _getDataItemType(viReference, dataIndex.Value);
                // The TdrPointer comes straight from native code with no null check before it is
                // wrapped.
                return new NativeDataType(tdr, this);
            }
            catch (Exception err)
            {
                Log.ReportError(2236203958u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetOperateDataPointerDelegate(VIReference viReference, int dataIndex);

        /// <summary>
        /// Returns the raw native address of the item's operate data; it stays valid only as long
        /// as native code keeps that storage.
        /// </summary>
        internal IntPtr GetOperateDataPointer(VIReference viReference, DcoIndex dataIndex)
        {
            try { return _getOperateDataPointer(viReference, dataIndex.Value); }
            catch (Exception err)
            {
                Log.ReportError(688693667u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void WriteToVirtualInstrumentDataspaceDelegate(VIReference viReference, int dataIndex, IntPtr operateDataPointer,
            ManagedToUnmanagedCopyProc dataCopier);

        /// <summary>
        /// operateDataPointer is passed through unchanged, and GetOperateDataPointer is the method
        /// here that yields such pointers; native code uses the copier to move managed data into
        /// the dataspace.
        /// </summary>
        internal void WriteDataspace(VIReference viReference, DcoIndex dataIndex, IntPtr operateDataPointer,
            ManagedToUnmanagedCopyProc copier)
        {
            // The copier delegate is kept alive by the marshaller for the duration of this call,
            // so it needs no longer lifetime if the native side uses it only during the write.
            try { _writeToVirtualInstrumentDataspace(viReference, dataIndex.Value, operateDataPointer, copier); }
            catch (Exception err)
            {
                Log.ReportError(2458733891u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ReadFromVirtualInstrumentDataspaceDelegate(VIReference viReference, int dataIndex,
            IntPtr operateDataPointer, UnmanagedCopyProc dataCopier);

        /// <summary>
        /// The read counterpart of WriteDataspace: the same index and pointer arguments, with an
        /// UnmanagedCopyProc that receives the data instead.
        /// </summary>
        internal void ReadDataspace(VIReference viReference, DcoIndex dataIndex, IntPtr operateDataPointer,
            UnmanagedCopyProc copier)
        {
            try { _readFromVirtualInstrumentDataspace(viReference, dataIndex.Value, operateDataPointer, copier); }
            catch (Exception err)
            {
                Log.ReportError(110999051u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        /// <summary>
        /// U1 declares a one-byte native bool; without it the default bool marshalling reads a
        /// 4-byte Win32 BOOL and could misread the result.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        private delegate bool DoesBindingNeedUpdateDelegate(VIReference viReference, int dataIndex);

        /// <summary>
        /// Calls NCGDoesBindingNeedUpdate() to check binding update state
        /// </summary>
        internal bool DoesBindingNeedUpdate(VIReference viReference, int dataIndex)
        {
            try { return _doesBindingNeedUpdate(viReference, dataIndex); }
            catch (Exception err)
            {
                Log.ReportError(4040821602u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        /// <summary>
        /// The set flag is marshalled as one byte, matching a native one-byte bool.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr SetUnSetHackyCheatingFlags(VIReference viReference, [MarshalAs(UnmanagedType.U1)] bool set);

        /// <summary>
        /// Calls NCGSetUnSetHackyCheatingFlags() to Set/Unset the cheating flags.
        /// </summary>
        internal void SetUnsetHackyCheatingFlags(VIReference viReference, bool set)
        {
            // Queued on the main native thread and not awaited; the returned MgErr goes to
            // BeginInvokeLogMgErr with the label rather than to the caller.
            MainNativeThreadDispatcher.BeginInvokeLogMgErr(
                "NCGSetUnsetHackyCheatingFlags",
                PlatformDispatcher.AsyncOperationAlwaysValid,
                () => _setUnSetHackyCheatingFlags(viReference, set));
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RegisterReportExecutionErrorCallbackDelegate(NativeLVContext context, ReportExecutionErrorCallback callback);

        /// <summary>
        /// Public, called on the caller's thread, and registers one error-report callback per
        /// context.
        /// </summary>
        public void RegisterReportExecutionErrorCallback(NativeLVContext context, ReportExecutionErrorCallback callback)
        {
            try { _registerReportExecutionErrorCallback(context, callback); }
            catch (Exception err)
            {
                Log.ReportError(3941307889u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        /// <summary>
        /// Native code calls this to obtain memory of the given byte size through managed code, and
        /// gets back an IntPtr from the managed side.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate IntPtr MarshalTryAllocCoTaskMemCallback(int size);

        /// <summary>
        /// Takes back a pointer that the matching allocate callback handed out.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void MarshalFreeCoTaskMemCallback(IntPtr memory);

        /// <summary>
        /// Registers the allocate and free callbacks together for one owning context, so the pair
        /// stays consistent for that context.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr NCGRegisterMemoryAllocatorCallbacks(NativeLVContext owningContext,
            MarshalTryAllocCoTaskMemCallback allocate,
            MarshalFreeCoTaskMemCallback free);

        /// <summary>
        /// Called by NativeLVContext to register the memory management callbacks between shim and
        /// managed exe.
        /// </summary>
        internal void RegisterManagedMemoryCallbacks(
            NativeLVContext context,
            MarshalTryAllocCoTaskMemCallback allocateCallback,
            MarshalFreeCoTaskMemCallback freeCallback)
        {
            try
            {
                // The MgErr from the export is discarded, so a failed registration shows up only
                // if the call throws.
                _registerMemoryAllocatorCallbacks(context, allocateCallback, freeCallback);
            }
            catch (Exception err)
            {
                Log.ReportError(4114456345u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        /// <summary>
        /// Native code calls this with a VI reference to obtain the VI's panel reference from
        /// managed code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal delegate PanelReference GetVIPanelReferenceCallback(VIReference viReference);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RegisterGetVIPanelCallbacksDelegate(NativeLVContext owningContext, GetVIPanelReferenceCallback callback);

        /// <summary>
        /// Called by NativeLVContext to register the Get VI Panel callback with the shim.
        /// </summary>
        /// <param name="context">Context associated with the LV Context managed object</param>
        /// <param name="callback">Callback passed in from managed side</param>
        internal void RegisterGetVIPanelCallbacks(
             NativeLVContext context,
             GetVIPanelReferenceCallback callback)
        {
            try
            {
                // Only the single panel callback is registered for the context.
                _registerGetVIPanelCallbacks(context, callback);
            }
            catch (Exception err)
            {
                Log.ReportError(500070958u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void NCGPurgeDelegate(VIReference viRef);

        /// <summary>
        /// Queued with BeginInvoke and not awaited, so the purge may still be pending when this
        /// returns; the native call returns nothing, so there is no code to check.
        /// </summary>
        internal void Purge(VIReference viReference)
        {
            MainNativeThreadDispatcher.BeginInvoke(PlatformDispatcher.AsyncOperationAlwaysValid, () =>
            {
                _purge(viReference);
            }, "Purge");
        }

        /// <summary>
        /// isChart is marshalled as a one-byte bool; the returned IntPtr is the new native buffer
        /// for the given type.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr NCGAllocateTdrDataBufferDelegate(TdrPointer tdr, [MarshalAs(UnmanagedType.U1)] bool isChart);

        /// <summary>
        /// SizeParamIndex = 1 makes rawDataSize the marshalled length of rawData, and the wrapper
        /// always passes rawData.Length so the two agree.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr NCGUnflattenDataToTdrDataPointerDelegate(
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] rawData,
            UInt32 rawDataSize,
            UInt32 flattenedTdrDataSize,
            UInt32 chartInfoTableEntryCount,
            TdrPointer tdr,
            IntPtr destinationTdrDataPointer);

        /// <summary>
        /// Unflatten variant data from raw data into a new buffer that has memory for the given type.
        /// Caller becomes reponsible for freeing buffer when done.
        /// </summary>
        public void UnflattenDataToTdrDataPointer(
            byte[] rawData,
            int flattenedTdrDataSize,
            int chartInfoTableEntryCount,
            NativeDataType nativeType,
            IntPtr destinationTdrDataPointer)
        {
            MgErr error;
            try
            {
                // Writes into the caller's destinationTdrDataPointer rather than allocating, and
                // AllocateTdrDataBuffer is the method here that returns such a buffer. A null
                // rawData throws when Length is read, inside this try.
                error = _unflattenDataToTdrDataPointer(
                    rawData,
                    (UInt32)rawData.Length,
                    (UInt32)flattenedTdrDataSize,
                    (UInt32)chartInfoTableEntryCount,
                    nativeType.TdrPointer,
                    destinationTdrDataPointer);
            }
            catch (Exception err)
            {
                Log.ReportError(2863902895u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            // Checked outside the try, so an error code becomes an exception that is not logged by
            // the catch.
            error.ThrowIfError("NCGUnflattenDataToTdrDataPointer");
        }

        /// <summary>
        /// Allocates a native buffer shaped by the type's TdrPointer, called directly with no
        /// dispatcher.
        /// </summary>
        public IntPtr AllocateTdrDataBuffer(NativeDataType nativeType, bool isChart)
        {
            try { return _allocateTdrDataBuffer(nativeType.TdrPointer, isChart); }
            catch (Exception err)
            {
                Log.ReportError(770816973u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr OccurEventDelegate(
            UInt32 eventOracleId,
            UInt32 eventSourceTypeId,
            UInt32 eventTypeId,
            UInt32 eventFlags,
            UInt32 timestamp,
            UInt32 eventSourceInstanceId,
            IntPtr eventData,
            EventCompleteCallback eventComplete);

        /// <summary>
        /// Forwards all eight event values to native code in declaration order; eventComplete is
        /// passed as a function pointer for the native side to call.
        /// </summary>
        internal void OccurEvent(
            UInt32 eventOracleId,
            UInt32 eventSourceTypeId,
            UInt32 eventTypeId,
            UInt32 eventFlags,
            UInt32 timestamp,
            UInt32 eventSourceInstanceId,
            IntPtr eventData,
            EventCompleteCallback eventComplete)
        {
            MgErr err;

            try
            {
                // Called on the caller's thread with no dispatcher.
                err = _occurEvent(eventOracleId, eventSourceTypeId, eventTypeId, eventFlags, timestamp, eventSourceInstanceId, eventData, eventComplete);
            }
            catch (Exception currentException)
            {
                Log.ReportError(2717302972u, currentException, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
            // Error codes become exceptions after the try, so they are not logged here.
            err.ThrowIfError("NCGOccurEvent");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RegisterEventRegisteredCallbackDelegate(NativeLVContext context, EventRegisteredCallback callback);

        /// <summary>
        /// Registers one event-registration callback per context, on the caller's thread.
        /// </summary>
        internal void RegisterEventRegisteredCallback(NativeLVContext context, EventRegisteredCallback callback)
        {
            try { _registerEventRegisteredCallback(context, callback); }
            catch (Exception err)
            {
                Log.ReportError(1332477368u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetGetEventSourceDataTypeCallbackDelegate(NativeLVContext owningContext, GetEventSourceDataTypeCallback callback);

        /// <summary>
        /// The wrapper name uses Register while the export it calls is named with Set; both refer
        /// to the same native registration.
        /// </summary>
        internal void RegisterGetEventSourceDataTypeCallback(NativeLVContext context, GetEventSourceDataTypeCallback callback)
        {
            try { _setGetEventSourceDataTypeCallback(context, callback); }
            catch (Exception err)
            {
                Log.ReportError(636793325u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr SetDotNetAppDomainDelegate(NativeLVContext lvContext, IntPtr appDomainHandle);

        /// <summary>
        /// Hands the process-wide NCGLibrary.AppDomainHandle to the given context; no handle is
        /// taken from the caller.
        /// </summary>
        internal void RegisterAppDomainWithNativeContext(NativeLVContext context)
        {
            try { _setDotNetAppDomain(context, NCGLibrary.AppDomainHandle); }
            catch (Exception err)
            {
                Log.ReportError(1771344837u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetCookieForDotNetObjectDelegate(NativeLVContext lvContext, IntPtr classInstance, out UInt32 cookie);

        /// <summary>
        /// Allocates a GCHandle for the object and asks native code for a cookie that identifies
        /// it; on an error code the handle is freed and the error is thrown.
        /// </summary>
        public UInt32 GetCookieForDotNetObject(NativeLVContext context, Object value)
        {
            // A normal, unpinned GCHandle keeps value reachable while native code holds the
            // IntPtr, and the native side sees only this opaque handle, never the object's
            // address.
            IntPtr valueIntPtr = (IntPtr)GCHandle.Alloc(value);

            uint cookie;
            MgErr error;

            // The handle pointer is the instance the native side associates with the cookie.
            try { error = _getCookieForDotNetObject(context, valueIntPtr, out cookie); }
            catch (Exception err)
            {
                Log.ReportError(1771344837u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }

            // Without a cookie the native side keeps nothing, so the handle is freed.
            if (error != MgErr.mgNoErr)
            {
                // FromIntPtr rebuilds the handle from the same IntPtr so it can be freed.
                GCHandle.FromIntPtr(valueIntPtr).Free();
            }
            // Runs after the handle has been freed, so the exception leaves nothing allocated by
            // this method.
            error.ThrowIfError("NCGGetCookieForDotNetObject");
            // Only reached on success, when the native side holds the handle under this cookie.
            return cookie;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetDotNetObjectForCookieDelegate(
            NativeLVContext lvContext,
            UInt32 cookie,
            out IntPtr classInstance);

        /// <summary>
        /// Reverses GetCookieForDotNetObject by asking native code for the handle stored under the
        /// cookie and returning the object it points to.
        /// </summary>
        internal Object GetDotNetObjectForCookie(NativeLVContext context, uint cookie)
        {
            IntPtr classInstance;

            try { _getDotNetObjectForCookie(context, cookie, out classInstance); }
            catch (Exception err)
            {
                Log.ReportError(1771344837u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }

            // The explicit conversion rebuilds the GCHandle from the IntPtr; a zero pointer makes
            // it throw InvalidOperationException, which happens outside the try and is not logged.
            return ((GCHandle)classInstance).Target;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr DotNetReleaseCookieDelegate(UInt32 cookie);

        /// <summary>
        /// Tells native code to release the cookie; the returned MgErr is ignored, so only
        /// exceptions from the call reach the caller.
        /// </summary>
        public void DotNetReleaseCookie(uint cookie)
        {
            try
            {
                _dotNetReleaseCookie(cookie);
            }
            catch (Exception err)
            {
                Log.ReportError(4132515380u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        /// <summary>
        /// The only caller of GetActiveXRefnum in this class, and it always passes true for
        /// isControl.
        /// </summary>
        public int GetActiveXControlRefnum(IntPtr activeXIUnknown, NativeDataType nativeActiveXType)
        {
            return GetActiveXRefnum(activeXIUnknown, nativeActiveXType, true);
        }

        /// <summary>
        /// The refnum is passed by reference so native code can write it, and isControl has no
        /// MarshalAs, so it travels as a 4-byte Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetActiveXRefnumDelegate(IntPtr activeXIUnknownPointer, TdrPointer typePointer, ref Int32 activeXRefnum, bool isControl);

        /// <summary>
        /// Calls NCGGetActiveXRefnum
        /// </summary>
        private int GetActiveXRefnum(IntPtr activeXIUnknown, NativeDataType nativeActiveXType, bool isControl)
        {
            try
            {
                // Starts at 0 and is overwritten by the native call through the ref parameter.
                Int32 activeXRefnum = 0;

                MgErr err = _getActiveXRefnum(
                    activeXIUnknown,
                    nativeActiveXType.TdrPointer,
                    ref activeXRefnum,
                    isControl);
                // Inside the try, so an error code raised here is logged by the catch if the
                // filter accepts it, unlike most other wrappers in this class.
                err.ThrowIfError("Error calling NCGGetActiveXRefnum");
                
                // Back to the managed side
                return activeXRefnum;
            }
            catch (Exception err) when (NationalInstruments.Core.ExceptionHelper.ShouldExceptionBeCaught(err))
            {
                Log.ReportError(3612819630u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr ReleaseActiveXRefnumDelegate(Int32 activeXRefnum);

        /// <summary>
        /// Both a thrown error code and a native exception pass through the same filtered catch and
        /// are logged before being rethrown.
        /// </summary>
        public void ReleaseActiveXRefnum(Int32 activeXRefnum)
        {
            try
            {
                MgErr err = _releaseActiveXRefnum(activeXRefnum);
                err.ThrowIfError("Error calling NCGReleaseActiveXRefnum");
            }
            catch (Exception err) when (NationalInstruments.Core.ExceptionHelper.ShouldExceptionBeCaught(err))
            {
                Log.ReportError(4278144537u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate MgErr GetIUnknownPointerForActiveXRefnumDelegate(Int32 activeXRefnum, out IntPtr activeXIUnknownPointer);

        /// <summary>
        /// Returns the raw IUnknown pointer the native side reports for the refnum; this method
        /// does not wrap or release it.
        /// </summary>
        public IntPtr GetIUnknownPointerForActiveXRefnum(Int32 activeXRefnum)
        {
            try
            {
                IntPtr activeXIUnknownPointer;

                MgErr err = _getIUnknownPointerForActiveXRefnum(activeXRefnum, out activeXIUnknownPointer);

                // Thrown inside the try, so the logged path covers both error codes and
                // exceptions.
                err.ThrowIfError("Error calling NCGGetIUnknownPointerForActiveXRefnum");

                return activeXIUnknownPointer;
            }
            catch (Exception err) when (NationalInstruments.Core.ExceptionHelper.ShouldExceptionBeCaught(err))
            {
                Log.ReportError(1335113470u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        /// <summary>
        /// needToCreateComponent has no MarshalAs, so it is marshalled as a 4-byte Win32 BOOL; the
        /// added and removed callbacks are registered together for the context.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RegisterLifetimeCallbacksDelegate(
            NativeLVContext context,
            AddedToTestSetCallback addedCallback,
            RemovedFromTestSetCallback removedCallback,
            bool needToCreateComponent);

        /// <summary>
        /// Registers a callback for receiving notifications of loading / unloading an instance of a VI from 
        /// a test set. In this case, the instance could be on the normal VI heap or the Preallocation heap.
        /// </summary>
        public void RegisterLifetimeCallbacks(
            NativeLVContext context,
            AddedToTestSetCallback addedCallback,
            RemovedFromTestSetCallback removedCallback,
            bool needToCreateComponent)
        {
            try
            {
                // Both lifetime callbacks must stay referenced by the caller until
                // UnregisterLifetimeCallbacks runs for the same context.
                _registerLifetimeCallbacks(context, addedCallback, removedCallback, needToCreateComponent);
            }
            catch (Exception err)
            {
                Log.ReportError(2359232329u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UnregisterLifetimeCallbacksDelegate(NativeLVContext context);

        /// <summary>
        /// Unregisters the lifetime callbacks registered for the given context.
        /// </summary>
        public void UnregisterLifetimeCallbacks(NativeLVContext context)
        {
            try
            {
                // Takes only the context, so it drops whatever lifetime callbacks were registered
                // for it.
                _unregisterLifetimeCallbacks(context);
            }
            catch (Exception err)
            {
                Log.ReportError(646326874u, err, NCGLibrary.ExceptionAcrossBoundariesErrorMessage);
                throw;
            }
        }

        /// <summary>
        /// Initializes the entry point delegates for this library.
        /// </summary>
        private void InitializeEntryPointDelegates()
        {
            // Each string must match a native export name exactly, and the delegate type gives the
            // signature the pointer is bound to; the loads do not depend on one another.
            _getVIReference = NativeInstance.LoadFunction<GetVIReferenceDelegate>
                ("NCGGetVIReference");
            _getVIIdentity = NativeInstance.LoadFunction<GetVIIdentityDelegate>
                ("NCGGetVIIdentifier");
            _loadFrontPanelWithoutShowing = NativeInstance.LoadFunction<NCGLoadFrontPanelWithoutShowingDelegate>
                ("NCGLoadFrontPanelWithoutShowing");
            _getFullCallStack = NativeInstance.LoadFunction<GetFullCallStackDelegate>
                ("NCGGetFullCallStack");
            _runVirtualInstrument = NativeInstance.LoadFunction<RunVirtualInstrumentDelegate>
                ("NCGRunVirtualInstrument");
            _abortVirtualInstrument = NativeInstance.LoadFunction<AbortVirtualInstrumentDelegate>
                ("NCGAbortVirtualInstrument");
            _getImmediateCaller = NativeInstance.LoadFunction<GetImmediateCallerDelegate>
                ("NCGGetImmediateCaller");
            _getCloneCallStack = NativeInstance.LoadFunction<GetCloneCallStackDelegate>
                ("NCGGetCloneCallStack");
            _getCloneFullCallStack = NativeInstance.LoadFunction<GetCloneFullCallStackDelegate>
                ("NCGGetCloneFullCallStack");
            _getExecutionState = NativeInstance.LoadFunction<GetExecutionStateDelegate>
                ("NCGGetExecutionState");
            _registerExecutionStateChangedCallback = NativeInstance.LoadFunction<RegisterExecutionStateChangedCallbackDelegate>
                ("NCGRegisterExecutionStateChangedCallback");
            // The export name (Set…) differs from the wrapper's Register… name, so search by this
            // string when tracing into native code.
            _registerNativeDialogHelperCallbacks = NativeInstance.LoadFunction<RegisterNativeDialogHelperCallbacksDelegate>
                ("NCGSetNativeDialogHelperCallbacks");
            _getVIReferenceAppDomain = NativeInstance.LoadFunction<GetVIReferenceAppDomainDelegate>
                ("NCGGetVIReferenceAppDomain");
            _occurEvent = NativeInstance.LoadFunction<OccurEventDelegate>
                ("NCGOccurEvent");
            _registerEventRegisteredCallback = NativeInstance.LoadFunction<RegisterEventRegisteredCallbackDelegate>
                ("NCGRegisterEventRegisteredCallback");
            _setDotNetAppDomain = NativeInstance.LoadFunction<SetDotNetAppDomainDelegate>
                ("NCGSetDotNetAppDomain");
            _getCookieForDotNetObject = NativeInstance.LoadFunction<GetCookieForDotNetObjectDelegate>
                ("NCGGetCookieForDotNetObject");
            _getDotNetObjectForCookie = NativeInstance.LoadFunction<GetDotNetObjectForCookieDelegate>
                ("NCGGetDotNetObjectForCookie");
            _releaseClassReference = NativeInstance.LoadFunction<ReleaseClassReferenceDelegate>
                ("NCGReleaseClassReference");
            // The export is named NCGLVContextGetAppRef, which does not follow the wrapper's name.
            _getApplicationReferenceFromLVContext = NativeInstance.LoadFunction<GetApplicationReferenceFromLVContextDelegate>
                ("NCGLVContextGetAppRef");
            _getDataItemType = NativeInstance.LoadFunction<GetDataItemTypeDelegate>
                ("NCGGetDataItemType");
            _getOperateDataPointer = NativeInstance.LoadFunction<GetOperateDataPointerDelegate>
                ("NCGGetOperateDataPointer");
            _writeToVirtualInstrumentDataspace = NativeInstance.LoadFunction<WriteToVirtualInstrumentDataspaceDelegate>
                ("NCGWriteToVirtualInstrumentDataSpace");
            _readFromVirtualInstrumentDataspace = NativeInstance.LoadFunction<ReadFromVirtualInstrumentDataspaceDelegate>
                ("NCGReadFromVirtualInstrumentDataSpace");
            // Binds the one-byte bool export used by DoesBindingNeedUpdate.
            _doesBindingNeedUpdate = NativeInstance.LoadFunction<DoesBindingNeedUpdateDelegate>
            ("NCGDoesBindingNeedUpdate");
            _setUnSetHackyCheatingFlags = NativeInstance.LoadFunction<SetUnSetHackyCheatingFlags>
                ("NCGSetUnSetHackyCheatingFlags");
            _registerReportExecutionErrorCallback = NativeInstance.LoadFunction<RegisterReportExecutionErrorCallbackDelegate>
                ("NCGRegisterReportExecutionErrorCallback");
            _registerMemoryAllocatorCallbacks = NativeInstance.LoadFunction<NCGRegisterMemoryAllocatorCallbacks>
                ("NCGRegisterMemoryAllocatorCallbacks");
            _purge = NativeInstance.LoadFunction<NCGPurgeDelegate>
                ("NCGPurge");
            _allocateTdrDataBuffer = NativeInstance.LoadFunction<NCGAllocateTdrDataBufferDelegate>
                ("NCGAllocateTdrDataBuffer");
            _unflattenDataToTdrDataPointer = NativeInstance.LoadFunction<NCGUnflattenDataToTdrDataPointerDelegate>
                ("NCGUnflattenDataToTdrDataPointer");
            _getAllClones = NativeInstance.LoadFunction<GetAllClonesDelegate>
                ("NCGGetAllClones");
            // The only export here without the NCG prefix, which matters when looking up the
            // symbol.
            _dotNetReleaseCookie = NativeInstance.LoadFunction<DotNetReleaseCookieDelegate>
                ("DNReleaseCookie");
            _getActiveXRefnum = NativeInstance.LoadFunction<GetActiveXRefnumDelegate>
                ("NCGGetActiveXRefnum");
            _releaseActiveXRefnum = NativeInstance.LoadFunction<ReleaseActiveXRefnumDelegate>
                ("NCGReleaseActiveXRefnum");
            _getIUnknownPointerForActiveXRefnum = NativeInstance.LoadFunction<GetIUnknownPointerForActiveXRefnumDelegate>
                ("NCGGetIUnknownPointerForActiveXRefnum");
            _registerGetVIPanelCallbacks = NativeInstance.LoadFunction<RegisterGetVIPanelCallbacksDelegate>
                ("NCGRegisterGetVIPanelCallbacks");
            _setGetEventSourceDataTypeCallback = NativeInstance.LoadFunction<SetGetEventSourceDataTypeCallbackDelegate>
                ("NCGSetGetEventSourceDataTypeCallback");
            _registerLifetimeCallbacks = NativeInstance.LoadFunction<RegisterLifetimeCallbacksDelegate>
                ("NCGRegisterLifetimeCallbacks");
            // Bound last; the order of these loads does not affect behaviour, since every field is
            // set before the constructor returns.
            _unregisterLifetimeCallbacks = NativeInstance.LoadFunction<UnregisterLifetimeCallbacksDelegate>
                ("NCGUnregisterLifetimeCallbacks");
        }
        #endregion
    }
}
