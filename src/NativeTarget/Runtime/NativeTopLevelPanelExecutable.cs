using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using NationalInstruments.Core;
using NationalInstruments.DataValues;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime.Marshaling;
using System.Windows.Media;
using NationalInstruments.Composition;
using System.Globalization;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// This class represents a top-level stand alone "executable" in native code. It provides support
    /// for event handling and front panel management. Any type of top-level execuable in native code that needs
    /// to provide such a support can use this base class in order to reuse this support.
    /// </summary>
    [DebuggerDisplay("NativeExecutable: CompileName={CompiledName}")]
    public abstract class NativeTopLevelPanelExecutable : NativeExecutable, ITopLevelPanelExecutable
    {
        #region Member Variables

        /// <summary>
        /// Guards panel ownership and the weak references to the active panel and its owner. It is
        /// separate from the front-panel update lock, and CreatePanel re-enters it from
        /// FindOrCreatePanel, which works because Monitor locks are reentrant.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Guards the listener count, the dataspace swap and the data-listener flag.
        /// RefreshFrontPanelUpdateEnabledStatus asserts that the caller already holds it.
        /// </summary>
        private readonly object _frontPanelUpdateStatusLock = new object();

        private string _panel;
        private bool _shouldBePurgedWhenWindowClosed;

        /// <summary>
        /// Resolved once per process. If the assembly is missing, or loads but the type is missing,
        /// the value is null and CreatePanel falls back to returning the bare XAML panel without a
        /// host wrapper.
        /// </summary>
        private static readonly Lazy<Type> _runtimeHostPanelType = new Lazy<Type>(() =>
        {
            Assembly assembly;
            try
            {
                assembly = System.Reflection.Assembly.Load("NationalInstruments.LabVIEW.FrontPanelRuntime");
            }
            catch (System.IO.FileNotFoundException)
            {
                assembly = null;
            }
            return assembly?.GetType("NationalInstruments.PanelRuntime.FrontPanelRuntimeOwner");
        });

        private readonly PlatformDispatcher _uiDispatcher;
        /// <summary>
        /// Held weakly so that this executable does not keep a closed panel alive. Readers must
        /// handle a target that has already been collected.
        /// </summary>
        private WeakReference<IRuntimePanel> _activePanel;
        /// <summary>
        /// Held weakly as well. A collected owner is treated like having no owner, so ownership can
        /// be taken freely.
        /// </summary>
        private WeakReference<IRuntimePanelOwner> _runtimePanelOwner;

        /// <summary>
        /// Set when StartRun begins and cleared by HandleStateChange once the state is no longer
        /// running. This closes the window before the state machine reports running, so a second
        /// StartRun in that window is rejected.
        /// </summary>
        private bool _startRunInProgress;

        private NativeDataspace _abstractDataspace;
        private bool _nativeDataspaceHasAnyDataListeners;

        /// <summary>
        /// Counts outstanding AddExecutionStateUpdateListener calls. Only the transitions between 0
        /// and 1 trigger a refresh of the front-panel update status.
        /// </summary>
        private int _numExecutionStateUpdatesListener;

        #endregion

        #region ABSTRACT METHODS

        /// <summary>
        /// Invokes the LabVIEW asynchronous event handling for the event defined by the parameters
        /// passed to this call
        /// </summary>
        /// <param name="instanceId">The instance ID on which to occur the event</param>
        /// <param name="eventTypeId">The event type ID of the event to occur</param>
        /// <param name="eventData">The arbitrary event data to pass into the event structure</param>
        /// <param name="runtimeDataType">The type of the given arbitrary event data</param>
        /// <param name="mustCompleteBeforeAbort">
        /// If <see langword="true"/>, the abort operation cannot be performed until the event has occurred. In this case,
        /// <see cref="OccurEventAsync"/> is called on the ui thread to prevent deadlocks.
        /// <para/>
        /// If <see langword="false"/>, the 
        /// abort operation has the responsibility of aborting the occurence of the event, including waiting for any tasks
        /// previously kicked off to finish.  In this case, <see cref="OccurEventAsync"/> is free to be called on a worker thread,
        /// if the event should be run asynchronously relative to the caller.
        /// </param>
        /// <returns>The resulting event data structure upon the completion of the event.</returns>
        public abstract Task<ICluster> OccurEventAsync(UInt32 instanceId, UInt32 eventTypeId, object eventData, string runtimeDataType, bool mustCompleteBeforeAbort);

        /// <summary>
        /// Abort the execution
        /// </summary>
        protected abstract void DoAbort();

        /// <summary>
        /// Gets the execution state of the executable.
        /// </summary>
        protected abstract ExecutionState ExecutionState { get; }

        /// <summary>
        /// Run the executable
        /// </summary>
        protected abstract void DoStartRun();


        /// <summary>
        /// Gets the clone path from this VI
        /// </summary>
        /// <returns>Returns the path from the calling VI. Please
        /// note that the result of this call is only valid until you execute the VI. It is NOT
        /// valid to use across executions. Caller should copy it if it wants to use the data
        /// after an execution on that VI completes.
        /// </returns>
        protected abstract IEnumerable<CallStackEntry> DoGetClonePath();
        #endregion

        #region public APIs

        /// <summary>
        /// Contructor that constructs a new top level panel executable
        /// </summary>
        /// <param name="editTimeName">The name of this executable which can be obtained at
        /// edit time using the LVContext</param>
        /// <param name="runtimeName">The name for this executable which can be obtained at runtime
        /// using the LVContext</param>
        /// <param name="panel">The xaml for the panel that goes on top of this executable</param>
        /// <param name="abstractDataspace">A dataspace in which the execution is run</param>
        /// <param name="uiDispatcher">The dispatcher that is using the ui thread</param>
        /// <param name="target">The target that this runs on.  If this is a VI, the target is the NativeModule it was compiled to and will still have a reference to the NativeModule, even if the NativeModule has had its code unloaded</param>
        protected NativeTopLevelPanelExecutable(
                                               string editTimeName,
                                               string runtimeName,
                                               INativeRuntimeExecutionTarget target,
                                               PlatformDispatcher uiDispatcher,
                                               NativeDataspace abstractDataspace,
                                               string panel)
            : base(editTimeName, runtimeName, target, uiDispatcher)
        {
            // The copy constructor does not re-verify the dispatcher; it relies on the source
            // instance having passed this check.
            Verifier.VerifyArgumentIsNotNull(uiDispatcher, nameof(uiDispatcher));

            // Goes through the property setter so that the dataspace listener subscription is
            // attached.
            AbstractDataspace = abstractDataspace;
            _panel = panel;
            _uiDispatcher = uiDispatcher;
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="abstractExecutableFunction">The executable function to copy from</param>
        /// <param name="abstractDataspace">The dataspace of the new executable function</param>
        protected NativeTopLevelPanelExecutable(NativeTopLevelPanelExecutable abstractExecutableFunction, NativeDataspace abstractDataspace)
            : base(abstractExecutableFunction)
        {
            // The new dataspace is assigned through the setter, so this instance subscribes to it
            // independently of the source instance.
            AbstractDataspace = abstractDataspace;
            _panel = abstractExecutableFunction._panel;
            _shouldBePurgedWhenWindowClosed = abstractExecutableFunction._shouldBePurgedWhenWindowClosed;
            _uiDispatcher = abstractExecutableFunction._uiDispatcher;
        }

        /// <summary>
        /// Gets the ICompositionHost associated with this instance
        /// </summary>
        public ICompositionHost Host { get { return NativeRuntimeExecutionTarget.Host; } }

        /// <summary>
        /// Gets the LabVIEW context for this executable
        /// </summary>
        public NativeLVContext LVContext { get { return NativeRuntimeExecutionTarget.LVContext; } }

        /// <summary>
        /// Gets the marshaler for this instance.
        /// </summary>
        public NativeMarshal Marshaler { get { return NativeRuntimeExecutionTarget.Marshaler; } }

        #region ICannotBeUsedAfterDisposedOrDetached derived methods

        /// <inheritdoc />
        protected override void SetDetached()
        {
            // Detaching drops the dataspace subscription, if there is a dataspace, but does not
            // dispose it. Disposal happens only in DisposeCore or when the dataspace is replaced.
            if (_abstractDataspace != null)
            {
                UnsubscribeDataspaceDataListenerAddedOrRemoved();
            }
            base.SetDetached();
        }

        private void UnsubscribeDataspaceDataListenerAddedOrRemoved()
        {
            // This assumes _abstractDataspace is non-null; its callers check.
            _abstractDataspace.OnlyDataListenerAddedOrRemoved -= HandleDataspaceOnlySubscriberAddedOrRemoved;
        }

        /// <inheritdoc />
        protected override void DisposeCore()
        {
            CheckObjectInvariants();
            if (AbstractDataspace != null)
            {
                UnsubscribeDataspaceDataListenerAddedOrRemoved();
                AbstractDataspace.Dispose();
            }
            base.DisposeCore();
        }

        #endregion


        /// <summary>
        /// Gets whether or not this VI is initialized
        /// </summary>
        public override bool IsInitialized
        {
            get { return AbstractDataspace != null && base.IsInitialized; }
        }

        /// <summary>
        /// Call this method to indicate that this executable's should be purged when its front panel window is closed.
        /// </summary>
        public void SetShouldBePurgedWhenWindowClosed()
        {
            ThrowIfDisposed();

            _shouldBePurgedWhenWindowClosed = true;
        }

        /// <summary>
        /// Event that is invoked when the execution state has changed
        /// </summary>
        public event EventHandler<DetailedExecutionStateChangedEventArgs> ExecutionStateChangedFromExecutable;

        /// <summary>
        /// Overriding this method to internally handle state change
        /// </summary>
        /// <param name="oldState">The old execution state</param>
        /// <param name="newState">The new execution state</param>
        /// <param name="reason">The reason for the execution state change</param>
        protected override void OnExecutionStateChanged(DefaultExecutionState oldState, DefaultExecutionState newState, ExecutionStateChangeReason reason)
        {
            // Runs before the base notification, so reservation side effects and clearing
            // _startRunInProgress happen before listeners see the new state. It throws on a direct
            // Idle to RunningButPaused transition.
            HandleStateChange(oldState, newState);

            //Pass it up to the base class.
            base.OnExecutionStateChanged(oldState, newState, reason);

            var args = new DetailedExecutionStateChangedEventArgs(ExecutionTarget, this, oldState, newState, reason);
            ExecutionStateChangedFromExecutable?.Invoke(this, args);

            // The dataspace is notified last, after all managed listeners.
            AbstractDataspace.OnExecutionStateChanged();
        }

        /// <summary>
        /// Executes when execution has stopped
        /// </summary>
        void OnExecutionStopped()
        {
            ExecutionStopped?.Invoke(this, new ExecutionStoppedEventArgs(this));
        }

        #region Runtime panels

        /// <summary>
        /// Creates the default runtime panel implementation and obtains a new platform-specific
        /// root <see cref="PlatformVisual"/>
        /// </summary>
        /// <param name="owner">The owner of the panel to create</param>
        /// <returns>A new platform-specific root <see cref="PlatformVisual"/></returns>
        private PlatformVisual CreatePanel(IRuntimePanelOwner owner)
        {
            ThrowIfDisposed();
            lock (_lock)
            {
                // An active panel that has no visual parent has not been placed in a window yet.
                // It is returned as is, with no ownership transfer and no new XAML load.
                var activePanel = ActivePanel;
                if (activePanel != null)
                {
                    FrameworkElement activePanelFrameworkElement = (FrameworkElement)activePanel;
                    if (VisualTreeHelper.GetParent(activePanelFrameworkElement) == null)
                    {
                        return (PlatformVisual)(activePanelFrameworkElement);
                    }
                }

                // transfer ownership of the panel by default.
                _runtimePanelOwner = new WeakReference<IRuntimePanelOwner>(owner);
                RegisterEventForRuntimePanelOwner(owner);

                var newPanel =  (PlatformVisual)ExecutionHelper.XamlLoad(_panel);
                var platformPanelType = _runtimeHostPanelType.Value;
                if (platformPanelType != null)
                {
                    // The host instance is created by reflection and needs a public parameterless
                    // constructor. Only this host becomes the ActivePanel; the bare XAML fallback
                    // is never stored.
                    var hostPanel = (IRuntimePanel)Activator.CreateInstance(platformPanelType);
                    hostPanel.AddContent(newPanel, this);
                    // Every MEF-exported IInitializeRuntimePanel gets a chance to decorate the
                    // host panel before it is published as active.
                    foreach (var panelInitializer in Host.GetSharedExportedValues<IInitializeRuntimePanel>())
                    {
                        panelInitializer.InitializePanel(hostPanel);
                    }
                    ActivePanel = hostPanel;
                    return (PlatformVisual)(FrameworkElement)hostPanel;
                }
                else
                {
                    return newPanel;
                }
            }
        }

        /// <summary>
        /// If the runtime panel has an owner, try to relseae the owernship and return true if the ownership is released
        /// </summary>
        /// <param name="newOwner">The new owner of the panel. If it's null, reset the ownership.</param>
        /// <returns>True if there's not current panel or the current owner of the panel has released the ownership, false otherwise.</returns>
        private bool TryToReleasePanelOwnershipIfNeeded(IRuntimePanelOwner newOwner)
        {
            // A null new owner never needs a release and always succeeds. A collected current
            // owner also counts as no owner.
            if (newOwner != null && _runtimePanelOwner != null)
            {
                if (_runtimePanelOwner.TryGetTarget(out var currentOwner))
                {
                    // Re-requesting by the current owner is a no-op. A different owner is refused
                    // only when the current one reports that it cannot release the panel.
                    if (currentOwner != newOwner)
                    {
                        if (!currentOwner.CanReleaseRuntimePanel)
                        {
                            return false;
                        }
                        currentOwner.ReleaseRuntimePanel(newOwner);
                    }
                }
            }

            // We're good.  Either no owner, or the owner doesn't throw if we take owership.
            return true;
        }

        ///<inheritdoc />
        public IRuntimePanel FindOrCreatePanel(IRuntimePanelOwner owner)
        {
            // Read outside the UI dispatch as a fast path. Inside the dispatch it is read again
            // under the lock, because another thread may have created the panel in between.
            IRuntimePanel panel = ActivePanel;

            if (panel == null)
            {
                bool takeOwnershipSucceeded = true;
                // _panel is now just a xaml string. To ensure xaml gets constructed on the UI thread, push panel creation to the UI dispatcher.
                _uiDispatcher.InvokeIfNecessary(PlatformDispatcher.AsyncOperationAlwaysValid, () =>
                    {
                        lock (_lock)
                        {
                            // The release is attempted before checking for a panel. If it fails,
                            // no panel is created and the owner is kept; the throw comes only
                            // after the dispatch returns.
                            takeOwnershipSucceeded = TryToReleasePanelOwnershipIfNeeded(owner);
                            panel = ActivePanel;
                            if (panel == null && takeOwnershipSucceeded)
                            {
                                //Create the ui thread platform specific panel as WPF Visual or other
                                CreatePanel(owner);
                                // Re-read from ActivePanel rather than using CreatePanel's return
                                // value. When the host type is missing, ActivePanel is never set,
                                // so this stays null.
                                panel = ActivePanel;
                            }
                        }
                    }, "FindOrCreatePanel");

                if (!takeOwnershipSucceeded)
                {
                    throw new RuntimePanelOwnerException("Can't transfer ownership of the panel if the current owner can't release the panel. Need to check CanTakeOwnershipOfPanel first.");
                }
            }
            else if (owner != null)
            {
                // panel was non-null here
                lock (_lock)
                {            
                    if (!TryToReleasePanelOwnershipIfNeeded(owner))
                    {
                        throw new RuntimePanelOwnerException("Can't transfer ownership of the panel if the current owner can't release the panel. Need to check CanTakeOwnershipOfPanel first.");
                    }

                    // The existing panel is handed to the new owner. Window Loaded and Closed
                    // handlers are registered again for that owner.
                    _runtimePanelOwner = new WeakReference<IRuntimePanelOwner>(owner);
                    RegisterEventForRuntimePanelOwner(owner);
                }
            }

            return panel;
        }

        /// <inheritdoc />
        public virtual IEnumerable<IRuntimePanel> FindCallerPanels()
        {
            return Enumerable.Empty<IRuntimePanel>();
        }

        /// <inheritdoc />
        public bool CanTakeOwnershipOfPanel
        {
            get
            {
                // True when there is no owner, or when the owner has been collected.
                if (_runtimePanelOwner != null && _runtimePanelOwner.TryGetTarget(out IRuntimePanelOwner owner))
                {
                    return owner.CanReleaseRuntimePanel;
                }
                return true;
            }
        }

        /// <inheritdoc />
        public event EventHandler<PanelOwnershipChangedEventArgs> PanelOwnershipChanged;

        /// <summary>
        /// The current active runtime panel for this top level panel executable
        /// </summary>
        public IRuntimePanel ActivePanel
        {
            get
            {
                IRuntimePanel panel = null;
                lock (_lock)
                {
                    if (_activePanel != null)
                    {
                        _activePanel.TryGetTarget(out panel);
                    }
                }
                return panel;
            }
            set
            {
                lock(_lock)
                {
                    // Setting null still stores a weak reference, which makes the getter return
                    // null rather than removing the field.
                    _activePanel = new WeakReference<IRuntimePanel>(value);
                }
            }
        }

        /// <inheritdoc />
        public void DataspacePropertyChanged(string name, object oldValue, object newValue)
        {
            ActivePanel?.DataspacePropertyChanged(name, oldValue, newValue);
        }

        #endregion Runtime panels

        /// <inheritdoc/>
        public event EventHandler<ExecutionStoppedEventArgs> ExecutionStopped;

        /// <inheritdoc/>
        public void Abort()
        {
            ThrowIfDisposed();
            // It also accepts the short window after StartRun but before the state reports
            // running.
            if (!IsRunInProgressAsTopLevel && !CurrentState.IsRunning())
            {
                throw new ExecutionException("The VI is not running.  The current state is ".NotLocalized() + CurrentState);
            }
            DoAbort();
        }

        /// <summary>
        /// True if calling StartRun would throw an exception.
        /// </summary>
        public bool IsRunInProgressAsTopLevel
        {
            // The flag covers the span between StartRun and the first running state change.
            get { return CurrentSimpleExecutionState.IsRunningTopLevel() || _startRunInProgress; }
        }

        protected bool IsBroken()
        {
            return ExecutionState == ExecutionState.viBad;
        }

        /// <summary>
        /// Start a run of this core function
        /// </summary>
        public virtual void StartRun()
        {
            ThrowIfDisposed();
            if (IsRunInProgressAsTopLevel)
            {
                throw new ExecutionException("The VI is already running.");
            }
            if (CurrentSimpleExecutionState.IsReserved())
            {
                throw new ExecutionException("The VI is currently run-reserved for usage as a subVI by some other running VI.");
            }
            if (IsBroken())
            {
                throw new ExecutionException("VI status is bad: ".NotLocalized() + CompiledName);
            }
            // The flag is set only once the start is accepted; a later state change that is not
            // running clears it.
            _startRunInProgress = true;
            DoStartRun();
        }

        /// <inheritdoc/>
        private NativeDataspace AbstractDataspace
        {
            get
            {
                return _abstractDataspace;
            }

            set
            {
                lock (_frontPanelUpdateStatusLock)
                {
                    // Replacing the dataspace disposes the old one, so the caller gives up
                    // ownership of the previous value. Assigning null resets the data-listener
                    // flag.
                    if (_abstractDataspace != null)
                    {
                        UnsubscribeDataspaceDataListenerAddedOrRemoved();
                        _abstractDataspace.Dispose();
                    }
                    _abstractDataspace = value;
                    if (_abstractDataspace != null)
                    {
                        _abstractDataspace.OnlyDataListenerAddedOrRemoved += HandleDataspaceOnlySubscriberAddedOrRemoved;
                    }
                    else
                    {
                        _nativeDataspaceHasAnyDataListeners = false;
                    }
                }
            }
        }

        /// <inheritdoc/>
        public IDataspace Dataspace
        {
            get { return AbstractDataspace; }
            // The cast throws when given an IDataspace that is not a NativeDataspace.
            private set { AbstractDataspace = (NativeDataspace)value; }
        }

        /// <inheritdoc/>
        protected internal override void SetCurrentState(DefaultExecutionState newState, ExecutionStateChangeReason reason)
        {
            ThrowIfDisposed();
            DefaultExecutionState previousState = CurrentState;
            base.SetCurrentState(newState, reason);

            // When the state repeats, base.SetCurrentState does not itself raise a change. The
            // dataspace may still ask for a forced notification, which goes through the full
            // OnExecutionStateChanged path.
            if (Equals(previousState, newState))
            {
                if (AbstractDataspace.ForceNotifyExecutionStateChanged())
                {
                    OnExecutionStateChanged(previousState, newState, reason);
                }
            }

            // Only a real transition into idle counts as stopping. Panels that cannot be reused
            // are dropped here, so the next run creates a fresh panel.
            if ((!Equals(previousState, newState)) && newState.IsIdle())
            {
                OnExecutionStopped();
                if (ActivePanel != null && !ActivePanel.CanBeReusedInDifferentExecutions)
                {
                    ActivePanel = null;
                }
            }
        }

        private void HandleStateChange(DefaultExecutionState oldState, DefaultExecutionState newState)
        {
            if (oldState.IsIdle() && newState.IsRunningButPaused())
            {
                throw new ExecutionException("Unexpected error:  we should not be transitioning directly from Idle to RunningButPaused");
            }

            // Fires only when the reserved flag flips. Other transitions, such as running to
            // paused, leave the reservation hooks alone.
            if (oldState.IsReserved() != newState.IsReserved())
            {
                if (newState.IsReserved())
                {
                    OnBecomeReserved();
                }
                else
                {
                    OnBecomeUnreserved();
                }
            }

            if (!newState.IsRunning())
            {
                _startRunInProgress = false;
            }
        }

        private void HandleDataspaceOnlySubscriberAddedOrRemoved(object sender, NativeDataspace.OnlyDataListenerAddedOrRemovedArgs onlySubscriberAddedOrRemovedArgs)
        {
            // Events from a dataspace that has since been replaced are ignored.
            if (sender != AbstractDataspace)
            {
                return;
            }
            lock (_frontPanelUpdateStatusLock)
            {
                // The flag is true only on FirstListenerAdded. Every other event, including
                // LastListenerRemoved, sets it to false.
                _nativeDataspaceHasAnyDataListeners = (onlySubscriberAddedOrRemovedArgs.SubscriberAddedOrRemoved == ListenerAddedOrRemoved.FirstListenerAdded);
                try
                {
                    RefreshFrontPanelUpdateEnabledStatus();
                }
                catch (ExecutionException)
                {
                    //Throws if we're not currently reserved OR idle...and in that case, we don't care much anyway.
                    if (onlySubscriberAddedOrRemovedArgs.SubscriberAddedOrRemoved == ListenerAddedOrRemoved.LastListenerRemoved)
                    {
                        return;
                    }
                    throw;
                }
            }
        }

        private void RefreshFrontPanelUpdateEnabledStatus()
        {
            if (IsDetached)
            {
                Log.ReportErrorInternal(3979553162u, "We're already detached, why do we still care about refreshing the front panel enabled status?");
                return;
            }

            if (AbstractDataspace == null)
            {
                return;
            }
            Log.Assert(1800183033u, Monitor.IsEntered(_frontPanelUpdateStatusLock), "How did we come to be reevaluate front panel update enabled status without holding the _eventSubscriberListsLock?");

            // Updates stay on while any execution-state listener or any dataspace data listener
            // exists.
            bool someoneCaresAboutFrontPanelUpdatesFromOutsideExecutable = DoesAnyoneCareAboutExecutionUpdates() || _nativeDataspaceHasAnyDataListeners;
            if (!someoneCaresAboutFrontPanelUpdatesFromOutsideExecutable)
            {
                // With no listeners left, an executable that is marked to be purged lets the
                // dataspace close the VI.
                AbstractDataspace.DisableFrontPanelUpdates((_shouldBePurgedWhenWindowClosed ? CloseVIOption.CloseVI : CloseVIOption.DoNotCloseVI));
            }
            else if (CurrentSimpleExecutionState.IsIdle() || CurrentSimpleExecutionState.IsRunningTopLevel() || CurrentState.IsRunningButPaused())
            {
                AbstractDataspace.EnableFrontPanelUpdates(ExecutionStateUpdateOption.None);
            }
            else
            {
                Log.Assert(1925872840u, CurrentSimpleExecutionState.IsReserved(), "How are we not Reserved, or Running?");
                // A reserved executable, running as a subVI, needs the execution state pushed out
                // explicitly.
                AbstractDataspace.EnableFrontPanelUpdates(ExecutionStateUpdateOption.ForceUpdateExecutionState);
            }
        }

        /// <inheritdoc/>
        public void AddExecutionStateUpdateListener()
        {
            ThrowIfDisposed();
            if (IsDetached)
            {
                return;
            }
            lock (_frontPanelUpdateStatusLock)
            {
                // Sampled before the increment, so the refresh runs only on the 0 to 1 transition.
                bool someoneCaresAboutExecutionUpdates = DoesAnyoneCareAboutExecutionUpdates();

                _numExecutionStateUpdatesListener++;

                if (!someoneCaresAboutExecutionUpdates)
                {
                    RefreshFrontPanelUpdateEnabledStatus();
                }
            }
        }

        /// <inheritdoc/>
        public void RemoveExecutionStateUpdateListener()
        {
            // Unlike the add method, this returns silently when disposed, so tear-down paths can
            // call it without checking first.
            if (IsDetached||IsDisposed)
            {
                return;
            }
            lock (_frontPanelUpdateStatusLock)
            {
                // The count can go negative. That is reported but not clamped, and a later add
                // then does not reach 1 as expected.
                _numExecutionStateUpdatesListener--;

                if (_numExecutionStateUpdatesListener < 0)
                {
                    Log.ReportErrorInternal(1231781004u, "Warning:  There are more requests for removing execution state update listeners than requests for adding them.");
                }

                if (!DoesAnyoneCareAboutExecutionUpdates())
                {
                    try
                    {
                        RefreshFrontPanelUpdateEnabledStatus();
                    }
                    catch (ExecutionException)
                    {
                        //Throws if we're not currently reserved OR idle...and in that case, we don't care much anyway.
                    }
                }
            }
        }

        private bool DoesAnyoneCareAboutExecutionUpdates()
        {
            // Taken again even though callers already hold the lock; Monitor is reentrant.
            lock (_frontPanelUpdateStatusLock)
            {
                return _numExecutionStateUpdatesListener > 0;
            }
        }

        /// <inheritdoc/>
        public bool AreExecutionStateUpdatesEnabled()
        {
            ThrowIfDisposed();
            if (AbstractDataspace == null)
            {
                return false;
            }

            return AbstractDataspace.AreFrontPanelUpdatesEnabled();
        }

        /// <inheritdoc/>
        public IEnumerable<CallStackEntry> GetClonePath(QualifiedName targetName)
        {
            ThrowIfDisposed();
            return DoGetClonePath();
        }
        #endregion
        #region INTERNAL METHODS

        #region ABSTRACT EXECUTABLE Members

        /// <summary>
        /// Invoked when the executable becomes reserved.
        /// </summary>
        private void OnBecomeReserved()
        {
            // A process-wide slot. OnBecomeUnreserved clears it only if it still points at this
            // instance.
            ExecutableFunctionHacks.ActiveExecutable = this;
            // Don't fire dataspace change events until the front panel update is enabled.
            var dataspace = AbstractDataspace;
            dataspace.ReadyToFireDataspaceChangedEvents = false;
            // Deferred to the UI queue so the VI starts before dataspace change events resume.
            // Skipped if this instance is no longer valid by then.
            _uiDispatcher.BeginInvoke(AsyncTaskPriority.Normal, IsValid, () =>
            {   //must run in deferred call because VI has to start before front panel starts updating
                dataspace.ReadyToFireDataspaceChangedEvents = true;
            }, MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Invoked when the executable becomes unreserved
        /// </summary>
        private void OnBecomeUnreserved()
        {
            if (ReferenceEquals(ExecutableFunctionHacks.ActiveExecutable, this))
            {
                ExecutableFunctionHacks.ActiveExecutable = null;
            }
            if (AbstractDataspace != null)
            {
                AbstractDataspace.ReadyToFireDataspaceChangedEvents = true;
            }
            bool notificationsNeeded = false;
            lock (_frontPanelUpdateStatusLock)
            {
                // The listener state is sampled under the lock, but the update itself is posted
                // outside it.
                notificationsNeeded |= DoesAnyoneCareAboutExecutionUpdates();
                notificationsNeeded |= _nativeDataspaceHasAnyDataListeners;
            }
            if (notificationsNeeded)
            {
                _uiDispatcher.BeginInvoke(IsValid, () =>
                {
                    using (NativeDataWrapperHelper.AllowCopyOnWrite())
                    {
                        ((IPeriodicUpdateListener)Dataspace).Update(PeriodicUpdateCondition.AfterEveryVIExecution);
                    }
                }, MethodBase.GetCurrentMethod().Name);
            }
        }
        #endregion

        ///<inheritdoc />
        public void Initialize(IDataspace dataspace, string panel)
        {
            ThrowIfDisposed();
            if (IsInitialized)
            {
                // Re-initializing with the same dataspace instance and an equal panel string is
                // only logged. Anything else throws.
                if (ReferenceEquals(dataspace, AbstractDataspace) && panel == _panel)
                {
                    Log.ReportErrorInternal(947968915u, "NativeExecutable {0} is already initialized, why are we re-initializing it with the same arguments again?", CompiledName);
                }
                else
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Trying to re-initialize NativeExecutable {0} with different dataspace or panel arguments.", CompiledName));
                }
            }
            else
            {
                // A dataspace of another type becomes null here. IsInitialized then stays false,
                // and the panel string is still stored.
                AbstractDataspace = dataspace as NativeDataspace;
                if (AbstractDataspace != null)
                {
                    lock (_frontPanelUpdateStatusLock)
                    {
                        RefreshFrontPanelUpdateEnabledStatus();
                    }
                }
                _panel = panel;
            }
        }

        /// <inheritdoc />
        protected override void CheckObjectInvariants()
        {
            Verifier.VerifyValueIsNotNull(_uiDispatcher, nameof(_uiDispatcher));
            Verifier.VerifyValueIsNotNull(_frontPanelUpdateStatusLock, nameof(_frontPanelUpdateStatusLock));
            if (IsInitialized)
            {
                Verifier.VerifyValueIsNotNull(Dataspace, nameof(Dataspace));
                Verifier.VerifyValueIsOfType<NativeDataspace>(Dataspace, nameof(Dataspace));
                Verifier.VerifyValueIsNotNull(AbstractDataspace, nameof(AbstractDataspace));
                Verifier.VerifyValueIsNotNull(_panel, nameof(_panel));
            }
        }

        #region Window events handlers
        private void RegisterEventForRuntimePanelOwner(IRuntimePanelOwner owner)
        {
            if (owner is BaseWindow window)
            {
                // Weak handlers keep the window from holding this executable alive.
                WeakEventManager<BaseWindow, EventArgs>.AddHandler(window, nameof(window.Loaded), HandleWindowShown);
                WeakEventManager<BaseWindow, EventArgs>.AddHandler(window, nameof(window.Closed), HandleWindowClosed);
            }
        }

        private void HandleWindowShown(object sender, EventArgs e)
        {
            PanelOwnershipChanged?.Invoke(this, new PanelOwnershipChangedEventArgs(null, sender as IRuntimePanelOwner));
        }

        private void HandleWindowClosed(object sender, EventArgs e)
        {
            // Ownership is cleared only if the closing window is still the recorded owner. The
            // ownership event is raised in either case.
            if (_runtimePanelOwner != null && _runtimePanelOwner.TryGetTarget(out IRuntimePanelOwner owner) && owner == sender)
            {
                _runtimePanelOwner = null;
            }

            PanelOwnershipChanged?.Invoke(this, new PanelOwnershipChangedEventArgs(sender as IRuntimePanelOwner, null));

            // A hard cast. Only BaseWindow senders are ever registered, in
            // RegisterEventForRuntimePanelOwner.
            BaseWindow window = (BaseWindow)sender;
            WeakEventManager<BaseWindow, EventArgs>.RemoveHandler(window, nameof(window.Loaded), HandleWindowShown);
            WeakEventManager<BaseWindow, EventArgs>.RemoveHandler(window, nameof(window.Closed), HandleWindowClosed);
        }
        #endregion
        #endregion INTERNAL METHODS
    }
}
