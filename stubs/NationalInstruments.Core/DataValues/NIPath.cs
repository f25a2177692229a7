// Stand-in for the outside framework's path value.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.DataValues
{
    /// <summary>Whether a path starts at a root or at some other folder.</summary>
    public enum NIPathType
    {
        /// <summary>A path from a root (a drive, a UNC share or the file system root).</summary>
        Absolute,

        /// <summary>A path from some folder; ".." stands for the parent folder.</summary>
        Relative,
    }

    /// <summary>
    /// A file system path kept as its type and its components. The first component of an absolute
    /// path is its root (such as "C:"); a UNC path's root starts with a backslash ("\server").
    /// Instances are immutable and compare by value.
    /// </summary>
    public sealed class NIPath : IEquatable<NIPath>
    {
        private readonly string[] _components;

        /// <summary>Makes the path from its type and components (copied).</summary>
        public NIPath(NIPathType pathType, string[] components)
        {
            if (pathType != NIPathType.Absolute && pathType != NIPathType.Relative)
            {
                throw new ArgumentOutOfRangeException(nameof(pathType));
            }
            if (components == null)
            {
                throw new ArgumentNullException(nameof(components));
            }
            if (components.Any(c => c == null))
            {
                throw new ArgumentException("A path component cannot be null.", nameof(components));
            }
            PathType = pathType;
            _components = (string[])components.Clone();
        }

        /// <summary>Whether the path is absolute or relative.</summary>
        public NIPathType PathType { get; }

        /// <summary>The components, root first.</summary>
        public IEnumerable<string> Components => Array.AsReadOnly(_components);

        /// <summary>Whether the path is an absolute path on a UNC share (its root starts with a backslash).</summary>
        public bool IsUncPath() =>
            PathType == NIPathType.Absolute && _components.Length > 0 && _components[0].StartsWith(@"\", StringComparison.Ordinal);

        /// <inheritdoc />
        public bool Equals(NIPath other) =>
            !ReferenceEquals(other, null) && PathType == other.PathType && _components.SequenceEqual(other._components, StringComparer.Ordinal);

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as NIPath);

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (int)PathType;
                foreach (var component in _components)
                {
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(component);
                }
                return hash;
            }
        }

        /// <summary>Value equality.</summary>
        public static bool operator ==(NIPath a, NIPath b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

        /// <summary>Value inequality.</summary>
        public static bool operator !=(NIPath a, NIPath b) => !(a == b);

        /// <summary>The path as text, components joined by backslashes (a UNC path starts with two).</summary>
        public override string ToString() => (IsUncPath() ? @"\" : string.Empty) + string.Join(@"\", _components);
    }
}
