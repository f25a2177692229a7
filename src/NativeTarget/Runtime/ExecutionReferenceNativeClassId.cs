namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    ///     These values match LVObjTypeDescriptor::GetClassName() definitions in the source branch.
    /// </summary>
    public enum ExecutionReferenceNativeClassId
    {
        /// <summary> No class. </summary>
        None = 0,

        /// <summary> This is the class ID for LVObjApp. </summary>
        LVObjApp = 1,

        /// <summary> This is the class ID for LVObjVI. </summary>
        LVObjVI = 2,

        // This is for all other LVObj classes. The point is that this class does not represent a VI or an Application.
        LVObjComponent = 136
    }
}
