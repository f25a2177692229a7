namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// One frame of a VI call stack, made from the native <see cref="CallStackEntryData"/>.
    /// </summary>
    public sealed class CallStackEntry
    {
        /// <summary>Creates an entry.</summary>
        public CallStackEntry(string viName, string callerIdentifier, int cloneNumber, string compiledComponentName)
        {
            VIName = viName;
            CallerIdentifier = callerIdentifier;
            CloneNumber = cloneNumber;
            CompiledComponentName = compiledComponentName;
        }

        /// <summary>Runtime name of the VI.</summary>
        public string VIName { get; }

        /// <summary>Identifier of the node that called the VI.</summary>
        public string CallerIdentifier { get; }

        /// <summary>Clone number of the VI, 0 when it is not a clone.</summary>
        public int CloneNumber { get; }

        /// <summary>Component name taken from the runtime name.</summary>
        public string CompiledComponentName { get; }
    }
}
