using System.Diagnostics;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    /// <summary>
    ///     Contains information identifying a single executable based off of the runtime.  
    ///     Used for looking up, caching, and creating native executables.
    /// </summary>
    [DebuggerDisplay("{Name}:{CloneNumber}")]
    public struct NativeExecutableId : System.IEquatable<NativeExecutableId>
    {
        /// <summary>
        /// Fields are readonly and there are no setters, so an id never changes after construction,
        /// which keeps it usable as a dictionary key.
        /// </summary>
        private readonly string _name;
        private readonly int _cloneNumber;
        private readonly NativeLVContext _context;

        /// <summary>
        ///     Initializes a new instance of the <see cref="NativeExecutableId" /> with a clone number of zero.
        /// </summary>
        /// <param name="name">The name (as an FPID) of the top-level executable.</param>
        /// <param name="context"> This information relates to the lv context of the owner of this executable</param>
        /// <param name="compiledComponentName">The name of the NCG component to which the associated code belongs.</param>
        public NativeExecutableId(string name, NativeLVContext context, string compiledComponentName)
            : this(name, 0, context, compiledComponentName)
        {
        }

        /// <summary>
        ///     Represents an identifier to a native executable.
        /// </summary>
        /// <param name="name">The name (as an FPID) of the top-level executable.</param>
        /// <param name="cloneNumber">An integer tag for cloned executables</param>
        /// <param name="context"> This information relates to the lv context of the owner of this executable</param>  
        /// <param name="compiledComponentName">The name of the NCG component to which the associated code belongs.</param>
        public NativeExecutableId(string name, int cloneNumber, NativeLVContext context, string compiledComponentName)
        {
            // Only name is mandatory; a null compiledComponentName is accepted and stored as
            // empty, so null and "" build equal ids.
            Verifier.VerifyArgumentIsNotNull(name, nameof(name));

            _name = name;
            _cloneNumber = cloneNumber;
            _context = context;
            CompiledComponentName = compiledComponentName ?? string.Empty;
        }

        /// <summary> Name of this <see cref="IExecutable" />. </summary>
        public string Name => _name;

        /// <summary>Gets the compiled component name to which the executable belongs.</summary>
        public string CompiledComponentName { get; }

        /// <summary> The clone number of this <see cref="IExecutable" />. </summary>
        public int CloneNumber => _cloneNumber;

        /// <summary>
        ///     IsClone property.
        /// </summary>
        public bool IsClone => CloneNumber > 0;

        /// <summary>
        ///     IsCloneOf call
        /// </summary>
        public bool IsCloneOf(NativeExecutableId other)
        {
            // True only if this id is a clone (clone number above zero, so negatives count as
            // originals) with the same name, context and component and a different clone number.
            // For name A: A:2 is a clone of A:0 and of A:3, A:0 is a clone of nothing, and no id
            // is a clone of itself.
            return _name == other._name &&
                   _context == other._context &&
                   CompiledComponentName == other.CompiledComponentName &&
                   IsClone &&
                   _cloneNumber != other._cloneNumber;
        }

        /// <summary>
        ///     Returns the name and the clone number of this identifier.
        /// </summary>
        public override string ToString()
        {
            // Produces for example "Main:2"; context and component name are left out, so different
            // ids can print the same text.
            return $"{Name}:{CloneNumber}";
        }

        #region IEquatable<NativeExecutableId> Members

        /// <summary> Compares two <see cref="IExecutableId" />s to one another.  </summary>
        /// <param name="other"> The <see cref="IExecutableId" /> to compare to. </param>
        /// <returns>>True if the Names, the clone Numbers, the compiled component names, and the <see cref="NativeLVContext" />s are the same.  False if any of them aren't.</returns>
        public bool Equals(NativeExecutableId other)
        {
            // Names and component names compare by ordinal text, unlike MarshallableExecutableId,
            // which compares name pointers; every field here also feeds GetHashCode.
            return string.Equals(_name, other._name) &&
                   _cloneNumber == other._cloneNumber &&
                   _context.Equals(other._context) &&
                   string.Equals(CompiledComponentName, other.CompiledComponentName);
        }

        #endregion IEquatable<NativeExecutableId> Members

        #region Overrides

        /// <summary> Compares two <see cref="IExecutableId" />s to one another.  </summary>
        /// <param name="obj"> The <see cref="IExecutableId" /> to compare to. </param>
        /// <returns>True if this <see cref="IExecutableId" /> is the same as obj.  False if this <see cref="IExecutableId" /> isn't.</returns>
        public override bool Equals(object obj)
        {
            //Exclude null
            if (obj == null)
            {
                return false;
            }

            //If it isn't the same type of object, it can't be equal.
            return obj is NativeExecutableId && Equals((NativeExecutableId)obj);
        }

        /// <summary> Override, required, for getting the hash code. </summary>
        public override int GetHashCode()
        {
            // The null-conditional calls cover default(NativeExecutableId), which skips the
            // constructor and leaves the name and component name null.
            return HashCodeHelper.CombineHashCodes(
                HashCodeHelper.CombineHashCodes(
                    HashCodeHelper.CombineHashCodes(
                        _name?.GetHashCode(),
                        _cloneNumber),
                    _context.GetHashCode()),
                CompiledComponentName?.GetHashCode());
        }

        #endregion Overrides

        #region Static

        /// <summary> Checks to see if <see cref="IExecutableId" />s are equal to one another. </summary>
        /// <param name="left"> <see cref="IExecutableId" /> on the left side of the expression. </param>
        /// <param name="right"> <see cref="IExecutableId" /> on the right side of the expression. </param>
        /// <returns>True if the two <see cref="IExecutableId" />s are equal, false if they are not.</returns>
        public static bool operator ==(NativeExecutableId left, NativeExecutableId right)
        {
            return left.Equals(right);
        }

        /// <summary> Checks to see if <see cref="IExecutableId" />s are NOT equal to one another. </summary>
        /// <param name="left"> <see cref="IExecutableId" /> on the left side of the expression. </param>
        /// <param name="right"> <see cref="IExecutableId" /> on the right side of the expression. </param>
        /// <returns>False if the two <see cref="IExecutableId" />s are the same, true if they are not.</returns>
        public static bool operator !=(NativeExecutableId left, NativeExecutableId right)
        {
            return !left.Equals(right);
        }

        #endregion Static
    }
}
