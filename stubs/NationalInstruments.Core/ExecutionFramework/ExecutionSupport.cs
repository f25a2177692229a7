// Stand-in for small parts of the outside execution framework: its exception and the
// process-wide slot for the executable that is currently reserved.
using System;
using System.Threading;

namespace NationalInstruments.ExecutionFramework
{
    /// <summary>An execution request could not be carried out.</summary>
    [Serializable]
    public class ExecutionException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public ExecutionException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Process-wide execution state that does not belong to any one target.</summary>
    public static class ExecutableFunctionHacks
    {
        private static object _activeExecutable;

        /// <summary>The executable that most recently became reserved, or null.</summary>
        public static object ActiveExecutable
        {
            get => Volatile.Read(ref _activeExecutable);
            set => Volatile.Write(ref _activeExecutable, value);
        }
    }
}
