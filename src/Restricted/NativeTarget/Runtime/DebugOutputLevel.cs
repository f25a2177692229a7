namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    /// <summary>
    /// Severity of a log entry written by the native runtime, from the least to the most severe;
    /// the native side sends only entries at or above the level the callback was registered with.
    /// </summary>
    public enum DebugOutputLevel
    {
        /// <summary>Internal tracing.</summary>
        Internal = 0,

        /// <summary>Data dumps.</summary>
        Dump = 1,

        /// <summary>Information.</summary>
        Inform = 2,

        /// <summary>Something went wrong but execution goes on.</summary>
        Warning = 3,

        /// <summary>An operation was abandoned.</summary>
        Abort = 4,

        /// <summary>The runtime cannot go on.</summary>
        Crash = 5
    }
}
