// Stand-in for the outside framework's data type descriptors.
using System;

namespace NationalInstruments.DataInfrastructure.Descriptors
{
    /// <summary>Names the descriptor type that describes the data type of the class it is applied to.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class DataTypeDescriptorAttribute : Attribute
    {
        /// <summary>Records the descriptor type (it may be an open generic such as <c>ClusterDescriptor&lt;&gt;</c>).</summary>
        public DataTypeDescriptorAttribute(Type descriptorType)
        {
            DescriptorType = descriptorType;
        }

        /// <summary>The descriptor type.</summary>
        public Type DescriptorType { get; }
    }

    /// <summary>Describes values of cluster type <typeparamref name="T"/>.</summary>
    /// <typeparam name="T">The cluster value type.</typeparam>
    public class ClusterDescriptor<T>
    {
    }
}
