using System.Collections.Generic;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    ///     This class contains the DataItem name to NativeDataType mapping. That is a map from DataItem name into
    ///     LabVIEW's variant data (for both intrinsic and non intrinsic types).
    /// </summary>
    public interface IDataItemTypeMap
    {
        /// <summary>
        ///     Get the DataItem NativeDataType. Must be called after native instruction set has been loaded.
        /// </summary>
        /// <param name="index"><see cref="DcoIndex"/> of the data access point.</param>
        /// <returns>NativeDataType as a marshable type.</returns>
        NativeDataType GetDataItemNativeDataType(DcoIndex index);

        /// <summary>
        ///     Get Chart/Graph Historical DataItem NativeDataType. Must be called after native instruction set has been loaded.
        /// </summary>
        /// <param name="index"><see cref="DcoIndex"/> of the data access point.</param>
        /// <returns>NativeDataTypes as a collection.</returns>
        IReadOnlyList<NativeDataType> GetChartHistoricalDataType(DcoIndex index);
    }
}
