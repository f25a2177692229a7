using System;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Container for native data in a CallStackEntry structure.
    /// </summary>
    public struct CallStackEntryData : IEquatable<CallStackEntryData>
    {
        /// <summary>
        /// Gets/sets the Caller ID.
        /// </summary>
        public IntPtr CallerIdentifier
        {
            // Holds only the raw pointer value; nothing in this struct frees it.
            get; set;
        }

        /// <summary>
        /// Gets/sets the vi name.
        /// </summary>
        public IntPtr VIName
        {
            get; set;
        }

        /// <summary>
        /// Gets/sets the clone number.
        /// </summary>
        public int CloneNumber
        {
            get; set;
        }


        /// <summary>
        /// Determines whether the specified instance is equal to another specified <see cref="CallStackEntryData"/> instance.
        /// </summary>
        /// <param name="other">The instance to compare with this instance.</param>
        /// <returns>
        /// true if the value parameter equals the value of this instance; otherwise, false.
        /// </returns>
        public bool Equals(CallStackEntryData other)
        {
            // Compares pointer values, not the data they point to. Two entries whose name pointers
            // differ but point to equal names are therefore unequal.
            return Equals(CallerIdentifier, other.CallerIdentifier) && Equals(VIName, other.VIName) && CloneNumber == other.CloneNumber;
        }

        /// <summary>
        /// Determines whether the specified instance is equal to another specified <see cref="CallStackEntryData"/> instance.
        /// </summary>
        /// <param name="obj">The instance to compare with this instance.</param>
        /// <returns>
        /// true if the value parameter equals the value of this instance; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Null and any other type compare as unequal.
            if (ReferenceEquals(null, obj)) return false;
            return obj is CallStackEntryData && Equals((CallStackEntryData)obj);
        }

        /// <summary>
        /// Returns the hashcode of the <see cref="CallStackEntryData"/> instance.
        /// </summary>
        /// <returns>The hashcode.</returns>
        public override int GetHashCode()
        {
            unchecked
            {
                // A zero pointer contributes 0, and fields are mixed with the multiplier 397. For
                // example, with both pointers zero and CloneNumber 5, the hash is (0*397 ^ 0)*397
                // ^ 5 = 5.
                var hashCode = (CallerIdentifier != IntPtr.Zero ? CallerIdentifier.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (VIName != IntPtr.Zero ? VIName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ CloneNumber;
                return hashCode;
            }
        }

        /// <summary>
        /// Determines whether specified instances are equal.
        /// </summary>
        /// <param name="left">One object to compare.</param>
        /// <param name="right">The other object to compare.</param>
        /// <returns>True if the instances are equal; false otherwise.</returns>
        public static bool operator ==(CallStackEntryData left, CallStackEntryData right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Determines whether specified instances are notequal.
        /// </summary>
        /// <param name="left">One object to compare.</param>
        /// <param name="right">The other object to compare.</param>
        /// <returns>True if the instances are different; false otherwise.</returns>
        public static bool operator !=(CallStackEntryData left, CallStackEntryData right)
        {
            return !left.Equals(right);
        }
    }
}
