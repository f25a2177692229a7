using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DataValues;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime.Marshaling;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// NativeDataspace is a base class for all runtime dataspaces that use front panel controls. 
    /// This includes the DesktopExecutionDataspace and the PortableExecutionDataspace.
    /// </summary>
    public abstract class NativeDataspace : INativeDataspace, IPeriodicUpdateListener
    {
        /// <summary>
        /// Initializes the NativeDataspace instance with the specified Dco data.
        /// </summary>
        /// <param name="nativeTopLevelPanelExecutable">The runtime executable the dataspace belongs to.</param>
        /// <param name="propertyNameToIndex">The map of property name to Dco index.</param>
        protected unsafe NativeDataspace(NativeTopLevelPanelExecutable nativeTopLevelPanelExecutable, Dictionary<string, int> propertyNameToIndex)
        {
            // The unmanaged dataspace is created before the argument checks, so it exists even
            // when one of them throws.
            _unmanagedDataspace = new UnmanagedNativeDataspace(this);
            Verifier.VerifyArgumentIsNotNull(propertyNameToIndex, "propertyNameToIndex");
            Verifier.VerifyArgumentIsNotNull(nativeTopLevelPanelExecutable, "nativeTopLevelPanelExecutable");

            _nativeTopLevelPanelExecutable = nativeTopLevelPanelExecutable;
            
            _propertyNameToIndex = propertyNameToIndex;
            _alreadyDisposed = false;

            // populate our local data spaces
            // There is one info per distinct DCO index. Two names mapping to the same index would
            // share one entry, and the count check in CheckObjectInvariants would then fail.
            _dataspaceInfo = new Dictionary<DcoIndex, NativeDataspaceInfo>(propertyNameToIndex.Count);
            
            foreach (var indexValue in propertyNameToIndex.Values)
            {
                var dcoBufferIndex = new DcoIndex(indexValue);
                _dataspaceInfo[dcoBufferIndex] = new NativeDataspaceInfo();
            }

            // Sized to the item count so that Update never has to grow the list, since at most
            // every binding is added.
            _bindingsToUpdate = new List<NativeDataspaceInfo>(DataItemsCount());
            
            // The delegates are stored in fields so they stay referenced for as long as the
            // dataspace and can be passed to native code many times.
            _managedDataspaceToUnmanagedDataspaceCopyProc = CopyToUnmanaged;
            _unmanagedDataspaceToManagedDataspaceCopyProc = CopyToManaged;
        }

        /// <summary>
        /// Calculates the native data type of a passed in data item based on VI type and the type of data in the dataspace.
        /// </summary>
        /// <param name="dataIndex">Index of the data item in the dataspace.</param>
        /// <returns>Native type of the data item.</returns>
        protected abstract NativeDataType GetDataItemType(DcoIndex dataIndex);

        /// <summary>
        /// Determines if the VI that generated the dataspace is valid.
        /// </summary>
        /// <returns>True if the VI is valid, false otherwise.</returns>
        protected abstract bool IsValidVI();

        /// <summary>
        /// Sets each data item's dataspace and qualified name and in the case of when we are inside Diagram Environment adds a listener as well. 
        /// </summary>
        /// <param name="dataItemArray">Array of runtime descriptors of the Dco data to add.</param>
        protected void InitializeAbstractDataspace(INativeDataItemStorage[] dataItemArray)
        {
            // Each DCO index is used directly as a position in dataItemArray. The array must
            // therefore hold at least max index + 1 entries.
            foreach (var propertyName in _propertyNameToIndex.Keys)
            {
                var dcoBufferIndex = new DcoIndex(_propertyNameToIndex[propertyName]);
                object defaultValue = null;
                var bindableType = typeof(IntPtr);
                // Without descriptors, every item gets a null default, an IntPtr type and no
                // copiers or buffer.
                if (dataItemArray != null)
                {
                    var dataItemStorage = dataItemArray[dcoBufferIndex.Value];
                    defaultValue = dataItemStorage.DefaultValue;
                    bindableType = dataItemStorage.BindableDataType;
                    var nativeType = GetDataItemType(dcoBufferIndex);

                    // Add data copiers to the dco
                    _dataspaceInfo[dcoBufferIndex].CopyToNativeProc = GetWriterForDataSpace(bindableType, nativeType);
                    _dataspaceInfo[dcoBufferIndex].CopyFromNativeProc = GetReaderForDataSpace(bindableType, nativeType);

                    // Allocate the Dco memory space so NI_Data_CopyData can be used.
                    // Note: this is not done when there is no VI because it is safe to call this before the VI is loaded,
                    //       However, calling malloc several times to cleanup each dataspace is a performance
                    //       issue and is unnecessary, so it is not done.
                    if (IsValidVI())
                    {
                        _dataspaceInfo[dcoBufferIndex].DcoDataPointerCache = AllocateDcoDataBuffer(dcoBufferIndex);
                    }
                }

                // Assigned last, so the info already has its copiers and buffer when the bindable
                // data is created with this dataspace.
                this[dcoBufferIndex] = new NativeBindableData(propertyName, defaultValue, dcoBufferIndex, bindableType, this);
            }
        }

        /// <summary>
        /// Returns the dco data pointer for a given data index if it exists, null otherwise.
        /// </summary>
        /// <param name="dataIndex">The dco data index.</param>
        /// <returns>The IntPtr pointing to the DCO data.</returns>
        protected IntPtr GetDcoDataPointer(DcoIndex dataIndex)
        {
            return _dataspaceInfo[dataIndex].DcoDataPointerCache;
        }

        /// <summary>
        /// Allocates data for a given data index.
        /// </summary>
        /// <param name="dataIndex">The dco data index.</param>
        /// <returns>The IntPtr pointing to the data.</returns>
        protected abstract IntPtr AllocateDcoDataBuffer(DcoIndex dataIndex);

        /// <summary>
        /// Sets the dco data pointer for a given data index.
        /// </summary>
        /// <param name="dataIndex">The dco data index.</param>
        /// <param name="value">The pointer to the data.</param>
        protected void SetDcoDataPointer(DcoIndex dataIndex, IntPtr value)
        {
            _dataspaceInfo[dataIndex].DcoDataPointerCache = value;
        }

        /// <summary>
        /// Gets the count of the Dco data items.
        /// </summary>
        /// <returns>The total count of the Dco data items.</returns>
        protected int DataItemsCount()
        {
            return _dataspaceInfo.Count;
        }

        /// <summary>
        /// Gets the executable function that created this dataspace
        /// </summary>
        protected ITopLevelPanelExecutable ExecutableFunction
        {
            get { return _nativeTopLevelPanelExecutable; }
        }

        private readonly object _propertyChangedHandlerLock = new object();
        private readonly object _panelUpdateStateLock = new object();
        private readonly object _nativeReferenceLock = new object();
        
        /// <summary>
        /// These getters are never inlined, so each lock acquisition goes through its own named
        /// method. The lock order is handler lock, then panel update lock, then native reference
        /// lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private object GetPropertyChangedHandlerLock()
        {
            return _propertyChangedHandlerLock;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private object GetPanelUpdateStateLock()
        {
            return _panelUpdateStateLock;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal object GetNativeReferenceLock()
        {
            return _nativeReferenceLock;
        }
        
        protected object NativeReferenceLock
        {
            get { return GetNativeReferenceLock(); }
        }

        /// <summary>
        /// Returns the reader for a data item: a history buffer reader or a native data wrapper reader
        /// when the bindable type calls for one; otherwise the marshaler's reader for the native type.
        /// </summary>
        /// <param name="bindableDataType">The bindable data type of the data item.</param>
        /// <param name="nativeType">The native type of the data item.</param>
        /// <returns>The copier that reads the data item from a native buffer.</returns>
        private BufferToDataCopier GetReaderForDataSpace(Type bindableDataType, NativeDataType nativeType)
        {
            // History buffers are checked before native data wrappers. A type matching both gets
            // the history buffer reader.
            if(IsHistoryBuffer(bindableDataType))
            {                
                return HistoryBufferDataCopiers.CreateHistoryBufferReader(Marshaler, bindableDataType, nativeType);
            }

            if (IsNativeDataWrapper(bindableDataType))
            {
                return NativeDataWrapperDataCopiers.CreateReader(Marshaler, nativeType);
            }

            return Marshaler.GetReader(nativeType);
        }

        /// <summary>
        /// Native data wrappers have no special writer and use the marshaler's writer for the
        /// native type.
        /// </summary>
        private DataToBufferCopier GetWriterForDataSpace(Type bindableDataType, NativeDataType nativeType)
        {
            if (IsHistoryBuffer(bindableDataType))
            {
                return HistoryBufferDataCopiers.GetHistoryBufferWriter(Marshaler, bindableDataType, nativeType);
            }

            return Marshaler.GetWriter(nativeType);
        }

        private static bool IsHistoryBuffer(Type bindableDataType)
        {
            return typeof (IHistoryBuffer).IsAssignableFrom(bindableDataType);
        }
        private static bool IsNativeDataWrapper (Type bindableDataType)
        {
            return typeof(NativeDataWrapper).IsAssignableFrom(bindableDataType);
        }

        /// <summary>
        /// Initializes this dataspace based on the given one, which is called an abstract dataspace.
        /// </summary>
        /// <param name="abstractDataspace">The dataspace that we want to initialize from.</param>
        protected unsafe NativeDataspace(NativeDataspace abstractDataspace)
        {
            _unmanagedDataspace = new UnmanagedNativeDataspace(this);
            _propertyNameToIndex = abstractDataspace._propertyNameToIndex;

            _dataspaceInfo = new Dictionary<DcoIndex, NativeDataspaceInfo>(_propertyNameToIndex.Count);
            
            foreach (var indexValue in _propertyNameToIndex.Values)
            {
                var dcoBufferIndex = new DcoIndex(indexValue);
                // Only the copiers are taken from the source. The buffer pointer starts at zero
                // and is allocated again in InitializeAbstractDataspace, so the two dataspaces
                // never share native memory.
                _dataspaceInfo[dcoBufferIndex] = new NativeDataspaceInfo(abstractDataspace._dataspaceInfo[dcoBufferIndex]);
            }

            _bindingsToUpdate = new List<NativeDataspaceInfo>(DataItemsCount());
            
            _managedDataspaceToUnmanagedDataspaceCopyProc = CopyToUnmanaged;
            _unmanagedDataspaceToManagedDataspaceCopyProc = CopyToManaged;
        }

        /// <summary>
        /// Initializes the bindable data of this dataspace from the current values of the given dataspace.
        /// </summary>
        /// <param name="abstractDataspace">The dataspace to take the current values from.</param>
        protected void InitializeAbstractDataspace(NativeDataspace abstractDataspace)
        {
            foreach (var propertyName in _propertyNameToIndex.Keys)
            {
                var dcoBufferIndex = new DcoIndex(_propertyNameToIndex[propertyName]);

                if (IsValidVI())
                {
                    _dataspaceInfo[dcoBufferIndex].DcoDataPointerCache = AllocateDcoDataBuffer(dcoBufferIndex);
                }

                // The source must already be initialized, because its bindable data supplies the
                // starting values. The bindable type is passed as null here, unlike in the
                // descriptor-based overload.
                var currentValue = abstractDataspace[dcoBufferIndex].GetUIValue();
                this[dcoBufferIndex] = new NativeBindableData(propertyName, currentValue, dcoBufferIndex, null, this);                
            }
        }

        [UnfortunateButNecessary]
        private unsafe void CopyToUnmanaged(byte* buffer, DcoIndex dataIndex)
        {
            var info = _dataspaceInfo[dataIndex];
            DataToBufferCopier copier = info.CopyToNativeProc;
            var dotNetData = this[dataIndex].GetUIValue();
            copier(buffer, dotNetData);
        }

        [UnfortunateButNecessary]
        private unsafe void CopyToManaged(byte* buffer, DcoIndex dataIndex)
        {
            var info = _dataspaceInfo[dataIndex];
            BufferToDataCopier copier = info.CopyFromNativeProc;

            // The current value is passed to the copier so it can reuse its shape; for an
            // IHistoryBuffer this decides the layout of the read result.
            var dotNetData = this[dataIndex].GetUIValue(); //We use this to get the shape in case it's a IHistoryBuffer
            var convertedData = copier(buffer, dotNetData);
            this[dataIndex].SetUIValue(convertedData);
        }
        
        /// <summary>
        /// Determines if the dataspace has any properties.
        /// </summary>
        /// <returns>True if there is at least one property, false otherwise.</returns>
        public bool Any()
        {
            ThrowIfDisposed();
            return _dataspaceInfo.Any();
        }
        
        /// <summary>
        /// Gets the NativeBindableData with the given property name.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        /// <returns>The NativeBindableData instance.</returns>
        public NativeBindableData this[string propertyName]
        {
            get
            {
                ThrowIfDisposed();
                int index;
                if (!_propertyNameToIndex.TryGetValue(propertyName, out index))
                {
                    return null;
                }

                // An unknown name returns null; GetPropertyValue and SetPropertyValue turn that
                // into an ArgumentException.
                return _dataspaceInfo[new DcoIndex(index)].BindableData;
            }
        }

        /// <summary>
        /// Gets the NativeBindableData with a given DCO index.
        /// </summary>
        /// <param name="dataIndex">The given DCO index.</param>
        /// <returns>The NativeBindableData instance.</returns>
        public NativeBindableData this[DcoIndex dataIndex]
        {
            get
            {
                ThrowIfDisposed();
                return _dataspaceInfo[dataIndex].BindableData;
            }
            protected set
            {
                _dataspaceInfo[dataIndex].BindableData = value;
            }
        }

        internal NativeDataspaceInfo GetDataspaceInfo(DcoIndex dataIndex)
        {
            return _dataspaceInfo[dataIndex];
        }

        /// <summary>
        /// Gets the underlying unmanaged dataspace.
        /// </summary>
        public UnmanagedNativeDataspace UnmanagedDataspace
        {
            get { return _unmanagedDataspace; }
        }

        /// <summary>
        /// Determines if a data item has changed and needs to be pulled from the native code.
        /// </summary>
        /// <param name="index">The index of the data item.</param>
        /// <returns>True if the data items has changed from the last READ, false otherwise.</returns>
        public bool DoesBindingNeedUpdate(DcoIndex index)
        {
            ThrowIfDisposed();
            // Taken before the validity check so the native reference cannot change between the
            // check and the read.
            lock(GetNativeReferenceLock())
            {
                if (!IsValidVI())
                {
                    return false;
                }

                ThrowIfInvalidIndex(index);

                return DoesBindingNeedUpdateCore(index);
            }
        }

        /// <summary>
        /// Determines if a data item has changed and needs to be pulled from the native code.
        /// </summary>
        /// <param name="index">The index of the data item.</param>
        /// <returns>True if the data items has changed from the last READ, false otherwise.</returns>
        protected abstract bool DoesBindingNeedUpdateCore(DcoIndex index);

        internal object ReadFromNativeDiagram(DcoIndex index, object currentData)
        {
            return ReadFromNativeDiagram(index, currentData, true, false);
        }

        internal object ReadFromNativeDiagram(DcoIndex index, object currentData, bool updateManaged, bool updateUnmanaged)
        {
            // Unlike the write path, the index is checked before IsValidVI, so a bad index throws
            // even without a VI.
            ThrowIfDisposed();
            ThrowIfInvalidIndex(index);

            lock(GetNativeReferenceLock())
            {
                if (!IsValidVI())
                {
                    // Leave the value the same as before if we don't have a native reference.
                    return currentData;
                }

                var managedCopier = updateManaged ? _unmanagedDataspaceToManagedDataspaceCopyProc : null;
                // The cast assumes the unmanaged data of every binding is a
                // NativeUnmanagedBindableData. It is evaluated only when updateUnmanaged is true.
                var unmanagedCopier = updateUnmanaged ? ((NativeUnmanagedBindableData)this[index].UnmanagedData).CopyProc : null;
                DoReadFromNativeDiagram(index, _dataspaceInfo[index].DcoDataPointerCache, managedCopier, unmanagedCopier);
                
                return this[index].GetUIValue();                
            }
        }

        /// <summary>
        /// Read a dco data item from the native code.
        /// </summary>
        /// <param name="index">The index of the data item to read.</param>
        /// <param name="dcoBuffer">A buffer to copy the native data into.</param>
        /// <param name="managedCopier">Callback to a method (allocated by the marshaler (CLR runtime)) that sets a NativeBindableData instance with the information inside of a native buffer.</param>
        /// <param name="unmanagedCopier">Callback to a method (allocated by the marshaler (CLR runtime)) that sets a NativeBindableData instance with the information inside of a native buffer.</param>
        protected abstract void DoReadFromNativeDiagram(DcoIndex index, IntPtr dcoBuffer, UnmanagedCopyProc managedCopier, UnmanagedCopyProc unmanagedCopier);

        internal void WriteToNativeDiagram(DcoIndex index)
        {
            ThrowIfDisposed();
            lock(GetNativeReferenceLock())
            {
                if (!IsValidVI())
                {
                    // Don't write if it is not a valid VI.
                    return;
                }

                ThrowIfInvalidIndex(index);

                DoWriteToNativeDiagram(index, _dataspaceInfo[index].DcoDataPointerCache, _managedDataspaceToUnmanagedDataspaceCopyProc);
            }
        }

        /// <summary>
        /// Writes a dco data item to the native code.
        /// </summary>
        /// <param name="index">The index of the data item to write.</param>
        /// <param name="dcoBuffer">Value to write.</param>
        /// <param name="copier">Callback to a method (allocated by the marshaler (CLR runtime)) that writes a native buffer w/ the information inside of a NativeBindableData instance.</param>
        protected abstract void DoWriteToNativeDiagram(DcoIndex index, IntPtr dcoBuffer, ManagedToUnmanagedCopyProc copier);

        internal void SignalDataspacePropertyChanged(string name, object oldValue, object newValue, bool notifyExecutable)
        {
            ThrowIfDisposed();
            if (notifyExecutable)
            {
                // A null executable is skipped, but listeners of this dataspace are still
                // notified.
                _nativeTopLevelPanelExecutable?.DataspacePropertyChanged(name, oldValue, newValue);
            }

            OnPropertyChanged(name);
        }

        /// <summary>
        /// Gets the IEnumerable of the property names.
        /// </summary>
        public IEnumerable<string> PropertyNames
        {
            get
            {
                ThrowIfDisposed();
                return _propertyNameToIndex.Keys;
            }
        }

        private NativeMarshal Marshaler
        {
            // Fetched lazily on first use and then cached, so the executable's execution target
            // must already exist when the first copier is built.
            get { return _marshaler ?? (_marshaler = _nativeTopLevelPanelExecutable.NativeRuntimeExecutionTarget.Marshaler); }
        }

        /// <summary>
        /// Gets the value of a given property name.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        /// <returns>The PE property value.</returns>
        /// <exception cref="ArgumentException">Thrown if the given PE property does not exist.</exception>
        [UnfortunateButNecessary]
        public object GetPropertyValue(string propertyName)
        {
            ThrowIfDisposed();
            var bindableData = this[propertyName];
            if (bindableData == null)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Property not found in Dataspace: '{0}', property: '{1}'", ExecutableFunction.CompiledName, propertyName), "propertyName");
            }

            return bindableData.Value;
        }

        /// <summary>
        /// Sets the value of a given property name.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        /// <param name="value">The value to set.</param>
        /// <exception cref="ArgumentException">Thrown if the given PE property does not exist.</exception>
        public void SetPropertyValue(string propertyName, object value)
        {
            ThrowIfDisposed();
            var bindableData = this[propertyName];
            if (bindableData == null)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Property not found in Dataspace: '{0}', property: '{1}'", ExecutableFunction.CompiledName, propertyName), "propertyName");
            }

            bindableData.SetValue(value);
        }

        /// <summary>
        /// Event that can be subscribed to for being notified when a data item's value is changed with in the dataspace.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                ThrowIfDisposed();
                lock(GetPropertyChangedHandlerLock())
                {
                    // Counted as a dataspace monitor, so subscribing starts periodic updates for
                    // this dataspace.
                    AddingDataListener(AddDataListenerOption.WatchForDataspaceChanges);
                    _propertyChangedHandler += value;
                }
            }
            remove
            {
                lock(GetPropertyChangedHandlerLock())
                {
                    // Dispose already cleared the handler and the counts, so removing after
                    // disposal must not decrement again.
                    if (_alreadyDisposed)
                    {
                        // If the dataspace has already been disposed, there is 
                        // no reason to remove this listener because it has been
                        // removed already when the dataspace was disposed.
                        return;
                    }
                    RemovingDataListener(AddDataListenerOption.WatchForDataspaceChanges);
                    _propertyChangedHandler -= value;
                }
            }
        }

        /// <summary>
        /// Notifies listeners that a data item's value has been changed.
        /// </summary>
        /// <param name="propertyName">The index of the data item that has been changed.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            _propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns a disposable object that ties the passed-in dataspace's lifetime to
        /// when the data is fetched from native. Disposal is not needed on return if
        /// a dependency is made. Disposing on a used object is a safe, but not useful, operation.
        /// </summary>
        /// <returns>An IDisposable object.</returns>
        /// <remarks>
        /// The easiest way to manually cause data refreshes is the use one of the Evaluate or UpdateDataspace methods on
        /// a NativeTopLevelPanelExecutable. If you want to cause data to be available without having a native reference,
        /// you can use this method. While the returned IDisposable is active, the data binding will be read from native.
        /// As soon as the IDisposable is disposed, data won't necessarily be refershed, but it will the next time
        /// a refresh is caused by other unrelated listeners.
        /// </remarks>
        public IDisposable EnsureDataAvailability()
        {
            ThrowIfDisposed();
            AddingDataListener(AddDataListenerOption.None);
            return new DisposeAction(()=>RemovingDataListener(AddDataListenerOption.None));
        }
        
        internal void AddingDataListener(AddDataListenerOption option)
        {
            ThrowIfDisposed();
            
            EventHandler<OnlyDataListenerAddedOrRemovedArgs> eventToRaise = null;
            lock(GetPropertyChangedHandlerLock())
            {
                // Only WatchForDataspaceChanges listeners count as monitors. The first monitor
                // registers with the periodic update manager, and RemovingDataListener unregisters
                // when the count goes back to 0.
                if (option == AddDataListenerOption.WatchForDataspaceChanges)
                {
                    if (_numberOfDataspaceMonitors == 0)
                    {
                        DispatcherPeriodicUpdateManager.Register(this);
                    }
                    _numberOfDataspaceMonitors++;
                }
                
                // Every listener, monitor or not, counts here. Only the 0 to 1 change raises
                // FirstListenerAdded; for example, a second EnsureDataAvailability call raises
                // nothing.
                if (_numberOfBindableDataListeners == 0)
                {
                    eventToRaise = _onlyDataListenerAddedOrRemovedSubscribers;
                }
                _numberOfBindableDataListeners++;
            }
            
            //We want to dispatch events outside of our lock in case it causes us
            //to make a call into managed code, which could in turn cause us to take
            //other locks (that would violate our hierarchy).
            if (eventToRaise != null)
            {
                var args = new OnlyDataListenerAddedOrRemovedArgs()
                           {
                                SubscriberAddedOrRemoved = ListenerAddedOrRemoved.FirstListenerAdded,
                           };
                eventToRaise(this, args);
            }
        }
        
        internal void RemovingDataListener(AddDataListenerOption optionUsedWhenAddingListener)
        {
            EventHandler<OnlyDataListenerAddedOrRemovedArgs> eventToRaise = null;
            lock(GetPropertyChangedHandlerLock())
            {
                // After Dispose the counters are no longer kept. A late DisposeAction from
                // EnsureDataAvailability or an event removal does nothing instead of driving the
                // counts below 0.
                if (_alreadyDisposed)
                {
                    return;
                }
                    
                // Each call must match an earlier AddingDataListener with the same option, or the
                // counts drift. A negative count fails CheckObjectInvariants.
                _numberOfBindableDataListeners--;

                if (optionUsedWhenAddingListener == AddDataListenerOption.WatchForDataspaceChanges)
                {
                    _numberOfDataspaceMonitors--;
                    if (_numberOfDataspaceMonitors == 0)
                    {

                        DispatcherPeriodicUpdateManager.Unregister(this);

                    }
                }

                // Only the 1 to 0 change raises LastListenerRemoved, after the lock is released,
                // the same way as in AddingDataListener.
                if (_numberOfBindableDataListeners == 0)
                {
                    eventToRaise = _onlyDataListenerAddedOrRemovedSubscribers;
                }
            }
            
            //We want to dispatch events outside of our lock in case it causes us
            //to make a call into managed code, which could in turn cause us to take
            //other locks (that would violate our hierarchy).
            if (eventToRaise != null)
            {
                var args = new OnlyDataListenerAddedOrRemovedArgs()
                {
                    SubscriberAddedOrRemoved = ListenerAddedOrRemoved.LastListenerRemoved,
                };
                eventToRaise(this, args);
            }
        }

        internal event EventHandler<OnlyDataListenerAddedOrRemovedArgs> OnlyDataListenerAddedOrRemoved
        {
            add
            {
                ThrowIfDisposed();
                lock(GetPropertyChangedHandlerLock())
                {
                    // A new subscriber is called at once with the current state so it needs no
                    // separate query. This call runs while holding the handler lock, unlike the
                    // later notifications.
                    _onlyDataListenerAddedOrRemovedSubscribers += value;
                    var args = new OnlyDataListenerAddedOrRemovedArgs()
                               {
                                    SubscriberAddedOrRemoved = (_numberOfBindableDataListeners > 0) ? ListenerAddedOrRemoved.FirstListenerAdded : ListenerAddedOrRemoved.LastListenerRemoved,
                               };
                    value(this, args);

                }
            }
            remove
            {
                ThrowIfDisposed();
                lock(GetPropertyChangedHandlerLock())
                {
                    _onlyDataListenerAddedOrRemovedSubscribers -= value;
                }
            }
        }

        internal class OnlyDataListenerAddedOrRemovedArgs : EventArgs
        {
            public ListenerAddedOrRemoved SubscriberAddedOrRemoved { get; set; }
        }

        /// <summary>
        /// Gets or sets whether data changed events may be fired on each periodic update.
        /// </summary>
        public bool ReadyToFireDataspaceChangedEvents
        {
            get
            {
                ThrowIfDisposed();
                return _readyToFireDataspaceChangedEvents;
            }
            set
            {
                ThrowIfDisposed();
                _readyToFireDataspaceChangedEvents = value;
                if (!value)
                {
                    _firedDataspaceChangedEventsAtLeastOnce = false;
                }
            }
        }

        /// <summary>
        /// Fires the data changed events of the bindings that need to be updated for the given condition.
        /// </summary>
        public void Update(PeriodicUpdateCondition condition)
        {
            // Takes the handler lock before the native reference lock, and no path takes them the
            // other way round. Returns at once after Dispose, so a pending periodic tick never
            // touches cleared bindings or a disposed native reference.
            lock(GetPropertyChangedHandlerLock())
            {
                if (_alreadyDisposed)
                {
                    return;
                }
                
                //Raising events on arbitrary code when we're holding a lock can cause all sorts of multithreading issues,
                //especially when we're holding a low level lock in our hierarchy but call out into outer
                //scenarios. Instead, we can only notify external code when we don't hold a lock above just notifying code.
                //In this method, we first iterate over the data without holding the low priority NativeReferenceLock,
                //noting which bindings actually need to be updated. We then swap the locks and actually raise the events
                //one at a time. Note that this is just a heuristic and is only used to make it sorta technically correct
                //to lock over arbitrary code execution on UI or framework thread, which might be executing our code queue.
                //For example, if the VI is single stepping the user might stop stepping on that thread and attempt to read
                //data from the VI, which would block because the UI or framework code has taken our lock and might take
                //it again while raising events.
                if(ReadyToFireDataspaceChangedEvents || !_firedDataspaceChangedEventsAtLeastOnce)
                {
                    _firedDataspaceChangedEventsAtLeastOnce = true;
                    
                    // The list is reused across ticks to avoid allocating each time. It is cleared
                    // first so bindings from an earlier tick are not fired again.
                    _bindingsToUpdate.Clear();
                    // The native reference lock is held only while deciding which bindings
                    // changed. The data changed events are raised after it is released so handlers
                    // can read from native without blocking on this lock.
                    lock(GetNativeReferenceLock())
                    {
                        foreach(var info in _dataspaceInfo.Values)
                        {
                            try 
                            {
                                if(info.BindableData.ShouldUpdateBinding(condition))
                                {
                                    _bindingsToUpdate.Add(info);
                                }
                            }
                            catch(OutOfMemoryException)
                            {
                                _nativeTopLevelPanelExecutable?.Abort();
                                break;
                            }
                        }
                    }
                    
                    foreach(var info in _bindingsToUpdate)
                    {
                        info.BindableData.FireDataChangedEvents();
                    }
                }
            }
        }

        /// <summary>
        /// Enables the front panel updates.
        /// </summary>
        /// <param name="executionStateUpdateOption">Option to notify the native code of the new execution state.</param>
        public void EnableFrontPanelUpdates(ExecutionStateUpdateOption executionStateUpdateOption)
        {
            ThrowIfDisposed();
            lock(GetPanelUpdateStateLock())
            {
                // Enabling twice is a no-op. The state is recorded only after
                // DoEnableFrontPanelUpdates returns, so if it throws the state stays Disabled.
                if (AreFrontPanelUpdatesEnabled())
                {
                    return;
                }

                DoEnableFrontPanelUpdates(executionStateUpdateOption);
                _lastKnownPanelUpdatesEnabledState = FrontPanelUpdatesEnabledState.Enabled;
            }
        }

        /// <summary>
        /// Enables the front panel updates.
        /// </summary>
        /// <param name="executionStateUpdate">Option to notify the native code of the new execution state.</param>
        protected abstract void DoEnableFrontPanelUpdates(ExecutionStateUpdateOption executionStateUpdate);

        /// <summary>
        /// Disables the front panel updates.
        /// </summary>
        /// <param name="closeVIOption">Options on whether or not to close the reference before disabling FPUs.</param>
        public void DisableFrontPanelUpdates(CloseVIOption closeVIOption)
        {
            lock(GetPanelUpdateStateLock())
            {
                // Unlike enable, this does not throw after disposal and just returns.
                if (_alreadyDisposed || !AreFrontPanelUpdatesEnabled())
                {
                    return;
                }

                // If the native notification fails, the state stays Enabled, so a later call tries
                // to disable again.
                var success = DoDisableFrontPanelUpdates(closeVIOption);
                _lastKnownPanelUpdatesEnabledState = success ? FrontPanelUpdatesEnabledState.Disabled : _lastKnownPanelUpdatesEnabledState;
            }
        }       

        private enum FrontPanelUpdatesEnabledState
        {
            Disabled = 0,
            Enabled = 1,
        }

        /// <summary>
        /// Disables the front panel updates.
        /// </summary>
        /// <param name="closeVIOption">Options on whether or not to close the reference before disabling FPUs.</param>
        /// <returns>True if the native code could be notified that FPUS are disabled.</returns>
        protected abstract bool DoDisableFrontPanelUpdates(CloseVIOption closeVIOption);

        /// <summary>
        /// Notifies the native code that the front panel state has changed.
        /// </summary>
        public void OnExecutionStateChanged()
        {
            ThrowIfDisposed();
            DoOnExecutionStateChanged();
        }
        
        /// <summary>
        /// Notifies the native code that the front panel state has changed forcefully.
        /// </summary>
        public bool ForceNotifyExecutionStateChanged()
        {
            ThrowIfDisposed();
            return ForceNotifyExecutionStateChangedCore();
        }
        
        /// <summary>
        /// Notifies the native code that the front panel state has changed.
        /// </summary>
        protected abstract void DoOnExecutionStateChanged();
        
        protected abstract bool ForceNotifyExecutionStateChangedCore();

        /// <summary>
        /// Determines if the front panel updates are enabled.
        /// </summary>
        /// <returns>True if the front panel updates are enabled, false otherwise.</returns>
        public bool AreFrontPanelUpdatesEnabled()
        {
            ThrowIfDisposed();
            lock(GetPanelUpdateStateLock())
            {
                // We have to cache the last known state because we cannot
                // check native as the deadlock will not know that the dataspace
                // doesn't have a native reference and that DataspaceWrites are
                // not allowed until a reader releases the lock, which will
                // never happen because we hold it.
                return _lastKnownPanelUpdatesEnabledState == FrontPanelUpdatesEnabledState.Enabled;
            }                        
        }
        
        /// <summary>
        /// Removes data listeners and cleans up all resources.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose call is a no-op. The invariants are checked before teardown, so a
            // corrupted listener count is reported rather than hidden.
            if(!_alreadyDisposed)
            {
                CheckObjectInvariants();
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// The dispose method that does the work of cleaning up resources.
        /// </summary>
        /// <param name="isDisposing">True if called from Dispose.</param>
        [UnfortunateButNecessary]
        protected virtual void Dispose(bool isDisposing)
        {
            // Dispose holds the handler lock and calls RemovingDataListener, which takes the same
            // lock again. This works because Monitor locks are re-entrant. _alreadyDisposed is set
            // last, so the loop below can still decrement.
            lock(GetPropertyChangedHandlerLock())
            {
                foreach (var nativeDataspaceInfo in _dataspaceInfo.Values.Where(info => info.BindableData != null))
                {
                    nativeDataspaceInfo.BindableData.CleanUpDataspace();
                }

                // Drains every remaining listener, including monitors that were added with
                // WatchForDataspaceChanges. Their monitor count is not decremented; the explicit
                // Unregister below stops the periodic updates instead.
                while( _numberOfBindableDataListeners > 0)
                {
                    RemovingDataListener(AddDataListenerOption.None);
                }

                DispatcherPeriodicUpdateManager.Unregister(this);
                _propertyChangedHandler = null;

                // From here on, ThrowIfDisposed makes most public members throw. Update,
                // RemovingDataListener and the PropertyChanged remover return quietly instead.
                _alreadyDisposed = true;
            }
        }

        /// <summary>
        /// Checks to see if the dataspace has been disposed.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if the dataspace has been disposed.</exception>
        protected void ThrowIfDisposed()
        {
            if (_alreadyDisposed)
            {
                throw new ObjectDisposedException(ToString());
            }
        }

        /// <summary>
        /// Gets a Boolean that indicates if the dataspace has been disposed.
        /// </summary>
        protected bool IsDisposed
        {
            get { return _alreadyDisposed; }
        }

        /// <summary>
        /// Determines if the passed dco index is valid or invalid -- throws an exception if it is invalid.
        /// </summary>
        /// <param name="dcoIndex">Dco index to test.</param>
        protected void ThrowIfInvalidIndex(DcoIndex dcoIndex)
        {
            // Valid indexes run from 0 to Count - 1; for example, with 3 items, index 3 throws.
            // This assumes the indexes are 0 to Count - 1 with no gaps, and AllDcos is always
            // rejected.
            if (dcoIndex == DcoIndex.AllDcos || dcoIndex.Value >= _dataspaceInfo.Count)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Dco index is {0}, but it should be between 0 and the number of dco data, inclusive.", dcoIndex));
            }
        }

        /// <summary>
        /// Tests to make sure that the object invariants are satisfied.
        /// </summary>
        [UnfortunateButNecessary]
        protected virtual void CheckObjectInvariants()
        {
            Verifier.VerifyValueIsNotNull(_dataspaceInfo, "_dataspaceInfo");
            Verifier.VerifyValueIsNotNull(_propertyChangedHandlerLock, "_propertyChangedHandlerLock");
            Verifier.VerifyValueIsNotNull(_panelUpdateStateLock, "_panelUpdateStateLock");
            Verifier.VerifyValueIsNotNull(_managedDataspaceToUnmanagedDataspaceCopyProc, "_managedDataspaceToUnmanagedDataspaceCopyProc");
            Verifier.VerifyValueIsNotNull(_nativeReferenceLock, "_nativeReferenceLock");
            Verifier.VerifyValueIsNotNull(_propertyNameToIndex, "_propertyNameToIndex");
            Verifier.VerifyValueIsNotNull(_unmanagedDataspaceToManagedDataspaceCopyProc, "_unmanagedDataspaceToManagedDataspaceCopyProc");

            const string formatString = "{0} should equal to {1}";
            // Only the counts are compared. Two names mapping to one index, which would shrink
            // _dataspaceInfo, fail here.
            Verifier.Verify(_propertyNameToIndex.Keys.Count == _dataspaceInfo.Count,
                            message => { throw new InvalidOperationException(message); },
                            string.Format(CultureInfo.InvariantCulture, formatString,
                                          "_propertyNameToIndex.Keys.Count", "_dataspaceInfo.Length"));

            Action<string> complaint = name => { throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} should be larger than 0.", name)); };
            Verifier.Verify(_numberOfBindableDataListeners, _numberOfBindableDataListeners >= 0, complaint, "_numberOfBindableDataListeners");
            Verifier.Verify(_numberOfDataspaceMonitors, _numberOfDataspaceMonitors >= 0, complaint, "_numberOfDataspaceMonitors");
        }
        
        /// <summary>
        /// Queries the native diagram for all the bindable data items.  Should be called once, after the bindable data 
        /// has finished loading and is about to go into use.
        /// </summary>
        protected internal void InitializeDataspaceFromNativeDiagram()
        {
            // This must run only after every binding is assigned, because a null BindableData
            // would throw here. It reads into managed values only, not unmanaged ones.
            foreach (var info in _dataspaceInfo.Values)
            {
                info.BindableData.ReadFromNativeDiagram(true, false);
            }
        }

        private UnmanagedNativeDataspace _unmanagedDataspace;
        private readonly UnmanagedCopyProc _unmanagedDataspaceToManagedDataspaceCopyProc;
        private readonly ManagedToUnmanagedCopyProc _managedDataspaceToUnmanagedDataspaceCopyProc;
        private readonly IDictionary<DcoIndex, NativeDataspaceInfo> _dataspaceInfo;
        private readonly List<NativeDataspaceInfo> _bindingsToUpdate;
        private int _numberOfBindableDataListeners;
        private int _numberOfDataspaceMonitors;
        private PropertyChangedEventHandler _propertyChangedHandler;
        private readonly NativeTopLevelPanelExecutable _nativeTopLevelPanelExecutable;
        private NativeMarshal _marshaler;
        private readonly Dictionary<string, int> _propertyNameToIndex;

        private EventHandler<OnlyDataListenerAddedOrRemovedArgs> _onlyDataListenerAddedOrRemovedSubscribers;
        private bool _readyToFireDataspaceChangedEvents;
        private bool _firedDataspaceChangedEventsAtLeastOnce;        
        private FrontPanelUpdatesEnabledState _lastKnownPanelUpdatesEnabledState = FrontPanelUpdatesEnabledState.Disabled;
        private bool _alreadyDisposed;
    }

    /// <summary>
    /// NativeDataspaceInfo holds the data copiers, the DCO buffer pointer and the bindable data of one data item.
    /// </summary>
    public class NativeDataspaceInfo
    {
        internal DataToBufferCopier CopyToNativeProc { get; set; }
        internal BufferToDataCopier CopyFromNativeProc { get; set; }
        internal IntPtr DcoDataPointerCache { get; set; }
        internal NativeBindableData BindableData { get; set; }

        /// <summary>
        /// Initializes a NativeDataspaceInfo instance.
        /// </summary>
        public NativeDataspaceInfo()
        {
            CopyToNativeProc = null;
            CopyFromNativeProc = null;
            DcoDataPointerCache = IntPtr.Zero;
            BindableData = null;
        }

        /// <summary>
        /// Initializes a NativeDataspaceInfo instance with the data copiers of another.
        /// </summary>
        /// <param name="value">The info to copy the data copiers from.</param>
        public NativeDataspaceInfo(NativeDataspaceInfo value)
        {
            CopyToNativeProc = value.CopyToNativeProc;
            CopyFromNativeProc = value.CopyFromNativeProc;
            // The pointer and bindable data are not copied. The new info owns neither until its
            // own dataspace sets them.
            DcoDataPointerCache = IntPtr.Zero;
            BindableData = null;            
        }
    }

}
