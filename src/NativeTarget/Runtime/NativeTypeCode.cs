namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Type codes of the native runtime's type descriptors. The numeric integers, floats and
    /// complex numbers (iB to cX) and the enums (eB to eL) each form one contiguous range.
    /// </summary>
    public enum NativeTypeCode
    {
        kVoid = 0,
        voidCode = kVoid,
        iB,
        iW,
        iL,
        iQ,
        uB,
        uW,
        uL,
        uQ,
        fS,
        fD,
        fX,
        cS,
        cD,
        cX,
        eB,
        eW,
        eL,
        boolCode,
        stringCode,
        pathCode,
        arrayCode,
        subArrayCode,
        substringCode,
        clusterCode,
        fxpCode,
        cfpCode,
        lvVariantCode,
        measureDataCode,
        refNumCode,
        tagCode,
        extDataCode
    }
}
