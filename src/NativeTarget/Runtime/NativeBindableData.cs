using System;
using System.Diagnostics;
using System.ComponentModel;
using NationalInstruments.DataInfrastructure;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.Restricted.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Represents an IBindableData object that marshals between native diagram data and front panel control data.
    /// 
    /// This is similar to an INotifyPropertyChanged object with the "Value" property that is specialized
    /// for dataspaces. The NativeBindableData object caches the value of the control or indicator about once per
    /// UI tick to prevent blocking recurring events and non-UI threads from asking for the value.
    /// 
    /// The value property setter will also go out and notify the native dataspace to update the runtime's value.
    ///
    /// When the toolkit is done with this class, CleanUpDataspace must be called to detach the dataspace from this object.
    /// </summary>
    [DebuggerDisplay("{Name}, {_value}, {_index}, {_dataspace}")]
    public class NativeBindableData : IBindableData
    {
        /// <summary>
        /// Creates a new NativeBindableData object that will marshal data between the native diagram and toolkit.
        /// </summary>
        /// <param name="name">The fully qualified name of the control or indicator represented by this object.</param>
        /// <param name="value">The initial value to use for this control or indicator.</param>
        /// <param name="index">The index of this control or indicator that is used to marshal data between managed and native code.</param>
        /// <param name="marshalledType">The native data type for this control or indicator.</param>
        /// <param name="dataspace">The NativeDataspace object that should be used to marshal data for this control or indicator.</param>
        public NativeBindableData(string name, object value, DcoIndex index, Type marshalledType, NativeDataspace dataspace)
        {
            Verifier.VerifyArgumentIsNotNullOrEmpty(name, "name");
            Verifier.VerifyArgumentIsNotNull(dataspace, "dataspace");

            Name = name;
            _value = value;
            _index = index;
            _dataspace = dataspace;
            // Stays true until CleanUpDataspace; after that every accessor except Value's getter
            // throws InvalidOperationException.
            _dataspaceIsValid = true;
            MarshalledType = marshalledType;
            _unmanagedBindableData = new NativeUnmanagedBindableData(this);
        }

        /// <summary>
        /// Adds or removes an object that observes this object.
        /// </summary>
        /// <remarks>Since this is the only component tracking changes for this data
        /// item, this completely controls our update behavior.</remarks>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                lock (_propertyChangedLock)
                {
                    if (_dataspaceIsValid)
                    {
                        // Each subscription increments the dataspace's listener interest and each
                        // removal decrements it, so adds and removes must stay paired; after
                        // cleanup both are silently ignored.
                        _dataspace.AddingDataListener(AddDataListenerOption.WatchForDataspaceChanges);
                        _propertyChangedHandler += value;
                    }
                }
            }
            remove
            {
                lock (_propertyChangedLock)
                {
                    if (_dataspaceIsValid)
                    {
                        _dataspace.RemovingDataListener(AddDataListenerOption.WatchForDataspaceChanges);
                        _propertyChangedHandler -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Returns an object providing unmanaged code access to this control's or indicator's data.
        /// </summary>
        public IUnmanagedBindableData UnmanagedData
        {
            get { return _unmanagedBindableData; }
        }

        /// <summary>
        /// Returns whether CleanUpDataspace has been called on this object.
        /// </summary>
        internal bool DataspaceIsValid
        {
            get { return _dataspaceIsValid; }
        }

        /// <summary>
        /// Returns the dataspace associated with this object.
        /// </summary>
        internal NativeDataspace Dataspace
        {
            get { return _dataspace; }
        }

        /// <summary>
        /// Gets or sets the fully qualified name of the control or indicator represented by this object.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// This routine checks to see if the value of the control or indicator represented by this object needs to be refreshed.
        /// If the value has been changed by the native diagram, the NativeBindableData object's cached value will be updated and
        /// FireDataChangedEvents will need to be called. If the "Value" property has changed and the native diagram is now busy,
        /// ShouldUpdateBinding will attempt to write back the changed value to the native diagram.
        /// </summary>
        /// <param name="bindingUpdateCondition">The condition under which the binding should be read from native code.</param>
        /// <returns>Whether a request has been made to raise the PropertyChangedEvent event on a non-UI thread.</returns>
        /// <exception cref="InvalidOperationException">This NativeBindableData object is in an invalid state.</exception>
        public bool ShouldUpdateBinding(PeriodicUpdateCondition bindingUpdateCondition)
        {
            // If our dataset isn't valid, don't do anything.
            if (!_dataspaceIsValid)
            {
                throw new InvalidOperationException();
            }

            // See if we're waiting on an update from the runtime.
            bool runtimeNeedsUpdate = _dataspace.DoesBindingNeedUpdate(_index);

            lock (_valueLock)
            {
                // Managed observers are served only if the condition is Always or a
                // PropertyChanged handler is attached, and only when there is new runtime data or
                // an earlier update was skipped.
                bool shouldReadManaged =
                    bindingUpdateCondition == PeriodicUpdateCondition.Always || _propertyChangedHandler != null;

                shouldReadManaged = shouldReadManaged && (runtimeNeedsUpdate || _missedManagedUpdate);

                bool shouldReadUnmanaged = bindingUpdateCondition == PeriodicUpdateCondition.Always ||
                                           _unmanagedBindableData.HasObservers();

                shouldReadUnmanaged = shouldReadUnmanaged && (runtimeNeedsUpdate || _missedUnmanagedUpdate);

                // When the runtime has nothing new but managed code wrote a value, the cached
                // value is already current, so only a change notification is queued.
                if (!runtimeNeedsUpdate && _valueChangedFromManaged)
                {
                    // If the runtime worked on the last cached value of data, don't bother writing
                    // back the data. Instead, just signal that the host will update the Value
                    // property.
                    _valueChangedFromManaged = false;
                    _firePending = true;
                }
                else if (shouldReadManaged || shouldReadUnmanaged)
                {
                    // Read the value from the native diagram for the observers that need it.
                    ReadFromNativeDiagram(shouldReadManaged, shouldReadUnmanaged);
                    // A missed flag stays set for any observer kind not read now, so the next
                    // eligible call reads for it even if the runtime has nothing new.
                    _missedManagedUpdate = !shouldReadManaged;
                    _missedUnmanagedUpdate = !shouldReadUnmanaged;
                }
                else
                {
                    // Nobody needs the value now; remember that an update was missed.
                    if (runtimeNeedsUpdate)
                    {
                        _missedManagedUpdate = true;
                        _missedUnmanagedUpdate = true;
                    }
                }
            }

            // Stays true until FireDataChangedEvents is called; the caller is expected to call it
            // when this returns true.
            return _firePending;
        }

        /// <summary>
        /// This routine performs an unconditional marshal of the value of the control or indicator from the native diagram.
        /// It does not check to see if the native diagram has more recent data than the cached data. Instead, the cached data
        /// is considered to be the out of date data.
        /// </summary>
        /// <returns>The value read from the diagram.</returns>
        /// <exception cref="InvalidOperationException">This NativeBindableData object is in an invalid state.</exception>
        internal object ReadFromNativeDiagram()
        {
            return ReadFromNativeDiagram(true, false);
        }

        /// <summary>
        /// This routine performs an unconditional marshal of the value of the control or indicator from the native diagram.
        /// It does not check to see if the native diagram has more recent data than the cached data. Instead, the cached data
        /// is considered to be the out of date data.
        /// </summary>
        /// <param name="updateManaged">If this read should updates the value(s) exposed by managed code.</param>
        /// <param name="updateUnmanaged">If this read should update the value(s) exposed by unmanaged code.</param>
        /// <returns>The value read from the diagram if updateManaged is specified, otherwise the cached managed value.</returns>
        /// <exception cref="InvalidOperationException">This NativeBindableData object is in an invalid state.</exception>
        internal object ReadFromNativeDiagram(bool updateManaged, bool updateUnmanaged)
        {
            // If our dataset isn't valid, don't do anything.
            if (!_dataspaceIsValid)
            {
                throw new InvalidOperationException();
            }

            try
            {
                lock (_valueLock)
                {
                    // Any pending managed write is superseded by the value read here.
                    _valueChangedFromManaged = false;
                    var oldValue = _value;
                    // The current cached value is passed in, and the dataspace may reuse it when
                    // building the result.
                    _value = _dataspace.ReadFromNativeDiagram(_index, _value, updateManaged, updateUnmanaged);
                    if (updateManaged)
                    {
                        // Passing false marks this change as coming from the diagram; the Value
                        // setter passes true.
                        _dataspace.SignalDataspacePropertyChanged(Name, oldValue, _value, false);
                        _firePending = true;
                    }
                    return _value;
                }
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
        }

        /// <summary>
        /// Read / Write the value of the control or indicator represented by this object.
        /// 
        /// The getter will cache the value of the control about once per UI tick. 
        /// The setter will forcefully write the data to the native diagram.
        /// 
        /// Note that setting the value will cache a copy of the passed value and use it except when there's ambiguity or the runtime
        /// overwrites the cached value.
        /// 
        /// If multiple object share a reference type value and one edits the reference value, the copies won't be aware of the change.
        /// If all references are cloned between the native diagram and toolkit, this isn't a problem.
        /// </summary>
        /// <exception cref="InvalidOperationException">This NativeBindableData object is in an invalid state.</exception>
        public object Value
        {
            get
            {
                // With no subscribers nothing refreshes the cache periodically, so a skipped
                // runtime update is pulled in here before the read, while the dataspace is valid.
                if (_dataspaceIsValid && _missedManagedUpdate && _propertyChangedHandler == null && ShouldUpdateBinding(PeriodicUpdateCondition.Always))
                {
                    // We are reading the Value property with no PropertyChanged subscribers and
                    // may have missed an update from the runtime, so read it now and fire the change events.
                    FireDataChangedEvents();
                }

                // Reading from the native diagram isn't atomic without a lock, so just grab
                // a snapshot of the object.
                lock (_valueLock)
                {
                    return _value;
                }
            }
            set
            {
                // If our dataset isn't valid, don't do anything.
                if (!_dataspaceIsValid)
                {
                    throw new InvalidOperationException();
                }

                // Read without _valueLock, so oldValue can be stale if another thread writes
                // concurrently.
                object oldValue = _value;
                SetValue(value);

                // Update the value in the dataspace.
                _dataspace.SignalDataspacePropertyChanged(Name, oldValue, value, true);
            }
        }

        /// <summary>
        /// Illegal calls to SetValue on a cleaned up dataspace calls looks like to the callers is a successful call. To avoid this
        /// scenario, we'll throw an exception if this method is called after cleanup happens. This is necessary because callers of
        /// this method can't ensure the dataspace-provided object is stable.
        /// </summary>
        /// <param name="newValue">The value to cache for this control or indicator. The new value will be written to the native
        /// dataspace/diagram.</param>
        /// <exception cref="InvalidOperationException">This NativeBindableData object is in an invalid state.</exception>
        public void SetValue(object newValue)
        {
            // If our dataset isn't valid, don't do anything.
            if (!_dataspaceIsValid)
            {
                throw new InvalidOperationException();
            }

            // The value is cached before the dataspace write, because WriteToNativeDiagram reads
            // it back by index; the write itself runs outside the lock.
            lock (_valueLock)
                _value = newValue;
            _dataspace.WriteToNativeDiagram(_index);

            // Set only after the write returns, so a failed write leaves the flag unchanged.
            lock (_valueLock)
                _valueChangedFromManaged = true;
        }

        /// <summary>
        /// Illegal calls to SetUIValue on a cleaned up dataspace calls looks like to the callers is a successful call. To avoid this
        /// scenario, we'll throw an exception if this method is called after cleanup happens.
        /// </summary>
        /// <param name="newValue">The new value to cache for this object. The value will not be marshalled to the native diagram.</param>
        /// <exception cref="InvalidOperationException">This NativeBindableData object is in an invalid state.</exception>
        internal void SetUIValue(object newValue)
        {
            // If our dataset isn't valid, don't do anything.
            if (!_dataspaceIsValid)
            {
                throw new InvalidOperationException();
            }

            lock (_valueLock)
            {
                _value = newValue;
            }
        }

        /// <summary>
        /// This routine attempts to get the value from the underlying control on the toolkit end. If the data is not valid,
        /// the caller will receive a thrown InvalidOperationException exception.
        /// </summary>
        /// <returns>The current cached value of this control or indicator.</returns>
        /// <exception cref="InvalidOperationException">This NativeBindableData object is in an invalid state.</exception>
        internal object GetUIValue()
        {
            // If our dataset isn't valid, don't do anything.
            if (!_dataspaceIsValid)
            {
                throw new InvalidOperationException();
            }

            lock (_valueLock)
            {
                return _value;
            }
        }

        /// <summary>
        /// The native data type of this control or indicator. This property is only accurate on construction.
        /// </summary>
        internal Type MarshalledType
        {
            get;
            set;
        }

        /// <summary>
        /// Invokes the PropertyChanged.
        /// </summary>
        public void FireDataChangedEvents()
        {
            // Cleared before invoking so a notification raised during the handler can queue a new
            // fire.
            _firePending = false;
            // Copied to a local so a concurrent unsubscribe or CleanUpDataspace cannot null it
            // between the check and the call.
            var handler = _propertyChangedHandler;
            if (handler != null)
            {
                try
                {
                    handler(this, new PropertyChangedEventArgs("Value"));
                }
                catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
                {
                    // Exception may occur after the dataspace is cleaned up. The client won't
                    // know that the data is no longer valid.
                }
            }
        }

        /// <summary>
        /// Returns the dataspace index provided on construction.
        /// </summary>
        internal DcoIndex Index
        {
            get { return _index; }
        }

        /// <summary>
        /// Detaches this object from the dataspace.
        /// </summary>
        internal void CleanUpDataspace()
        {
            // When the data source goes away, we need to clean up.
            _dataspaceIsValid = false;
            // Drops subscribers without calling RemovingDataListener, since the dataspace is no
            // longer used after cleanup.
            _propertyChangedHandler = null;
        }

        private object _value;
        private readonly DcoIndex _index;
        private readonly NativeDataspace _dataspace;
        private bool _dataspaceIsValid;
        private PropertyChangedEventHandler _propertyChangedHandler;
        private readonly object _propertyChangedLock = new object();
        private readonly object _valueLock = new object();
        private bool _valueChangedFromManaged;
        private NativeUnmanagedBindableData _unmanagedBindableData;

        // This prevents us from allocating lambdas when calling FireDataChangedEvents
        private bool _firePending = false;

        // Set to true to force a value update when the binding is read next
        private bool _missedManagedUpdate = false;
        private bool _missedUnmanagedUpdate = false;
    }
}
