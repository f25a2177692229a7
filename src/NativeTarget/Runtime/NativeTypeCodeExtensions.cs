namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Extensions for <see cref="NativeTypeCode"/>.
    /// </summary>
    public static class NativeTypeCodeExtensions
    {
        /// <summary>
        /// Indicates if a <see cref="NativeTypeCode"/> is any native primitive type.
        /// </summary>
        /// <param name="typeCode"><see cref="NativeTypeCode"/>.</param>
        /// <returns>True if the type is a primitive, false otherwise.</returns>
        public static bool IsPrimitive(this NativeTypeCode typeCode)
        {
            // Strings, arrays, fixed-point and void fall to default and report false. A true
            // result does not promise ToClrType support, because eB, eW and eL are primitive here
            // but throw there.
            switch (typeCode)
            {
                // Integers, single and double floating-points, enums and booleans are primitives.
                case NativeTypeCode.iB:
                case NativeTypeCode.iW:
                case NativeTypeCode.iL:
                case NativeTypeCode.iQ:
                case NativeTypeCode.uB:
                case NativeTypeCode.uW:
                case NativeTypeCode.uL:
                case NativeTypeCode.uQ:
                case NativeTypeCode.fS:
                case NativeTypeCode.fD:
                case NativeTypeCode.eB:
                case NativeTypeCode.eW:
                case NativeTypeCode.eL:
                case NativeTypeCode.boolCode:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks if a <see cref="NativeTypeCode"/> is any native fixed-point type, indicating if is a complex fixed point.
        /// </summary>
        /// <param name="typeCode"><see cref="NativeTypeCode"/>.</param>
        /// <param name="isComplexFixedPoint">The out parameter indicating if this is a complex fixed point.</param>
        /// <returns>True if the type is any kind of fixed-point, false otherwise.</returns>
        public static bool IsAnyFixedPointType(this NativeTypeCode typeCode, out bool isComplexFixedPoint)
        {
            // isComplexFixedPoint is true only for cfpCode and false for every other code, so
            // callers can read it without checking the result first.
            switch (typeCode)
            {
                case NativeTypeCode.fxpCode:
                    isComplexFixedPoint = false;
                    return true;
                case NativeTypeCode.cfpCode:
                    isComplexFixedPoint = true;
                    return true;
                default:
                    isComplexFixedPoint = false;
                    return false;
            }
        }
    }
}
