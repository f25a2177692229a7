/*
 * Exception the marshaler throws when a native type code has no reader, writer or CLR type, or
 * when a copier is requested for a null type.
 */
using System;
using System.Runtime.Serialization;

namespace NationalInstruments.NativeTarget.Runtime.Marshaling
{
    [Serializable]
    public class NativeMarshalException : Exception
    {
        public NativeMarshalException()
        {
        }

        public NativeMarshalException(string message) : base(message)
        {
        }

        public NativeMarshalException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Deserialization constructor that the standard serialization pattern for a Serializable
        /// exception requires.
        /// </summary>
        protected NativeMarshalException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
