// Stand-in for the outside framework's complex number structs (laid out as the engine's complex values: real, then imaginary).
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace NationalInstruments
{
    /// <summary>A complex number of two single-precision parts.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ComplexSingle : IEquatable<ComplexSingle>
    {
        private readonly float _real;
        private readonly float _imaginary;

        /// <summary>Creates the number from its parts.</summary>
        public ComplexSingle(float real, float imaginary)
        {
            _real = real;
            _imaginary = imaginary;
        }

        /// <summary>The real part.</summary>
        public float Real => _real;

        /// <summary>The imaginary part.</summary>
        public float Imaginary => _imaginary;

        /// <inheritdoc />
        public bool Equals(ComplexSingle other) => _real.Equals(other._real) && _imaginary.Equals(other._imaginary);

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is ComplexSingle other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => (_real.GetHashCode() * 397) ^ _imaginary.GetHashCode();

        /// <summary>Value equality.</summary>
        public static bool operator ==(ComplexSingle a, ComplexSingle b) => a.Equals(b);

        /// <summary>Value inequality.</summary>
        public static bool operator !=(ComplexSingle a, ComplexSingle b) => !a.Equals(b);

        /// <inheritdoc />
        public override string ToString() =>
            _real.ToString(CultureInfo.CurrentCulture) + (_imaginary < 0 ? " - " : " + ") + Math.Abs(_imaginary).ToString(CultureInfo.CurrentCulture) + "i";
    }

    /// <summary>A complex number of two double-precision parts.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ComplexDouble : IEquatable<ComplexDouble>
    {
        private readonly double _real;
        private readonly double _imaginary;

        /// <summary>Creates the number from its parts.</summary>
        public ComplexDouble(double real, double imaginary)
        {
            _real = real;
            _imaginary = imaginary;
        }

        /// <summary>The real part.</summary>
        public double Real => _real;

        /// <summary>The imaginary part.</summary>
        public double Imaginary => _imaginary;

        /// <inheritdoc />
        public bool Equals(ComplexDouble other) => _real.Equals(other._real) && _imaginary.Equals(other._imaginary);

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is ComplexDouble other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => (_real.GetHashCode() * 397) ^ _imaginary.GetHashCode();

        /// <summary>Value equality.</summary>
        public static bool operator ==(ComplexDouble a, ComplexDouble b) => a.Equals(b);

        /// <summary>Value inequality.</summary>
        public static bool operator !=(ComplexDouble a, ComplexDouble b) => !a.Equals(b);

        /// <inheritdoc />
        public override string ToString() =>
            _real.ToString(CultureInfo.CurrentCulture) + (_imaginary < 0 ? " - " : " + ") + Math.Abs(_imaginary).ToString(CultureInfo.CurrentCulture) + "i";
    }
}
