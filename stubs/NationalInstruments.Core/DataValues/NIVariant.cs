// Stand-in for the outside framework's variant value: data of any type with its type and named attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.DataTypes;

namespace NationalInstruments.DataValues
{
    /// <summary>One named attribute of a variant.</summary>
    public sealed class VariantAttribute
    {
        internal VariantAttribute(string name, NIVariant value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>The attribute's name.</summary>
        public string Name { get; }

        /// <summary>The attribute's value.</summary>
        public NIVariant Value { get; }
    }

    /// <summary>A variant: a value of any type with its type and named attributes, compared by value.</summary>
    public sealed class NIVariant : IDeepCopyData, IEquatable<NIVariant>
    {
        private readonly List<VariantAttribute> _attributes = new List<VariantAttribute>();

        /// <summary>Makes the variant from its data and the data's type (void for no data).</summary>
        public NIVariant(object data, NIType innerType)
        {
            Data = data;
            InnerType = innerType ?? throw new ArgumentNullException(nameof(innerType));
        }

        /// <summary>The data.</summary>
        public object Data { get; }

        /// <summary>The type of the data.</summary>
        public NIType InnerType { get; }

        /// <summary>The attributes, in the order they were first added.</summary>
        public IEnumerable<VariantAttribute> VariantAttributes => _attributes.AsReadOnly();

        /// <summary>The number of attributes.</summary>
        public int NumberOfAttributePairs => _attributes.Count;

        /// <summary>The attribute names, in the order they were first added.</summary>
        public string[] GetAttributeNames() => _attributes.Select(a => a.Name).ToArray();

        /// <summary>The value of the named attribute; null when there is none.</summary>
        public NIVariant GetAttribute(string name) => _attributes.FirstOrDefault(a => a.Name == name)?.Value;

        /// <summary>Adds the attribute, or replaces the value of the one with the same name.</summary>
        public void AddAttribute(string name, NIVariant value)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            int index = _attributes.FindIndex(a => a.Name == name);
            if (index >= 0)
            {
                _attributes[index] = new VariantAttribute(name, value);
            }
            else
            {
                _attributes.Add(new VariantAttribute(name, value));
            }
        }

        /// <summary>Whether the variant holds nothing: void data and no attributes.</summary>
        public bool IsEmptyVariant() => InnerType.IsVoid() && _attributes.Count == 0;

        /// <inheritdoc />
        public object DeepCopy()
        {
            var copy = new NIVariant(DataCopyHelper.DeepCopy(Data), InnerType);
            foreach (var attribute in _attributes)
            {
                copy._attributes.Add(new VariantAttribute(attribute.Name, (NIVariant)attribute.Value.DeepCopy()));
            }
            return copy;
        }

        /// <summary>Same type, equivalent data and the same attributes (in any order).</summary>
        public bool Equals(NIVariant other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return !ReferenceEquals(other, null)
                && InnerType.Equals(other.InnerType)
                && DataValueEquality.AreEquivalent(Data, other.Data)
                && _attributes.Count == other._attributes.Count
                && _attributes.All(a => a.Value.Equals(other.GetAttribute(a.Name)));
        }

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as NIVariant);

        /// <inheritdoc />
        public override int GetHashCode() => (InnerType.GetHashCode() * 397) ^ _attributes.Count;

        /// <inheritdoc />
        public override string ToString()
        {
            string text = InnerType.IsVoid() ? "Variant (void)" : $"Variant ({InnerType}): {DataDisplayHelper.Format(Data)}";
            return _attributes.Count == 0 ? text : text + " {" + string.Join(", ", _attributes.Select(a => a.Name + " = " + a.Value)) + "}";
        }
    }
}
