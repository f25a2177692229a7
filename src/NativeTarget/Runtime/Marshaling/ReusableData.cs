/*
 * Holds a value so copiers can pass it as current data to a reader; Wrap maps null to null, so no
 * wrapper ever holds null.
 */
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    internal sealed class ReusableData
    {
        internal object Value { get; }

        internal static ReusableData Wrap(object value)
        {
            if (value == null)
            {
                return null;
            }

            return new ReusableData(value);
        }

        internal static T UnwrapTo<T>(object data)
        {
            ReusableData reusableData = data as ReusableData;

            // Anything that is not a ReusableData, null included, gives a null value before the
            // cast.
            return (T)reusableData?.Value;
        }

        private ReusableData(object value)
        {
            Value = value;
        }
    }
}
