// Stand-in for the host program's composition host: it hands every request on to a MEF
// (System.ComponentModel.Composition) container, so parts marked [Export]/[ImportMany] are found.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using NationalInstruments.Core;

namespace NationalInstruments.Composition.Hosting
{
    /// <summary>A composition host over a MEF container.</summary>
    public class CompositionHost : ICompositionHost
    {
        private readonly CompositionContainer _container;

        /// <summary>Creates the host over a container.</summary>
        /// <param name="container">The container that holds the parts.</param>
        /// <param name="dispatcher">The host's UI dispatcher; by default <see cref="PlatformDispatcher.UIDispatcher"/>.</param>
        public CompositionHost(CompositionContainer container, PlatformDispatcher dispatcher = null)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
            Dispatcher = dispatcher ?? PlatformDispatcher.UIDispatcher;
        }

        /// <summary>Creates the host over a new container of the catalog's parts.</summary>
        /// <param name="catalog">The parts, e.g. an AssemblyCatalog of the library.</param>
        /// <param name="dispatcher">The host's UI dispatcher; by default <see cref="PlatformDispatcher.UIDispatcher"/>.</param>
        public CompositionHost(ComposablePartCatalog catalog, PlatformDispatcher dispatcher = null)
            : this(new CompositionContainer(catalog ?? throw new ArgumentNullException(nameof(catalog)), true), dispatcher)
        {
        }

        /// <inheritdoc />
        public PlatformDispatcher Dispatcher { get; }

        /// <inheritdoc />
        public T GetSharedExportedValue<T>() => _container.GetExportedValue<T>();

        /// <inheritdoc />
        public T GetSharedExportedValueOrDefault<T>() => _container.GetExportedValueOrDefault<T>();

        /// <inheritdoc />
        public IEnumerable<T> GetSharedExportedValues<T>() => _container.GetExportedValues<T>();
    }
}
