using System;
using System.ComponentModel;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using NationalInstruments.DataTypes;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// This provides an implementation of <see cref="IUnmanagedBindableData"/> for native targets.
    /// </summary>
    public unsafe class NativeUnmanagedBindableData : IUnmanagedBindableData
    {
        private readonly NativeBindableData _bindableData;
        private readonly UnmanagedCopyProc _copyProc;
        private readonly object _propertyChangedLock = new object();
        private PropertyChangedEventHandler _propertyChangedHandler;
        
        /// <summary>
        /// Non-null only while UpdateBindings is running. AccessData passes this pointer to the
        /// accessor, so outside a change notification the accessor receives null.
        /// </summary>
        private byte* _currentValue = null;
        private UnmanagedDataWrapper _value = new UnmanagedDataWrapper();
        
        /// <summary>
        /// Constructor for the NativeUnmanagedBindableData class.
        /// </summary>
        /// <param name="bindableData"> The data that the Bindings will be applied to.</param>
        internal NativeUnmanagedBindableData(NativeBindableData bindableData)
        {
            _value.Data = this;
            _bindableData = bindableData;
            // The delegate is created once and cached, so every read of CopyProc returns the same
            // instance.
            _copyProc = UpdateBindings;
        }
        
        /// <summary>
        /// Gets the copy proc used for the bindings.
        /// </summary>
        internal UnmanagedCopyProc CopyProc
        {
            get { return _copyProc; }
        }
        
        /// <summary>
        /// This implementation of the Update method is the callback procedure
        /// that will be called from any needed bindings.
        /// </summary>
        /// <param name="buffer"> Buffer to receive the data.</param>
        /// <param name="dataIndex">The index being updated.</param>
        internal void UpdateBindings(byte* buffer, DcoIndex dataIndex)
        {
            try
            {
                _currentValue = buffer;
                // A fresh wrapper is published on every update, so Value never returns the same
                // object before and after a change.
                _value = new UnmanagedDataWrapper
                {
                    Data = this
                };
                
                // Copies the handler into a local so that an unsubscribe between the null check
                // and the call cannot leave it null.
                var handler = _propertyChangedHandler;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs("Value"));
                }
            }
            finally
            {
                // Runs even if a handler throws, so the buffer pointer is never left visible after
                // the callback returns.
                _currentValue = null;
            }
        }
        
        /// <summary>
        /// Indicates if there are any clients attached for property changed events.
        /// </summary>
        /// <returns>True if there are any event handlers attached; otherwise, false.</returns>
        internal bool HasObservers()
        {
            return (_propertyChangedHandler != null);
        }
        
        #region IUnmanagedBindableData Implementation
        
        /// <summary>
        /// Gets the <see cref="IBindableData"/> on which to subscribe for Change events.
        /// </summary>
        public IBindableData BindableData
        {
            get { return _bindableData; }
        }
        
        /// <summary>
        /// Get the current value of this data item.
        /// </summary>
        public UnmanagedDataWrapper Value
        {
            get { return _value; }
            
            // Values flow only from native code through UpdateBindings; this setter always throws.
            set { throw new InvalidOperationException("Unmanaged Value currently cannot be set."); }
        }
        
        /// <summary>
        /// This will provide access to the data in a safe manner. Marshaled data
        /// may not be safe if used outside the scope of the callback method. It
        /// is possible to obtain an unsafe pointer to the data inside the accessor.
        /// </summary>
        /// <typeparam name="T">Type of accessor that the data will be handed back to.</typeparam>
        /// <param name="accessor">Allows access to the data item.</param>
        public void AccessData<T>(UnmanagedDataAccessor<T> accessor)
        {
            // A null UI value becomes default(T). A non-null value that is not a T throws
            // InvalidCastException on the cast.
            Log.Assert(0u, typeof(T).IsAssignableFrom(MarshalledType), "Type Mismatch");
            var uiValue = _bindableData.GetUIValue();
            T converted = (uiValue != null) ? (T)uiValue : default(T);
            accessor(_currentValue, converted);
        }
        
        /// <summary>
        /// Gets the managed version of the type of data that will be marshaled.
        /// </summary>
        public Type MarshalledType
        {
            get { return _bindableData.MarshalledType; }
        }
        
        /// <summary>
        /// Change notification for the managed binding.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // The lock pairs each dataspace listener registration with its handler change.
                // When DataspaceIsValid is false, add does nothing and the handler is never
                // attached.
                lock (_propertyChangedLock)
                {
                    // Only do subscribe tracking if we have a valid container and type
                    if (_bindableData.DataspaceIsValid)
                    {
                        _bindableData.Dataspace.AddingDataListener(AddDataListenerOption.WatchForDataspaceChanges);
                        _propertyChangedHandler += value;
                    }
                }
            }
            
            remove
            {
                // Mirrors add: when the dataspace is not valid, neither the listener count nor the
                // handler changes.
                lock (_propertyChangedLock)
                {
                    // Only do subscribe tracking if we have a valid container and type
                    if (_bindableData.DataspaceIsValid)
                    {
                        _bindableData.Dataspace.RemovingDataListener(AddDataListenerOption.WatchForDataspaceChanges);
                        _propertyChangedHandler -= value;
                    }
                }
            }
        }
        #endregion
        
    }
}
