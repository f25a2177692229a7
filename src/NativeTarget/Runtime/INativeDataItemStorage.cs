using System;

namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary>Defines an INativeDataItemStorage interface.</summary>
    public interface INativeDataItemStorage : IEquatable<INativeDataItemStorage>
    {
        ///<summary>Gets the type of data item.</summary>
        Type DataItemType { get; }

        ///<summary>Gets the Bindable data type.</summary> 
        Type BindableDataType { get; }

        ///<summary>Gets the default value for a type. </summary>
        object DefaultValue { get; }

        ///<summary>Gets a value indicating whether the storage is buffered.</summary> 
        bool IsBuffered { get; }
    }
}
