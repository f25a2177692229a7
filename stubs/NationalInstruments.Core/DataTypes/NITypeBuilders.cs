// Stand-in for the outside framework's type factory and its class, cluster and enum builders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NationalInstruments.DataTypes
{
    /// <summary>Makes the types that are built from parts (reached through <see cref="PFTypes.Factory"/>).</summary>
    public sealed class NITypeFactory
    {
        internal NITypeFactory()
        {
        }

        /// <summary>Starts a value class with the given name, defined by the framework (not by the user).</summary>
        public NIClassBuilder DefineValueClass(string name) => new NIClassBuilder(name, false);

        /// <summary>Starts a class the user defined, with the given name (for the host).</summary>
        public NIClassBuilder DefineUserDefinedClass(string name) => new NIClassBuilder(name, true);

        /// <summary>Starts a cluster.</summary>
        public NIClusterBuilder DefineCluster() => new NIClusterBuilder();

        /// <summary>A fixed-point type.</summary>
        public NIType MakeFixedPoint(bool isSigned, short wordLength, short integerWordLength) =>
            new NIType(NITypeKind.FixedPoint, numbers: new long[] { isSigned ? 1 : 0, wordLength, integerWordLength, 0 });

        /// <summary>A complex fixed-point type (both parts share the fixed-point format).</summary>
        public NIType MakeComplexFixedPoint(bool isSigned, short wordLength, short integerWordLength) =>
            new NIType(NITypeKind.ComplexFixedPoint, numbers: new long[] { isSigned ? 1 : 0, wordLength, integerWordLength, 0 });

        /// <summary>A refnum of the given kind (for the host's refnum helpers).</summary>
        public NIType MakeRefnum(RefnumKind kind) => new NIType(NITypeKind.Refnum, numbers: new long[] { (long)kind });

        /// <summary>A named parameter of the given data type with its passing rules (for the host).</summary>
        public NIType MakeParameter(NIType dataType, string name, NIParameterPassingRule inputRule, NIParameterPassingRule outputRule, bool isOutputOnly)
        {
            if (dataType == null)
            {
                throw new ArgumentNullException(nameof(dataType));
            }
            return new NIType(NITypeKind.Parameter, name, dataType, numbers: new long[] { (long)inputRule, (long)outputRule, isOutputOnly ? 1 : 0 });
        }
    }

    /// <summary>Builds a class type.</summary>
    public sealed class NIClassBuilder
    {
        private readonly string _name;
        private readonly bool _isUserDefined;

        internal NIClassBuilder(string name, bool isUserDefined)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A class needs a name.", nameof(name));
            }
            _name = name;
            _isUserDefined = isUserDefined;
        }

        /// <summary>The keyword provider attribute (<see cref="PFTypes.AddTypeKeywordProviderAttribute"/>), if any.</summary>
        internal string KeywordProvider { get; set; }

        /// <summary>Creates the class type.</summary>
        public NIType CreateType() =>
            new NIType(
                NITypeKind.Class,
                text: _name,
                names: KeywordProvider == null ? null : new[] { KeywordProvider },
                numbers: new long[] { _isUserDefined ? 1 : 0 });
    }

    /// <summary>Builds a cluster type field by field.</summary>
    public sealed class NIClusterBuilder
    {
        private readonly List<NIType> _fields = new List<NIType>();

        internal NIClusterBuilder()
        {
        }

        /// <summary>Adds a field of the given type and name after the fields added so far.</summary>
        public void DefineField(NIType type, string name)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            _fields.Add(type.WithName(name));
        }

        /// <summary>Creates the cluster type.</summary>
        public NIType CreateType() => new NIType(NITypeKind.Cluster, children: _fields.ToArray());
    }

    /// <summary>The editable fields of a cluster (<see cref="NIType.ExtractClusterFields"/>).</summary>
    public sealed class NIClusterFields
    {
        private readonly List<NIType> _fields;

        internal NIClusterFields(IEnumerable<NIType> fields)
        {
            _fields = fields.ToList();
        }

        /// <summary>
        /// Gives every empty or repeated field name a unique one: an empty name becomes "Field",
        /// and a name already taken gets " 2", " 3"... appended.
        /// </summary>
        public void ResolveNameConflicts()
        {
            var used = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < _fields.Count; ++i)
            {
                var name = _fields[i].GetName();
                var baseName = name.Length == 0 ? "Field" : name;
                var candidate = baseName;
                for (var n = 2; used.Contains(candidate); ++n)
                {
                    candidate = baseName + " " + n.ToString(CultureInfo.InvariantCulture);
                }
                used.Add(candidate);
                if (candidate != name)
                {
                    _fields[i] = _fields[i].WithName(candidate);
                }
            }
        }

        /// <summary>Creates a cluster type of these fields.</summary>
        public NIType ToClusterNIType() => new NIType(NITypeKind.Cluster, children: _fields.ToArray());
    }

    /// <summary>Builds an enum type member by member.</summary>
    public sealed class NIEnumBuilder
    {
        private readonly NIType _backingType;
        private readonly List<string> _names = new List<string>();
        private readonly List<long> _values = new List<long>();

        internal NIEnumBuilder(NIType backingType)
        {
            _backingType = backingType;
        }

        /// <summary>Adds a member with the given name and value.</summary>
        public void DefineEnumerationMember(string name, uint value)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (_names.Contains(name))
            {
                throw new ArgumentException($"The enum already has a member named '{name}'.", nameof(name));
            }
            _names.Add(name);
            _values.Add(value);
        }

        /// <summary>Creates the enum type.</summary>
        public NIType CreateType() =>
            new NIType(NITypeKind.Enum, inner: _backingType, names: _names.ToArray(), numbers: _values.ToArray());
    }

    /// <summary>Fixed-point type helpers.</summary>
    public static class FixedPointTypeHelper
    {
        /// <summary>The same fixed-point type marked as including an overflow state that code generation does not fully support.</summary>
        public static NIType SetUnsupportedCGOverflow(NIType type)
        {
            if (type == null || (type.Kind != NITypeKind.FixedPoint && type.Kind != NITypeKind.ComplexFixedPoint))
            {
                throw new ArgumentException("A fixed-point type is needed.", nameof(type));
            }
            var numbers = type.Numbers.ToArray();
            numbers[3] = 1;
            return new NIType(type.Kind, type.Name, type.Inner, null, type.Text, null, numbers);
        }
    }
}
