// Stand-in for the outside framework's fixed-point values: exact binary numbers Significand * 2^Exponent.
using System;
using System.Globalization;
using System.Numerics;

namespace NationalInstruments.DataValues
{
    /// <summary>How a value is rounded to the fraction bits of a fixed-point type.</summary>
    public enum RoundMode
    {
        /// <summary>Drop the bits that do not fit (round towards zero).</summary>
        TowardsZero,
    }

    /// <summary>What happens to a value outside the range of a fixed-point type.</summary>
    public enum NumericOverflow
    {
        /// <summary>Throw an OverflowException.</summary>
        Error,
    }

    /// <summary>An exact binary number, Significand * 2^Exponent, kept with an odd significand (or zero). Compares by value.</summary>
    public struct Number : IEquatable<Number>
    {
        private readonly BigInteger _significand;
        private readonly int _exponent;

        internal Number(BigInteger significand, int exponent)
        {
            if (significand.IsZero)
            {
                exponent = 0;
            }
            else
            {
                while (significand.IsEven)
                {
                    significand >>= 1;
                    exponent++;
                }
            }
            _significand = significand;
            _exponent = exponent;
        }

        /// <summary>The significand (odd, or zero).</summary>
        public BigInteger Significand => _significand;

        /// <summary>The power of two the significand is scaled by.</summary>
        public int Exponent => _exponent;

        /// <summary>
        /// The value of a fixed-point word: the 64 bits as a signed or unsigned integer, scaled by
        /// 2^-rightBits. For example 0x180 with 8 right bits is 1.5.
        /// </summary>
        public static Number Create(ulong bits, bool isSigned, int rightBits) =>
            new Number(isSigned ? new BigInteger(unchecked((long)bits)) : new BigInteger(bits), -rightBits);

        /// <inheritdoc />
        public bool Equals(Number other) => _significand == other._significand && _exponent == other._exponent;

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is Number other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => _significand.GetHashCode() ^ (_exponent * 397);

        /// <summary>Value equality.</summary>
        public static bool operator ==(Number a, Number b) => a.Equals(b);

        /// <summary>Value inequality.</summary>
        public static bool operator !=(Number a, Number b) => !a.Equals(b);

        /// <summary>The exact decimal value.</summary>
        public override string ToString()
        {
            if (_exponent >= 0)
            {
                return (_significand << _exponent).ToString(CultureInfo.InvariantCulture);
            }
            int places = -_exponent;
            string digits = (BigInteger.Abs(_significand) * BigInteger.Pow(5, places)).ToString(CultureInfo.InvariantCulture).PadLeft(places + 1, '0');
            return (_significand.Sign < 0 ? "-" : string.Empty) + digits.Substring(0, digits.Length - places) + "." + digits.Substring(digits.Length - places);
        }
    }

    /// <summary>A complex fixed-point value. Compares by value.</summary>
    public struct ComplexNumber : IEquatable<ComplexNumber>
    {
        private ComplexNumber(Number real, Number imaginary)
        {
            Real = real;
            Imaginary = imaginary;
        }

        /// <summary>The real part.</summary>
        public Number Real { get; }

        /// <summary>The imaginary part.</summary>
        public Number Imaginary { get; }

        /// <summary>The complex value of the two parts.</summary>
        public static ComplexNumber Create(Number real, Number imaginary) => new ComplexNumber(real, imaginary);

        /// <inheritdoc />
        public bool Equals(ComplexNumber other) => Real.Equals(other.Real) && Imaginary.Equals(other.Imaginary);

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is ComplexNumber other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => (Real.GetHashCode() * 397) ^ Imaginary.GetHashCode();

        /// <summary>Value equality.</summary>
        public static bool operator ==(ComplexNumber a, ComplexNumber b) => a.Equals(b);

        /// <summary>Value inequality.</summary>
        public static bool operator !=(ComplexNumber a, ComplexNumber b) => !a.Equals(b);

        /// <inheritdoc />
        public override string ToString()
        {
            string imaginary = Imaginary.ToString();
            return Real + (imaginary.StartsWith("-", StringComparison.Ordinal) ? " - " + imaginary.Substring(1) : " + " + imaginary) + "i";
        }
    }

    /// <summary>Operations on fixed-point values.</summary>
    public static class Numbers
    {
        /// <summary>
        /// Fits the value to a fixed-point type with leftBits integer bits (the sign bit included
        /// when signed) and rightBits fraction bits: rounds away the finer bits, then applies the
        /// overflow rule when the value is outside the type's range.
        /// </summary>
        public static Number Coerce(Number value, int leftBits, int rightBits, bool isSigned, RoundMode roundMode, NumericOverflow overflow)
        {
            int wordLength = leftBits + rightBits;
            if (wordLength < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(leftBits), "A fixed-point type needs at least one bit.");
            }
            if (overflow != NumericOverflow.Error)
            {
                throw new ArgumentOutOfRangeException(nameof(overflow));
            }
            BigInteger raw = ToRaw(value, rightBits, roundMode);
            BigInteger min = isSigned ? -(BigInteger.One << (wordLength - 1)) : BigInteger.Zero;
            BigInteger max = (BigInteger.One << (isSigned ? wordLength - 1 : wordLength)) - 1;
            if (raw < min || raw > max)
            {
                throw new OverflowException($"{value} does not fit a fixed-point type of {leftBits} integer and {rightBits} fraction bits.");
            }
            return new Number(raw, -rightBits);
        }

        /// <summary>
        /// The engine's 64-bit word of the value with rightBits fraction bits (finer bits dropped
        /// towards zero); signed values in two's complement. Throws OverflowException when the
        /// value does not fit 64 bits.
        /// </summary>
        public static ulong GetFixedPointNativeRepresentation(Number value, bool isSigned, int rightBits)
        {
            BigInteger raw = ToRaw(value, rightBits, RoundMode.TowardsZero);
            return isSigned ? unchecked((ulong)(long)raw) : (ulong)raw;
        }

        /// <summary>The value as an integer count of 2^-rightBits units.</summary>
        private static BigInteger ToRaw(Number value, int rightBits, RoundMode roundMode)
        {
            if (roundMode != RoundMode.TowardsZero)
            {
                throw new ArgumentOutOfRangeException(nameof(roundMode));
            }
            int shift = rightBits + value.Exponent;
            return shift >= 0
                ? value.Significand << shift
                : BigInteger.Divide(value.Significand, BigInteger.One << -shift);
        }
    }
}
