namespace NationalInstruments.NativeTarget.Runtime {
    /// <summary>
    ///   A strongly-typed resource class for the formats of execution errors reported by the
    ///   native runtime. {0} is the top-level VI, {1} the VI that failed, {2} the message, {3} the
    ///   error code and {4} the error database's description.
    /// </summary>
    internal class ErrorReportedFormattingStrings {

        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("NationalInstruments.NativeTarget.Runtime.ErrorReportedFormattingStrings", typeof(ErrorReportedFormattingStrings).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        internal static string Default => ResourceManager.GetString("Default", Culture);

        internal static string DefaultExpected => ResourceManager.GetString("DefaultExpected", Culture);

        internal static string DllFunctionOverwroteMemory => ResourceManager.GetString("DllFunctionOverwroteMemory", Culture);

        internal static string ExplainErrorMultipleErrors => ResourceManager.GetString("ExplainErrorMultipleErrors", Culture);

        internal static string MemoryFull => ResourceManager.GetString("MemoryFull", Culture);

        internal static string StackOverflow => ResourceManager.GetString("StackOverflow", Culture);

        internal static string VICallChainTooDeep => ResourceManager.GetString("VICallChainTooDeep", Culture);
    }
}
