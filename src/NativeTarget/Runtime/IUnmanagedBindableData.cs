using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using System.ComponentModel;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// This interface defines an unmanaged (native?) bindable data object.
    /// </summary>
    public interface IUnmanagedBindableData : INotifyPropertyChanged
    {
        ///<summary>
        ///Gets the Bindable Data.
        ///This property is constant over the life of an IUnmanagedBindableData. It
        ///is strictly used for convenience.
        ///</summary>
        IBindableData BindableData { get; }

        ///<summary>Gets the value.</summary>
        UnmanagedDataWrapper Value { get; set; }
    }
}
