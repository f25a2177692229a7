using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary> Implementing this interface allows whether or not automatic error handling is enabled by default. </summary>
    public interface IAutomaticErrorHandlingFeatureDefault
    {
        /// <summary> Whether or not automatic error handling is enabled by default. </summary>
        bool IsAutomaticErrorHandlingEnabledByDefault { get; }
    }
}
