using System;
using System.Globalization;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    /// <summary>
    /// A magic cookie used to identify class data.
    /// </summary>
    internal struct ClassDataMagicCookie : IEquatable<ClassDataMagicCookie>
    {
        /// <summary>
        /// Zero is reserved as NotAMagicCookie, the failure value; valid cookies are any other
        /// value.
        /// </summary>
        private readonly uint _cookie;

        public ClassDataMagicCookie(uint cookie)
        {
            _cookie = cookie;
        }

        /// <summary>
        /// Get whether or not the magic cookie is valid.
        /// </summary>
        public bool IsValidCookie
        {
            // Only the value 0 is invalid.
            get { return this != NotAMagicCookie; }
        }

        /// <summary>
        /// Converts the ClassDataMagicCookie's integer value to its equivalent string representation.
        /// Note: This cookie is intended only as a unique identifier, and it's actual value should be
        /// considered an internal detail. As such, this should only be used in formatted strings containing
        /// other information such as class name, template GUID, index, etc. which may be useful in
        /// debugging/diagnostics scenarios.
        /// </summary>
        /// <returns> The string representation of the ClassDataMagicCookie's integer value.</returns>
        public override string ToString()
        {
            return _cookie.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <returns>
        /// true if the current object is equal to the other parameter; otherwise, false.
        /// </returns>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(ClassDataMagicCookie other)
        {
            return _cookie == other._cookie;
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
            // The null check is redundant with the is test below but keeps the intent explicit.
            if (obj == null)
            {
                return false;
            }

            return obj is ClassDataMagicCookie && Equals((ClassDataMagicCookie)obj);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance.
        /// </returns>
        public override int GetHashCode()
        {
            // Equal cookies share a value and therefore a hash, matching Equals.
            return _cookie.GetHashCode();
        }

        /// <summary>
        /// Implements the == (equality) operator.  .NET guidelines suggest implementing this
        /// if we implement IEquatable<T> so we follow that here.
        /// </summary>
        /// <param name="left">The left magic cookie.</param>
        /// <param name="right">The right magic cookie.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator ==(ClassDataMagicCookie left, ClassDataMagicCookie right)
        {
            // Comparison is by value only, so two holders built from the same cookie compare
            // equal.
            return left.Equals(right);
        }

        /// <summary>
        /// Implements the != (inequality) operator.  .NET guidelines suggest implementing this
        /// if we implement IEquatable<T> so we follow that here.
        /// </summary>
        /// <param name="left">The left magic cookie.</param>
        /// <param name="right">The right magic cookie.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator !=(ClassDataMagicCookie left, ClassDataMagicCookie right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// The cookie for magic failure, hopefully we will never get this value for a real
        /// magic cookie.
        /// </summary>
        public static ClassDataMagicCookie NotAMagicCookie = new ClassDataMagicCookie(0);
    }
}
