using System;
using System.Runtime.Serialization;

namespace NationalInstruments.NativeTarget.Runtime
{
	/// <summary>
	/// Exception thrown when a method invoked on a native dispatcher fails.
	/// </summary>
	[Serializable]
	public class NativeDispatcherException : Exception
	{
		/// <summary>
		/// This message is used for every wrapped failure. The original exception is kept as
		/// InnerException.
		/// </summary>
		private const string CaughtExceptionMessage = "An exception was thrown while invoking a method on a native dispatcher.";

		/// <summary>
		/// Creates a new NativeDispatcherException.
		/// </summary>
		public NativeDispatcherException()
			: base(CaughtExceptionMessage)
		{
		}

		/// <summary>
		/// Creates a new NativeDispatcherException.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public NativeDispatcherException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Creates a new NativeDispatcherException.
		/// </summary>
		/// <param name="innerException">Exception that occurred when invoking the method on the dispatcher.</param>
		public NativeDispatcherException(Exception innerException)
			: base(CaughtExceptionMessage, innerException)
		{
		}

		/// <summary>
		/// Creates a new NativeDispatcherException.
		/// </summary>
		/// <param name="outerStackTrace">Stack trace before the async operation was invoked.</param>
		/// <param name="innerException">Exception that occurred when invoking the method on the dispatcher.</param>
		public NativeDispatcherException(string outerStackTrace, Exception innerException)
			: base(CaughtExceptionMessage, innerException)
		{
			// The stack is held as a string because the exception is built on the dispatcher
			// thread, after the caller's frames are gone.
			_outerStackTrace = outerStackTrace;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NativeDispatcherException"/> class
		/// with serialized data.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or        destination.</param>
		protected NativeDispatcherException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		private readonly string _outerStackTrace;
		/// <summary>
		/// Gets a string representation of the immediate frames on the call stack.
		/// </summary>
		public override string StackTrace
		{
			// Returns the caller's queue-time stack instead of the dispatcher-side stack whenever
			// one was supplied. The dispatcher-side frames are still available through
			// InnerException.
			get
			{
				// If constructed with an outer stack trace, return the outer stack trace.
				return _outerStackTrace ?? base.StackTrace;
			}
		}
	}
}
