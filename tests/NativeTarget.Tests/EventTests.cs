/*
 * Checks how VIs in the engine register for events, how a target's executable counts those
 * registrations, and how OccurEventAsync delivers event data and returns the cluster the VI hands
 * back. Every VI a test starts goes into _started; Dispose aborts each one, waits until all are
 * idle, and only then uninitializes the target. Registrations made before an executable exists are
 * detected through the library log, in Registered. The last test checks EventInteropUtilities
 * conversions on plain values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.DataTypes;
using NationalInstruments.DataValues;
using NationalInstruments.NativeTarget.Runtime;
using RunVI;
using Xunit;

namespace NativeTarget.Tests
{
    [Collection(EngineCollection.Name)]
    public class EventTests : IDisposable
    {
        /// <summary>
        /// The code and instance the test VIs register for; Instance + 1 serves as an instance
        /// nobody registered.
        /// </summary>
        private const uint EventCode = 5, Instance = 7;
        /// <summary>
        /// Type text of a cluster with an F64 Number and a String Text, written as an escaped,
        /// quoted string; Flattened encodes it.
        /// </summary>
        private const string TickType = "\"{\\\"Number\\\":F64,\\\"Text\\\":String}\"";
        /// <summary>
        /// The cluster's second element is a Boolean named "Discard?", which lines up by position
        /// with Click.Discard.
        /// </summary>
        private const string ClickType = "\"{\\\"Number\\\":F64,\\\"Discard?\\\":Bool}\"";
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
        private readonly NativeRuntimeExecutionLibrary _library;
        /// <summary>
        /// A fresh target for each test instance, uninitialized in Dispose.
        /// </summary>
        private readonly LocalNativeRuntimeExecutionTarget _target = EngineHost.CreateTarget();
        private readonly List<VIReference> _started = new List<VIReference>();

        public EventTests(EngineFixture engine)
        {
            _library = engine.Library;
        }

        /// <summary>
        /// Waits for every started VI to reach viIdle before uninitializing, so no VI still runs on
        /// the target being torn down.
        /// </summary>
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
            // Pointing EngineHost at the VI's folder lets GetVIReference find the VI by its bare
            // name.
            EngineHost.SetVIFolder(Definition(name).Folder);
            var reference = _library.GetVIReference(name, 0, _target.LVContext);
            _started.Add(reference);
            _library.RunVirtualInstrument(reference);
            return reference;
        }

        /// <summary>Waits until the engine has told the target of the registration (its log says so after the callback).</summary>
        private bool Registered(string vi, uint oracle) => EngineHost.WaitUntil(() => _library.Log.Entries.Any(e =>
            e.Message.Contains($"{vi}: event {EventCode} instance {Instance}: oracle {oracle} registered")), Patience);

        /// <summary>Event data: the public fields are the cluster's elements.</summary>
        public class Tick
        {
            /// <summary>
            /// Field order gives the cluster's element order, so the handed-back cluster is
            /// compared element by element.
            /// </summary>
            public double Number;
            public string Text;
        }

        public class Click
        {
            public double Number;
            public bool Discard;
        }

        /// <summary>The runtime data type the host hands in: a flattened type, here the bytes of its type text.</summary>
        private static string Flattened(string typeText) => Convert.ToBase64String(Encoding.UTF8.GetBytes(typeText));

        /// <summary>
        /// Records the executable's VIReference before starting, so Dispose aborts it even when an
        /// assertion fails.
        /// </summary>
        private LocalNativeRuntimeExecutableFunction Start(string name)
        {
            var executable = EngineHost.OpenVI(_target, Definition(name));
            _started.Add(executable.VIReference);
            executable.StartRun();
            return executable;
        }

        private static ICluster Completed(Task<ICluster> occurred)
        {
            // Fails after Patience instead of blocking, so the Result read that follows no longer
            // waits.
            Assert.True(occurred.Wait(Patience));
            return occurred.Result;
        }

        [Fact]
        public void Registration_BeforeTheExecutableIsKeptUntilItExists_AndAnEventGoesToEveryOracle()
        {
            // The VI runs through the library with no executable yet, so its registration for
            // oracle 12 has to be kept until one is opened.
            var reference = RunInEngine("EventHandleTwo.vi");
            Assert.True(Registered("EventHandleTwo.vi", 12));

            // Once opened, the executable reports both kept registrations for the event.
            var executable = EngineHost.OpenVI(_target, Definition("EventHandleTwo.vi"));
            Assert.Equal(2, executable.GetRegisteredEventCount(EventCode, Instance));
            Assert.Equal(0, executable.GetRegisteredEventCount(EventCode, Instance + 1));

            // Instance comes before EventCode in this call. The non-ASCII text checks that strings
            // round-trip through the flattened data unchanged.
            var handedBack = Completed(executable.OccurEventAsync(Instance, EventCode, new Tick { Number = 2.5, Text = "h\u00e9llo" }, Flattened(TickType), false));
            Assert.Equal(new object[] { 2.5, "h\u00e9llo" }, handedBack.ToArray());
            // After handling the event, the VI goes idle and its registrations are removed.
            Assert.True(EngineHost.WaitUntil(() => _library.GetExecutionState(reference) == ExecutionState.viIdle, Patience));
            Assert.Equal(0, executable.GetRegisteredEventCount(EventCode, Instance));
        }

        [Fact]
        public void OccurEvent_OneOracle_CompletesWithTheDataHandedBack_ThenTheVIUnregisters()
        {
            var executable = Start("EventHandle.vi");
            // The VI registers on its own after starting, so the test waits for the count instead
            // of reading it once.
            Assert.True(EngineHost.WaitUntil(() => executable.GetRegisteredEventCount(EventCode, Instance) == 1, Patience));

            // A negative number and an empty string also come back unchanged.
            var handedBack = Completed(executable.OccurEventAsync(Instance, EventCode, new Tick { Number = -1, Text = "" }, Flattened(TickType), false));
            Assert.Equal(new object[] { -1.0, "" }, handedBack.ToArray());
            Assert.True(EngineHost.WaitUntil(() => executable.GetRegisteredEventCount(EventCode, Instance) == 0, Patience));
        }

        [Fact]
        public void OccurEvent_WithADiscardField_GoesToOneOracleAtATimeUntilOneDiscardsIt()
        {
            // The third oracle never handles an event: the event completes only because the second discarded it.
            var executable = Start("EventDiscard.vi");
            // Three oracles are registered for the same event.
            Assert.True(EngineHost.WaitUntil(() => executable.GetRegisteredEventCount(EventCode, Instance) == 3, Patience));

            // Discard goes in as false and comes back true.
            var handedBack = Completed(executable.OccurEventAsync(Instance, EventCode, new Click { Number = 1.5 }, Flattened(ClickType), false));
            Assert.Equal(new object[] { 1.5, true }, handedBack.ToArray());
        }

        [Fact]
        public void Unregistering_CompletesAnEventStillPending()
        {
            var executable = Start("EventPending.vi");
            Assert.True(EngineHost.WaitUntil(() => executable.GetRegisteredEventCount(EventCode, Instance) == 1, Patience));
            // The event is still pending because EventPending.vi has not handled it yet.
            var occurred = executable.OccurEventAsync(Instance, EventCode, new Tick { Number = 3, Text = "x" }, Flattened(TickType), false);
            Assert.False(occurred.IsCompleted);

            // Aborting removes the registration, and the pending task completes with null.
            executable.Abort();
            Assert.Null(Completed(occurred));
            Assert.Equal(0, executable.GetRegisteredEventCount(EventCode, Instance));
        }

        [Fact]
        public void OccurEvent_NobodyRegisteredFor_OrForAnOracleTheEngineDoesNotKnow_Throws()
        {
            // The VI is opened but never run, so nothing is registered and the call throws before
            // any task is returned.
            var executable = EngineHost.OpenVI(_target, Definition("EventHandle.vi"));
            var refusal = Assert.IsType<InvalidOperationException>(Record.Exception(() => { executable.OccurEventAsync(Instance, EventCode, null, Flattened(TickType), false); }));
            Assert.Equal("Occurred event is not registered for the VI", refusal.Message);

            // A registration the engine never made (oracle 99): the engine cannot deliver the event.
            typeof(LocalNativeRuntimeExecutableFunction).GetMethod("OnEventRegistered", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(executable, new object[] { EventInteropUtilities.EventSourceId, EventCode, Instance, 99u });
            // Now the executable counts a registration, but the engine's NCGOccurEvent returns
            // error 1, which surfaces as an inner NIErrorException.
            var failure = Assert.IsType<InvalidOperationException>(Record.Exception(() => { executable.OccurEventAsync(Instance, EventCode, new Tick(), Flattened(TickType), false); }));
            Assert.Equal("Error 1 from NCGOccurEvent", Assert.IsType<NIErrorException>(failure.InnerException).Message);
        }

        [Fact]
        public void EventInteropUtilities_ConvertCodesLimitsAndIndicesBothWays()
        {
            // The first flag sets 0x80000000 and the second sets 0x40000000 on the code; with
            // both, 5 becomes 0xC0000005.
            Assert.Equal(0xC0000005u, EventInteropUtilities.NativeEventCodeFromEventCode(5, true, true));
            Assert.Equal(0x80000005u, EventInteropUtilities.NativeEventCodeFromEventCode(5, true, false));
            Assert.Equal(0x40000005u, EventInteropUtilities.NativeEventCodeFromEventCode(5, false, true));
            // The reverse conversion strips both flag bits but keeps DynamicUIEventMask.
            Assert.Equal(5u, EventInteropUtilities.EventCodeFromNativeEventCode(0xC0000005));
            Assert.Equal(EventInteropUtilities.DynamicUIEventMask | 5, EventInteropUtilities.EventCodeFromNativeEventCode(0x80000005 | EventInteropUtilities.DynamicUIEventMask));
            // The limit goes into the second byte above a low byte of 4: 4 | 3 << 8 is 772.
            Assert.Equal(4 | 3 << 8, EventInteropUtilities.NativeInstanceLimitFromInstanceLimit(3));

            var events = new[] { PFTypes.Int32, PFTypes.Double };
            var eventsAndClusters = new[] { PFTypes.String, PFTypes.Int32, PFTypes.Boolean, PFTypes.Double };
            // The expected values are one past the position of the event's type in the first list.
            // In events, Double sits at position 1 and gives 2; in eventsAndClusters, Int32 at 1
            // gives 2 and Double at 3 gives 4.
            Assert.Equal(2, EventInteropUtilities.NativeEventIndexFromEventIndex(1, events, events));
            Assert.Equal(2, EventInteropUtilities.NativeEventIndexFromEventIndex(0, eventsAndClusters, events));
            Assert.Equal(4, EventInteropUtilities.NativeEventIndexFromEventIndex(1, eventsAndClusters, events));
            // Index 2 is beyond the two event types, and a list without Double cannot place index
            // 1, so both calls throw.
            Assert.Throws<ArgumentException>(() => EventInteropUtilities.NativeEventIndexFromEventIndex(2, eventsAndClusters, events));
            Assert.Throws<ArgumentException>(() => EventInteropUtilities.NativeEventIndexFromEventIndex(1, eventsAndClusters.Take(3).ToArray(), events));
        }
    }
}
