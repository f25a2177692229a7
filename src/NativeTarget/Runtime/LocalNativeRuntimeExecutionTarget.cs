using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime.Resources;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// <see cref="LocalNativeRuntimeExecutionTarget"/> is an <see cref="INativeRuntimeExecutionTarget"/> that contains an
    /// immutable "view" of a native execution context
    /// </summary>
    public class LocalNativeRuntimeExecutionTarget : NativeRuntimeExecutionTarget
    {
        /// <summary>
        /// Guards Initialize so the native callbacks are registered only once per instance. Later
        /// calls return without changing anything.
        /// </summary>
        private bool _initialized;
        private readonly object _initializationLock = new object();
        /// <summary>
        /// Delegates passed to native code are kept in fields so they stay reachable for as long as
        /// this target lives. A delegate held only by native code can be collected while native
        /// code still calls it.
        /// </summary>
        private readonly ExecutionStateChangedCallback _executionStateChangedCallback;
        private Func<bool> _getAutomaticErrorHandlingUserSetting;
        private NativeRuntimeExecutionLibrary.RunOneButtonDialogCallback _runOneButtonDialogCallback;
        private NativeRuntimeExecutionLibrary.RunTwoButtonDialogCallback _runTwoButtonDialogCallback;
        private NativeRuntimeExecutionLibrary.RunThreeButtonDialogCallback _runThreeButtonDialogCallback;
        private NativeRuntimeExecutionLibrary.RunDetailsDisplayDialogCallback _detailsDisplayDialogCallback;

        private NativeRuntimeExecutionLibrary.BeginModalDialogCallback _beginModalDialogCallback;
        private NativeRuntimeExecutionLibrary.EndModalDialogCallback _endModalDialogCallback;

        /// <summary>
        /// Static method delegates are held here for the same reason: native code keeps the
        /// function pointer after registration.
        /// </summary>
        private readonly NativeRuntimeExecutionLibrary.MarshalFreeCoTaskMemCallback _memoryFreeCallback =
            FreeCoTaskMem;

        private readonly NativeRuntimeExecutionLibrary.MarshalTryAllocCoTaskMemCallback _memoryAllocationCallback =
            TryAllocCoTaskMem;

        private readonly NativeRuntimeExecutionLibrary.GetVIPanelReferenceCallback _getVIPanelReferenceCallback;
        private readonly EventRegisteredCallback _eventRegisteredCallback;
        private NativeDialogHandler _nativeDialogHandler;
        private GetExecutable _getExecutableDelegate;
        private readonly GetEventSourceDataTypeCallback _getEventSourceDataTypeCallback;
        private AddedToTestSetCallback _addedToTestSetCallback;
        private RemovedFromTestSetCallback _removedFromTestSetCallback;
        private bool _needToCreateComponent;
        private ReportExecutionErrorCallback _reportExecutionErrorCallback;
        private List<EventRegistration> _deferredEventRegistrations;

        /// <summary>
        /// Constructor for the <see cref="LocalNativeRuntimeExecutionTarget"/> class.
        /// </summary>
        /// <param name="host">Composition host.</param>
        /// <param name="serializer">Serializer.</param>
        /// <param name="getAutomaticErrorHandlingUserSetting">Gets a value indicating whether automatic error handling is enabled.</param>
        public LocalNativeRuntimeExecutionTarget(
            NationalInstruments.Composition.ICompositionHost host,
            IJsonTypeSerialization serializer,
            Func<bool> getAutomaticErrorHandlingUserSetting)
            : base(host, serializer)
        {
            _executionStateChangedCallback = OnExecutionStateChange;
            _eventRegisteredCallback = OnEventRegistered;
            _getEventSourceDataTypeCallback = GetEventSourceDataType;

            // Stash the automatic error handling enabled delegate
            _getAutomaticErrorHandlingUserSetting = getAutomaticErrorHandlingUserSetting;

            _getVIPanelReferenceCallback = OnGetVIPanelReference;

            _deferredEventRegistrations = new List<EventRegistration>();
        }

        /// <summary>
        /// Factory method to create instances of this class.
        /// Methods on Execution targets do not have any threading guarantees, unless otherwise specified.
        /// </summary>
        /// <param name="host">Composition host.</param>
        /// <param name="getAutomaticErrorHandlingUserSetting">Gets a value indicating whether automatic error handling is enabled.</param>
        /// <returns>New instance of the <see cref="LocalNativeRuntimeExecutionTarget"/> class.</returns>
        public static LocalNativeRuntimeExecutionTarget CreateInstance(
            NationalInstruments.Composition.ICompositionHost host,
            Func<bool> getAutomaticErrorHandlingUserSetting)
        {
            // The serializer is the host's shared export, not a per-target instance.
            var serializer = host.GetSharedExportedValue<IJsonTypeSerialization>();
            return new LocalNativeRuntimeExecutionTarget(host, serializer, getAutomaticErrorHandlingUserSetting);
        }

        /// <summary>
        /// Initializes the local native execution target.
        /// </summary>
        /// <param name="lvContext">Calling context.</param>
        public void Initialize(NativeLVContext lvContext)
        {
            // The non-TestStand path passes no added-to-test-set callback and does not create a
            // component.
            Initialize(
                lvContext,
                GetExecutableFromTarget,
                OnExecutionError,
                null,
                OnRemovedFromTestSet,
                false);
        }

        /// <summary>
        /// Initializes LocalNativeRuntimeExecutionTarget.
        /// </summary>
        /// <param name="lvContext">Incoming LVContext</param>
        /// <param name="getExecutable">Associated GetExecutableFromTarget Method for local target.</param>
        /// <param name="reportExecutionErrorCallback">Handles any NativeData errors
        /// thrown back to this targer by callbacks</param>
        /// <param name="addedToTestSetCallback">Should be null for non-TestStand</param>
        /// <param name="removedFromTestSetCallback"> Handles removing Native Executables
        /// from the executable Map. Null Allowed for non-TestStand.</param>
        /// <param name="needToCreateComponent">Should be false for non-TestStand uses
        /// since this is only used for message queues</param>
        public void Initialize(
            NativeLVContext lvContext,
            GetExecutable getExecutable,
            ReportExecutionErrorCallback reportExecutionErrorCallback,
            AddedToTestSetCallback addedToTestSetCallback,
            RemovedFromTestSetCallback removedFromTestSetCallback,
            bool needToCreateComponent)
        {
            lock (_initializationLock)
            {
                if (_initialized)
                {
                    return;
                }

                _initialized = true;
                // Set before any registration, because every native registration below is keyed by
                // this context.
                LVContext = lvContext;
                // Static panel lookups find this target from the context until Uninitialize.
                AddToTargetContextMap(LVContext.Value, this);
                // Created before AddRefAndRegisterManagedReferenceToDialogCallbacks, which binds
                // delegates to this handler's methods.
                _nativeDialogHandler = NativeDialogHandler.CreateWithLoggingExceptionBehavior();
                _getExecutableDelegate = getExecutable;
                _reportExecutionErrorCallback = reportExecutionErrorCallback;
                _addedToTestSetCallback = addedToTestSetCallback;
                _removedFromTestSetCallback = removedFromTestSetCallback;
                _needToCreateComponent = needToCreateComponent;

                NativeRuntimeExecutionLibrary.Instance.RegisterExecutionStateChangedCallback(
                    LVContext,
                    _executionStateChangedCallback);

                NativeRuntimeExecutionLibrary.Instance.RegisterNativeDialogHelperCallbacks(
                    LVContext,
                    _runOneButtonDialogCallback,
                    _runTwoButtonDialogCallback,
                    _runThreeButtonDialogCallback,
                    _detailsDisplayDialogCallback,
                    _beginModalDialogCallback,
                    _endModalDialogCallback);

                NativeRuntimeExecutionLibrary.Instance.RegisterEventRegisteredCallback(LVContext, _eventRegisteredCallback);

                NativeRuntimeExecutionLibrary.Instance.RegisterManagedMemoryCallbacks(
                    LVContext,
                    _memoryAllocationCallback,
                    _memoryFreeCallback);

                NativeRuntimeExecutionLibrary.Instance.RegisterReportExecutionErrorCallback(
                    LVContext,
                    _reportExecutionErrorCallback);

                NativeRuntimeExecutionLibrary.Instance.RegisterGetVIPanelCallbacks(LVContext, _getVIPanelReferenceCallback);

                NativeRuntimeExecutionLibrary.Instance.RegisterGetEventSourceDataTypeCallback(
                    LVContext,
                    _getEventSourceDataTypeCallback);

                // Added-to-test-set and removed-from-test-set callbacks may be null. Only
                // Uninitialize unregisters these lifetime callbacks.
                NativeRuntimeExecutionLibrary.Instance.RegisterLifetimeCallbacks(
                    LVContext,
                    _addedToTestSetCallback,
                    _removedFromTestSetCallback,
                    _needToCreateComponent);

                // Runs after LVContext and _nativeDialogHandler are set, because it reads both to
                // bind and register the dialog delegates.
                AddRefAndRegisterManagedReferenceToDialogCallbacks();

                // Done last, after every callback for this context has been registered.
                NativeRuntimeExecutionLibrary.Instance.RegisterAppDomainWithNativeContext(LVContext);
            }
        }

        /// <summary>
        /// Creates a <see cref="LocalNativeRuntimeExecutableFunction"/> when given a handle to its matching
        /// <see cref="VIReference"/>. Each time OnCreateExecutable is called, a new <see cref="VIReference"/> is returned for same VI
        /// so this method checks to see if we already have created a <see cref="LocalNativeRuntimeExecutableFunction"/> for this <see cref="VIReference"/>
        /// </summary>
        /// <param name="viReference">The handle to the vireference that LabVIEW knows this VI by.</param>
        /// <param name="runtimeName">This VI's Full Name in LabVIEW.</param>
        /// <param name="frontPanel">This Executable VI's FrontPanel data in a string format for serialization.</param>
        /// <param name="dataItemMap">Mapping of terminal names to data item type indicies</param>
        /// <param name="dataItemStorageArray">The list of all the DataItemStorages for this VI, ordered by data item type</param>
        /// <param name="uiDispatcher">The <see cref="PlatformDispatcher"/> for the UI Thread</param>
        /// <returns>An ExecutableVI Instance corresponding to the VIReference passed in.</returns>
        public LocalNativeRuntimeExecutableFunction GetOrCreateRuntimeVI(
            VIReference viReference,
            string runtimeName,
            string frontPanel,
            Dictionary<string, int> dataItemMap,
            INativeDataItemStorage[] dataItemStorageArray,
            PlatformDispatcher uiDispatcher)
        {
            // A new VIReference is issued for the same VI each time, so the cache is keyed by the
            // runtime id derived from the VI identity, not by the reference.
            var viIdentity = NativeRuntimeExecutionLibrary.Instance.GetVIIdentity(viReference);
            var runtimeId = viIdentity.ToManagedRuntimeId();

            // The cast assumes only LocalNativeRuntimeExecutableFunction instances are stored
            // under these ids. Another type here throws InvalidCastException.
            var nativeExecutable = (LocalNativeRuntimeExecutableFunction)TryGetNativeExecutable(runtimeId);
            if (nativeExecutable != null)
            {
                return nativeExecutable;
            }

            nativeExecutable = new LocalNativeRuntimeExecutableFunction(
                viReference,
                runtimeName,
                runtimeName,
                this,
                uiDispatcher,
                null,
                frontPanel);

            // Create the dataspace for the new executable
            var dataspace = new LocalNativeDataspace(
                viReference,
                nativeExecutable,
                dataItemMap,
                dataItemStorageArray);

            // Initialize before AddExecutable so that any lookup through the map finds an
            // executable whose dataspace is already attached.
            nativeExecutable.Initialize(dataspace, frontPanel);
            AddExecutable(runtimeId, nativeExecutable);
            // Must follow AddExecutable: the default lookup delegate goes through
            // TryGetNativeExecutable, so deferred registrations for this VI only succeed once it
            // is in the map.
            RegisterDeferredEvents();
            return nativeExecutable;
        }

        /// <summary>
        /// Static entry point for diagram event FPTerminalEvent reconfigurations. This method can take
        /// up to a second to complete if the VI's fp has not loaded at the time it is called as it will
        /// invoke the TopLevelPanelExecutable.ShowHidePanel method.
        /// </summary>
        /// <param name="viReference"></param>
        /// <returns>An instance of the VIExecutable the PanelEvent belongs to.</returns>
        public static IPanelExecutable GetPanelExecutableOfVIReferenceForDiagram(int viReference)
        {
            return GetPanelExecutableOfVIReference(((VIReference)viReference));
        }

        /// <summary>
        /// static method that gets a synchronous reference to the <see cref="IPanelExecutable"/>
        /// </summary>
        /// <param name="viReference"></param>
        /// <returns>An instance of the VIExecutable the PanelEvent belongs to.</returns>
        public static IPanelExecutable GetPanelExecutableOfVIReference(VIReference viReference)
        {
            var marshallableExecutableId = NativeRuntimeExecutionLibrary.Instance.GetVIIdentity(viReference);
            // The owning target is found through the static map keyed by the native context value
            // that Uninitialize removes; without one there is no executable.
            var target = NativeRuntimeExecutionTarget.GetTargetFromContext(marshallableExecutableId.NativeLVContext.Value);
            if (target == null)
            {
                return null;
            }

            var ret = target.TryGetOrCreateNativeExecutableSynchronous(marshallableExecutableId);
            if (ret != null)
            {
                return ret;
            }

            // IF null, invoke VIC LoadFrontPanelWithoutShowing to hopefully get a reference in a load/unload
            // scenario where this could be null.
            if (NativeRuntimeExecutionLibrary.Instance.LoadFrontPanelWithoutShowing(viReference) != NIError.Success)
            {
                return null;
            }

            return target.TryGetOrCreateNativeExecutableSynchronous(marshallableExecutableId);
        }

        /// <summary>
        /// static method that attempts to get the <see cref="IPanelExecutable"/>. Will never block.
        /// Unlike <see cref="GetPanelExecutableOfVIReference"/> this method will not be able to detect
        /// that an executable is known to LabVIEW (but not REX), and only return references that have
        /// previously been returned.
        /// </summary>
        /// <param name="viReference"></param>
        /// <returns></returns>
        public static IPanelExecutable TryGetPanelExecutable(VIReference viReference)
        {
            var marshallableExecutableId = NativeRuntimeExecutionLibrary.Instance.GetVIIdentity(viReference);
            var target = (LocalNativeRuntimeExecutionTarget)NativeRuntimeExecutionTarget.GetTargetFromContext(
                marshallableExecutableId.NativeLVContext.Value);
            // Returns null when no target is registered for this context. Unlike
            // GetPanelExecutableOfVIReference, it never loads a panel or creates an executable.
            return target?.TryGetNativeExecutable(marshallableExecutableId.ToManagedRuntimeId());
        }

        /// <summary>
        /// Uninitialize the target
        /// </summary>
        public override void Uninitialize()
        {
            if (!LVContext.IsNull())
            {
                NativeRuntimeExecutionLibrary.Instance.UnregisterLifetimeCallbacks(LVContext);
                // After this, static panel lookups no longer resolve this context to this target.
                RemoveFromTargetContextMap(LVContext.Value);
            }

            base.Uninitialize();
        }

        private void AddRefAndRegisterManagedReferenceToDialogCallbacks()
        {
            // add a reference so the delegates don't get GC'd when native calls the delegates.
            _runOneButtonDialogCallback = _nativeDialogHandler.OnRunOneButtonDialog;
            _runTwoButtonDialogCallback = _nativeDialogHandler.OnRunTwoButtonDialog;
            _runThreeButtonDialogCallback = OnRunThreeButtonDialog;
            _detailsDisplayDialogCallback = OnRunDetailsDisplayDialog;
            _beginModalDialogCallback = _nativeDialogHandler.OnBeginModalDialog;
            _endModalDialogCallback = _nativeDialogHandler.OnEndModalDialog;

            // register the delegates
            NativeRuntimeExecutionLibrary.Instance.RegisterNativeDialogHelperCallbacks(
                LVContext,
                _runOneButtonDialogCallback,
                _runTwoButtonDialogCallback,
                _runThreeButtonDialogCallback,
                _detailsDisplayDialogCallback,
                _beginModalDialogCallback,
                _endModalDialogCallback);
        }

        private int OnRunThreeButtonDialog(
            string message,
            string oneTitle,
            string twoTitle,
            string threeTitle,
            int defaultButton,
            string dialogTitle,
            int justification,
            NativeRuntimeExecutionLibrary.NativeExecutionThreeButtonDialogKeyboardShortcuts shortcuts,
            int allowClose)
        {
            // Convert the native library shortcut structures to native execution shortcut structures
            var executionShortcuts = new NativeDialogThreeButtonDialogShortcutsCollection();
            // Native flags are integers, and any non-zero value means the modifier is held.
            executionShortcuts.ButtonOneShortcut.WithControl = shortcuts.ButtonOneKey.WithControl != 0;
            executionShortcuts.ButtonOneShortcut.WithShift = shortcuts.ButtonOneKey.WithShift != 0;
            executionShortcuts.ButtonOneShortcut.Key = shortcuts.ButtonOneKey.Key;
            executionShortcuts.ButtonTwoShortcut.WithControl = shortcuts.ButtonTwoKey.WithControl != 0;
            executionShortcuts.ButtonTwoShortcut.WithShift = shortcuts.ButtonTwoKey.WithShift != 0;
            executionShortcuts.ButtonTwoShortcut.Key = shortcuts.ButtonTwoKey.Key;
            executionShortcuts.ButtonThreeShortcut.WithControl = shortcuts.ButtonThreeKey.WithControl != 0;
            executionShortcuts.ButtonThreeShortcut.WithShift = shortcuts.ButtonThreeKey.WithShift != 0;
            executionShortcuts.ButtonThreeShortcut.Key = shortcuts.ButtonThreeKey.Key;

            return _nativeDialogHandler.OnRunThreeButtonDialog(
                message,
                oneTitle,
                twoTitle,
                threeTitle,
                defaultButton,
                dialogTitle,
                justification,
                executionShortcuts,
                allowClose);
        }

        private void OnRunDetailsDisplayDialog(
            int[] boldLengths,
            int[] boldStarts,
            int boldCount,
            string source,
            string details,
            int typeOfDialog,
            int errorOrWarning,
            string continueTitle,
            string stopTitle,
            string okTitle,
            UserErrorType userErrorType,
            out int stopEventPropagated)
        {
            var automaticErrorHandlingEnabled = _getAutomaticErrorHandlingUserSetting();
            // The details dialog is shown only for non-interactive errors, or for unhandled errors
            // when automatic error handling is on. In every other case no dialog appears and
            // stopEventPropagated is reported as 0. The user setting is read on each call, so a
            // change takes effect on the next error.
            if (userErrorType == UserErrorType.NonInteractive ||
                (automaticErrorHandlingEnabled && userErrorType == UserErrorType.Unhandled))
            {
                _nativeDialogHandler.OnRunDetailsDisplayDialog(
                    boldLengths,
                    boldStarts,
                    boldCount,
                    source,
                    details,
                    typeOfDialog,
                    errorOrWarning,
                    continueTitle,
                    stopTitle,
                    okTitle,
                    out stopEventPropagated);
            }
            else
            {
                stopEventPropagated = 0;
            }
        }

        /// <summary>
        /// Returns a pointer to uninitialized memory, or null if the memory could not be allocated.
        /// Catches otherwise uncaught exceptions that may be thrown.
        /// Do not combine this with the MarshalFreeCoTaskMem method. The memory returned by LabVIEW
        /// memory heap which is not compatible with CoTaskMemAlloc.
        /// </summary>
        /// <param name="size">Memory size in bytes.</param>
        private static IntPtr TryAllocCoTaskMem(int size)
        {
            try
            {
                // Allocation failure comes back to native code as IntPtr.Zero instead of an
                // exception crossing the native boundary.
                return Marshal.AllocCoTaskMem(size);
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                // Instead of throwing an exception:
                // 1) Return the error code to the unmanaged caller who can then decide what to do.
                // 2) We may leak memory because callers may not think they need to call free if the memory return is null.
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Frees memory previously allocated using TryAllocCoTaskMem.
        /// Do not combine this with the MarshalAllocCoTaskMem method. The memory returned by LabVIEW
        /// memory heap which is not compatible with CoTaskMemAlloc.
        /// </summary>
        /// <param name="mem">Pointer to the memory to be freed. Must have previously come from a call to TryAllocCoTaskMem.</param>
        private static void FreeCoTaskMem(IntPtr mem)
        {
            try
            {
                // Freeing IntPtr.Zero is a no-op. Failures are logged rather than thrown back into
                // native code.
                Marshal.FreeCoTaskMem(mem);
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                NativeRuntimeExecutionLibrary.Instance.Log.ReportError(
                    2381904852u,
                    ex);
            }
        }

        /// <summary>
        /// This will lookup the <see cref="NativeExecutable"/> matching the supplied
        /// <see cref="MarshallableExecutableId"/>.
        /// </summary>
        private NativeExecutable GetExecutableFromTarget(MarshallableExecutableId marshallableExecutableId)
        {
            // Returns null when no executable is registered under this id.
            return TryGetNativeExecutable(marshallableExecutableId.ToManagedRuntimeId());
        }

        private void OnEventRegistered(
            MarshallableExecutableId nativeExecutableId,
            uint sourceId,
            uint eventType,
            uint ddoId,
            uint eventOracleId,
            bool registered)
        {
            try
            {
                var registration = new EventRegistration(
                    nativeExecutableId, sourceId, eventType, ddoId, eventOracleId, registered);

                // If we can't find it, add it to the deferred event registrations queue.
                if (!registration.Register(_getExecutableDelegate))
                {
                    lock (_deferredEventRegistrations)
                    {
                        _deferredEventRegistrations.Add(registration);
                    }
                }
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                NativeRuntimeExecutionLibrary.Instance.Log.ReportErrorInternal(
                    521685773u,
                    ex);
            }
        }

        private void RegisterDeferredEvents()
        {
            // Items cannot be removed from a List while it is being enumerated, so successful
            // registrations are collected first and removed afterwards.
            var registered = new List<EventRegistration>();
            lock (_deferredEventRegistrations)
            {
                // Replays in arrival order, so a register followed by an unregister for the same
                // source is applied in that same order.
                foreach (var registration in _deferredEventRegistrations)
                {
                    if (registration.Register(_getExecutableDelegate))
                    {
                        registered.Add(registration);
                    }
                }

                foreach (var registration in registered)
                {
                    // EventRegistration does not override Equals, so Remove drops the exact
                    // instance that succeeded.
                    _deferredEventRegistrations.Remove(registration);
                }
            }
        }

        private TdrPointer GetEventSourceDataType(
            MarshallableExecutableId nativeExecutableId,
            uint eventTypeId,
            uint instanceId)
        {
            try
            {
                // A null result or an executable of another type yields a null TDR.
                if ((_getExecutableDelegate(nativeExecutableId)) is LocalNativeRuntimeExecutableFunction executable)
                {
                    return executable.GetEventSourceDataType(eventTypeId, instanceId);
                }
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                NativeRuntimeExecutionLibrary.Instance.Log.ReportErrorInternal(
                    1373960018u,
                    ex);
            }

            return TdrPointer.NullTdr;
        }

        private void OnExecutionStateChange(
            MarshallableExecutableId marshallableExecutableId,
            int oldState,
            bool oldActive,
            int newState,
            bool newActive,
            int reason)
        {
            try
            {
                var executable = _getExecutableDelegate(marshallableExecutableId);
                // State changes that arrive before the executable is known or initialized are
                // dropped, not queued, unlike event registrations.
                if (executable != null && executable.IsInitialized)
                {
                    // The native ints are cast straight to the enums. Only the new state is used;
                    // the old state is ignored.
                    executable.SetCurrentState(
                        new DefaultExecutionState((BriefExecutionState)newState, newActive),
                        (ExecutionStateChangeReason)reason);
                }
            }
            catch (ObjectDisposedException)
            {
                // swallow since the UI is gone and can no longer get executed
                // e.g. application is shutting down and the GC is collecting background objects.
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                NativeRuntimeExecutionLibrary.Instance.Log.ReportError(
                    2002926183u,
                    ex);
            }
        }

        private void OnExecutionError(
            MarshallableExecutableId topLevelMarshallableExecutableId,
            MarshallableExecutableId sourceMarshallableExecutableId,
            string sourceId,
            MgErr errorCode,
            string message)
        {
            var executionErrorSb = new StringBuilder();
            // A known code puts its description first, followed by a blank line. For example, a
            // description "D" with message "M" gives "D", an empty line, then "M".
            if (ErrorDatabase.TryGetDescription((int)errorCode, out var errorDescription))
            {
                executionErrorSb.AppendLine(errorDescription);
                executionErrorSb.AppendLine();
            }

            executionErrorSb.AppendLine(message);
            _nativeDialogHandler.OnRunOneButtonDialog(
                executionErrorSb.ToString(),
                string.Empty,
                LocalizedStrings.VIExecutionErrorDialogTitle);
        }

        /// <summary>
        /// Any failure is logged, and native code receives a default PanelReference.
        /// </summary>
        private NationalInstruments.ExecutionFramework.PanelReference OnGetVIPanelReference(
            VIReference viReference)
        {
            try
            {
                var panelExecutable = LocalNativeRuntimeExecutionTarget.GetPanelExecutableOfVIReference(
                    viReference);
                var panelReferenceProvider = Host.GetSharedExportedValue<
                    ExecutionFramework.IPanelReferenceProvider>();
                return panelReferenceProvider.GetPanel(panelExecutable);
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                NativeRuntimeExecutionLibrary.Instance.Log.ReportError(
                    1604040288u,
                    ex);
            }

            return default(NationalInstruments.ExecutionFramework.PanelReference);
        }

        private void OnRemovedFromTestSet(MarshallableExecutableId marshallableExecutableId)
        {
            var runtimeId = marshallableExecutableId.ToManagedRuntimeId();

            // the reference was had added by LV by calling AddRef from native on the back of incrementing the executable count.
            // disposing of the executable will release this reference
            NativeTopLevelPanelExecutable panelExecutable = TryGetNativeExecutable(runtimeId);
            // The executable leaves the map before it is disposed, so lookups that happen while
            // disposal is still pending return null.
            RemoveExecutable(runtimeId);
            if (panelExecutable != null)
            {
                // Dispose is posted to the dispatcher and runs later on its thread, not inside
                // this native callback.
                Host.Dispatcher.BeginInvoke(
                    PlatformDispatcher.AsyncOperationAlwaysValid,
                    () => panelExecutable.Dispose(),
                    "OnRemovedFromTestSet");
            }
        }

        /// <summary>
        /// Holds one native register or unregister notification so it can be applied later, once
        /// its executable can be found.
        /// </summary>
        private class EventRegistration
        {
            private MarshallableExecutableId _nativeExecutableId;
            private uint _sourceId;
            private uint _eventType;
            private uint _ddoId;
            private uint _eventOracleId;
            private bool _registering;

            public EventRegistration(
                MarshallableExecutableId nativeExecutableId,
                uint sourceId,
                uint eventType,
                uint ddoId,
                uint eventOracleId,
                bool registering)
            {
                _nativeExecutableId = nativeExecutableId;
                _sourceId = sourceId;
                _eventType = eventType;
                _ddoId = ddoId;
                _eventOracleId = eventOracleId;
                _registering = registering;
            }

            public bool Register(GetExecutable getExecutable)
            {
                // Returns false when the executable is missing or of another type, which leaves
                // the registration in the deferred queue.
                if ((getExecutable(_nativeExecutableId)) is LocalNativeRuntimeExecutableFunction
                    executable)
                {
                    if (_registering)
                    {
                        executable.OnEventRegistered(
                            _sourceId,
                            _eventType,
                            _ddoId,
                            _eventOracleId);
                    }
                    else
                    {
                        executable.OnEventUnregistered(
                            _sourceId,
                            _eventType,
                            _ddoId,
                            _eventOracleId);
                    }

                    return true;
                }

                return false;
            }
        }
    }

    /// <summary>
    /// Managed container object for the native flattened buffer. This container object
    /// handles deterministic cleanup and pooling of the native byte[] buffer.
    /// </summary>
    [Serializable]
    public sealed class ManagedFlattenedObjectBuffer : IEquatable<ManagedFlattenedObjectBuffer>, IDisposable
    {
        /// <summary>
        /// Null after Dispose. Equals treats that state explicitly.
        /// </summary>
        private PooledByteArray _buffer;

        /// <summary>
        /// This constructor copies the native flattened data into the managed container. This constructor does not take ownership of the native array
        /// so this is the responsibility of the calling context.  In this member, this is usually handled by LabVIEW.
        /// </summary>
        /// <param name="nativeHandle">The native handle pointer referencing the array to copy.</param>
        /// <param name="nativeDataLibrary">The current library.</param>
        public ManagedFlattenedObjectBuffer(
            NativeFlattenedObjectBuffer nativeHandle,
            NativeDataLibrary nativeDataLibrary)
        {
            if (nativeHandle.Value != IntPtr.Zero)
            {
                // The handle points to a pointer to the data. DSGetHandleSize gives the byte
                // count, and ReadIntPtr dereferences the handle to reach the first byte.
                var bytes = (int)(uint)nativeDataLibrary.DSGetHandleSize(nativeHandle.Value);
                _buffer = new PooledByteArray(bytes);
                Marshal.Copy(Marshal.ReadIntPtr(nativeHandle.Value), _buffer.GetBytes(), 0, bytes);
            }
            else
            {
                // A null handle yields an empty buffer. AllocateNativeFlattenedObjectBuffer then
                // returns a null handle again, so null round-trips to null.
                _buffer = new PooledByteArray(0);
            }
        }

        /// <summary>
        /// This constructor copies a <see cref="Utf8StringBuilder"/> data to the internal buffer.
        /// </summary>
        /// <param name="stringBuffer">The string to copy to the managed container.</param>
        public ManagedFlattenedObjectBuffer(Utf8StringBuilder stringBuffer)
        {
            if (stringBuffer.Length != 0)
            {
                // Only the first Length bytes of the UTF-8 data are copied.
                var size = (int)stringBuffer.Length;
                _buffer = new PooledByteArray(size);
                Array.Copy(stringBuffer.GetUtf8Bytes(), _buffer.GetBytes(), size);
            }
            else
            {
                _buffer = new PooledByteArray(0);
            }
        }

        /// <summary>
        /// This constructor initializes an empty buffer exlusively for subsequent use.  The behavior will mimic the
        /// constructor with a null pointer.  This constructor is internal so it is only called internally to deserialize
        /// a native DefaultData.
        /// </summary>
        /// <param name="nativeDataLibrary">The current data library.</param>
        internal ManagedFlattenedObjectBuffer(NativeDataLibrary nativeDataLibrary)
            : this(new NativeFlattenedObjectBuffer(), nativeDataLibrary)
        {
        }

        ~ManagedFlattenedObjectBuffer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Gets a reference to the actual byte array. This should only be used temporarily to
        /// copy data to<see cref="ManagedFlattenedObjectBuffer"/> for subsequent immediate use.
        /// </summary>
        public byte[] RawBytes()
        {
            return _buffer.GetBytes();
        }

        /// <summary>
        /// This method allocates a new
        /// <see cref="NativeFlattenedObjectBuffer"/> based on
        /// the data in this <see cref="ManagedFlattenedObjectBuffer"/>.
        /// </summary>
        /// <param name="nativeDataLibrary">The library to use for the allocation.</param>
        /// <returns>The newly allocated <see cref="NativeFlattenedObjectBuffer"/>.  This
        /// class does not take ownership of the native array so this is the responsibility of the
        /// calling context.  In this member, this is usually managed by LabVIEW.</returns>
        public NativeFlattenedObjectBuffer AllocateNativeFlattenedObjectBuffer(
            NativeDataLibrary nativeDataLibrary)
        {
            if (_buffer.Length > 0)
            {
                // The new handle belongs to the caller. It is dereferenced once to reach the data
                // block that receives the copy.
                var nativeHandle = nativeDataLibrary.DSNewHandle((UIntPtr)(ulong)_buffer.Length);
                var buffer = Marshal.ReadIntPtr(nativeHandle);
                Marshal.Copy(_buffer.GetBytes(), 0, buffer, _buffer.Length);

                return new NativeFlattenedObjectBuffer(nativeHandle);
            }

            // An empty buffer produces a null native handle, not a zero-length one.
            return new NativeFlattenedObjectBuffer();
        }

        /// <summary>
        /// This method checks if two <see cref="ManagedFlattenedObjectBuffer"/> are equal.
        /// </summary>
        public bool Equals(ManagedFlattenedObjectBuffer other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Both disposed (null _buffer) compare equal, and one disposed against one live
            // compares unequal. Otherwise equality is byte by byte over the whole array.
            return (_buffer == other._buffer) // Null check happens here
                || ((_buffer != null) && (other._buffer != null)
                    && _buffer.GetBytes().SequenceEqual(other._buffer.GetBytes()));
        }

        /// <summary>
        /// This method checks if two objects are equal, its equality deferred to
        /// <see cref="ManagedFlattenedObjectBuffer.Equals(ManagedFlattenedObjectBuffer)"/>.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // An exact type match is required, so subclasses of other types never compare equal.
            return obj.GetType() == GetType() && Equals((ManagedFlattenedObjectBuffer)obj);
        }

        /// <summary>
        /// This method gets the hashcode for this <see cref="ManagedFlattenedObjectBuffer"/>
        /// </summary>
        public override int GetHashCode()
        {
            // The hash ignores byte order, so equal sequences always hash alike. Byte strings that
            // are permutations of each other also collide, for example {1,2} and {2,1}.
            return HashCodeHelper.CombineHashCodesOrderInvariant(0, RawBytes());
        }

        /// <summary>
        /// This method is the equality operator.
        /// </summary>
        public static bool operator ==(ManagedFlattenedObjectBuffer left, ManagedFlattenedObjectBuffer right)
        {
            // This resolves to the static object.Equals, which returns true for two nulls and
            // false for one null before calling the override.
            return Equals(left, right);
        }

        /// <summary>
        /// This method is the inequality operator.
        /// </summary>
        public static bool operator !=(ManagedFlattenedObjectBuffer left, ManagedFlattenedObjectBuffer right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Disposes the underlying buffer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is no longer needed, since the pooled buffer
            // has already been released.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Safe to call repeatedly, because _buffer is cleared after the first call. The
            // finalizer path also releases the pooled buffer.
            if (_buffer != null)
            {
                _buffer.Dispose();
                _buffer = null;
            }
        }
    }

    /// <summary>
    /// This class is a holder class for utilities dealing with <see cref="ManagedFlattenedObjectBuffer"/>.
    /// </summary>
    public static class ManagedFlattenedObjectBufferHelper
    {
        /// <summary>
        /// This method allocates a new
        /// <see cref="NativeFlattenedObjectBuffer"/> based on
        /// the data in this <see cref="ManagedFlattenedObjectBuffer"/>.
        /// </summary>
        /// <returns>The newly allocated <see cref="NativeFlattenedObjectBuffer"/>.  This
        /// class does not take ownership of the native array so this is the responsibility of the
        /// calling context.  In this member, this is usually managed by LabVIEW.</returns>
        public static NativeFlattenedObjectBuffer AllocateRuntimeNativeFlattenedObjectBuffer(
            this ManagedFlattenedObjectBuffer managedFlattenedObjectBuffer)
        {
            // Always allocates through the shared runtime library instance.
            return managedFlattenedObjectBuffer.AllocateNativeFlattenedObjectBuffer(NativeRuntimeExecutionLibrary
                .Instance);
        }
    }
}
