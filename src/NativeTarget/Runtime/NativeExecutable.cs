using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.Restricted.NativeTarget.Runtime.EventTracing;
using System;
using System.ComponentModel;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// AbstractExecutableFunction implements INotifyPropertyChanged since we are running in an operative
    /// environment, but it is very light weight. This class may be changed to have a different mechanism
    /// for notifying other interested components of changes.
    ///
    /// This class is also a work around (in conjunction with AbstractRuntimeExecutionTarget) to using .NET
    /// events for change notifications across the ExecutionTarget semi-barrier.
    /// </summary>
    public abstract class NativeExecutable : IExecutable, INotifyPropertyChanged
    {
        /// <summary>
        /// The target instance that this AbstractExecutableFunction belongs to.
        /// </summary>
        private readonly INativeRuntimeExecutionTarget _target;

        /// <summary>
        /// Holds the UI Dispatcher for the application.
        /// </summary>
        private readonly PlatformDispatcher _uiDispatcher;

        /// <summary>
        /// The old style of .NET events. The intent of this class is to replace these events
        /// with the NotifyingSimpleEventManager over time.
        /// </summary>
        private PropertyChangedEventHandler _propertyChangedEventSubscriberList;

        /// <summary>
        /// Keeps track of the edit time name for this function.
        /// </summary>
        private readonly string _editTimeName;

        /// <summary>
        /// Keeps track of the runtime name for this function.
        /// </summary>
        private readonly string _runtimeName;

        /// <summary>
        /// Is true when this NativeExecutable has been detached from its target. When in this state, a NativeExecutable should do little/nothing.
        /// </summary>
        private bool _isDetached;

        /// <summary>
        /// Gets a value indicating whether this executable matches its unmodified source.
        /// </summary>
        public abstract bool MatchesUnmodifiedSource { get; }

        /// <summary>
        /// Locks access to _eventSubscriberListsLock and other shared state.
        /// </summary>
        private readonly object _eventSubscriberListsLock = new object();

        /// <summary>
        /// The current state.
        /// </summary>
        private DefaultExecutionState _currentState = DefaultExecutionState.Idle;

        #region Life cycle, Dispose pattern, factory and types initialization

        /// <summary>
        /// Initializes a new instance of the AbstractExecutableFunction class.
        /// </summary>
        /// <param name="editTimeName">The edit time name of the function, such as "Setpoints.Read Setpoints".</param>
        /// <param name="runtimeName">The runtime name of the function, such as "My Function".</param>
        /// <param name="target">The function target</param>
        /// <param name="uiDispatcher">Contains the PlatformDispatcher.</param>
        protected NativeExecutable(string editTimeName, string runtimeName, INativeRuntimeExecutionTarget target, PlatformDispatcher uiDispatcher)
        {
            // Both names must be non-empty and the target and dispatcher non-null; later members
            // rely on these without checking again.
            Verifier.VerifyArgumentIsNotNullOrEmpty(editTimeName, "editTimeName");
            Verifier.VerifyArgumentIsNotNullOrEmpty(runtimeName, "runtimeName");
            Verifier.VerifyArgumentIsNotNull(target, "target");
            Verifier.VerifyArgumentIsNotNull(uiDispatcher, "uiDispatcher");

            _editTimeName = editTimeName;
            _runtimeName = runtimeName;
            _uiDispatcher = uiDispatcher;

            _target = target;

            CreatedDate = DateTime.Now;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NativeExecutable" /> class.
        /// </summary>
        /// <param name="abstractExecutableFunction">The abstract executable function.</param>
        protected NativeExecutable(NativeExecutable abstractExecutableFunction)
        {
            // The copy shares the target and dispatcher and keeps the source's creation time, but
            // starts Idle, attached, not disposed and with no subscribers.
            _target = abstractExecutableFunction._target;
            CreatedDate = abstractExecutableFunction.CreatedDate;
            _uiDispatcher = abstractExecutableFunction._uiDispatcher;
            _editTimeName = abstractExecutableFunction._editTimeName;
            _runtimeName = abstractExecutableFunction._runtimeName;
        }

        /// <summary>
        /// Gets CompiledName.
        /// </summary>
        public string CompiledName
        {
            get
            {
                ThrowIfDisposed();
                return _editTimeName;
            }
        }

        /// <summary>
        /// Gets CompiledComponentName.
        /// </summary>
        public string CompiledComponentName
        {
            get
            {
                ThrowIfDisposed();
                return RuntimeNameHelper.GetComponentNameFromRuntimeString(RuntimeName);
            }
        }

        /// <summary>
        /// Gets RuntimeName.
        /// </summary>
        public string RuntimeName
        {
            get
            {
                ThrowIfDisposed();
                return _runtimeName;
            }
        }

        /// <summary>
        /// IsValid determines whether or not the current executable is valid.
        /// </summary>
        /// <returns>True if valid.</returns>
        protected bool IsValid()
        {
            return !IsDisposed;
        }

        /// <summary>
        /// Deterministic disposal of managed and unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            // This event is placed intentionally prior to disposition of this object
            // in order to avoid a deadlock.
            NativeTargetRuntimeEventSource.Log.NativeExecutableDispose(this);

            DisposeCore();
            // The flag is set only after DisposeCore succeeds, so if DisposeCore throws a later
            // Dispose retries it.
            IsDisposed = true;
        }

        /// <summary>
        /// For use by inherited classes with additional members from inheritors.
        /// Base class dispose is called when the base class dispose operation is otherwise complete.
        /// </summary>
        protected virtual void DisposeCore()
        {
        }
        #endregion

        #region IndissolubleExecutableInterceptor support

        /// <summary>
        /// Gets a value indicating whether this instance has been detached from its target or not.
        /// </summary>
        /// <value><c>true</c> if this instance is detached; otherwise, <c>false</c>.</value>
        protected bool IsDetached
        {
            get { return _isDetached; }
        }

        /// <summary>
        /// Sets this instance as detached. The instance should do nothing after being detached from the target.
        /// Note: only the target may detach the instance from itself.
        /// </summary>
        protected virtual void SetDetached()
        {
            _isDetached = true;
        }

        #endregion

        #region Child class-control of executable state changes

        /// <summary>
        /// Called just before the current state changes.
        /// </summary>
        /// <param name="oldState">The old state of the abstract executable function.</param>
        /// <param name="newState">The new state of the abstract executable function.</param>
        /// <param name="reason">The reason that the state changed.</param>
        private void OnExecutionStateChanging(DefaultExecutionState oldState, DefaultExecutionState newState, ExecutionStateChangeReason reason)
        {
            // Listeners are skipped when both states report the same simple state, even though the
            // underlying states differ.
            if (!EasySimpleExecutionStateEquality.ReportsSameExecutionState(oldState, newState))
            {
                CurrentStateChangedEventArgs<ISimpleExecutionState> eventArgs = new CurrentStateChangedEventArgs<ISimpleExecutionState>(ExecutionTarget, this, oldState, newState);
                CurrentSimpleExecutionStateChanging?.Invoke(this, eventArgs);
            }
        }

        /// <summary>
        /// Raises the state changed event
        /// </summary>
        /// <param name="oldState">The old state of the abstract executable function.</param>
        /// <param name="newState">The new state of the abstract executable function.</param>
        /// <param name="reason">The reason that the state changed.</param>
        protected virtual void OnExecutionStateChanged(DefaultExecutionState oldState, DefaultExecutionState newState, ExecutionStateChangeReason reason)
        {
            if (!EasySimpleExecutionStateEquality.ReportsSameExecutionState(oldState, newState))
            {
                CurrentStateChangedEventArgs<ISimpleExecutionState> eventArgs = new CurrentStateChangedEventArgs<ISimpleExecutionState>(ExecutionTarget, this, oldState, newState);
                CurrentSimpleExecutionStateChanged?.Invoke(this, eventArgs);
                // Property-changed is raised only together with the changed event, never for a
                // state that reports the same simple state.
                OnPropertyChanged("CurrentSimpleExecutionState");
            }
        }

        /// <summary>
        /// Sends the storage change notification on the UI thread.
        /// </summary>
        /// <param name="propertyName">The property change notification.</param>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handlerCopy;

            lock (_eventSubscriberListsLock)
            {
                // The delegate is copied under the lock so subscriptions added or removed
                // concurrently do not affect this notification.
                handlerCopy = _propertyChangedEventSubscriberList;
            }

            if (null != handlerCopy)
            {
                // Delivery is asynchronous on the UI thread and gated by IsValid, so a
                // notification queued before disposal may be dropped.
                _uiDispatcher.BeginInvoke(
                IsValid,
                (Action)(() =>
                {
                    handlerCopy(this, new PropertyChangedEventArgs(propertyName));
                }),
                "OnPropertyChanged");
            }
        }
        #endregion

        #region Implementation of IExecutable

        /// <summary>
        /// Implements the required interface method to fire error notifications.
        /// </summary>
        public event EventHandler<ErrorReportedEventArgs> ErrorReported;

        /// <summary>
        /// <para>
        /// Indicates an error has occurred and error information about the error.
        /// </para>
        /// </summary>
        public virtual void OnExecutionError(ErrorReportedEventArgs args)
        {
            ErrorReported?.Invoke(this, args);
        }
        #endregion

        #region IExecutable implementation

        /// <summary>
        /// <para>Gets an object representing the execution target that the executable has been assigned to.</para>
        /// </summary>
        public IExecutionTarget ExecutionTarget
        {
            get
            {
                // The cast yields null if the target does not also implement IExecutionTarget.
                return this._target as IExecutionTarget;
            }
        }

        /// <summary>
        /// <para>Gets an object representing the execution target that the executable has been assigned to.</para>
        /// </summary>
        public IRuntimeExecutionTarget RuntimeExecutionTarget => NativeRuntimeExecutionTarget;

        /// <summary>
        /// <para>Gets an object representing the execution target that the executable has been assigned to.</para>
        /// </summary>
        public INativeRuntimeExecutionTarget NativeRuntimeExecutionTarget => this._target;

        /// <summary>
        /// <para>Gets the date that this object was created.</para>
        /// <para>For information on how to convert this date to Coordinated Universal Time (UTC) format, refer to the CreatedDate property of the <see cref="IExecutable" /> interface.</para>
        /// </summary>
        public DateTime CreatedDate { get; private set; }

        /// <summary>
        /// Gets the UI-level Current State enum value - convenient for binding to.
        /// </summary>
        public ISimpleExecutionState CurrentSimpleExecutionState => _currentState;

        /// <summary>
        /// Returns the overall execution state of the executable.
        /// This property has the same value as the CurrentSimpleExecutionState property value
        /// </summary>
        public DefaultExecutionState CurrentState
        {
            get
            {
                return _currentState;
            }
        }

        /// <summary>
        /// Sets the current state.
        /// </summary>
        /// <param name="newState">The new state.</param>
        /// <param name="reason">The reason.</param>
        protected internal virtual void SetCurrentState(DefaultExecutionState newState, ExecutionStateChangeReason reason)
        {
            // A disposed object only reports an error here; the state change still proceeds.
            ThrowIfDisposed();
            var oldState = _currentState;

            // Setting the current state again is a no-op: no trace and no events.
            if (object.Equals(oldState, newState))
            {
                return;
            }

            // CompiledName also checks disposal, so on a disposed object the error is reported a
            // second time.
            NativeTargetRuntimeEventSource.Log.NativeExecutableSetCurrentState(CompiledName, oldState, newState, reason);

            // Order matters: Changing listeners see the old state still stored, Changed listeners
            // see the new one.
            OnExecutionStateChanging(oldState, newState, reason);
            _currentState = newState;
            OnExecutionStateChanged(oldState, _currentState, reason);
        }

        /// <summary>
        /// Gets value indication if the IExecutable has been initialized. Default (e.g., new object not yet initialized) value is false.
        /// </summary>
        public virtual bool IsInitialized => _target != null;

        /// <summary>
        /// Gets or sets a value indicating whether isDisposed.  (Default: false)
        /// </summary>
        protected bool IsDisposed { get; private set; }

        /// <summary>
        /// <para>
        /// Notifies clients of changes to the execution's current simple execution state. Note that clients should never
        /// modify the provided event args instance.
        /// </para>
        /// </summary>
        public event EventHandler<CurrentStateChangedEventArgs<ISimpleExecutionState>> CurrentSimpleExecutionStateChanged;

        /// <summary>
        /// <para>
        ///  Notifies interested parties when the execution's current simple execution state is about to change. Note that clients should never
        ///  modify the provided event args instance.
        /// </para>
        /// </summary>
        public event EventHandler<CurrentStateChangedEventArgs<ISimpleExecutionState>> CurrentSimpleExecutionStateChanging;

        /// <summary>
        /// Implements the required interface method to register for change notifications
        /// in order to implement databinding.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Adding a handler after disposal reports an error but still adds it; removal is
                // always allowed.
                ThrowIfDisposed();
                lock (_eventSubscriberListsLock)
                {
                    _propertyChangedEventSubscriberList += value;
                }
            }

            remove
            {
                lock (_eventSubscriberListsLock)
                {
                    _propertyChangedEventSubscriberList -= value;
                }
            }
        }
        #endregion

        /// <summary>
        /// Throws if disposed.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (IsDisposed)
            {
                // This only logs; it does not throw, so callers keep running after the report.
                Log.ReportError(
                    2765266196u,
                    string.Format("Trying to access an already disposed {0} \"{1}\".", "NativeExecutable", _editTimeName));
            }
        }

        /// <summary>
        /// Used for testing - see how we can verify our class invariants at
        /// specific points in our code.
        /// </summary>
        /// <remarks>
        /// Call the specific invariants code in this method only if you
        /// can't automate the tests making it impossible to call the invariants directly.
        /// </remarks>
        protected virtual void CheckObjectInvariants()
        {
            Verifier.VerifyValueIsNotNull(_uiDispatcher, "_uiDispatcher");
            Verifier.VerifyValueIsNotNull(_currentState, "_currentState");
            Verifier.VerifyValueIsNotNull(_eventSubscriberListsLock, "_eventSubscriberListsLock");
        }
    }
}
