namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary> Options for updating execution state. </summary>
    public enum ExecutionStateUpdateOption
    {
        /// <summary> No options. </summary>
        None = 0,

        /// <summary> Whether to forcibly update the execution state. </summary>
        ForceUpdateExecutionState = 1
    }
}
