/*
 * Checks the life of a local native target: its callbacks registered with the library, one
 * executable per loaded VI, runs through the engine states, abort, refusal of a broken VI, and
 * data flowing between the dataspace and the engine. Each test gets a fresh target, which Dispose
 * uninitializes. The shared library comes from the fixture and answers engine queries by
 * VIReference. Open resolves a VI name through the target, while Reference resolves it through the
 * library under the target's context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;
using RunVI;
using Xunit;

namespace NativeTarget.Tests
{
    [Collection(EngineCollection.Name)]
    public class ExecutionTargetTests : IDisposable
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
        private readonly NativeRuntimeExecutionLibrary _library;
        private readonly LocalNativeRuntimeExecutionTarget _target = EngineHost.CreateTarget();

        public ExecutionTargetTests(EngineFixture engine)
        {
            _library = engine.Library;
        }

        public void Dispose()
        {
            _target.Uninitialize();
        }

        private static ViDefinition Definition(string name) => new ViDefinition(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VIs", name));

        private LocalNativeRuntimeExecutableFunction Open(string name) => EngineHost.OpenVI(_target, Definition(name));

        private VIReference Reference(string name) => _library.GetVIReference(name, 0, _target.LVContext);

        [Fact]
        public void SetUpTarget_RegistersEveryCallbackAndIsFoundFromItsContextUntilUninitialized()
        {
            // Lowercase hex of the context pointer, so a context of 0x1a2b gives the prefix
            // "context 0x1a2b: ".
            string context = $"context 0x{_target.LVContext.Value.ToInt64():x}: ";
            // The library is shared by all tests, so only entries carrying this target's context
            // are kept.
            var registered = _library.Log.Entries.Where(e => e.Id == 10 && e.Message.Contains(context)).Select(e => e.Message).ToArray();
            // Each of the nine callback names must end some registration line for this context.
            foreach (var callback in new[] { "execution state changed", "dialog helper", "event registered", "memory allocator", "report execution error",
                "get VI panel", "get event source data type", "lifetime", ".NET AppDomain" })
            {
                Assert.Contains(registered, m => m.EndsWith(context + callback + " callback registered"));
            }

            var executable = Open("Copy.vi");
            var viReference = Reference("Copy.vi");
            // The static lookups by VIReference find the same executable that Open returned.
            Assert.Same(executable, LocalNativeRuntimeExecutionTarget.GetPanelExecutableOfVIReference(viReference));
            Assert.Same(executable, LocalNativeRuntimeExecutionTarget.TryGetPanelExecutable(viReference));

            _target.Uninitialize();
            // After Uninitialize, neither the executable nor the target can be found any longer.
            Assert.Null(LocalNativeRuntimeExecutionTarget.TryGetPanelExecutable(viReference));
            Assert.Null(NativeRuntimeExecutionTarget.GetTargetFromContext(_target.LVContext.Value));
        }

        [Fact]
        public void LoadVI_GivesOneExecutableWithItsDataspaceFoundByIdAndByName()
        {
            var executable = Open("Copy.vi");
            // Loading the same VI again gives back the existing executable instead of a new one.
            Assert.Same(executable, Open("Copy.vi"));

            var id = _library.GetVIIdentity(Reference("Copy.vi")).ToManagedRuntimeId();
            Assert.Equal("Copy.vi", id.Name);
            Assert.Same(executable, _target.TryGetNativeExecutable(id));
            Assert.Same(executable, _target.FindExecutable(e => e == executable).Single());
            // The dataspace's property names, ordered by their DataItemMap index, equal the
            // definition's items in order.
            Assert.Equal(Definition("Copy.vi").Items.Select(i => i.Name), ((NativeDataspace)executable.Dataspace).PropertyNames.OrderBy(n => Definition("Copy.vi").DataItemMap[n]));
        }

        /// <summary>
        /// Subscribes before any run starts; the lock guards against state changes being raised off
        /// the test thread.
        /// </summary>
        private static List<string> RecordStates(NativeTopLevelPanelExecutable executable, Action onStopped)
        {
            var states = new List<string>();
            executable.ExecutionStateChangedFromExecutable += (sender, e) => { lock (states) { states.Add(e.NewState.ToString()); } };
            executable.ExecutionStopped += (sender, e) => onStopped();
            return states;
        }

        [Fact]
        public void Run_GoesThroughTheEngineStatesAndStops()
        {
            var executable = Open("Copy.vi");
            bool stopped = false;
            var states = RecordStates(executable, () => stopped = true);

            executable.StartRun();
            Assert.True(EngineHost.WaitUntil(() => stopped, Patience));
            // A plain run passes through Reserved and Running before returning to Idle.
            Assert.Equal(new[] { "Reserved", "Running", "Idle" }, states);
            Assert.Equal(ExecutionState.viIdle, _library.GetExecutionState(Reference("Copy.vi")));
            // An active VI runs; only a suspended one is paused.
            Assert.True(ExecutionState.viActive.ToDefaultExecutionState().IsRunningAndNotPaused());
            Assert.True(ExecutionState.viSuspended.ToDefaultExecutionState().IsRunningButPaused());
        }

        [Fact]
        public void Abort_StopsAVIWhoseDiagramWaits_AndStartRunIsRefusedWhileItRuns()
        {
            var executable = Open("Wait.vi");
            bool stopped = false;
            RecordStates(executable, () => stopped = true);
            // Timing starts before StartRun, so the 8-second check covers both the run and the
            // abort.
            var clock = System.Diagnostics.Stopwatch.StartNew();

            executable.StartRun();
            Assert.True(EngineHost.WaitUntil(() => executable.CurrentState.IsRunning(), Patience));
            // Asked twice to show that a refusal leaves the running VI as it was.
            Assert.Throws<ExecutionException>(() => executable.StartRun());
            Assert.Throws<ExecutionException>(() => executable.StartRun());

            executable.Abort();
            Assert.True(EngineHost.WaitUntil(() => stopped, Patience));
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(8));
            // Once stopped, the executable refuses a second Abort.
            Assert.Throws<ExecutionException>(() => executable.Abort());
        }

        [Fact]
        public void StartRun_OnABrokenVIIsRefusedEachTimeAndDoesNotLookRunning()
        {
            var executable = Open("Broken.vi");
            // Broken.vi loads in the viBad state.
            Assert.Equal(ExecutionState.viBad, _library.GetExecutionState(Reference("Broken.vi")));

            // Two attempts show that the refusal repeats and leaves IsRunInProgressAsTopLevel
            // false each time.
            for (int attempt = 0; attempt < 2; ++attempt)
            {
                var refusal = Assert.Throws<ExecutionException>(() => executable.StartRun());
                Assert.StartsWith("VI status is bad", refusal.Message);
                Assert.False(executable.IsRunInProgressAsTopLevel);
            }
            Assert.Throws<ExecutionException>(() => executable.Abort());
        }

        /// <summary>
        /// unsafe is needed for the pointer read in the NumberOut handler.
        /// </summary>
        [Fact]
        public unsafe void DataItems_ControlsReachTheEngineAndIndicatorsComeBackThroughTheBindings()
        {
            var vi = Definition("Copy.vi");
            var executable = Open("Copy.vi");
            var dataspace = (NativeDataspace)executable.Dataspace;
            bool stopped = false;
            RecordStates(executable, () => stopped = true);

            dataspace.SetPropertyValue("Number", 2.5);
            dataspace.SetPropertyValue("Text", "h\u00e9llo");
            dataspace.SetPropertyValue("Count", -7);
            var numberOut = new DcoIndex(vi.DataItemMap["NumberOut"]);
            // Before any run, the indicator's binding has nothing new to show.
            Assert.False(dataspace.DoesBindingNeedUpdate(numberOut));

            executable.StartRun();
            Assert.True(EngineHost.WaitUntil(() => stopped, Patience));
            // After the run, the output binding needs an update while the input binding does not.
            Assert.True(dataspace.DoesBindingNeedUpdate(numberOut));
            Assert.False(dataspace.DoesBindingNeedUpdate(new DcoIndex(vi.DataItemMap["Number"])));

            var changed = new HashSet<string>();
            double unmanagedNumber = 0;
            // Both handlers are attached in one go on the engine's main thread, where the periodic
            // updates run, so that no update reads the indicators for the first alone.
            _library.MainNativeThreadDispatcher.Invoke(() =>
            {
                // Reads the raw double through the pointer AccessData hands in.
                dataspace.UnmanagedDataspace["NumberOut"].PropertyChanged += (sender, e) =>
                    ((NativeUnmanagedBindableData)sender).AccessData<double>((data, value) => unmanagedNumber = *(double*)data);
                dataspace.PropertyChanged += (sender, e) => { lock (changed) { changed.Add(e.PropertyName); } };
            });
            // Waits until the managed handler has seen TextOut and the unmanaged handler has read
            // 2.5.
            Assert.True(EngineHost.WaitUntil(() => { lock (changed) { return changed.Contains("TextOut") && unmanagedNumber == 2.5; } }, Patience));

            Assert.False(dataspace.DoesBindingNeedUpdate(numberOut));
            Assert.Equal(2.5, dataspace.GetPropertyValue("NumberOut"));
            Assert.Equal("h\u00e9llo", dataspace.GetPropertyValue("TextOut"));
            // Each control's value reaches the matching indicator unchanged, including the
            // negative integer.
            Assert.Equal(-7, dataspace.GetPropertyValue("CountOut"));
        }

        [Fact]
        public void DataItems_AnUpdateMissedWhileUnobservedLeavesTheValueReadableAfterTheDataspaceIsDisposed()
        {
            var executable = Open("Copy.vi");
            var dataspace = (NativeDataspace)executable.Dataspace;
            bool stopped = false;
            RecordStates(executable, () => stopped = true);
            dataspace.SetPropertyValue("Number", 2.5);
            executable.StartRun();
            Assert.True(EngineHost.WaitUntil(() => stopped, Patience));

            // The data item is taken before the dataspace is disposed, so its value can still be
            // read afterward.
            var numberOut = dataspace["NumberOut"];
            Assert.False(numberOut.ShouldUpdateBinding(PeriodicUpdateCondition.AfterEveryVIExecution)); // nobody observes it
            dataspace.Dispose();
            Assert.Equal(0.0, numberOut.Value); // the value it held
        }
    }
}
