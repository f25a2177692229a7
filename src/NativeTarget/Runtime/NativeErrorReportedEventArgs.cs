using NationalInstruments.ExecutionFramework;
using NationalInstruments.Restricted;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Event arguments for Native error reported events. These are thrown when the native code reports an error.
    /// </summary>
    public sealed class NativeErrorReportedEventArgs : ErrorReportedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NativeErrorReportedEventArgs"/> class.
        /// </summary>
        public NativeErrorReportedEventArgs(ITopLevelExecutable topLevelFunction, ITopLevelExecutable sourceFunction, string sourceId, MgErr error, string message)
            :base(topLevelFunction, sourceFunction, sourceId, message)
        {
            Error = error;
        }
        
        /// <summary>
        /// The element represented as a NativeError type.
        /// </summary>
        public MgErr Error { get; private set; }

        private int ErrorAsInt
        {
            get
            {
                // The numeric code is used both for the database lookup and as format argument
                // {3}.
                return (int)this.Error;
            }
        }

        /// <summary>
        /// Gets the string format for additional native errors.
        /// </summary>
        /// <param name="error">The error to get the format for.</param>
        /// <returns>The native execution error formatting string.</returns>
        private static string GetNativeExecutionErrorFormattingString(MgErr error)
        {
            // Every format string receives the same five arguments: {0} top-level compiled name,
            // {1} source function compiled name, {2} message, {3} numeric error code, {4} database
            // description.
            switch (error)
            {
                case MgErr.mgErrStackOverflow:
                    return ErrorReportedFormattingStrings.StackOverflow;
                case MgErr.mFullErr:
                    return ErrorReportedFormattingStrings.MemoryFull;
                case MgErr.kAppVICallChainTooDeep:
                    return ErrorReportedFormattingStrings.VICallChainTooDeep;
                case MgErr.kDllFunctionOverwriteErr:
                    return ErrorReportedFormattingStrings.DllFunctionOverwroteMemory;
                case MgErr.kRecursiveCall:
                    // A recursive call shares DefaultExpected rather than having a format of its
                    // own.
                    return ErrorReportedFormattingStrings.DefaultExpected;
                default:
                    // Any code not listed above falls back to Default.
                    return ErrorReportedFormattingStrings.Default;
            }
        }

        /// <summary>
        /// Attempts to look up an error message based on the error code.
        /// </summary>
        /// <returns>The description for the error code described in the error database. An empty string is returned if no description could be found.</returns>
        private string LookUpErrorMessageInDatabase()
        {
            if (!ErrorDatabase.TryGetDescription(ErrorAsInt, out string description))
            {
                // A missing description becomes an empty string, so argument {4} is never null.
                description = string.Empty;
            }

            return description;
        }

        /// <summary>
        /// Gets a value indicating whether the error is a out of memory error.
        /// </summary>
        public override bool IsOutOfMemoryError
        {
            get
            {
                return this.Error == MgErr.mFullErr;
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <param name="cultureInfo">An object that supplies culture-specific formatting information.</param>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString(System.Globalization.CultureInfo cultureInfo)
        {
            //This string may be consumed by tools like automated tests, so it should
            //not change unless the message changes.
            return string.Format(cultureInfo,
                GetNativeExecutionErrorFormattingString(this.Error),
                this.TopLevelFunction.CompiledName,
                this.SourceFunction.CompiledName,
                this.Message,
                this.ErrorAsInt,
                LookUpErrorMessageInDatabase());
        }
    }
}
