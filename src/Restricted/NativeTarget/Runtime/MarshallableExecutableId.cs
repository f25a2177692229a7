using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;
using System;
using System.Diagnostics;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    /// <summary>
    ///     A first class reference to an LV::VI-derived object.
    ///
    ///     IDisposable not necessary. Unlike C++, this structure cannot own the object referred to and thus there is nothing to clear up in the destructor.
    ///     In theory, one could have multiple instances of this structure referring to the same underlying object (the way raw pointers or CLR object references do).
    /// </summary>
    [DebuggerDisplay("NativeExecutableId: Name={Name}, CloneNumber={CloneNumber}")]
    public struct MarshallableExecutableId : IEquatable<MarshallableExecutableId>
    {
        /// <summary>
        /// This struct crosses unmanaged callbacks by value, so the order and types of these three
        /// fields form its native layout; _name points at a native UTF-8 string the struct never
        /// frees.
        /// </summary>
        private readonly IntPtr _name;
        private readonly int _cloneNumber;
        private readonly NativeLVContext _context;

        /// <summary>
        ///     Create an instance of <see cref="NativeExecutableId" />, from <see cref="MarshallableExecutableId" />
        ///     
        ///     This structure performs the marshaling of the C-string type to marshalable string type.
        /// </summary>
        public NativeExecutableId ToManagedRuntimeId()
        {
            // The native string is decoded again on each call, so _name must still point at live
            // memory when this runs; Name does the same.
            var runtimeName = Utf8Marshaler.NativeToString(_name);
            // The component name is derived from the runtime name, so the resulting id needs no
            // extra input.
            var compiledComponentName = RuntimeNameHelper.GetComponentNameFromRuntimeString(runtimeName);
            return new NativeExecutableId(runtimeName, _cloneNumber, _context, compiledComponentName);
        }

        /// <summary> Name of this <see cref="IExecutable" />. </summary>
        public string Name => Utf8Marshaler.NativeToString(_name);

        /// <summary> The clone number of this <see cref="IExecutable" />. </summary>
        public int CloneNumber => _cloneNumber;

        /// <summary> The <see cref="NativeLVContext" /> of this <see cref="IExecutable" />. </summary>
        public NativeLVContext NativeLVContext => _context;

        #region IEquatable<NativeExecutableId> Members

        /// <summary> Compares two <see cref="MarshallableExecutableId" />s to one another.  </summary>
        /// <param name="other"> The <see cref="MarshallableExecutableId" /> to compare to. </param>
        /// <returns>>True if the Names, the clone Numbers, and the <see cref="NativeLVContext" />s are the same.  False if any of them aren't.</returns>
        public bool Equals(MarshallableExecutableId other)
        {
            // Names compare by pointer address, not text: two ids naming the same executable
            // through different string buffers are unequal here, yet their ToManagedRuntimeId
            // results can be equal.
            return other._name == _name &&
                   other._cloneNumber == _cloneNumber &&
                   other._context == _context;
        }

        #endregion IEquatable<NativeExecutableId> Members

        #region Overrides

        /// <summary> Compares two <see cref="MarshallableExecutableId" />s to one another.  </summary>
        /// <param name="obj"> The <see cref="MarshallableExecutableId" /> to compare to. </param>
        /// <returns>True if this <see cref="MarshallableExecutableId" /> is the same as obj.  False if this <see cref="MarshallableExecutableId" /> isn't.</returns>
        public override bool Equals(object obj)
        {
            //Exclude null
            if (obj == null)
            {
                return false;
            }
            
            //If it isn't the same type of object, it can't be equal.
            return obj is MarshallableExecutableId && Equals((MarshallableExecutableId)obj);
        }

        /// <summary> Override, required, for getting the hash code. </summary>
        public override int GetHashCode()
        {
            // Hashes the same three fields Equals compares, so equal ids always hash alike.
            return HashCodeHelper.CombineHashCodes(
                HashCodeHelper.CombineHashCodes(_name.GetHashCode(),
                                                _cloneNumber),
                _context.GetHashCode());
        }

        #endregion Overrides

        #region Static

        /// <summary> Checks to see if <see cref="MarshallableExecutableId" />s are equal to one another. </summary>
        /// <param name="left"> <see cref="MarshallableExecutableId" /> on the left side of the expression. </param>
        /// <param name="right"> <see cref="MarshallableExecutableId" /> on the right side of the expression. </param>
        /// <returns>True if the two <see cref="MarshallableExecutableId" />s are equal, false if they are not.</returns>
        public static bool operator ==(MarshallableExecutableId left, MarshallableExecutableId right)
        {
            // Both operators delegate to Equals, so == and Equals never disagree.
            return left.Equals(right);
        }

        /// <summary> Checks to see if <see cref="MarshallableExecutableId" />s are NOT equal to one another. </summary>
        /// <param name="left"> <see cref="MarshallableExecutableId" /> on the left side of the expression. </param>
        /// <param name="right"> <see cref="MarshallableExecutableId" /> on the right side of the expression. </param>
        /// <returns>False if the two <see cref="MarshallableExecutableId" />s are the same, true if they are not.</returns>
        public static bool operator !=(MarshallableExecutableId left, MarshallableExecutableId right)
        {
            return !left.Equals(right);
        }

        #endregion Static
    }
}
