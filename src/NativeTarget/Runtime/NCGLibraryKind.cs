namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary> Which library the Native Compiled Code (NCG) is being used with.</summary>
    //// Make sure to keep these in synch with the native headers
    public enum NCGLibraryKind
    {
        /// <summary>NCG Debugging for running LabVIEW in the Compilation Library</summary>
        Compilation = 0,

        /// <summary>NCG Debugging for running LabVIEW in the Execution Library</summary>
        Execution = 1
    }
}
