namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Opaque native handle of a VI in the runtime, passed by value to and from native code.
    /// </summary>
    public enum VIReference : long
    {
        /// <summary>No VI.</summary>
        Null = 0
    }
}
