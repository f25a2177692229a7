/*
 * Maps a native type code to the CLR type used for it. kVoid, signed and unsigned integers of 8 to
 * 64 bits, single and double floats, Boolean and string each have a fixed CLR type, and every
 * other code throws NotSupportedException.
 */
using System;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Extensions for <see cref="NativeTypeCode"/>.
    /// </summary>
    public static class TypeCodeExtensions
    {
        /// <summary>
        /// Converts a <see cref="NativeTypeCode"/> to the equivalent CLR type.
        /// </summary>
        /// <param name="nativeTypeCode"><see cref="NativeTypeCode"/>.</param>
        /// <returns><see cref="Type"/>.</returns>
        public static Type ToClrType(this NativeTypeCode nativeTypeCode)
        {
            switch (nativeTypeCode)
            {
                // kVoid maps to typeof(void), which can describe a return type but cannot be
                // instantiated.
                case NativeTypeCode.kVoid:
                    return typeof(void);
                case NativeTypeCode.iB:
                    return typeof(SByte);
                case NativeTypeCode.iW:
                    return typeof(short);
                case NativeTypeCode.iL:
                    return typeof(int);
                case NativeTypeCode.iQ:
                    return typeof(long);
                case NativeTypeCode.uB:
                    return typeof(byte);
                case NativeTypeCode.uW:
                    return typeof(ushort);
                case NativeTypeCode.uL:
                    return typeof(uint);
                case NativeTypeCode.uQ:
                    return typeof(ulong);
                case NativeTypeCode.fS:
                    return typeof(float);
                case NativeTypeCode.fD:
                    return typeof(double);
                case NativeTypeCode.boolCode:
                    return typeof(bool);
                // Besides kVoid, stringCode is the only code here that IsPrimitive does not count
                // as a primitive.
                case NativeTypeCode.stringCode:
                    return typeof(string);
                // The enum codes eB, eW and eL, which IsPrimitive counts as primitives, have no
                // case here and also end up in this throw.
                default:
                    throw new NotSupportedException("This type is not yet supported.");
            }
        }
    }
}
