using System;
using System.Diagnostics;
using System.Globalization;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Encapsulates the index value of a DCO including verification of the value.
    /// </summary>
    [DebuggerDisplay("Index = {_indexValue}")]
    public struct DcoIndex : IEquatable<DcoIndex>
    {
        /// <summary>
        /// Special index value to indicate DCOs can be available at runtime, it really means "No DCO index".
        /// </summary>
        public static readonly DcoIndex AllDcos = new DcoIndex(-1);
        /// <summary>
        /// The constructor keeps this at -1 or above, and -1 is AllDcos. default(DcoIndex) bypasses
        /// the constructor and holds 0.
        /// </summary>
        private readonly int _indexValue;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="DcoIndex"/> structure.
        /// </summary>
        /// <param name="indexValue">Index value of DCO.</param>
        public DcoIndex(int indexValue)
        {
            // Any value below -1, such as -2, throws ArgumentOutOfRangeException naming
            // indexValue.
            Verifier.Verify(indexValue, (indexValue >= -1),
                paramName => { throw new ArgumentOutOfRangeException(paramName); }, "indexValue");
            _indexValue = indexValue;
        }
        
        /// <summary>
        /// Gets the integer value of this index.
        /// </summary>
        public int Value
        {
            get { return _indexValue; }
        }
        
        /// <summary>
        /// Returns the hash code for this <see cref="DcoIndex"/> instance.
        /// </summary>
        /// <returns>A 32-bit signed integer hash code.</returns>
        public override int GetHashCode()
        {
            // The value itself serves as the hash, so distinct indices never collide; AllDcos
            // hashes to -1.
            return _indexValue;
        }
        
        /// <summary>
        /// Returns a value indicating whether this instance is equal to a specified object.
        /// </summary>
        /// <param name="obj">Another object to compare.</param>
        /// <returns>True when the value of this instance is the same as the given object's.</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is DcoIndex))
            {
                return false;
            }
            return (Equals((DcoIndex)obj));
        }
        
        /// <summary>
        /// Indicates whether the value of this instance is equal to the value of the specified instance.
        /// </summary>
        /// <param name="other">The object to compare to this instance.</param>
        /// <returns>True if the two instances represent the same value.</returns>
        public bool Equals(DcoIndex other)
        {
            // Equality depends only on the integer value, so an index built from -1 equals
            // AllDcos.
            return _indexValue == other._indexValue;
        }
        
        /// <summary>
        /// Indicates whether the values of two specified <see cref="DcoIndex" /> instances are equal.
        /// </summary>
        /// <param name="index1">The first object to compare.</param>
        /// <param name="index2">The second object to compare.</param>
        /// <returns>True when the values of the two objects are the same.</returns>
        public static bool operator ==(DcoIndex index1, DcoIndex index2)
        {
            return index1.Equals(index2);
        }
        
        /// <summary>
        /// Indicates whether the values of two specified <see cref="DcoIndex" /> instances are equal.
        /// </summary>
        /// <param name="index1">First object to compare.</param>
        /// <param name="index2">Second object to compare.</param>
        /// <returns>True when the values of the two instances are different.</returns>
        public static bool operator !=(DcoIndex index1, DcoIndex index2)
        {
            return !index1.Equals(index2);
        }
        
        /// <summary>
        /// Converts an instance of this class to a string.
        /// </summary>
        /// <returns>A string containing the integer value of this index.</returns>
        public override string ToString()
        {
            // Invariant culture keeps the output the same under every culture, so AllDcos always
            // prints as "-1".
            return _indexValue.ToString(CultureInfo.InvariantCulture);
        }
    }
}
