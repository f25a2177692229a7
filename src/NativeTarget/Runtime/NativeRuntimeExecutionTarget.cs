using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using NationalInstruments.Compiler;
using NationalInstruments.Composition;
using NationalInstruments.Composition.Hosting;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.SourceModel;

using NationalInstruments.NativeTarget.Runtime.Marshaling;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Represents an execution target where native code executes.
    /// </summary>
    /// <remarks>
    /// The Native backend specific code is provided in derived classes.
    /// </remarks>
    public abstract class NativeRuntimeExecutionTarget : INativeRuntimeExecutionTarget, IRuntimeExecutionTarget, IProvideTargetTypeSerializer, IProvideApplicationReference, ITargetTypeSerializer, IApplicationReferenceProvider
    {
        /// <summary>
        /// Shared by every target instance, so it is keyed by the native context pointer and
        /// guarded by its own static lock rather than by any instance lock.
        /// </summary>
        private readonly static Dictionary<IntPtr, INativeRuntimeExecutionTarget> _targetContextMap = new Dictionary<IntPtr, INativeRuntimeExecutionTarget>();
        private readonly static object _targetContextMapLock = new object();

        /// <summary>
        /// Holds both master and clone executables keyed by id. Every read and write goes through
        /// _executionVIMapLock, and lookups return copies so callers never enumerate the live
        /// dictionary.
        /// </summary>
        private readonly Dictionary<NativeExecutableId, NativeTopLevelPanelExecutable> _executionVIMap = new Dictionary<NativeExecutableId, NativeTopLevelPanelExecutable>();
        private readonly object _executionVIMapLock = new object();
        private readonly ICompositionHost _host;
        private readonly Lazy<NativeMarshal> _targetMarshaler;

        /// <summary>
        /// Constructs a new instance of the <see cref="NativeRuntimeExecutionTarget"/> class.
        /// </summary>
        /// <param name="host">The composition host.</param>
        /// <param name="serializer">The json serializer.</param>
        protected NativeRuntimeExecutionTarget(ICompositionHost host, IJsonTypeSerialization serializer)
        {
            _host = host;

            // The marshaler is built on first use and captures this.LVContext at that moment. If
            // LVContext is set after Marshaler is first read, the marshaler keeps the earlier
            // value.
            _targetMarshaler = new Lazy<NativeMarshal>(() => new NativeMarshal(NativeRuntimeExecutionLibrary.Instance, serializer, this.LVContext));
        }

        /// <summary>
        /// Gets or sets the LVContext value for the execution target.
        /// </summary>
        public NativeLVContext LVContext { get; set; }

        /// <summary>
        /// Gets the native marshaler instance associated with the runtime.
        /// </summary>
        public NativeMarshal Marshaler
        {
            get { return _targetMarshaler.Value; }
        }

        /// <summary>
        /// This event is raised when a new executable is created on the target.
        /// </summary>
        public event EventHandler<ExecutableCreatedEventArgs> ExecutableCreatedEventHandler;

        /// <summary>
        /// Gets the host.
        /// </summary>
        public ICompositionHost Host
        {
            get { return _host; }
        }

        #region IRuntimeExecutionTarget Implementation

        /// <summary>
        /// Uninitializes the native execution target.
        /// </summary>
        public virtual void Uninitialize()
        {
        }

        /// <summary>
        /// Adds an <see cref="NativeTopLevelPanelExecutable"/> to the <see cref="NativeRuntimeExecutionTarget"/>.
        /// </summary>
        /// <param name="execId">The <see cref="NativeExecutableId"/> for the <see cref="NativeTopLevelPanelExecutable"/>.</param>
        /// <param name="executableFunction">The <see cref="NativeTopLevelPanelExecutable"/> to be added.</param>
        /// <returns>The executable previously stored under the id, or null.</returns>
        public NativeTopLevelPanelExecutable AddExecutable(NativeExecutableId execId, NativeTopLevelPanelExecutable executableFunction)
        {
            // Stays null when the id was not present, which lets callers tell a fresh add from a
            // replacement.
            NativeTopLevelPanelExecutable previousValue = null;
            lock (_executionVIMapLock)
            {
                if (_executionVIMap.ContainsKey(execId))
                {
                    previousValue = _executionVIMap[execId];
                }

                // The indexer overwrites without throwing, so adding the same id twice replaces
                // the old executable.
                _executionVIMap[execId] = executableFunction;
            }

            return previousValue;
        }

        /// <summary>
        /// Removes an <see cref="NativeTopLevelPanelExecutable"/> from the <see cref="NativeRuntimeExecutionTarget"/>.
        /// </summary>
        /// <param name="id">The <see cref="NativeExecutableId"/> for the <see cref="NativeTopLevelPanelExecutable"/> to remove.</param>
        public void RemoveExecutable(NativeExecutableId id)
        {
            NativeTopLevelPanelExecutable vi = null;

            lock (_executionVIMapLock)
            {
                _executionVIMap.TryGetValue(id, out vi);

                // A stored null value is treated like a missing key and left in the map.
                if (vi != null)
                {
                    _executionVIMap.Remove(id);
                }
            }
        }

        /// <summary>
        /// Gets all cloned NativeTopLevelPanelExecutable executables that are associated with an master instance of an executable.
        /// </summary>
        /// <param name="executableName">Name of the VI.</param>
        /// <param name="compiledComponentName">Name of the component the VI is defined in.</param>
        /// <returns>An IEnumerable of NativeTopLevelPanelExecutables</returns>
        public IEnumerable<ITopLevelExecutable> GetCloneExecutables(string executableName, string compiledComponentName)
        {
            var masterExecutableId = new NativeExecutableId(executableName, this.LVContext, compiledComponentName);

            lock (_executionVIMapLock)
            {
                // ToList runs the query while the lock is held. Returning the lazy query would let
                // it run after the lock is released, while other threads may be changing the map.
                return _executionVIMap.Where(keyValPair => keyValPair.Key.IsCloneOf(masterExecutableId)).Select(kvp => kvp.Value).ToList();
            }
        }

        /// <summary>
        /// Gets all executables on the target that match the given predicate.
        /// </summary>
        /// <param name="predicate">Predicate to filter the returned Executables.</param>
        /// <returns>An IEnumerable of NativeTopLevelPanelExecutables</returns>
        public IEnumerable<ITopLevelExecutable> FindExecutable(Func<ITopLevelExecutable, bool> predicate)
        {
            lock (_executionVIMapLock)
            {
                // The predicate runs under the lock, so it must not call back into members that
                // take _executionVIMapLock from another thread.
                return _executionVIMap.Values.Where(predicate).ToList();
            }
        }

        /// <summary>
        /// Performs the given action on the execution VI cache <see cref="NativeRuntimeExecutionTarget"/> shared member variable.
        /// This callback should not allow any executables in the _executionVIMap to be AddRef'd.  Doing so prevents us from
        /// completing the cleanup on this target context.
        /// </summary>
        /// <param name="action">The action to take on the _executionVIMap.</param>
        /// <returns>The list of executables filled in by the action.</returns>
        public IEnumerable<NativeTopLevelPanelExecutable> PerformActionOnExecutableMap(ExecutionVIMapDisposer action)
        {
            var outExecutableList = new List<NativeTopLevelPanelExecutable>();

            lock (_executionVIMapLock)
            {
                // The action gets the live map while the lock is held. Anything it does to the map
                // or to the executables happens inside that lock.
                action(_executionVIMap, outExecutableList);
            }

            return outExecutableList;
        }

        [Obsolete("Use TryGetOrCreateNativeExecutableSynchronous or TryGetNativeExecutable instead.")]
        public NativeTopLevelPanelExecutable DeprecatedGetNativeExecutable(NativeExecutableId nativeExecutableId)
        {
            NativeTopLevelPanelExecutable vi;
            lock (_executionVIMapLock)
            {
                _executionVIMap.TryGetValue(nativeExecutableId, out vi);
            }

            return vi;
        }

        [Obsolete("Use TryGetOrCreateNativeExecutableSynchronous instead.")]
        public NativeTopLevelPanelExecutable GetOrCreateNativeExecutable(MarshallableExecutableId marshallableExecutableId)
        {
            return TryGetOrCreateNativeExecutableSynchronous(marshallableExecutableId);
        }

        [Obsolete("Use TryGetOrCreateNativeExecutableSynchronous instead.")]
        public NativeTopLevelPanelExecutable GetOrCreateNativeExecutable(NativeExecutableId nativeExecutableId)
        {
            return TryGetOrCreateNativeExecutableSynchronous(nativeExecutableId);
        }

        public NativeTopLevelPanelExecutable TryGetOrCreateNativeExecutableSynchronous(MarshallableExecutableId marshallableExecutableId)
        {
            return TryGetOrCreateNativeExecutableSynchronous(marshallableExecutableId.ToManagedRuntimeId());
        }

        public NativeTopLevelPanelExecutable TryGetOrCreateNativeExecutableSynchronous(NativeExecutableId nativeExecutableId)
        {
            NativeTopLevelPanelExecutable vi = TryGetNativeExecutable(nativeExecutableId);

            // Only clone ids are created on demand. A missing master or non-clone id yields null.
            if (vi == null && nativeExecutableId.IsClone)
            {
                // The master id is rebuilt from name, component and this target's LVContext, so a
                // clone is only ever derived from a master on the same context.
                var masterRuntimeIdentity = new NativeExecutableId(nativeExecutableId.Name, this.LVContext, nativeExecutableId.CompiledComponentName);
                var masterExecutable = TryGetNativeExecutable(masterRuntimeIdentity);

                if (masterExecutable != null && masterExecutable is LocalNativeRuntimeExecutableFunction)
                {
                    var task = CreateCloneExecutableAsync(masterExecutable, nativeExecutableId.CloneNumber);

                    // On the UI thread the clone is scheduled elsewhere and is usually not
                    // finished yet, so null is returned instead of blocking. Waiting here could
                    // deadlock if the scheduled work needs the UI thread.
                    if (task.IsCompleted)
                    {
                        vi = task.Result;
                    }
                }
            }

            return vi;
        }

        /// <summary>
        /// Gets the NativeTopLevelPanelExecutable object associated with the specified id.  
        /// If we don't know about the executable, attempt to create it if it's a clone instance.
        /// Throws if the executable could not be obtained synchronously.
        /// </summary>
        /// <param name="nativeExecutableId">The runtime identity of the executable we want.</param>
        public NativeTopLevelPanelExecutable GetOrCreateNativeExecutableSynchronous(NativeExecutableId nativeExecutableId)
        {
            NativeTopLevelPanelExecutable vi = TryGetOrCreateNativeExecutableSynchronous(nativeExecutableId);
            if (vi == null)
            {
                throw new InvalidOperationException("Could not get or create native executable synchronously.");
            }

            return vi;
        }

        /// <summary>
        /// Gets the NativeTopLevelPanelExecutable object associated with the specified id.  If we don't know about the
        /// executable, attempt to create it if it's a clone instance.
        /// </summary>
        /// <param name="nativeExecutableId">The runtime identity of the executable we want.</param>
        public Task<NativeTopLevelPanelExecutable> GetOrCreateNativeExecutableAsync(NativeExecutableId nativeExecutableId)
        {
            NativeTopLevelPanelExecutable vi = TryGetNativeExecutable(nativeExecutableId);

            // Same lookup as the synchronous path, but the caller gets the pending clone task
            // instead of null when creation is scheduled.
            if (vi == null && nativeExecutableId.IsClone)
            {
                var masterRuntimeIdentity = new NativeExecutableId(nativeExecutableId.Name, this.LVContext, nativeExecutableId.CompiledComponentName);
                var masterExecutable = TryGetNativeExecutable(masterRuntimeIdentity);

                if (masterExecutable != null && masterExecutable is LocalNativeRuntimeExecutableFunction)
                {
                    return CreateCloneExecutableAsync(masterExecutable, nativeExecutableId.CloneNumber);
                }
            }

            // Wraps an existing executable, or null, in an already completed task.
            return Task.FromResult(vi);
        }

        /// <summary>
        /// Gets the NativeTopLevelPanelExecutable object associated with the specified id.
        /// </summary>
        /// <param name="nativeExecutableId">The runtime identity of the executable we want.</param>
        public NativeTopLevelPanelExecutable TryGetNativeExecutable(NativeExecutableId nativeExecutableId)
        {
            NativeTopLevelPanelExecutable vi;
            lock (_executionVIMapLock)
            {
                _executionVIMap.TryGetValue(nativeExecutableId, out vi);
            }

            return vi;
        }

        /// <summary>
        /// Adds a target to the target context map.
        /// </summary>
        /// <param name="context">The native context.</param>
        /// <param name="target">The target associated with the context.</param>
        public static void AddToTargetContextMap(IntPtr context, INativeRuntimeExecutionTarget target)
        {
            lock (_targetContextMapLock)
            {
                // Re-adding a context replaces its target without throwing.
                _targetContextMap[context] = target;
            }
        }

        /// <summary>
        /// Removes a target from the target context map.
        /// </summary>
        /// <param name="context">The native context.</param>
        public static void RemoveFromTargetContextMap(IntPtr context)
        {
            lock (_targetContextMapLock)
            {
                _targetContextMap.Remove(context);
            }
        }

        /// <summary>
        /// Gets the target from the target context.
        /// </summary>
        public static INativeRuntimeExecutionTarget GetTargetFromContext(IntPtr context)
        {
            INativeRuntimeExecutionTarget target;
            lock (_targetContextMapLock)
            {
                _targetContextMap.TryGetValue(context, out target);
            }

            return target;
        }

        /// <summary>
        /// Uninitializes all managed targets.  This should only be called when closing the environment.
        /// </summary>
        public static void UninitializeAllTargets()
        {
            lock (_targetContextMapLock)
            {
                // The snapshot lets Uninitialize add or remove map entries during the loop without
                // breaking enumeration. Because the lock is held, those map changes only work from
                // this same thread, since C# locks are reentrant.
                foreach (var target in _targetContextMap.Values.ToList())
                {
                    ((NativeRuntimeExecutionTarget)target).Uninitialize();
                }
            }
        }

        /// <summary>
        /// Creates a clone of a master native executable. When called on the UI thread the creation is scheduled
        /// on a high priority task scheduler, otherwise it runs on the current thread.
        /// </summary>
        /// <param name="masterExecutable">The native master proxy from which the clone will be created.</param>
        /// <param name="cloneNumber">The clone number.</param>
        /// <param name="cloneVIReference">The VI reference for the clone</param>
        /// <returns>The clone executable</returns>
        private Task<NativeTopLevelPanelExecutable> CreateCloneExecutableAsync(NativeTopLevelPanelExecutable masterExecutable, int cloneNumber, VIReference cloneVIReference = default(VIReference))
        {
            // The decision follows the caller's thread. UI callers get scheduled work, and all
            // others create the clone inline and get a completed task.
            if (PlatformDispatcher.UIDispatcher.CheckAccess())
            {
                return ScheduleCreateCloneExecutableAsync(masterExecutable, cloneNumber, cloneVIReference);
            }

            return Task.FromResult(this.CreateCloneExecutableCore(masterExecutable, cloneNumber, cloneVIReference));
        }

        /// <summary>
        /// Performs the core clone operation.
        /// </summary>
        /// <param name="masterExecutable">The master executable that will be cloned.</param>
        /// <param name="cloneNumber">The new clone number.</param>
        /// <param name="cloneVIReference">The VI reference for the clone</param>
        /// <returns>The clone executable</returns>
        private NativeTopLevelPanelExecutable CreateCloneExecutableCore(NativeTopLevelPanelExecutable masterExecutable, int cloneNumber, VIReference cloneVIReference)
        {
            NativeTopLevelPanelExecutable cloneExecutable = null;

            if (masterExecutable is LocalNativeRuntimeExecutableFunction)
            {
                // The clone id uses the master's compiled name and component plus the clone
                // number. It must match the id callers look up, or the clone would be created
                // again on every request.
                var cloneId = new NativeExecutableId(masterExecutable.CompiledName, cloneNumber, this.LVContext, masterExecutable.CompiledComponentName);

                var cloneVIRef = cloneVIReference;
                // A default reference means none was supplied, so the library is asked for the
                // native clone.
                if (cloneVIRef == default(VIReference))
                {
                    cloneVIRef = NativeRuntimeExecutionLibrary.Instance.GetVIReference(masterExecutable.RuntimeName, cloneNumber, this.LVContext);
                }

                // If the library has no clone for this number, nothing is created and null is
                // returned.
                if (cloneVIRef != default(VIReference))
                {
                    cloneExecutable = (masterExecutable as LocalNativeRuntimeExecutableFunction).CloneNativeExecutable(cloneId, cloneVIRef);
                    // The state is set before the clone is published in the map, so others never
                    // see a clone whose state differs from the native one.
                    SetCurrentState(cloneExecutable, cloneVIRef);

                    // Two threads can build the same clone at once. Only the first is stored, and
                    // the loser gets the stored instance back through ref. The created event fires
                    // only for the stored one, so it is raised once per clone.
                    if (AddCloneExecutable(cloneId, ref cloneExecutable))
                    {
                        ExecutableCreatedEventHandler?.Invoke(this, new ExecutableCreatedEventArgs(cloneExecutable, true));
                    }
                }
            }

            return cloneExecutable;
        }

        /// <summary>
        /// Sets the current state of the clone executable being created. Because reentrant cloning can trigger events, we must ensure that the
        /// our actual current state matches up with what LabVIEW gives us.
        /// </summary>
        /// <param name="cloneExecutable">The NativeTopLevelPanelExecutable object that represents the executable clone.</param>
        /// <param name="viRef">Reference to the native clone.</param>
        private static void SetCurrentState(NativeTopLevelPanelExecutable cloneExecutable, VIReference viRef)
        {
            // Get our initial current state.
            DefaultExecutionState currentExecState = NativeRuntimeExecutionLibrary.Instance.GetExecutionState(viRef).ToDefaultExecutionState();

            // Reserved-but-idle states are copied directly. Any other state that is not running
            // leaves the clone's state untouched.
            if (currentExecState.IsReservedButNotRunning())
            {
                // It has just been reserved and isn't running.
                cloneExecutable.SetCurrentState(currentExecState, ExecutionStateChangeReason.Unspecified);
            }
            else if (currentExecState.IsRunning())
            {
                // A running clone is first moved to Reserved, so it passes through the same state
                // order as a clone that starts normally.
                cloneExecutable.SetCurrentState(DefaultExecutionState.Reserved, ExecutionStateChangeReason.Unspecified);

                if (currentExecState.IsRunningAndNotPaused())
                {
                    // This is when the clone is created and already running
                    cloneExecutable.SetCurrentState(currentExecState, ExecutionStateChangeReason.Unspecified);
                }
                else if (currentExecState.IsRunningButPaused())
                {
                    // This is when the clone is reentrantly created in a paused state and it is running
                    cloneExecutable.SetCurrentState(DefaultExecutionState.Running, ExecutionStateChangeReason.Unspecified);
                    // A paused clone goes Reserved, then Running, then paused. The pause is
                    // reported as a breakpoint change so listeners treat it like a breakpoint hit.
                    cloneExecutable.SetCurrentState(currentExecState, ExecutionStateChangeReason.VIBreakpointChanged);
                }
            }
        }

        /// <summary>
        /// Schedules the creation of a clone executable on a high priority task scheduler.
        /// </summary>
        /// <param name="masterExecutable">The master executable that we are cloning.</param>
        /// <param name="cloneNumber">The new clone identity.</param>
        /// <param name="cloneVIReference">The VI reference for the clone</param>
        private Task<NativeTopLevelPanelExecutable> ScheduleCreateCloneExecutableAsync(NativeTopLevelPanelExecutable masterExecutable, int cloneNumber, VIReference cloneVIReference)
        {
            // Runs on a high priority scheduler so clone creation requested from the UI thread
            // does not wait behind ordinary background work.
            PrioritizedTaskScheduler taskScheduler = PrioritizedTaskSchedulerManager.ActiveManager.GetTaskScheduler(AsyncTaskPriority.High, "ScheduleCreateCloneExecutableAsync");
            return Task.Factory.StartNew(
                () => CreateCloneExecutableCore(masterExecutable, cloneNumber, cloneVIReference),
                CancellationToken.None,
                TaskCreationOptions.None,
                taskScheduler);
        }

        /// <summary>
        /// Adds an NativeTopLevelPanelExecutable to the <see cref="NativeRuntimeExecutionTarget"/> only if it does not already exist.
        /// Return true if an add occurs, otherwise return false. If it false the nativeTopLevelPanel has been updated with the found
        /// NativeTopLevelPanelExecutable that is already in the ExecutableMap.
        /// </summary>
        /// <param name="execId">The <see cref="NativeExecutableId"/> for the <see cref="NativeTopLevelPanelExecutable"/>.</param>
        /// <param name="executableFunction">The <see cref="NativeTopLevelPanelExecutable"/> to add; receives the existing one if already present.</param>
        /// <returns>True if the add occurs, false if the <see cref="NativeTopLevelPanelExecutable"/> already exists.</returns>
        private bool AddCloneExecutable(NativeExecutableId execId, ref NativeTopLevelPanelExecutable executableFunction)
        {
            lock (_executionVIMapLock)
            {
                // Checking and inserting under one lock keeps concurrent clone creation from
                // storing two executables under one id.
                if (!_executionVIMap.ContainsKey(execId))
                {
                    _executionVIMap[execId] = executableFunction;
                    return true;
                }
                else
                {
                    executableFunction = _executionVIMap[execId];
                    return false;
                }
            }
        }

        #endregion

        #region ITargetTypeSerializer Implementation

        /// <summary>
        /// Creates a native runtime type string from a given <see cref="NIType"/>.
        /// </summary>
        /// <returns>
        /// Returns null to disable native runtime type string serialization.
        /// </returns>
        public string CreateRuntimeTypeString(NIType type, string topLevelTypeName)
        {
            return null;
        }

        /// <summary>
        /// Creates a native runtime value string from a given <see cref="Object"/>.
        /// </summary>
        /// <returns>
        /// Returns null to disable native runtime value string serialization.
        /// </returns>
        public string CreateRuntimeValueString(NIType type, object value)
        {
            return null;
        }

        /// <summary>
        /// Reserializes a flattened data and type buffer into a <see cref="Object"/>.
        /// </summary>
        /// <returns>
        /// Returns the reserialized <see cref="Object"/>.
        /// </returns>
        public object UnflattenToManagedData(string flattenedType, string flattenedValue)
        {
            // A new marshaler is built on each call instead of using Marshaler, so it uses the
            // current LVContext and serializer.
            var marshaler = new NativeMarshal(NativeRuntimeExecutionLibrary.Instance, Host.GetSharedExportedValue<IJsonTypeSerialization>(), this.LVContext);

            // Both arguments are expected as Base64. Malformed input throws FormatException before
            // any native memory is allocated.
            byte[] flattenedData = Convert.FromBase64String(flattenedValue);

            using (NativeDataType nativeDataType = NativeRuntimeExecutionLibrary.Instance.UnflattenNativeDataType(LVContext, Convert.FromBase64String(flattenedType)))
            {
                // The data buffer allocates the native buffer, unflattens into it and frees it.
                using (NativeDataBuffer nativeDataBuffer = NativeDataBuffer.CreateNativeDataBuffer(flattenedData, nativeDataType, marshaler))
                {
                    // The managed value is read before the buffer and type are disposed, so it
                    // must not depend on either of them afterwards.
                    return nativeDataBuffer.GetManagedValue();
                }
            }
        }

        /// <summary>
        /// This native runtime implements an <see cref="ITargetTypeSerializer"/> with LV as the native host.
        /// </summary>
        public ITargetTypeSerializer TargetTypeSerializer
        {
            get { return this; }
        }

        #endregion ITargetTypeSerializer Implementation

        #region IProvideApplicationReference Implementation

        /// <summary>
        /// This native runtime implements an <see cref="IProvideApplicationReference"/> with LV as the native host.
        /// </summary>
        public IApplicationReferenceProvider ApplicationReferenceProvider
        {
            get { return this; }
        }

        /// <summary>
        /// Returns the application reference for this native runtime target.
        /// </summary>
        public ApplicationReference ApplicationReference
        {
            get
            {
                // Asks the native library on each read for the reference that matches the current
                // LVContext. The value is not cached.
                return NativeRuntimeExecutionLibrary.Instance.GetApplicationReferenceFromContext(this.LVContext);
            }
        }

        #endregion IProvideApplicationReference Implementation
    }
}
