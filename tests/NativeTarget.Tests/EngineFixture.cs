using System;
using System.Globalization;
using NationalInstruments.NativeTarget.Runtime;
using Xunit;

namespace NativeTarget.Tests
{
    /// <summary>
    /// Starts the library once for every test that uses the engine, as the example does, under a
    /// UI culture the engine has no language for.
    /// </summary>
    public sealed class EngineFixture : IDisposable
    {
        public const string UnknownUICulture = "sv-SE";

        public EngineFixture()
        {
            RunVI.EngineHost.Join();
            var culture = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(UnknownUICulture);
            try
            {
                Library = NativeRuntimeExecutionLibrary.Instance;
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = null;
            }
        }

        public NativeRuntimeExecutionLibrary Library { get; }

        public void Dispose()
        {
            Library.Dispose();
        }
    }

    /// <summary>Every test that touches the engine runs in this collection, one at a time.</summary>
    [CollectionDefinition(Name)]
    public sealed class EngineCollection : ICollectionFixture<EngineFixture>
    {
        public const string Name = "Engine";
    }
}
