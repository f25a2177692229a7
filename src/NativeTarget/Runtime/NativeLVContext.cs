using System;
using System.Globalization;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// This is an opaque structure used to represent LV's internal representation of an execution system.
    /// </summary>
    public struct NativeLVContext : IEquatable<NativeLVContext>
    {
        /// <summary>
        /// NullContext is not allowed to enter native code.
        /// </summary>
        public static readonly NativeLVContext NullContext = new NativeLVContext(IntPtr.Zero);

        /// <summary>
        /// RemoteContext is a special value used when we're configured to run targeted to a remote system.
        /// </summary>
        public static readonly NativeLVContext RemoteContext = new NativeLVContext(new IntPtr(1));

        /// <summary>
        /// The only state: two contexts are equal exactly when their pointers are equal, and
        /// default(NativeLVContext) equals NullContext because both hold zero.
        /// </summary>
        private readonly IntPtr _value;

        /// <summary>Creates a new instance of a NativeLVContext, where value is the native representation of an internal.</summary>
        /// <param name="value">The native representation of an internal.</param>
        public NativeLVContext(IntPtr value)
        {
            _value = value;
        }

        /// <summary> Gets the value. </summary>
        /// <exception cref="System.InvalidOperationException">In remote cases, querying the value of an NativeLVContext is not allowed.</exception>
        public IntPtr Value
        {
            get
            {
                // The remote context holds 1 as a marker rather than a real pointer, so reading
                // its value throws.
                if (IsRemote())
                {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,                        
                        "We should not be querying the value of NativeLVContext in remote cases."));
                }
                return _value;
            }
        }

        /// <summary>Whether this is null or not.</summary>
        /// <returns>True, if and only if value is IntPtr.Zero</returns>
        public bool IsNull()
        {
            // True for any context whose value is IntPtr.Zero, including a default instance.
            return this == NullContext;
        }

        /// <summary>Whether this is remote or not.</summary>
        /// <returns>True, if and only if this is a remote context.</returns>
        public bool IsRemote()
        {
            // Any context built with new IntPtr(1) counts as remote.
            return this == RemoteContext;
        }

        #region IEquatable<NativeLVContext> Members

        /// <summary>Returns true if this instance is equal to the other instance.</summary>
        /// <param name="other">The other instance to test.</param>
        /// <returns>true if this instance is equal to the other instance.</returns>
        public bool Equals(NativeLVContext other)
        {
            return _value.Equals(other._value);
        }
        #endregion

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        /// <summary>Equality operator for NativeLVContext</summary>
        /// <param name="left">One instance to test.</param>
        /// <param name="right">Another isntance to test.</param>
        /// <returns>true if the instances are equal</returns>
        public static bool operator ==(NativeLVContext left, NativeLVContext right)
        {
            return left.Equals(right);
        }

        /// <summary>Inequality operator for NativeLVContext</summary>
        /// <param name="left">One instance to test.</param>
        /// <param name="right">Another isntance to test.</param>
        /// <returns>true if the instances are unequal</returns>
        public static bool operator !=(NativeLVContext left, NativeLVContext right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null) 
            { 
                return false; 
            }

            // Boxed values of any other type compare unequal.
            return obj is NativeLVContext && Equals((NativeLVContext)obj);
        }
    }
}
