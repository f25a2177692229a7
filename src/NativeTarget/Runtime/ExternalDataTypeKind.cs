namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary>Description of nested values: What if you have an array of variants?</summary>
    public enum ExternalDataTypeKind
    {
        /// <summary>Marshaller doesn't know how to convert this type. </summary>
        UnknownExternalDataType = 0,

        /// <summary>We are doing variant to type wrapper conversion.</summary>
        ActiveXVariant = 1,

        /// <summary>We are doing COM IDispatch to type wrapper conversion, or the other way around.</summary>
        ActiveXIDispatch = 2,

        /// <summary>We are doing COM IUnknown to type wrapper conversion, or the other way around.</summary>
        ActiveXIUnknown = 3
    }
}
