namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    ///     Whether or not to close a native VI when releasing it.
    /// </summary>
    public enum CloseVIOption
    {
        /// <summary>
        ///     Do not close the native VI.
        /// </summary>
        DoNotCloseVI,

        /// <summary>
        ///     Close the native VI.
        /// </summary>
        CloseVI
    }
}
