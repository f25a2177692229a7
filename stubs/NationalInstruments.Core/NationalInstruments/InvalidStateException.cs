// Stand-in for the outside framework's invalid-state exception.
using System;

namespace NationalInstruments
{
    /// <summary>Thrown when an object or a value is in a state that the operation cannot handle.</summary>
    [Serializable]
    public class InvalidStateException : Exception
    {
        /// <summary>Creates the exception with a message.</summary>
        public InvalidStateException(string message)
            : base(message)
        {
        }
    }
}
