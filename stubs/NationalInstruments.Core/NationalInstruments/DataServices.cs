// Stand-in for the outside framework's data value services.
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;

namespace NationalInstruments
{
    /// <summary>Services on data values.</summary>
    public static class DataServices
    {
        /// <summary>
        /// Whether two values of the given type hold the same data: arrays element by element (same
        /// shape), clusters field by field, anything else by its own equality.
        /// </summary>
        public static bool AreDataValuesEquivalent(NIType type, object a, object b) => DataValueEquality.AreEquivalent(a, b);
    }
}
