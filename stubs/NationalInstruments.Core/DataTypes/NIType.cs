// Stand-in for the outside framework's type descriptor. It describes a type by its kind, its
// name and its element types.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.DataTypes
{
    /// <summary>The kinds of types an <see cref="NIType"/> describes.</summary>
    internal enum NITypeKind
    {
        Unset,
        Void,
        Class,
    }

    /// <summary>Describes a data type.</summary>
    public sealed class NIType : IEquatable<NIType>
    {
        private readonly NIType[] _elements;

        internal NIType(NITypeKind kind, string name, bool isUserDefined, params NIType[] elements)
        {
            Kind = kind;
            Name = name;
            IsUserDefined = isUserDefined;
            _elements = elements ?? new NIType[0];
        }

        internal NITypeKind Kind { get; }

        internal string Name { get; }

        internal bool IsUserDefined { get; }

        internal IReadOnlyList<NIType> Elements => _elements;

        /// <summary>The type's name; empty when it has none.</summary>
        public string GetName() => Name ?? string.Empty;

        /// <inheritdoc />
        public bool Equals(NIType other) =>
            !ReferenceEquals(other, null) && Kind == other.Kind && Name == other.Name && IsUserDefined == other.IsUserDefined && _elements.SequenceEqual(other._elements);

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as NIType);

        /// <inheritdoc />
        public override int GetHashCode() => ((int)Kind * 397) ^ (Name?.GetHashCode() ?? 0);

        /// <summary>Value equality.</summary>
        public static bool operator ==(NIType a, NIType b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

        /// <summary>Value inequality.</summary>
        public static bool operator !=(NIType a, NIType b) => !(a == b);

        /// <inheritdoc />
        public override string ToString() => string.IsNullOrEmpty(Name) ? Kind.ToString() : Kind + " " + Name;
    }

    /// <summary>The standard types.</summary>
    public static class PFTypes
    {
        /// <summary>Whether the type is a class the user defined.</summary>
        public static bool IsUserDefinedClass(NIType type) => type != null && type.Kind == NITypeKind.Class && type.IsUserDefined;
    }
}
