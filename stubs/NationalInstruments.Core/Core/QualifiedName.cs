// Stand-in for the outside framework's qualified names: a sequence of names, outermost first
// (e.g. a target, a library, a VI).
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Core
{
    /// <summary>A name qualified by the names that contain it, outermost first. Immutable, compared by value.</summary>
    public sealed class QualifiedName : IEquatable<QualifiedName>
    {
        private const string Separator = "\\";

        /// <summary>Creates the name from its parts, outermost first.</summary>
        public QualifiedName(params string[] names)
            : this((IEnumerable<string>)names)
        {
        }

        /// <summary>Creates the name from its parts, outermost first.</summary>
        public QualifiedName(IEnumerable<string> names)
        {
            var parts = (names ?? throw new ArgumentNullException(nameof(names))).ToArray();
            if (parts.Any(part => part == null))
            {
                throw new ArgumentException("A qualified name has no null parts.", nameof(names));
            }
            Names = parts;
        }

        /// <summary>The parts, outermost first.</summary>
        public IReadOnlyList<string> Names { get; }

        /// <inheritdoc />
        public bool Equals(QualifiedName other) => other is object && Names.SequenceEqual(other.Names, StringComparer.Ordinal);

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as QualifiedName);

        /// <inheritdoc />
        public override int GetHashCode() => Names.Aggregate(17, (hash, name) => HashCodeHelper.CombineHashCodes(hash, StringComparer.Ordinal.GetHashCode(name)));

        /// <summary>The parts joined by a backslash, outermost first.</summary>
        public override string ToString() => string.Join(Separator, Names);
    }
}
