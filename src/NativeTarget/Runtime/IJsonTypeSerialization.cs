using NationalInstruments.DataTypes;

namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary>This interface defines the type serialization for JSon Serialization of NIType's.</summary>
    public interface IJsonTypeSerialization
    {
        ///<summary>Provides the Type in String Format.</summary>
        ///<param name="type">The NIType of the type for serialization.</param>
        ///<param name="typeInfo">ISourceBasedTypeInfo to get more detailed name info from types that are not sufficient in NIType.</param>
        ///<returns>String representation of the type.</returns>
        string BasicTypeFromNIType(NIType type, IJsonSourceBasedTypeInfo typeInfo);

        ///<summary>Provides the Type in String Format</summary>
        ///<param name="type">The NIType of the type for serialization.</param>
        ///<param name="needQuoting">Is this parameter part of an aggregate or cluster?</param>
        ///<param name="typeInfo">ISourceBasedTypeInfo to get more detailed name info from types that are not sufficient in NIType.</param>
        ///<returns>String representation of the type.</returns>
        string BasicTypeFromNIType(NIType type, bool needQuoting, IJsonSourceBasedTypeInfo typeInfo);

        ///<summary>Provides the Type in String Format.</summary>
        ///<param name="parameter">NIType, of the Parameter for serialization</param>
        ///<param name="typeInfo">ISourceBasedTypeInfo to get more detailed name info from types that are not sufficient in NIType.</param>
        ///<returns>String representation of the type.</returns>
        string BasicTypeFromIParameterInfo(NIType parameter, IJsonSourceBasedTypeInfo typeInfo);

        ///<summary>Provides the Type in String Format.</summary>
        ///<param name="parameter">NIType, of the Parameter for serialization</param>
        ///<param name="needQuoting">Is this parameter part of an aggregate or cluster?</param>
        ///<param name="typeInfo">ISourceBasedTypeInfo to get more detailed name info from types that are not sufficient in NIType.</param>
        ///<returns>String representation of the type.</returns>
        string BasicTypeFromIParameterInfo(NIType parameter, bool needQuoting, IJsonSourceBasedTypeInfo typeInfo);
    }
}
