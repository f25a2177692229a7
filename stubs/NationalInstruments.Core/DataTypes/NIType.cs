// Stand-in for the outside framework's type descriptor (NIType), an immutable value-compared description of a data type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NationalInstruments.DataTypes
{
    /// <summary>The kinds of types an <see cref="NIType"/> describes.</summary>
    internal enum NITypeKind
    {
        Unset,
        Void,
        Boolean,
        Int8,
        Int16,
        Int32,
        Int64,
        UInt8,
        UInt16,
        UInt32,
        UInt64,
        Single,
        Double,
        Extended,
        ComplexSingle,
        ComplexDouble,
        ComplexExtended,
        String,
        Path,
        Timestamp,
        Variant,
        Array,
        Cluster,
        Enum,
        FixedPoint,
        ComplexFixedPoint,
        Typedef,
        Class,
        Refnum,
        Pointer,
        Parameter,
        AnalogWaveform,
        DigitalWaveform,
        DigitalTable,
        CallLibraryParameter,
        CallLibraryAttributed,
    }

    /// <summary>Describes a data type. Instances are immutable and compare by value.</summary>
    /// <remarks>
    /// Every type may carry a name (a cluster field's or a parameter's name); how the other parts
    /// are used depends on the kind: arrays keep their element in <c>Inner</c> and rank (then fixed
    /// sizes) in <c>Numbers</c>; clusters their named fields in <c>Children</c>; enums the backing
    /// integer type in <c>Inner</c>, member names in <c>Names</c> and values in <c>Numbers</c>;
    /// fixed point (signed, word length, integer word length, unsupported overflow) in <c>Numbers</c>;
    /// typedefs the typedef name in <c>Text</c> and the underlying type in <c>Inner</c>; classes the
    /// class name in <c>Text</c>, (user defined) in <c>Numbers</c> and a keyword provider in
    /// <c>Names</c>; refnums their kind in <c>Numbers</c>; pointers the dereference type, parameters
    /// the data type (with passing rules and output-only in <c>Numbers</c>), waveforms the sample
    /// type and call-library layers the attributed type in <c>Inner</c>.
    /// </remarks>
    public sealed class NIType : IEquatable<NIType>
    {
        private static readonly NIType[] NoTypes = new NIType[0];
        private static readonly string[] NoNames = new string[0];
        private static readonly long[] NoNumbers = new long[0];

        private readonly NIType[] _children;
        private readonly string[] _names;
        private readonly long[] _numbers;
        private int _hashCode;

        internal NIType(
            NITypeKind kind,
            string name = null,
            NIType inner = null,
            NIType[] children = null,
            string text = null,
            string[] names = null,
            long[] numbers = null)
        {
            Kind = kind;
            Name = string.IsNullOrEmpty(name) ? null : name;
            Inner = inner;
            Text = text;
            _children = children ?? NoTypes;
            _names = names ?? NoNames;
            _numbers = numbers ?? NoNumbers;
        }

        /// <summary>The type that is not set (no type at all).</summary>
        public static NIType Unset { get; } = new NIType(NITypeKind.Unset);

        internal NITypeKind Kind { get; }

        internal string Name { get; }

        internal NIType Inner { get; }

        internal string Text { get; }

        internal IReadOnlyList<NIType> Children => _children;

        internal IReadOnlyList<string> Names => _names;

        internal IReadOnlyList<long> Numbers => _numbers;

        /// <summary>The type's name (a cluster field's or parameter's name, else a class's name); empty when it has none.</summary>
        public string GetName() => Name ?? (Kind == NITypeKind.Class ? Text : null) ?? string.Empty;

        /// <summary>The same type carrying the given name (none for null or empty).</summary>
        internal NIType WithName(string name) =>
            new NIType(Kind, name, Inner, _children, Text, _names, _numbers);

        #region Kind tests

        /// <summary>True for the void type.</summary>
        public bool IsVoid() => Kind == NITypeKind.Void;

        /// <summary>True for the Boolean type.</summary>
        public bool IsBoolean() => Kind == NITypeKind.Boolean;

        /// <summary>True for the signed and unsigned integer types (8 to 64 bits).</summary>
        public bool IsInteger() => Kind >= NITypeKind.Int8 && Kind <= NITypeKind.UInt64;

        /// <summary>True for the double-precision floating point type.</summary>
        public bool IsDouble() => Kind == NITypeKind.Double;

        /// <summary>True for the string type.</summary>
        public bool IsString() => Kind == NITypeKind.String;

        /// <summary>True for a pointer type (see <see cref="GetDereferenceType"/>).</summary>
        public bool IsPointer() => Kind == NITypeKind.Pointer;

        /// <summary>True for a parameter (see <see cref="GetDataType"/>).</summary>
        public bool IsParameter() => Kind == NITypeKind.Parameter;

        /// <summary>True for a parameter that is only an output.</summary>
        public bool IsOutputOnlyParameter() => Kind == NITypeKind.Parameter && _numbers[2] != 0;

        /// <summary>True for an array of any rank (fixed size or not).</summary>
        public bool IsArray() => Kind == NITypeKind.Array;

        /// <summary>True for an array of any rank whose element type satisfies the predicate.</summary>
        public bool IsArrayOfTypeAnyDimensions(Func<NIType, bool> elementPredicate) =>
            IsArray() && elementPredicate(Inner);

        /// <summary>True for a cluster (see <see cref="GetFields"/>).</summary>
        public bool IsCluster() => Kind == NITypeKind.Cluster;

        /// <summary>True for an enum (see <see cref="GetEnumNames"/>).</summary>
        public bool IsEnum() => Kind == NITypeKind.Enum;

        /// <summary>True for a typedef (see <see cref="GetTypedefName"/>).</summary>
        public bool IsTypedef() => Kind == NITypeKind.Typedef;

        #endregion

        #region Parts

        /// <summary>An array's rank (number of dimensions).</summary>
        public int GetArrayRank() => (int)Require(NITypeKind.Array)._numbers[0];

        /// <summary>An array's element type.</summary>
        public NIType GetElementType() => Require(NITypeKind.Array).Inner;

        /// <summary>A cluster's fields, in order: each is the field's type named with the field's name (<see cref="GetName"/>, <see cref="GetDataType"/>).</summary>
        public IReadOnlyList<NIType> GetFields() => Require(NITypeKind.Cluster)._children;

        /// <summary>An enum's member names, in order.</summary>
        public IReadOnlyList<string> GetEnumNames() => Require(NITypeKind.Enum)._names;

        /// <summary>A parameter's data type; for any other type the type itself without its name (a cluster field's type).</summary>
        public NIType GetDataType() =>
            Kind == NITypeKind.Parameter ? Inner : Name == null ? this : WithName(null);

        /// <summary>The type under a call-library attribute layer; any other type returns itself.</summary>
        public NIType GetAttributedType() => Kind == NITypeKind.CallLibraryAttributed ? Inner : this;

        /// <summary>The type a pointer points to.</summary>
        public NIType GetDereferenceType() => Require(NITypeKind.Pointer).Inner;

        /// <summary>The type under any typedefs; a type that is not a typedef returns itself.</summary>
        public NIType GetUnderlyingTypeIfTypeDefinition()
        {
            var type = this;
            while (type.Kind == NITypeKind.Typedef)
            {
                type = type.Inner;
            }
            return type;
        }

        /// <summary>A fixed-size array's size per dimension; null for an array whose sizes are not fixed.</summary>
        public int[] GetArrayFixedSizes() =>
            Require(NITypeKind.Array)._numbers.Length > 1 ? _numbers.Skip(1).Select(n => (int)n).ToArray() : null;

        /// <summary>An enum's backing integer type.</summary>
        public NIType GetEnumBackingType() => Require(NITypeKind.Enum).Inner;

        /// <summary>True for a fixed-point type (not complex).</summary>
        public bool IsFixedPoint() => Kind == NITypeKind.FixedPoint;

        /// <summary>True for a complex fixed-point type.</summary>
        public bool IsComplexFixedPoint() => Kind == NITypeKind.ComplexFixedPoint;

        /// <summary>Whether a fixed-point (or complex fixed-point) type is signed.</summary>
        public bool IsFixedPointSigned() => RequireFixedPoint()._numbers[0] != 0;

        /// <summary>A fixed-point (or complex fixed-point) type's word length in bits.</summary>
        public int GetFixedPointWordLength() => (int)RequireFixedPoint()._numbers[1];

        /// <summary>A fixed-point (or complex fixed-point) type's integer word length in bits.</summary>
        public int GetFixedPointIntegerWordLength() => (int)RequireFixedPoint()._numbers[2];

        /// <summary>Whether a fixed-point (or complex fixed-point) type carries an overflow state.</summary>
        public bool HasFixedPointOverflowState() => RequireFixedPoint()._numbers[3] != 0;

        /// <summary>A typedef's name; empty for a type that is not a typedef.</summary>
        public string GetTypedefName() => Kind == NITypeKind.Typedef ? Text : string.Empty;

        /// <summary>A parameter's passing rule as an input.</summary>
        public NIParameterPassingRule GetInputParameterPassingRule() => (NIParameterPassingRule)Require(NITypeKind.Parameter)._numbers[0];

        /// <summary>A parameter's passing rule as an output.</summary>
        public NIParameterPassingRule GetOutputParameterPassingRule() => (NIParameterPassingRule)Require(NITypeKind.Parameter)._numbers[1];

        #endregion

        #region Derived types

        /// <summary>A variable-size array of this type with the given rank.</summary>
        public NIType MakeArray(int rank)
        {
            if (rank < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(rank));
            }
            return new NIType(NITypeKind.Array, inner: this, numbers: new long[] { rank });
        }

        /// <summary>A fixed-size array of this type, one size per dimension.</summary>
        public NIType MakeFixedSizeArray(int[] sizes)
        {
            if (sizes == null || sizes.Length == 0 || sizes.Any(s => s < 0))
            {
                throw new ArgumentException("One non-negative size per dimension is needed.", nameof(sizes));
            }
            return new NIType(NITypeKind.Array, inner: this, numbers: new long[] { sizes.Length }.Concat(sizes.Select(s => (long)s)).ToArray());
        }

        /// <summary>A pointer to this type.</summary>
        public NIType MakePointer() => new NIType(NITypeKind.Pointer, inner: this);

        /// <summary>A typedef with the given name whose underlying type is this type.</summary>
        public NIType MakeTypedef(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A typedef needs a name.", nameof(name));
            }
            return new NIType(NITypeKind.Typedef, inner: this, text: name);
        }

        /// <summary>Starts an enum backed by this integer type.</summary>
        public NIEnumBuilder DefineEnumeration()
        {
            if (!IsInteger())
            {
                throw new InvalidOperationException($"An enum needs an integer type, not {this}.");
            }
            return new NIEnumBuilder(GetDataType());
        }

        /// <summary>The fields of this cluster (or typedef of one), to edit and build a new cluster from.</summary>
        public NIClusterFields ExtractClusterFields() =>
            new NIClusterFields(GetUnderlyingTypeIfTypeDefinition().Require(NITypeKind.Cluster)._children);

        #endregion

        #region Equality

        /// <summary>True when both describe the same type once typedefs (at any depth) and this level's name are removed; field names still count.</summary>
        public bool EqualsWithoutModifiers(NIType other) =>
            !ReferenceEquals(other, null) && StripModifiers(this).WithName(null).Equals(StripModifiers(other).WithName(null));

        private static NIType StripModifiers(NIType type)
        {
            var name = type.Name;
            type = type.GetUnderlyingTypeIfTypeDefinition();
            var inner = type.Inner == null ? null : StripModifiers(type.Inner);
            var children = type._children.Select(StripModifiers).ToArray();
            return new NIType(type.Kind, name, inner, children, type.Text, type._names, type._numbers);
        }

        /// <inheritdoc />
        public bool Equals(NIType other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return !ReferenceEquals(other, null)
                && Kind == other.Kind
                && GetHashCode() == other.GetHashCode()
                && Name == other.Name
                && Text == other.Text
                && Equals(Inner, other.Inner)
                && _children.SequenceEqual(other._children)
                && _names.SequenceEqual(other._names)
                && _numbers.SequenceEqual(other._numbers);
        }

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as NIType);

        /// <inheritdoc />
        public override int GetHashCode()
        {
            if (_hashCode == 0)
            {
                unchecked
                {
                    int hash = (int)Kind + 17;
                    hash = (hash * 397) ^ (Name?.GetHashCode() ?? 0);
                    hash = (hash * 397) ^ (Text?.GetHashCode() ?? 0);
                    hash = (hash * 397) ^ (Inner?.GetHashCode() ?? 0);
                    foreach (var child in _children)
                    {
                        hash = (hash * 397) ^ child.GetHashCode();
                    }
                    foreach (var name in _names)
                    {
                        hash = (hash * 397) ^ (name?.GetHashCode() ?? 0);
                    }
                    foreach (var number in _numbers)
                    {
                        hash = (hash * 397) ^ number.GetHashCode();
                    }
                    _hashCode = hash == 0 ? 1 : hash;
                }
            }
            return _hashCode;
        }

        /// <summary>Value equality.</summary>
        public static bool operator ==(NIType a, NIType b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

        /// <summary>Value inequality.</summary>
        public static bool operator !=(NIType a, NIType b) => !(a == b);

        #endregion

        /// <inheritdoc />
        public override string ToString()
        {
            string text;
            switch (Kind)
            {
                case NITypeKind.Array:
                    text = _numbers.Length > 1
                        ? $"{Inner}[{string.Join(",", _numbers.Skip(1))}]"
                        : $"{Inner}[{new string(',', (int)_numbers[0] - 1)}]";
                    break;
                case NITypeKind.Cluster:
                    text = "Cluster{" + string.Join(", ", _children.Select(c => c.ToString())) + "}";
                    break;
                case NITypeKind.Enum:
                    text = $"Enum<{Inner}>{{{string.Join(", ", _names.Zip(_numbers, (n, v) => n + "=" + v.ToString(CultureInfo.InvariantCulture)))}}}";
                    break;
                case NITypeKind.FixedPoint:
                case NITypeKind.ComplexFixedPoint:
                    text = $"{Kind}<{(_numbers[0] != 0 ? "+-" : "+")}{_numbers[1]},{_numbers[2]}{(_numbers[3] != 0 ? ",overflow" : string.Empty)}>";
                    break;
                case NITypeKind.Typedef:
                    text = $"Typedef '{Text}' of {Inner}";
                    break;
                case NITypeKind.Class:
                    text = $"Class '{Text}'";
                    break;
                case NITypeKind.Refnum:
                    text = "Refnum " + _numbers[0].ToString(CultureInfo.InvariantCulture);
                    break;
                case NITypeKind.Parameter:
                    text = $"Parameter({Inner}, in {(NIParameterPassingRule)_numbers[0]}, out {(NIParameterPassingRule)_numbers[1]}{(_numbers[2] != 0 ? ", output only" : string.Empty)})";
                    break;
                case NITypeKind.CallLibraryParameter:
                    text = Inner == null ? Text : $"{Text}({Inner})";
                    break;
                default:
                    text = Inner == null ? Kind.ToString() : $"{Kind}<{Inner}>";
                    break;
            }
            return Name == null ? text : Name + ": " + text;
        }

        private NIType RequireFixedPoint() => Kind == NITypeKind.ComplexFixedPoint ? this : Require(NITypeKind.FixedPoint);

        private NIType Require(NITypeKind kind)
        {
            if (Kind != kind)
            {
                throw new InvalidOperationException($"{this} is not a {kind} type.");
            }
            return this;
        }
    }
}
