// Stand-in for the outside framework's refnum values.
using System;

namespace NationalInstruments.DataValues
{
    /// <summary>A refnum: the engine's number for an object it holds. Compares by value.</summary>
    public sealed class Refnum : IEquatable<Refnum>
    {
        /// <summary>Makes the refnum with the engine's number.</summary>
        public Refnum(long value)
        {
            Value = value;
        }

        /// <summary>The engine's number.</summary>
        public long Value { get; }

        /// <inheritdoc />
        public bool Equals(Refnum other) => !ReferenceEquals(other, null) && Value == other.Value;

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as Refnum);

        /// <inheritdoc />
        public override int GetHashCode() => Value.GetHashCode();

        /// <inheritdoc />
        public override string ToString() => "Refnum 0x" + Value.ToString("X");
    }

    /// <summary>A tag refnum: a named reference. Compares by value.</summary>
    public sealed class TagRefnum : IEquatable<TagRefnum>
    {
        /// <summary>Makes a global tag with the given name.</summary>
        public TagRefnum(string value)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
            Kind = RefnumKind.Global;
        }

        /// <summary>The tag's name.</summary>
        public string Value { get; }

        /// <summary>The kind of tag.</summary>
        public RefnumKind Kind { get; }

        /// <inheritdoc />
        public bool Equals(TagRefnum other) => !ReferenceEquals(other, null) && Value == other.Value && Kind == other.Kind;

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as TagRefnum);

        /// <inheritdoc />
        public override int GetHashCode() => (Value.GetHashCode() * 397) ^ (int)Kind;

        /// <inheritdoc />
        public override string ToString() => Value;
    }
}
