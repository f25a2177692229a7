using Microsoft.Win32.SafeHandles;
using NationalInstruments.DataValues;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.NativeTarget.Runtime.Marshaling;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using NationalInstruments.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Represents executables that are invoked in a method similar to how LabVIEW VIs have "Run" called.
    /// This is in contrast to LabVIEW classes, where the method is more similar to a C# invocation, and returns a return
    /// value.
    /// </summary>
    public class LocalNativeRuntimeExecutableFunction : NativeTopLevelPanelExecutable, IDotNetExecutionSupport
    {
        /// <summary>
        /// Gets, while in the execution context, the wrapper that allows native LabVIEW code to reference the runtime.
        /// </summary>
        public VIReference VIReference
        {
            get;
            private set;
        }
        /// <summary>
        /// Table for keeping track of registered events.  The key is the eventIndex which is derived from the EventType
        /// and InstanceId.  See EventInteropUtilities.CreateEventIndex().  The value is another dictionary that keeps track of the
        /// oracles registered for this event.  The value is dictionary from OracleId to EventOccurenceId.
        /// The eventOccurenceId of zero indicates that the event has been registered for, but there are no occurrences of
        /// the event, and NatI_EventOccurence is sent for this oracle.   Valid event occurrences are always greater than zero.
        /// </summary>
        private readonly Dictionary<Tuple<uint, uint>, RegisteredEventInfo> _eventRegistrationMap = new Dictionary<Tuple<uint, uint>, RegisteredEventInfo>();

        /// <summary>
        /// Table for tracking the event memory that will need to be retired when the OccurrenceComplete callback is received.
        /// </summary>
        private readonly Dictionary<IntPtr, OccurredEventInfo> _occurredEventData = new Dictionary<IntPtr, OccurredEventInfo>();

        /// <summary>
        /// Stores the occurrence complete callback.
        /// </summary>
        private EventCompleteCallback _eventComplete;

        /// <summary>
        /// Creates the executable for the given VI reference.
        /// </summary>
        public LocalNativeRuntimeExecutableFunction(VIReference viReference, string editTimeName, string runtimeName, INativeRuntimeExecutionTarget target, PlatformDispatcher uiDispatcher, NativeDataspace abstractDataspace, string panel)
            : base(editTimeName, runtimeName, target, uiDispatcher, abstractDataspace, panel)
        {
            Init(viReference);
        }

        /// <summary>
        /// Used when deriving this class
        /// </summary> 
        /// <param name="abstractExecutableFunction">The Native Executable to clone</param>
        /// <param name="abstractDataspace">The Workspace that the cloned Executable will direct it's work to</param>
        /// /// <param name="cloneReference">The clone managed refnum</param>
        protected LocalNativeRuntimeExecutableFunction(
            NativeTopLevelPanelExecutable abstractExecutableFunction,
            NativeDataspace abstractDataspace,
            VIReference cloneReference)
            : base(abstractExecutableFunction, abstractDataspace) 
        {
            Init(cloneReference);
        }

        private void Init(VIReference viReference)
        {
            VIReference = viReference;
            // A single delegate instance is kept in a field, so native code holds a reference to
            // an object that stays alive as long as this executable.
            _eventComplete = HandleEventComplete;
        }

        protected internal void ClearVIReference()
        {
            // A zero reference marks the executable as detached. Later native calls receive 0 as
            // the VI reference.
            VIReference = VIReference.Null;
        }

        public override bool MatchesUnmodifiedSource
        {
            get { return true; }
        }

        protected override ExecutionState ExecutionState
        {
            get { return NativeRuntimeExecutionLibrary.Instance.GetExecutionStateFromUIThread(VIReference); }
        }

        /// <summary>
        /// Registers a DotNet object and returns a reference 
        /// </summary>
        /// <param name="toRegister"></param>
        /// <returns></returns>
        public DotNetReference RegisterDotNetObject(object toRegister)
        {
            return (DotNetReference)NativeRuntimeExecutionLibrary.Instance.GetCookieForDotNetObject(LVContext, toRegister);
        }

        /// <summary>
        /// Unflattens a flattened type and value string to an  .Net object
        /// </summary>
        /// <param name="flattenedType"></param>
        /// <param name="flattenedValue"></param>
        /// <returns></returns>
        public object UnflattenToManagedData(string flattenedType, string flattenedValue)
        {
            return ((IProvideTargetTypeSerializer)RuntimeExecutionTarget).TargetTypeSerializer.UnflattenToManagedData(flattenedType, flattenedValue);
        }

        public object UnflattenToManagedData(string type, IntPtr buffer)
        {
            var marshaler = new NativeMarshal(NativeRuntimeExecutionLibrary.Instance, Host.GetSharedExportedValue<IJsonTypeSerialization>(), LVContext);
            using (var nativeType = NativeRuntimeExecutionLibrary.Instance.UnflattenNativeDataType(LVContext, Convert.FromBase64String(type)))
            {
                return marshaler.Read(buffer, nativeType);
                 
            }
        }

        public IntPtr CopyToNativeBuffer(string type, object buffer)
        {
            var marshaler = new NativeMarshal(NativeRuntimeExecutionLibrary.Instance, Host.GetSharedExportedValue<IJsonTypeSerialization>(), LVContext);
            using (var nativeType = NativeRuntimeExecutionLibrary.Instance.UnflattenNativeDataType(LVContext, Convert.FromBase64String(type)))
            {
                IntPtr buf = marshaler.WriteIntoNativeHandle(nativeType, buffer);

                // The wrapper is two pointer-sized slots: the data size, then the buffer pointer.
                // Both are written as 64-bit values, so this layout fits only 64-bit processes. On
                // 32-bit, the allocation is 8 bytes and the second write would run past it.
                UIntPtr sizeToAllocate = new UIntPtr((uint)(Marshal.SizeOf(typeof(IntPtr)) * 2));
                IntPtr bufWrapper = NativeRuntimeExecutionLibrary.Instance.DSNewPointer(sizeToAllocate);
                int size = NativeRuntimeExecutionLibrary.Instance.GetNativeDataSize(nativeType);
                Marshal.WriteInt64(bufWrapper, size);
                Marshal.WriteInt64(bufWrapper + Marshal.SizeOf(typeof(IntPtr)), buf.ToInt64());
                return bufWrapper;
            }
        }
        /// <summary>
        /// Releases a DotNet reference
        /// </summary>
        /// <param name="dotNetReference"></param>
        public void ReleaseDotNetReference(NationalInstruments.ExecutionFramework.DotNetReference dotNetReference)
        {
            NativeRuntimeExecutionLibrary.Instance.DotNetReleaseCookie((uint)dotNetReference);
        }

        /// <summary>
        /// Handles an event registered notification from the native runtime.  This done by updating the
        /// eventRegistrationMap to add the oracle id to be the associated event's oracle dictionary
        /// </summary>
        /// <param name="sourceId">The source that the event belongs to, this is normally the vi reference which
        /// is this visa cookie</param>
        /// <param name="eventTypeId">The type of event</param>
        /// <param name="instanceId">The instance that this event belongs to, this is normally the uirefnum/control id</param>
        /// /// <param name="eventOracleId">The oracle that is registered for this event</param>
        /// <remarks>This is invoked on multiple threads</remarks>
        protected internal void OnEventRegistered(uint sourceId, uint eventTypeId, uint instanceId, uint eventOracleId)
        {
            lock (_eventRegistrationMap)
            {
                // The map is keyed by the managed event code converted from the native one, paired
                // with the instance id. The native code is kept in the entry because OccurEvent
                // needs it later.
                Tuple<uint, uint> eventIndex = new Tuple<uint, uint>(EventInteropUtilities.EventCodeFromNativeEventCode(eventTypeId), instanceId);
                RegisteredEventInfo oracleInfo;
                if (!_eventRegistrationMap.TryGetValue(eventIndex, out oracleInfo))
                {
                    // The event is being registered, so this is the first time we've seen it.
                    oracleInfo = new RegisteredEventInfo();
                    _eventRegistrationMap.Add(eventIndex, oracleInfo);
                }

                // Adding the same oracle id twice makes a second entry. Both entries receive an
                // occurrence and both count toward OutstandingCount.
                oracleInfo.OracleIds.Add(eventOracleId);
                // The last registration sets the native code. This assumes every native code that
                // maps to one managed code is interchangeable.
                oracleInfo.NativeEventCode = eventTypeId;
            }
        }

        /// <summary>
        /// Handles an event unregistered notification from the native runtime.  This done by removing the
        /// 
        /// eventRegistrationMap
        /// </summary>
        /// <remarks>This is invoked on multiple threads</remarks>
        /// <param name="sourceId">The source that the event belongs to, this is normally the vi reference which
        /// is this visa cookie</param>
        /// <param name="eventTypeId">The type of event</param>
        /// <param name="instanceId">The instance that this event belongs to, this is normally the uirefnum/control id</param>
        /// /// <param name="eventOracleId">The oracle to unregister</param>
        protected internal void OnEventUnregistered(uint sourceId, uint eventTypeId, uint instanceId, uint eventOracleId)
        {
            lock (_eventRegistrationMap)
            {
                Tuple<uint, uint> eventIndex = new Tuple<uint, uint>(EventInteropUtilities.EventCodeFromNativeEventCode(eventTypeId), instanceId);
                RegisteredEventInfo oracleInfo;
                if (_eventRegistrationMap.TryGetValue(eventIndex, out oracleInfo))
                {
                    // An oracle id of zero removes no single oracle. It is handled below as "drop
                    // the whole registration".
                    if (eventOracleId != 0)
                    {
                        oracleInfo.OracleIds.Remove(eventOracleId);
                    }

                    // If there is more than one oracle registered for the event, we don't want to unregister
                    // the event from the runtime.
                    // When eventOracleId==0, all oracles registered for the event will be 
                    // unregistered, even if there are multiple oracles.
                    // BUT we only want to complete the outstanding event waits if all oracles are unregistered
                    if (eventOracleId == 0 || !oracleInfo.OracleIds.Any())
                    {
                        // Removing the entry first means OccurEventAsync can no longer find the
                        // event. Then each pending occurrence is finished with completed=false, so
                        // its buffer is freed and its awaiting task gets a null result.
                        _eventRegistrationMap.Remove(eventIndex);
                        foreach (var occurredEvent in oracleInfo.OccurredEvents)
                        {
                            NotifyEventComplete(occurredEvent, false);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the number of oracles that have registered for a client module
        /// Used for testing purposes
        /// </summary>
        /// <remarks>This API is used for testing purposes</remarks>
        /// <param name="eventTypeId">The event type</param>
        /// <param name="instanceId">The instance that the event belongs to</param>
        /// <returns></returns>
        public int GetRegisteredEventCount(uint eventTypeId, uint instanceId)
        {
            int count = 0;
            lock (_eventRegistrationMap)
            {
                // Unlike register and unregister, this key is used as given, with no conversion
                // from the native code. Callers must pass the managed event code.
                Tuple<uint, uint> eventIndex = new Tuple<uint, uint>(eventTypeId, instanceId);
                RegisteredEventInfo oracleInfo;
                if (_eventRegistrationMap.TryGetValue(eventIndex, out oracleInfo))
                {
                    count = oracleInfo.OracleIds.Count;
                }
            }
            return count;
        }

        /// <summary>
        /// Gets the event source memory for the specified event.
        /// </summary>
        /// <param name="eventTypeId">The type of event</param>
        /// <param name="instanceId">The instance that the event belongs to</param>
        /// <returns>TdrPointer to Source's Event Data memory</returns>
        internal TdrPointer GetEventSourceDataType(uint eventTypeId, uint instanceId)
        {
            lock (_eventRegistrationMap)
            {
                // GetRegisteredEventInfo uses the dictionary indexer, so an unknown event throws
                // KeyNotFoundException rather than returning null. The null check only covers an
                // entry that was stored as null.
                var registeredEventInfo = GetRegisteredEventInfo(eventTypeId, instanceId);
                if (registeredEventInfo != null)
                {
                    return registeredEventInfo.EventDataType.TdrPointer;
                }
            }
            return TdrPointer.NullTdr;
        }

        private RegisteredEventInfo GetRegisteredEventInfo(uint eventTypeId, uint instanceId)
        {
            Tuple<uint, uint> eventIndex = new Tuple<uint, uint>(eventTypeId, instanceId);
            // The indexer throws KeyNotFoundException for an unregistered event. OccurEventAsync
            // relies on this and turns it into an InvalidOperationException.
            return _eventRegistrationMap[eventIndex];
        }

        /// <summary>
        /// Called when on viref completes the event handler.  We need to clean up the memory and if there
        /// are other clones that are waiting for completion we need to mark the event as completed.
        /// </summary>
        /// <param name="eventData">The data that was for this event</param>
        private void HandleEventComplete(IntPtr eventData)
        {
            try
            {
                OccurredEventInfo occurredEvent = null;
                lock (_eventRegistrationMap)
                {
                    if (_occurredEventData.TryGetValue(eventData, out occurredEvent))
                    {
                        // Each OccurEvent call made with this buffer reports completion here once.
                        // When the count reaches zero, every oracle has handled the occurrence.
                        occurredEvent.OutstandingCount--;
                        // This branch applies only to events with a "Discard?" field that still
                        // have oracles waiting. Those events are sent to one oracle at a time, so
                        // the next oracle is started only after the previous handler finishes.
                        if (occurredEvent.EventDiscardField != -1 &&
                            occurredEvent.OutstandingCount > 0)
                        {
                            // If we have the discard field then first will the event that is the second
                            // part to the standard callback mechanism
                            // Get the event data structure from the shared memory perspective because of pack
                            // alignment
                            var eventCluster = (ICluster)Marshaler.Read(occurredEvent.EventData, occurredEvent.EventInfo.EventDataType);
                            // The handler may have written the discard flag into the shared
                            // buffer. The buffer is read back so the handler's decision is seen
                            // before the event goes to the next oracle.
                            if (EventDiscarded(eventCluster, occurredEvent.EventDiscardField) == false)
                            {

                                // Need to calculate the modulus of the number of occurred events versus total registered
                                // events because there are some cases where Insert events can cause the same event to
                                // ad up these will cause the following to occur (in order)
                                // event registered (with two clones)    registered ocurrences = 2
                                // ------- event occurred called           outstanding count = 2,  NU: events registered 2
                                // --- dynamic occur event (barrier)       outstading   count 3,   NU:events registered =2 
                                // - handle event complete (dynamic)       outstanding   count = 1 , NU; events registered 2
                                // -------- handle event complete (single) outstanding   count = 0 OU: temporarily less than zero
                                // ------- event registration (barrier)    outstanding   count = 4 , NU: events registered 3
                                // 
                                // Note that the outstanding count hits zero after the first event complete because of the
                                // exectution order.  What we are trying to get at is taht in this case we should be
                                // calling dynamic occur with the second oracle id
                                int nextOccurrence = occurredEvent.EventInfo.OracleIds.Count - occurredEvent.OutstandingCount;
                                // The next OccurEvent is sent through the UI dispatcher instead of
                                // being called here. That way it does not run inside the
                                // completion callback or while the registration lock is held.
                                PlatformDispatcher.UIDispatcher.BeginInvoke(new CheckAsyncOperationValid(PlatformDispatcher.AsyncOperationAlwaysValid), (Action)(() =>
                                {
                                        // Dynamic occur the event - but reusing the previous data buffer
                                        NativeRuntimeExecutionLibrary.Instance.OccurEvent(occurredEvent.EventInfo.OracleIds[nextOccurrence],
                                        EventInteropUtilities.EventSourceId, occurredEvent.EventInfo.NativeEventCode, 0,
                                        (uint)Environment.TickCount, occurredEvent.InstanceId, occurredEvent.EventData, _eventComplete);
                                }), "HandleEventComplete");
                                //Do not call NotifyEventComplete here because we have not totally fired the event.  We just fired the check to
                                //see if we should fire the event.
                            }
                            else
                            {
                                // In this case the event has been discarded and we don't want to drive it throuhgh.
                                occurredEvent.OutstandingCount = 0;
                            }
                        }
                        // Check count again because it could have been set to zero above or discard is not true
                        if (occurredEvent.OutstandingCount == 0)
                        {
                            // NotifyEventComplete frees the buffer and removes it from
                            // _occurredEventData. It must run before the occurrence is dropped
                            // from the registration's list. Both happen under the lock.
                            NotifyEventComplete(occurredEvent, true);
                            occurredEvent.EventInfo.OccurredEvents.Remove(occurredEvent);
                        }
                    }
                }
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                // Exceptions are logged, not rethrown, because this method is the native
                // completion callback.
                Log.ReportError(157703472, ex, "Failure handling EventComplete");
            }
        }

        /// <summary>
        /// Notifies the llb that an event has returned.  This is out side the lock
        /// because the callbacks may be invoked when resuming execution.
        /// </summary>
        /// <param name="info">Info struct about this event</param>
        /// <param name="completed">True if the event has completed, false if the handler has
        /// aborted for this event</param>
        private void NotifyEventComplete(OccurredEventInfo info, bool completed)
        {
            ICluster result = null;
            if (info.EventData != IntPtr.Zero)
            {
                // A native type code of zero means the event has no data. In that case the
                // awaiting task gets a null result instead of a marshaled cluster.
                if (completed && info.EventInfo.EventDataType.NativeTypeCode != NativeTypeCode.voidCode)
                {
                    // The result is read before the buffer is deflated and disposed below. After
                    // that point the data is gone.
                    result = Marshaler.Read(info.EventData, info.EventInfo.EventDataType) as ICluster;
                }
                NativeRuntimeExecutionLibrary.Instance.DeflateNativeData(info.EventInfo.EventDataType, info.EventData);
                NativeRuntimeExecutionLibrary.Instance.DSDisposeHandle(info.EventData);
                // EventData is cleared after removal, so a second call for the same occurrence
                // skips the freeing step. This matters when unregistration and completion both
                // reach it.
                _occurredEventData.Remove(info.EventData);
                info.EventData = IntPtr.Zero;
            }

            if (info.EventCompleteTask != null)
            {
                // TrySetResult is used because either completion or unregistration may end the
                // occurrence first. Whichever comes second has no effect.
                info.EventCompleteTask.TrySetResult(result);
            }
        }

        /// <summary>
        /// Occurs the event synchronously.
        /// </summary>
        /// <param name="instanceId">The cookie associated with the object event. For an event
        /// associated with a vi panel, the cookie is the front panel object's refnum.</param>
        /// <param name="eventTypeId">Type of the event.</param>
        /// <param name="eventData">A cluster of the data for the event associated with shape that
        /// the target expects. eventData can be a .NET type the the target can map to a native data
        /// type, that is, numerics, Booleans, strings, clusters, arrays, native array
        /// data, StrPtrs, variants, and enums.</param>
        /// <param name="mustCompleteBeforeAbort">Determines whether the event handling must complete
        /// processing prior to abort of the toplevel component</param>
        /// <exception cref="System.InvalidOperationException">Thrown if an error occurs when communicating with the runtime.</exception>
        /// <returns>A copy of the eventData after the event is completed.</returns>
        public override Task<ICluster> OccurEventAsync(uint instanceId, uint eventTypeId, object eventData, string runtimeDataType, bool mustCompleteBeforeAbort)
        {
            try
            {
                Task<ICluster> completeTask = null;
                List<uint> oracleIds = null;
                IntPtr tdrEventBuffer = IntPtr.Zero;
                uint nativeEventCode = 0;
                bool useDynamicOccur = false;
                lock (_eventRegistrationMap)
                {
                    var eventInfo = GetRegisteredEventInfo(eventTypeId, instanceId);
                    // See if the event has been registered
                    if (eventInfo != null)
                    {
                        // The event data is wrapped so the marshaler writes it as a runtime event
                        // data collection rather than as the raw object.
                        RuntimeEventDataCollection eventDataCollection = new RuntimeEventDataCollection(eventData);
  
                        // Always create a new event data buffer, even if there isn't an event data type.  This
                        // is because the occur event uses the same call back as the dynamic event
                        if (eventInfo.EventDataType == null)
                        {
                            // The data type is unflattened only on the first occurrence and then
                            // cached on the registration. Later calls with a different
                            // runtimeDataType are ignored.
                            eventInfo.EventDataType = GetEventDataNativeType(runtimeDataType);
                        }
                            // A buffer is allocated even when the type code is zero. The buffer
                            // pointer is the key that completion callbacks are matched by.
                            tdrEventBuffer = AllocateNativeEventData(eventDataCollection, eventInfo.EventDataType);
                        // Create the tracking info to know when the event will complete.  This is used
                        // when allowing clones to wait for all clients to respond to the event.
                        var occurredEvent = new OccurredEventInfo
                        {
                            OutstandingCount = eventInfo.OracleIds.Count,
                            EventData = tdrEventBuffer,
                            EventCompleteTask = new TaskCompletionSource<ICluster>(),
                            EventInfo = eventInfo,
                            MustCompleteBeforeAbort = mustCompleteBeforeAbort,
                            EventDiscardField = GetEventDiscardField(eventInfo.EventDataType),
                            InstanceId = instanceId
                        };
                        // Each allocation is a fresh native buffer, so the key is unique while the
                        // occurrence is live. Dictionary.Add would throw if the same buffer were
                        // reused before it was freed.
                        _occurredEventData.Add(tdrEventBuffer, occurredEvent);
                        eventInfo.OccurredEvents.Add(occurredEvent);
                        // Get the local variables that we'll need for outside the event registration lock
                        oracleIds = eventInfo.OracleIds.ToList();
                        completeTask = occurredEvent.EventCompleteTask.Task;
                        nativeEventCode = eventInfo.NativeEventCode;
                        useDynamicOccur = occurredEvent.EventDiscardField != -1;
                    }
                }


                // Notify the runtime that the event has occurred
                if (oracleIds != null)
                {
                    uint tickCount = (uint)Environment.TickCount;
                    // Events with a discard field go to the first oracle only. HandleEventComplete
                    // passes them along one oracle at a time, so any handler can stop the rest.
                    if (useDynamicOccur == true)
                    {
                        // If we are using the dynamic occur then we need to only send the first oracle
                        // that the client module has registered for.  For the other clones we are going to
                        // take the handler of the event and call dynamic occur on the first oracle.  When that
                        // returns we will count which oracle we are going to dynamic occur for the next.
                        NativeRuntimeExecutionLibrary.Instance.OccurEvent(oracleIds.First(), EventInteropUtilities.EventSourceId,
                            nativeEventCode, 0, tickCount, instanceId, tdrEventBuffer, _eventComplete);
                    }
                    else
                    {
                        foreach (uint oracleId in oracleIds)
                        {
                            // All oracles share one buffer and one tick count. The occurrence
                            // completes once each of them has called back.
                            NativeRuntimeExecutionLibrary.Instance.OccurEvent(oracleId, EventInteropUtilities.EventSourceId,
                                nativeEventCode, 0, tickCount, instanceId, tdrEventBuffer, _eventComplete);
                        }
                    }
                }

                if (completeTask != null)
                {
                    return completeTask;
                }
            }
            catch (KeyNotFoundException)
            {
                throw new InvalidOperationException("Occurred event is not registered for the VI");
            }
            catch (Exception e) when (ExceptionHelper.ShouldExceptionBeCaught(e))
            {
                // Catch all unexpected exceptions.
                throw new InvalidOperationException("General Exception Occurring Event", e);
            }
            // This is reached only when no registration was found. Callers then get a task whose
            // result is null.
            return Task.FromResult<ICluster>(null);
        }

        /// <summary>
        /// Waits for all pending events to indicate that they must complete before abort to finish.
        /// </summary>
        /// <returns>An awaitable for the pending events.</returns>
        public async Task WaitForEventsMustCompleteBeforeAbort()
        {
            // The snapshot is taken with ToArray under the lock that guards the occurrence table.
            // Occurrences added afterwards are not awaited.
            Task[] pending;
            lock (_eventRegistrationMap)
            {
                pending = (from item in _occurredEventData.Where(item => item.Value.MustCompleteBeforeAbort)
                           select item.Value.EventCompleteTask.Task).ToArray();
            }
            await Task.WhenAll(pending);
        }

        private NativeDataType GetEventDataNativeType(string runtimeDataType)
        {
            return NativeRuntimeExecutionLibrary.Instance.UnflattenNativeDataType(LVContext, Convert.FromBase64String(runtimeDataType));
        }

        private IntPtr AllocateNativeEventData(object eventData, NativeDataType eventDataType)
        {
            IntPtr tdrEventBuffer = NativeRuntimeExecutionLibrary.Instance.AllocateTdrDataBuffer(eventDataType, false);
            if (eventDataType.NativeTypeCode != NativeTypeCode.voidCode)
            {
                Marshaler.Write(tdrEventBuffer, eventDataType, eventData);
            }
            return tdrEventBuffer;
        }

        private int GetEventDiscardField(NativeDataType nativeType)
        {
            if (nativeType != null && nativeType.NativeTypeCode == NativeTypeCode.clusterCode)
            {
                var numElements = Marshaler.InteropLibrary.GetNativeDataTypeNumberOfElements(nativeType);
                // Returns the index of the first boolean element named exactly "Discard?". Returns
                // -1 when there is none or when the type is not a cluster.
                for (int i = 0; i < numElements; i++)
                {                    
                    var elementType = Marshaler.InteropLibrary.GetNativeDataTypeElementType(nativeType, (uint)i);
                    if (elementType.NativeTypeCode == NativeTypeCode.boolCode &&
                        Marshaler.InteropLibrary.GetNativeDataTypeName(elementType).Equals("Discard?"))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
        private static bool EventDiscarded(ICluster eventReturnData, int discardField)
        {
            // Check for out of range because the "Value" for a pointer type may be empty.
            bool discard = false;
            // The index is checked against the cluster's length, because a value read from a
            // pointer type may have fewer elements. Returns false when the field is missing.
            if (discardField < eventReturnData.Count)
                discard = (bool)eventReturnData[discardField];
            return discard;
        }

        /// <summary>
        /// Performs the hard abort
        /// </summary>
        /// <remarks>Called on the abortion thread as part of the top level's Abort pattern.</remarks>
        protected override void DoAbort()
        {
            NativeRuntimeExecutionLibrary.Instance.AbortVirtualInstrument(VIReference);
        }

        /// <summary>
        /// Starts the run.  
        /// </summary>
        /// <remarks>
        /// This method may throw an exception if the native execution isn't valid */
        /// </remarks>
        protected override void DoStartRun()
        {
            NativeRuntimeExecutionLibrary.Instance.RunVirtualInstrument(VIReference);
        }
    
        /// <summary>
        /// Will get the callpath this clone took from the originating parent.  An instance of a cloned function is created
        /// by taking a location in either a parent clone, or the originating function.
        /// </summary>
        /// <returns></returns>
        protected override IEnumerable<CallStackEntry> DoGetClonePath()
        {
            return NativeRuntimeExecutionLibrary.Instance.GetCloneCallStack(VIReference);
        }

        /// <summary>
        /// Finds the "top levels" that calls this function.
        /// </summary>
        /// <returns>An enumeration of the active panels of the callers, or an empty
        /// enumeration if there are no callers.
        /// </returns>
        public override IEnumerable<IRuntimePanel> FindCallerPanels()
        {
            var fullCallStack = GetCallStack();
            if (fullCallStack != null)
            {
                // A stack of one entry holds only this executable, so there is no caller to
                // report.
                if (fullCallStack.Count > 1)
                {
                    // The stack is walked in reverse order. Entries for this executable and
                    // entries that did not resolve are skipped.
                    foreach (var entry in fullCallStack.Reverse())
                    {
                        if (entry.CallStackFunction != this && entry.CallStackFunction != null)
                        {
                            // The cast assumes every caller on the stack implements
                            // IPanelExecutable. Any other type throws InvalidCastException here.
                            var panel = ((IPanelExecutable)entry.CallStackFunction).ActivePanel;
                            if (panel != null)
                            {
                                yield return panel;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Gets the call stack for this LVRuntimeVIPanel.
        /// </summary>
        /// <returns>A list of the call stack for this LVRuntimeVIPanel.</returns>
        public IReadOnlyList<CallStackRuntimeElement> GetCallStack()
        {
            return CallStackEntryToCallStackElement(NativeRuntimeExecutionLibrary.Instance.GetFullCallStack(VIReference));
        }
        protected virtual NativeExecutableId CallStackEntryToNativeExecutableId(CallStackEntry entry)
        {
            return new NativeExecutableId(entry.VIName, entry.CloneNumber, LVContext, entry.CompiledComponentName);
        }
        private IReadOnlyList<CallStackRuntimeElement> CallStackEntryToCallStackElement(CallStackEntry[] rawCallStack)
        {
            // An empty or missing native stack gives null, not an empty list. Callers must check
            // for null.
            if ((rawCallStack == null) || (rawCallStack.Length == 0))
            {
                return null;
            }
            CallStackRuntimeElement[] callStack = new CallStackRuntimeElement[rawCallStack.Length];
            int i = 0;
            foreach (var entry in rawCallStack)
            {
                callStack[i] = new CallStackRuntimeElement();
                callStack[i].CallStackFunction = NativeRuntimeExecutionTarget.TryGetOrCreateNativeExecutableSynchronous(CallStackEntryToNativeExecutableId(entry));
                callStack[i].CallSiteRuntimeIdentifier = null;
                if ((i > 0) && (!String.IsNullOrEmpty(entry.CallerIdentifier)))
                {
                    // An entry's caller identifier marks the call site inside the entry before it.
                    // So it is stored on the previous element, and the last element's site stays
                    // null.
                    callStack[i - 1].CallSiteRuntimeIdentifier = entry.CallerIdentifier;
                }
                i++;
            }
            return callStack;
        }
        protected LocalNativeDataspace NativeDataspace
        {
            get { return (LocalNativeDataspace)Dataspace; }
        }

        /// <summary>
        /// Clones the dataspace associated with the VIReference. The VIReference becomes the owner of the new Dataspace.
        /// </summary>
        protected LocalNativeDataspace CloneDataspace(VIReference cloneReference)
        {
            return NativeDataspace.CloneNativeDataspace(cloneReference);
        }

        /// <summary>
        /// Creates a new instance of the function clone - this newly created clone is disconnected from the execution
        /// provider service and will not receive events.
        /// </summary>
        /// <param name="id">The id for the clone, this will be used to transfer the data.</param>
        /// <param name="cloneReference">The external clone reference to associate with the client module of the clone.</param>
        /// <returns>The new instance of the clone, with channel of communication severed.</returns>
        public virtual LocalNativeRuntimeExecutableFunction CloneNativeExecutable(NativeExecutableId id, VIReference cloneReference)
        {
            var newDataspace = NativeDataspace.CloneNativeDataspace(cloneReference);
            // The clone uses the protected constructor, which gets a fresh completion delegate and
            // empty event tables. Registrations are not copied over.
            return new LocalNativeRuntimeExecutableFunction(this, newDataspace, cloneReference);
        }

        /// <summary>
        /// Information about an event that has been registered for.
        /// </summary>
        private class RegisteredEventInfo
        {
            public NativeDataType EventDataType;
            public uint NativeEventCode;
            public List<uint> OracleIds = new List<uint>();
            public List<OccurredEventInfo> OccurredEvents = new List<OccurredEventInfo>();
        }

        /// <summary>
        /// Information about an event occurrence that has not completed yet.
        /// </summary>
        private class OccurredEventInfo
        {
            public int OutstandingCount;
            public IntPtr EventData;
            public TaskCompletionSource<ICluster> EventCompleteTask;
            public RegisteredEventInfo EventInfo;
            public bool MustCompleteBeforeAbort;
            public uint InstanceId;
            public int EventDiscardField;
        }
    }
}
