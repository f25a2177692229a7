using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.DataTypes;
using NationalInstruments.NativeTarget.Runtime;
using RunVI;
using Xunit;

namespace NativeTarget.Tests
{
    [Collection(EngineCollection.Name)]
    public class EventTests : IDisposable
    {
        private const uint EventCode = 5, Instance = 7;
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
        private readonly NativeRuntimeExecutionLibrary _library;
        private readonly LocalNativeRuntimeExecutionTarget _target = EngineHost.CreateTarget();
        private readonly List<VIReference> _started = new List<VIReference>();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetVIFolderDelegate([MarshalAs(UnmanagedType.LPStr)] string folder);

        public EventTests(EngineFixture engine)
        {
            _library = engine.Library;
        }

        public void Dispose()
        {
            foreach (var reference in _started)
            {
                _library.AbortVirtualInstrument(reference);
            }
            Assert.True(EngineHost.WaitUntil(() => _started.All(r => _library.GetExecutionState(r) == ExecutionState.viIdle), Patience));
            _target.Uninitialize();
        }

        private static ViDefinition Definition(string name) => new ViDefinition(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VIs", name));

        /// <summary>Runs the VI in the engine, before or without its executable, as the host's runs do.</summary>
        private VIReference RunInEngine(string name)
        {
            EngineHost.Engine.LoadFunction<SetVIFolderDelegate>("LVStubSetVIFolder")(Definition(name).Folder);
            var reference = _library.GetVIReference(name, 0, _target.LVContext);
            _started.Add(reference);
            _library.RunVirtualInstrument(reference);
            return reference;
        }

        /// <summary>Waits until the engine has told the target of the registration (its log says so after the callback).</summary>
        private bool Registered(string vi, uint oracle) => EngineHost.WaitUntil(() => _library.Log.Entries.Any(e =>
            e.Message.Contains($"{vi}: event {EventCode} instance {Instance}: oracle {oracle} registered")), Patience);

        [Fact]
        public void Registration_BeforeTheExecutableIsKeptUntilItExists_CountsOracles_AndEndsWithTheRun()
        {
            var reference = RunInEngine("EventHandleTwo.vi");
            Assert.True(Registered("EventHandleTwo.vi", 12));

            var executable = EngineHost.OpenVI(_target, Definition("EventHandleTwo.vi"));
            Assert.Equal(2, executable.GetRegisteredEventCount(EventCode, Instance));
            Assert.Equal(0, executable.GetRegisteredEventCount(EventCode, Instance + 1));

            _library.AbortVirtualInstrument(reference);
            Assert.True(EngineHost.WaitUntil(() => executable.GetRegisteredEventCount(EventCode, Instance) == 0, Patience));
        }

        [Fact]
        public void OccurEvent_NobodyRegisteredFor_IsRefused()
        {
            var executable = EngineHost.OpenVI(_target, Definition("EventHandleTwo.vi"));
            var refusal = Assert.IsType<InvalidOperationException>(Record.Exception(() => { executable.OccurEventAsync(Instance, EventCode, null, "", false); }));
            Assert.Equal("Occurred event is not registered for the VI", refusal.Message);
        }

        [Fact]
        public void EventInteropUtilities_ConvertCodesLimitsAndIndicesBothWays()
        {
            Assert.Equal(0xC0000005u, EventInteropUtilities.NativeEventCodeFromEventCode(5, true, true));
            Assert.Equal(0x80000005u, EventInteropUtilities.NativeEventCodeFromEventCode(5, true, false));
            Assert.Equal(0x40000005u, EventInteropUtilities.NativeEventCodeFromEventCode(5, false, true));
            Assert.Equal(5u, EventInteropUtilities.EventCodeFromNativeEventCode(0xC0000005));
            Assert.Equal(EventInteropUtilities.DynamicUIEventMask | 5, EventInteropUtilities.EventCodeFromNativeEventCode(0x80000005 | EventInteropUtilities.DynamicUIEventMask));
            Assert.Equal(4 | 3 << 8, EventInteropUtilities.NativeInstanceLimitFromInstanceLimit(3));

            var events = new[] { PFTypes.Int32, PFTypes.Double };
            var eventsAndClusters = new[] { PFTypes.String, PFTypes.Int32, PFTypes.Boolean, PFTypes.Double };
            Assert.Equal(2, EventInteropUtilities.NativeEventIndexFromEventIndex(1, events, events));
            Assert.Equal(2, EventInteropUtilities.NativeEventIndexFromEventIndex(0, eventsAndClusters, events));
            Assert.Equal(4, EventInteropUtilities.NativeEventIndexFromEventIndex(1, eventsAndClusters, events));
            Assert.Throws<ArgumentException>(() => EventInteropUtilities.NativeEventIndexFromEventIndex(2, eventsAndClusters, events));
            Assert.Throws<ArgumentException>(() => EventInteropUtilities.NativeEventIndexFromEventIndex(1, eventsAndClusters.Take(3).ToArray(), events));
        }
    }
}
