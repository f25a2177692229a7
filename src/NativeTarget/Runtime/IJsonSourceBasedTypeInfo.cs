using NationalInstruments.DataTypes;

namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary>This interface defines the extension of the IJsonTypeSerialization interface.</summary>
    public interface IJsonSourceBasedTypeInfo
    {
        ///<summary>Gets the name of the type.</summary>
        ///<param name="sourceBasedType">NIType source based type</param>
        ///<returns>String name of type.</returns>
        string GetRuntimeName(NIType sourceBasedType);

        ///<summary>Gets the child type info.</summary>
        ///<param name="sourceBasedType">Interpret based on the TYPE that is passed in.</param>
        ///<returns>Interface of Source Based Type Info from that type.</returns>
        IJsonSourceBasedTypeInfo GetChildTypeInfo(NIType sourceBasedType);
    }
}
