using NationalInstruments.Core;
using NationalInstruments.DataTypes;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Static Helper that serializes a Refnum (native execution) back to the NIType's that LabVIEW generates.
    /// </summary>
    public interface IRefnumNativeExecutionJSONSerializerHelper
    {
        ///<summary>Handles a refnum type for URT apps.</summary>
        ///<param name="refnumType">Interprets the refnum type based on NIType</param>
        ///<returns>True if refnum type supported by URT.</returns>
        bool HandlesRefnumType(NIType refnumType);

        ///<summary> Get the native execution information from a refnum type.</summary>
        ///<param name="refnumType">Interprets the refnum type based on NIType</param>
        ///<returns>Native Execution Information.</returns> 
        RefnumNativeExecutionInformation GetNativeExecutionInformation(NIType refnumType);
    }
}
