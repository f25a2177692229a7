/*
 * Looks up the unmanaged bindable data of a native dataspace by property name, and lets the owning
 * dataspace send property-change notices to subscribers.
 */
using System.ComponentModel;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Provides access to the unmanaged bindable data of a native dataspace.
    /// </summary>
    public class UnmanagedNativeDataspace : INotifyPropertyChanged
    {
        private NativeDataspace _owner;
        
        internal UnmanagedNativeDataspace(NativeDataspace owner)
        {
            _owner = owner;
        }
        
        public IUnmanagedBindableData this[string propertyName]
        {
            // Looks up the named item on the owner on every access; nothing is cached here.
            get { return _owner[propertyName].UnmanagedData; }
        }
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                // Raised only when the owner calls this method; reading the indexer never raises
                // it.
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
