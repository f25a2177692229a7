namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// This class contains the SignalType to NativeDataType Mapping.
    /// That is a map from SignalIndex into the LabVIEW's variant data.
    /// </summary>
    public interface ISignalTypeMap
    {
        /// <summary>
        /// Get the SignalType NativeDataType. Must be called after native instruction set has been loaded.
        /// </summary>
        /// <param name="signalIndex">The index of the signal.</param>
        /// <returns>NativeDataType as a marshable type.</returns>
        NativeDataType GetSignalNativeDataType(SignalIndex signalIndex);
    }
}
