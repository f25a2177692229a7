namespace NationalInstruments.NativeTarget.Runtime
{
    // Note: keep synchronized with where this enum resides in the LabVIEW release branch (IsLVCallbackPending.cpp)
    internal enum ClientKind
    {
        kNoClientKind,
        kDllClientKind,
        kGenericClientKind,
        kNSPluginClientKind,
        kInitUIThreadClientKind,
        kNETAssemblyClientKind,
        kNCGClientKind,
        /// <summary>
        /// Implicit values run 0 to 6 above, making this 7; kBogusClient is 100000.
        /// </summary>
        kNClientKinds,
        kBogusClient = 100000
    }
}
