using NationalInstruments.Compiler;
using NationalInstruments.Core;

namespace NationalInstruments.NativeTarget.Runtime
{
	/// <summary>
	/// This class represents a native executable that always matches its unmodified source.
	/// </summary>
	public class NativeExecutableType : NativeExecutable
	{
		/// <summary>
		/// Construct a new ExecutableType with the given input.
		/// </summary>
		/// <param name="target">Target host specification.</param>
		/// <param name="uiDispatcher">Dispatcher for accessing the UI thread.</param>
		/// <param name="compiledName">Compiled name of the executable.</param>
		/// <param name="runtimeName">Name of the executable in the runtime.</param>
		public NativeExecutableType(INativeRuntimeExecutionTarget target,
			PlatformDispatcher uiDispatcher, 
			string compiledName,
			string runtimeName)
			: base(compiledName, runtimeName, target, uiDispatcher)
		{
		}

		/// <inheritdoc/>
		public override bool MatchesUnmodifiedSource
		{
			// Returns true unconditionally, because this type holds no state to compare against
			// its source.
			get { return true; }
		}
	}
}
