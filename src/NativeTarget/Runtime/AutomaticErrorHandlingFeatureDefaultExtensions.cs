/*
 * Reports whether automatic error handling is on by default by asking the composition host for a
 * shared IAutomaticErrorHandlingFeatureDefault export, and answers false when none is available.
 */
using NationalInstruments.Composition;

namespace NationalInstruments.NativeTarget.Runtime
{
    public static class AutomaticErrorHandlingFeatureDefaultExtensions
    {
        public static bool IsAutomaticErrorHandlingEnabledByDefault(this ICompositionHost host)
        {
            var automaticErrorHandlingFeature = host.GetSharedExportedValueOrDefault<IAutomaticErrorHandlingFeatureDefault>();
            if (automaticErrorHandlingFeature == null)
                return false;
            return automaticErrorHandlingFeature.IsAutomaticErrorHandlingEnabledByDefault;
        }
    }
}
