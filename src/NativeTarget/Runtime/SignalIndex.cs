using System;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Used to identify specific signals within the array of signal nodes declared in a VI signature
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Index = {_indexValue}")]
    public struct SignalIndex : IEquatable<SignalIndex>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="indexValue">The value used to identify a signal</param>
        public SignalIndex(int indexValue)
        {
            // Negative values are rejected here, but default(SignalIndex) still holds 0 without
            // passing this check.
            Verifier.Verify(indexValue, (indexValue >= 0), paramName => { throw new ArgumentOutOfRangeException(paramName); }, nameof(indexValue));

            _indexValue = indexValue;
        }

        /// <summary>
        /// The value used to identify a signal
        /// </summary>
        public int Value { get { return _indexValue; } }

        /// <summary>
        /// Indicates whether or not this will refer to the same index as another
        /// </summary>
        /// <param name="other">The other SignalIndex</param>
        /// <returns>A Boolean indicating if this SignalIndex refers to the same index as another</returns>
        public bool Equals(SignalIndex other)
        {
            return _indexValue == other._indexValue;
        }

        /// <summary>
        /// Gets a Boolean indicating if this instance is equal to another
        /// </summary>
        /// <param name="obj">The other object</param>
        /// <returns>A Boolean indicating if this instance is equal to the other</returns>
        public override bool Equals(object obj)
        {
            // Anything that is not a SignalIndex compares unequal, including null and a boxed int
            // with the same value.
            if (!(obj is SignalIndex))
            {
                return false;
            }

            return Equals((SignalIndex)obj);
        }

        /// <summary>
        /// A comparator for similar objects
        /// </summary>
        /// <param name="left">The first SignalIndex to check for equality</param>
        /// <param name="right">The other SignalIndex</param>
        /// <returns>A Boolean disclosing if they are equal to one another</returns>
        public static bool operator ==(SignalIndex left, SignalIndex right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// A comparator for dissimilar objects
        /// </summary>
        /// <param name="left">The first SignalIndex to check for equality</param>
        /// <param name="right">The other SignalIndex</param>
        /// <returns>A Boolean disclosing if they are NOT equal to one another</returns>
        public static bool operator !=(SignalIndex left, SignalIndex right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// A hash code so that this object can be used in collections and dictionaries that require such
        /// </summary>
        /// <returns>The hash code for this object's current state</returns>
        public override int GetHashCode()
        {
            // The index itself is the hash, so equal indexes always hash alike and distinct
            // indexes never collide.
            return _indexValue;
        }

        /// <summary>
        /// Used when writing values of this type to collections or outputs of various types like StringBuilders
        /// </summary>
        /// <returns>The string representation of this object</returns>
        public override string ToString()
        {
            // Invariant culture keeps the text free of locale-specific formatting, so index 12
            // always prints "12".
            return _indexValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private readonly int _indexValue;
    }
}
