using System;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using System.Collections.Generic;
using System.Globalization;
using NationalInstruments.Restricted;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.Core;
using NationalInstruments.DataValues;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary> Dataspace of a VI running in the local native runtime. </summary>
    public class LocalNativeDataspace : NativeDataspace
    {
        /// <summary>
        /// Mirrors the flags set on the native VI through SetUnsetHackyCheatingFlags. Unset means
        /// the flags are off. SetIssuedAndAwaitingUpdateFromFFRT means they were set with a forced
        /// execution-state update that has not yet been delivered. Set means they are on with
        /// nothing pending. Any state other than Unset must match the base class reporting front
        /// panel updates as enabled.
        /// </summary>
        private enum HackyCheatingFlagsState { Unset, SetIssuedAndAwaitingUpdateFromFFRT, Set };
        private VIReference _nativeVI;
        private HackyCheatingFlagsState _hackyCheatingFlagsState = HackyCheatingFlagsState.Unset;

        /// <summary>   Creates a Dataspace. </summary>
        /// <param name="deployedVI">       Handle for the VI. </param>
        /// <param name="executableFunction">       The executable function. </param>
        /// <param name="propertyNameToIndex">  Dictionary of property names to index. </param>
        /// <param name="dataItemArray">        Array storing the native data item instances. </param>
        /// <returns>   The new Dataspace. </returns>
        public static LocalNativeDataspace Create(
            VIReference deployedVI,
            LocalNativeRuntimeExecutableFunction executableFunction,
            Dictionary<string, int> propertyNameToIndex,
            INativeDataItemStorage[] dataItemArray)
        {
            return new LocalNativeDataspace(
            deployedVI,
            executableFunction,
            propertyNameToIndex,
            dataItemArray);
        }

        /// <summary>   Constructor. </summary>
        /// <param name="deployedVI">       VI ref handle for the vi. </param>
        /// <param name="executableFunction">       The executable function. </param>
        /// <param name="propertyNameToIndex">  Dictionary of property names to index. </param>
        /// <param name="dataItemArray">        Array storing the native data item instances. </param>
        internal LocalNativeDataspace(
            VIReference deployedVI,
            LocalNativeRuntimeExecutableFunction executableFunction,
            Dictionary<string, int> propertyNameToIndex,
            INativeDataItemStorage[] dataItemArray)
            : base(executableFunction, propertyNameToIndex)
        {
            _nativeVI = deployedVI;
            // The invariant check has to follow initialization, since it reads the base class's
            // front panel update status.
            InitializeAbstractDataspace(dataItemArray);            
            CheckObjectInvariants();
        }

        /// <summary>   Constructor. </summary>
        /// <param name="nativeDataspace">          Reference to the native dataspace we are cloning. </param>
        /// <param name="cloneReference">       VI ref handle for the clone. </param>
        private LocalNativeDataspace(LocalNativeDataspace nativeDataspace, VIReference cloneReference) : base(nativeDataspace)
        {
            _nativeVI = cloneReference;
            // The clone starts with the flags state Unset, whatever state the source dataspace is
            // in.
            InitializeAbstractDataspace(nativeDataspace);
        }

        /// <summary>   Creates a new native dataspace. </summary>
        /// <param name="cloneReference">   The clone reference. </param>
        /// <returns>   Null if it fails, else a new native dataspace. </returns>
        public LocalNativeDataspace CloneNativeDataspace(VIReference cloneReference)
        {
            ThrowIfDisposed();
            return new LocalNativeDataspace(this, cloneReference);
        }

        /// <summary>
        /// Finalize the Dataspace.
        /// </summary>
        ~LocalNativeDataspace()
        {
            // The finalizer path still clears the native flags but skips the invariant check.
            Dispose(false);
        }

        /// <summary>   Executes the "before dataspace change event" action. </summary>
        public void PrepareForFiringDataspaceChangedEvents()
        {
            //Although we bypass-copy-in then wait to copy-out until just before we fire the Data Changed Sharing event,
            //We need to make sure we perform a lazy bypass-copy-in for all our network-related input slots
            //the first time we call ReadFromExecutionSystem.

            //Although this is not necessary to culture the data, rather it is used 
            //to bootstrap the availability-writing framework so that bypass-copy-out
            //knows which data items are operating.
            InitializeDataspaceFromNativeDiagram();

            //Same as above.
            EnsureDataAvailability();

            //Perform a bypass copy-in of all the dataspace items as
            //we're about to fire Data event and we want all our Data DVRs to respect that.
            EnableFrontPanelUpdates(ExecutionStateUpdateOption.None);
            // Set only after the diagram read, the availability setup and enabling updates have
            // all run.
            ReadyToFireDataspaceChangedEvents = true;
        }

        /// <summary>   Is VI Ref valid. </summary>
        /// <returns>   True if it succeeds, False if it fails. </returns>
        protected override bool IsValidVI()
        {
            // Dispose sets _nativeVI to Null, so a disposed dataspace reports an invalid VI.
            return _nativeVI != VIReference.Null;
        }

        /// <summary>   Query if this native dataspace requires an update for the data binding associated with the given variable reference. </summary>
        /// <param name="index">    Zero-based index of the variable reference. </param>
        /// <returns>   True if the given native data space needs an update for this binding, false otherwise. </returns>
        protected override bool DoesBindingNeedUpdateCore(DcoIndex index)
        {
            return NativeRuntimeExecutionLibrary.Instance.DoesBindingNeedUpdate(_nativeVI, index.Value);
        }

        /// <summary>   Does read from native diagram. </summary>
        /// <param name="index">                Zero-based index of the variable reference. </param>
        /// <param name="dcoBuffer">      Address of the buffer containing the operate data value. </param>
        /// <param name="managedCopier">   The scalar copy function. </param>
        /// <param name="unmanagedCopier">   The scalar copy function for DVT expanded DDOs. </param>
        protected override unsafe void DoReadFromNativeDiagram(DcoIndex index, IntPtr dcoBuffer, UnmanagedCopyProc managedCopier, UnmanagedCopyProc unmanagedCopier)
        {
            //Check if managed copy is available and look for WriteLockedViews.
            bool managedCopierAvailable = managedCopier != null;
            bool unmanagedCopierAvailable = unmanagedCopier != null;

            // With a managed copier, one of the two branches below may do the read and clear
            // unmanagedCopierAvailable; otherwise the unmanaged copier runs on its own at the end.
            // If a wrapper exists but is write-locked elsewhere and copy-on-write is off, neither
            // branch runs and only the unmanaged copier is used, if there is one.
            if (managedCopierAvailable)
            {
                UnmanagedCopyProc combinedCopier = managedCopier;
                if (unmanagedCopierAvailable)
                {
                    //If both are available we need to eval native as well as managed.
                    combinedCopier = (buffer, dataIndex) =>
                    {
                        // For each call, the managed copy runs first and then the unmanaged copy.
                        managedCopier(buffer, dataIndex);
                        unmanagedCopier(buffer, dataIndex);
                    };
                }

                //Check for custom DataViews
                NativeDataWrapper wrapperView = this[index].GetUIValue() as NativeDataWrapper;
                // TimeSpan.Zero means the lock attempt does not wait; it fails at once if someone
                // else holds write access.
                IWriteLockedDataView dataView;

                //Attempt to get write access...this will fail if someone else has write access for this wrapper.
                if ((wrapperView != null) && wrapperView.TryGetWriteLockedDataView(TimeSpan.Zero, out dataView))
                {
                    //Assigning the WriteLockedView to our UI value will cause the underlying NativeDataWrapper to use it as our UI Value.
                    using (dataView)
                    {
                        this[index].SetUIValue(dataView);
                        ReadFromNativeDiagramCore(index, dcoBuffer, combinedCopier);
                        // The combined copier has already run the unmanaged copy, so the trailing
                        // read is skipped.
                        unmanagedCopierAvailable = false;
                    }
                }
                else if ((wrapperView == null) || NativeDataWrapperHelper.IsCopyOnWriteActive())
                {
                    //If we don't have a wrapper or if we are in copy on write mode just use the plain copiers.
                    ReadFromNativeDiagramCore(index, dcoBuffer, combinedCopier);
                    // The combined copier has already run the unmanaged copy, if any.
                    unmanagedCopierAvailable = false;
                }
            }

            //Eval the unmanaged copier if it is still required, e.g. there is no managed.
            if (unmanagedCopierAvailable)
            {
                ReadFromNativeDiagramCore(index, dcoBuffer, unmanagedCopier);
            }
        }

        private void ReadFromNativeDiagramCore(DcoIndex index, IntPtr operateDataPointer, UnmanagedCopyProc unmanagedToManagedCopyProc)
        {
            NativeRuntimeExecutionLibrary.Instance.ReadDataspace(_nativeVI, index, operateDataPointer, unmanagedToManagedCopyProc);
        }

        /// <summary>   Does write to native diagram. </summary>
        /// <param name="index">                Zero-based index of the variable reference. </param>
        /// <param name="operateDataPointer">   Address of the buffer. </param>
        /// <param name="managedToUnmanagedCopyProc">   The copy function. </param>
        protected override void DoWriteToNativeDiagram(DcoIndex index, IntPtr operateDataPointer, ManagedToUnmanagedCopyProc managedToUnmanagedCopyProc)
        {
            NativeRuntimeExecutionLibrary.Instance.WriteDataspace(_nativeVI, index, operateDataPointer, managedToUnmanagedCopyProc);
        }

        /// <summary>   Gets information describing the data item type. </summary>
        /// <param name="dataIndex">The index of data item being queried.</param>
        /// <returns>   The data item type. </returns>
        protected override NativeDataType GetDataItemType(DcoIndex dataIndex)
        {
            return NativeRuntimeExecutionLibrary.Instance.GetDataItemType(_nativeVI, dataIndex);
        }

        /// <summary>   Allocates data buffer. </summary>
        /// <param name="dataIndex">             Zero-based index of the variable reference. </param>
        /// <returns>   Address of the data. </returns>
        protected override IntPtr AllocateDcoDataBuffer(DcoIndex dataIndex)
        {
            // Returns the native VI's own operate data pointer rather than allocating new memory.
            return NativeRuntimeExecutionLibrary.Instance.GetOperateDataPointer(_nativeVI, dataIndex);
        }

        /// <summary>   Enable front panel updates. </summary>
        /// <param name="executionStateUpdate"> Indicates if cached execution system flags update should be forced. </param>
        protected override void DoEnableFrontPanelUpdates(ExecutionStateUpdateOption executionStateUpdate)
        {
            // Only the first enable from Unset calls into the native library. Later calls leave
            // the state alone, including a later request to force an execution-state update.
            if (_hackyCheatingFlagsState == HackyCheatingFlagsState.Unset)
            {
                if (executionStateUpdate == ExecutionStateUpdateOption.ForceUpdateExecutionState)
                {
                    _hackyCheatingFlagsState = HackyCheatingFlagsState.SetIssuedAndAwaitingUpdateFromFFRT;
                }
                else
                {
                    _hackyCheatingFlagsState = HackyCheatingFlagsState.Set;
                }

                NativeRuntimeExecutionLibrary.Instance.SetUnsetHackyCheatingFlags(_nativeVI, true);
            }
        }

        /// <summary>Disable front panel updates.</summary>
        /// <param name="closeVIOption">Indicate whether the VI should be closed.</param>
        /// <returns>Returns whether the front panel update was actually disabled.</returns>
        protected override bool DoDisableFrontPanelUpdates(CloseVIOption closeVIOption)
        {
            // Returns false when the flags were already unset; in that case the VI is not purged
            // either, even for CloseVI.
            bool returnVal = false;

            if (_hackyCheatingFlagsState != HackyCheatingFlagsState.Unset)
            {
                _hackyCheatingFlagsState = HackyCheatingFlagsState.Unset;

                // It is okay to call unset even if set wasn't explicitly called first
                NativeRuntimeExecutionLibrary.Instance.SetUnsetHackyCheatingFlags(_nativeVI, false);
                returnVal = true;

                if (closeVIOption == CloseVIOption.CloseVI)
                {
                    // Purging happens only after the flags have been cleared on the native VI.
                    NativeRuntimeExecutionLibrary.Instance.Purge(_nativeVI);
                }
            }

            return returnVal;
        }

        protected override bool ForceNotifyExecutionStateChangedCore()
        {
            // True only between a forced enable and the next execution state change.
            return _hackyCheatingFlagsState == HackyCheatingFlagsState.SetIssuedAndAwaitingUpdateFromFFRT;
        }

        protected override void DoOnExecutionStateChanged()
        {
            if (this.ForceNotifyExecutionStateChanged())
            {
                // We have honored the cheat so reset the state.  The consequence of this is we will only honor
                // the cheat once since only value dataspace changed events will be coming through.  By design
                // those are only triggered by the runtime when the vi state changes.
                _hackyCheatingFlagsState = HackyCheatingFlagsState.Set;
            }
        }

        /// <summary>       This is the real dispose. </summary>
        /// <param name="isDisposing">  Will be true if we effect deterministic cleanup (dealing with resources) or
        /// false if we are effecting non-deterministic cleanup (dealing with GC). </param>
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Invariants are checked only on deterministic disposal, never from the finalizer.
                CheckObjectInvariants();
            }

            // Flags are cleared while _nativeVI is still valid, because the native call needs it;
            // the VI is not purged here.
            DisableFrontPanelUpdates(CloseVIOption.DoNotCloseVI);

            _nativeVI = VIReference.Null;

            // Base disposal runs last, after the native VI reference has been dropped.
            base.Dispose(isDisposing);
        }

        /// <summary> This function verifies that the object is in a good state. This
        /// function is called at the beginning and/or end of all the
        /// externally visible entry points, after Create() has been called. </summary>
        protected override void CheckObjectInvariants()
        {
            base.CheckObjectInvariants();

            bool hackyCheatingFlagsAreEnabled = _hackyCheatingFlagsState != HackyCheatingFlagsState.Unset;
            bool areBaseClassFrontPanelUpdatesEnabled = this.AreFrontPanelUpdatesEnabled();

            const string message = "The NativeDataspace's front panel update status is {0}, but LocalNativeDataspace thinks it is {1}";
            // The message shows the base class state first and this class's flags state second.
            Verifier.Verify(
                _hackyCheatingFlagsState,
                hackyCheatingFlagsAreEnabled == areBaseClassFrontPanelUpdatesEnabled,
                (name) =>
                {
                    throw new InvalidStateException(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            message,
                            areBaseClassFrontPanelUpdatesEnabled,
                            _hackyCheatingFlagsState.ToString()));
                }, "_hackyCheatingFlagsState");
        }
    }
}
