namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary> Identifies an executable in the executable model, rather than the native model. </summary>
    /// <remarks>
    /// This address is used for token-ring passing.
    /// </remarks>
    public enum ExecutableComponentToken : long
    {
        /// <summary> The component token is not a valid reference. </summary>
        NotAReference = -1,
    };
}
