using System;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Wrapper around a constant that is an identifier for a TDR <see cref="NativeDataType"/>.
    /// </summary>
    public struct TdrPointer : IEquatable<TdrPointer>
    {
        private readonly IntPtr _tdrPointer;

        /// <summary>
        /// This constructor is private, so outside code cannot build one around a chosen pointer
        /// this way. NullTdr and default(TdrPointer) both wrap IntPtr.Zero.
        /// </summary>
        private TdrPointer(IntPtr tdrPointer)
        {
            _tdrPointer = tdrPointer;
        }

        /// <summary>
        /// The default TDR pointer object that references a null pointer.
        /// </summary>
        public static readonly TdrPointer NullTdr = new TdrPointer(IntPtr.Zero);

        /// <summary>Returns true if this is the NullTdr.</summary>
        /// <returns>Boolean if the pointer is null.</returns>
        public bool IsNull()
        {
            // default(TdrPointer) also counts as null, because it holds IntPtr.Zero too.
            return this == NullTdr;
        }

        /// <summary>Returns the pointer as string.</summary>
        /// <returns>Pointer as a string.</returns>
        public override string ToString()
        {
            return _tdrPointer.ToString();
        }

        /// <summary>Returns true if two objects are equal.</summary>
        /// <param name="other">The other TdrPointer.</param>
        /// <returns>Boolean if this object is equal to the other.</returns>
        public bool Equals(TdrPointer other)
        {
            return this == other;
        }

        /// <summary>Returns true if objects are equal.</summary>
        /// <param name="obj">The other object.</param>
        /// <returns>Boolean if this object is equal to the other.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return (obj is TdrPointer && Equals((TdrPointer)obj));
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // This hashes the pointer that == compares, so equal pointers share a hash, as
            // dictionary keys require.
            return _tdrPointer.GetHashCode();
        }

        /// <summary>Comparison operator to check if a TdrPointer equals another TdrPointer.</summary>
        /// <param name="left">The first object to be compared for equality.</param>
        /// <param name="right">The second object to be compared for equality.</param>
        /// <returns>Boolean if this object is equal to the other.</returns>
        public static bool operator ==(TdrPointer left, TdrPointer right)
        {
            // Equality depends only on the raw pointer value. Equals, IsNull and != all route
            // through this operator.
            return left._tdrPointer == right._tdrPointer;
        }

        /// <summary>Comparison operator to check if a TdrPointer does not equal another TdrPointer.</summary>
        /// <param name="left">The first object to be compared for equality.</param>
        /// <param name="right">The second object to be compared for equality.</param>
        /// <returns>Boolean if this object is equal to the other.</returns>
        public static bool operator !=(TdrPointer left, TdrPointer right)
        {
            return !(left == right);
        }
    }
}
