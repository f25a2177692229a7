// Stand-in for the outside execution framework's target contracts, as the library implements
// and calls them.
using NationalInstruments.Composition;
using NationalInstruments.DataTypes;

namespace NationalInstruments.ExecutionFramework
{
    /// <summary>A runtime on which executables run.</summary>
    public interface IRuntimeExecutionTarget
    {
        /// <summary>The composition host the target belongs to.</summary>
        ICompositionHost Host { get; }

        /// <summary>Releases what the target holds in the runtime.</summary>
        void Uninitialize();
    }

    /// <summary>An execution target of the host.</summary>
    public interface IExecutionTarget : IRuntimeExecutionTarget
    {
    }

    /// <summary>Gives the runtime's application reference.</summary>
    public interface IApplicationReferenceProvider
    {
        /// <summary>The application reference.</summary>
        ApplicationReference ApplicationReference { get; }
    }

    /// <summary>Has an application reference provider.</summary>
    public interface IProvideApplicationReference
    {
        /// <summary>The provider.</summary>
        IApplicationReferenceProvider ApplicationReferenceProvider { get; }
    }

    /// <summary>Converts types and values between the host and the runtime's own text forms.</summary>
    public interface ITargetTypeSerializer
    {
        /// <summary>The runtime's text for a type, or null when the runtime has none.</summary>
        string CreateRuntimeTypeString(NIType type, string topLevelTypeName);

        /// <summary>The runtime's text for a value, or null when the runtime has none.</summary>
        string CreateRuntimeValueString(NIType type, object value);

        /// <summary>Unflattens a flattened type and value to a managed value.</summary>
        object UnflattenToManagedData(string flattenedType, string flattenedValue);
    }

    /// <summary>Has a target type serializer.</summary>
    public interface IProvideTargetTypeSerializer
    {
        /// <summary>The serializer.</summary>
        ITargetTypeSerializer TargetTypeSerializer { get; }
    }
}
