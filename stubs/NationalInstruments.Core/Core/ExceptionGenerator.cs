// Stand-in for the outside framework's exception factories, passed as failure actions to Verifier.
using System;

namespace NationalInstruments.Core
{
    /// <summary>Throws the usual exceptions for a named argument or value.</summary>
    public static class ExceptionGenerator
    {
        /// <summary>Throws <see cref="ArgumentNullException"/> for the named argument.</summary>
        public static void ArgumentNull(string name) => throw new ArgumentNullException(name);

        /// <summary>Throws <see cref="InvalidOperationException"/> for the named value.</summary>
        public static void InvalidOperation(string name) => throw new InvalidOperationException(name + " is not valid.");
    }
}
