using NationalInstruments.DataTypes;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    ///  This function will support converting the native data type of a refnum to the NIType, used by
    ///  NativeDataType to do this conversion to NIType.  This API is not meant to be in any API pack, all
    ///  clients should see the refnum as an LVObjectReference until they come across it in serialization.
    ///  This was done because providig the API in NationalInstruments.NativeTarget the assembly is required by all
    ///  URT apps.  This made the API only available for URT and FF.
    /// </summary>
    public interface IRefnumNativeDataTypeToNITypeExecutionHelper
    {
        ///<summary><see cref="NativeDataType"/> to Nitype engine.</summary>
        ///<param name="nativeDataType"><see cref="NativeDataType" /> to convert.</param> 
        ///<param name="serializer"><see cref="IJsonTypeSerialization" /> for conversion.</param>
        ///<returns><see cref="NIType" />Result of the conversion.</returns>
        NIType GetNIType(NativeDataType nativeDataType, IJsonTypeSerialization serializer);
    }
}
