// Stand-in for the host program's composition host: the contract the library asks for shared
// parts and for the host's dispatcher. The plain implementation is Hosting.CompositionHost.
using System.Collections.Generic;
using NationalInstruments.Core;

namespace NationalInstruments.Composition
{
    /// <summary>Gives access to the host's composed parts.</summary>
    public interface ICompositionHost
    {
        /// <summary>The dispatcher of the host's UI thread.</summary>
        PlatformDispatcher Dispatcher { get; }

        /// <summary>The one shared part exported as T; throws when there is none or more than one.</summary>
        T GetSharedExportedValue<T>();

        /// <summary>The one shared part exported as T, or default when there is none; throws when there are several.</summary>
        T GetSharedExportedValueOrDefault<T>();

        /// <summary>Every shared part exported as T.</summary>
        IEnumerable<T> GetSharedExportedValues<T>();
    }
}
