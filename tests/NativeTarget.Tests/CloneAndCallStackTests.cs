/*
 * Runs top-level VIs from the VIs folder beside the test assembly on a fresh engine target, and
 * checks how the engine's reentrant clones and call stacks look from managed code while the top VI
 * is held inside a subVI. Each test opens the VIs it needs and starts the top one through
 * RunUntil, which blocks until the engine reports a chosen VI as running. Each test later calls
 * the action RunUntil returns, which aborts the run and waits for the stop. Every started
 * executable is kept in _running, so Dispose can abort any still running before it uninitializes
 * the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using RunVI;
using Xunit;

namespace NativeTarget.Tests
{
    /// <summary>Clones of reentrant VIs and call stacks, while a top-level VI calls its subVIs.</summary>
    [Collection(EngineCollection.Name)]
    public class CloneAndCallStackTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every wait on the engine; each WaitUntil here sits inside Assert.True,
        /// so a wait that runs out fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
        private readonly NativeRuntimeExecutionLibrary _library;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own target, which
        /// Dispose uninitializes.
        /// </summary>
        private readonly LocalNativeRuntimeExecutionTarget _target = EngineHost.CreateTarget();
        /// <summary>
        /// Holds the executables RunUntil started, so Dispose can abort one that a failed assertion
        /// left running.
        /// </summary>
        private readonly List<LocalNativeRuntimeExecutableFunction> _running = new List<LocalNativeRuntimeExecutableFunction>();

        public CloneAndCallStackTests(EngineFixture engine)
        {
            _library = engine.Library;
        }

        public void Dispose()
        {
            // Only executables still running are aborted; one whose test already ran its abort
            // action is left alone.
            foreach (var executable in _running.Where(e => e.CurrentState.IsRunning()))
            {
                executable.Abort();
            }
            // Comes after the aborts, so no executable is still running on the target when it is
            // uninitialized.
            _target.Uninitialize();
        }

        private LocalNativeRuntimeExecutableFunction Open(string name) =>
            EngineHost.OpenVI(_target, new ViDefinition(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VIs", name)));

        private VIReference Reference(string name) => _library.GetVIReference(name, 0, _target.LVContext);

        /// <summary>
        /// Used as the polled condition in RunUntil, so the engine's clone list is read again on
        /// every poll until a clone appears and runs.
        /// </summary>
        private VIReference FirstClone(string name) => _library.GetAllClones(name, _target.LVContext).FirstOrDefault().VIReference;

        /// <summary>
        /// Key by which the target finds or creates a managed executable: VI name, clone number and
        /// this target's context, with an empty string as its last part.
        /// </summary>
        private NativeExecutableId Id(string name, int cloneNumber) => new NativeExecutableId(name, cloneNumber, _target.LVContext, string.Empty);

        /// <summary>
        /// Starts the VI and waits until the engine runs the VI that `running` names; the answer
        /// aborts the run and waits for its end.
        /// </summary>
        private Action RunUntil(LocalNativeRuntimeExecutableFunction top, Func<VIReference> running)
        {
            bool stopped = false;
            // The flag is set by the stop event and polled by the abort action below.
            EventHandler<ExecutionStoppedEventArgs> onStopped = (sender, e) => stopped = true;
            // Subscribed before StartRun, so a stop raised right after the start is not missed.
            top.ExecutionStopped += onStopped;
            // Recorded before the start, so Dispose can still abort the VI if the wait below
            // fails.
            _running.Add(top);
            top.StartRun();
            // `running` is called on every poll, so a reference that only exists once the engine
            // has made the clone is picked up.
            Assert.True(EngineHost.WaitUntil(() => _library.GetExecutionState(running()) == ExecutionState.viRunning, Patience));
            return () =>
            {
                top.Abort();
                Assert.True(EngineHost.WaitUntil(() => stopped, Patience));
                // Unsubscribed after the stop is seen, so a later RunUntil on the same VI adds a
                // fresh handler and flag.
                top.ExecutionStopped -= onStopped;
            };
        }

        [Fact]
        public async Task Clones_AreCreatedOnceFromTheirMasterWithTheEngineStateAndAnOwnDataspace_AndListed()
        {
            var top = Open("CloneTop.vi");
            var master = Open("CloneWork.vi");
            int created = 0;
            // Subscribed after both opens, so it counts only executables created from here on that
            // the target marks as clones.
            _target.ExecutableCreatedEventHandler += (sender, e) => { if (e.IsClone) { created++; } };
            Assert.Empty(_library.GetAllClones("CloneWork.vi", _target.LVContext));

            var abort = RunUntil(top, () => FirstClone("CloneWork.vi"));
            var clones = _library.GetAllClones("CloneWork.vi", _target.LVContext).ToArray();
            Assert.Equal(1, clones.Single().CloneNumber);
            Assert.Equal(_library.GetVIReference("CloneWork.vi", 1, _target.LVContext), clones.Single().VIReference);
            // Clone number 2 was never made; asking for it gives VIReference.Null rather than an
            // error.
            Assert.Equal(VIReference.Null, _library.GetVIReference("CloneWork.vi", 2, _target.LVContext));

            // The synchronous getter runs on a pool thread. The sync, async and second sync calls
            // must all return the same instance, and the counter at 1 shows the target made it
            // once.
            var clone = await Task.Run(() => _target.TryGetOrCreateNativeExecutableSynchronous(Id("CloneWork.vi", 1)));
            Assert.Same(clone, await _target.GetOrCreateNativeExecutableAsync(Id("CloneWork.vi", 1)));
            Assert.Same(clone, await Task.Run(() => _target.TryGetOrCreateNativeExecutableSynchronous(Id("CloneWork.vi", 1))));
            Assert.Equal(1, created);
            Assert.True(clone.CurrentState.IsRunning());
            var states = new List<string>();
            // Locked because state changes are raised from the engine's side while the test thread
            // reads the list.
            clone.ExecutionStateChangedFromExecutable += (sender, e) => { lock (states) { states.Add(e.NewState.ToString()); } };
            Assert.Equal(new[] { clone }, _target.GetCloneExecutables("CloneWork.vi", string.Empty));
            // For a VI never loaded, both getters answer null rather than throwing.
            Assert.Null(await Task.Run(() => _target.TryGetOrCreateNativeExecutableSynchronous(Id("CloneNeverLoaded.vi", 1))));
            Assert.Null(await _target.GetOrCreateNativeExecutableAsync(Id("CloneNeverLoaded.vi", 1)));

            // The clone's dataspace is its own: a control written there reaches the clone's diagram
            // on its next call, and its indicator comes back with the master's type.
            var cloneDataspace = (NativeDataspace)clone.Dataspace;
            Assert.NotSame(master.Dataspace, cloneDataspace);
            cloneDataspace.SetPropertyValue("In", 2.5);
            abort();
            // Exactly one change is expected here: the clone going back to Idle after the first
            // abort.
            Assert.True(EngineHost.WaitUntil(() => { lock (states) { return states.Count == 1; } }, Patience));

            // The second run of the same top VI; the check below shows the engine reuses the clone
            // and makes no second one.
            abort = RunUntil(top, () => FirstClone("CloneWork.vi"));
            Assert.Single(_library.GetAllClones("CloneWork.vi", _target.LVContext));
            var outIndex = new DcoIndex(1);
            Assert.True(EngineHost.WaitUntil(() => cloneDataspace.DoesBindingNeedUpdate(outIndex), Patience));
            // Always forces the dataspace to take the engine's values, so Out now holds the 2.5
            // written to In before this run.
            cloneDataspace.Update(PeriodicUpdateCondition.Always);
            Assert.Equal(2.5, cloneDataspace.GetPropertyValue("Out"));
            var masterDataspace = (NativeDataspace)master.Dataspace;
            // The master's dataspace sees no change and keeps Out at 0.0, so the write reached the
            // clone alone.
            Assert.False(masterDataspace.DoesBindingNeedUpdate(outIndex));
            Assert.Equal(0.0, masterDataspace.GetPropertyValue("Out"));
            abort();
            Assert.True(EngineHost.WaitUntil(() => { lock (states) { return states.Count == 4; } }, Patience));
            // Idle comes from the first abort, Reserved and Running from the second run calling
            // the clone, and the last Idle from the second abort.
            Assert.Equal(new[] { "Idle", "Reserved", "Running", "Idle" }, states);
        }

        [Fact]
        public async Task CallStack_OfARunningSubVIIsItsCallerChain_FollowedByTheClonePathAndTheCallerPanels()
        {
            var top = Open("CallTop.vi");
            // Only loaded; its executable is found below through the target as clone 1.
            Open("CallMiddle.vi");
            var leaf = Open("CallLeaf.vi");
            // Waits on the leaf's master reference, so the run is held while the engine is inside
            // the leaf.
            var abort = RunUntil(top, () => Reference("CallLeaf.vi"));

            var stack = await Task.Run(() => leaf.GetCallStack());
            var middle = _target.TryGetNativeExecutable(Id("CallMiddle.vi", 1));
            Assert.NotNull(middle);
            Assert.Equal(new ITopLevelExecutable[] { top, middle, leaf }, stack.Select(e => e.CallStackFunction));
            Assert.Equal(new[] { "step 1", "step 1", null }, stack.Select(e => e.CallSiteRuntimeIdentifier));

            // The path starts at the top VI as clone 0 with no caller, then the middle VI as clone
            // 1, called from its "step 1" site.
            var path = middle.GetClonePath(new QualifiedName("target")).ToArray();
            Assert.Equal(new[] { "CallTop.vi", "CallMiddle.vi" }, path.Select(e => e.VIName));
            Assert.Equal(new[] { 0, 1 }, path.Select(e => e.CloneNumber));
            Assert.Equal(new[] { null, "step 1" }, path.Select(e => e.CallerIdentifier));
            Assert.Equal(new[] { string.Empty, string.Empty }, path.Select(e => e.CompiledComponentName));

            // The callers have no panels: under Mono, which has no WPF, no IRuntimePanel can be
            // made, so the walk over the callers finds none.
            Assert.Empty(await Task.Run(() => leaf.FindCallerPanels().ToArray()));

            abort();
            // Once the run is aborted, the stack holds only the leaf itself, and no caller panels
            // are found.
            Assert.Same(leaf, leaf.GetCallStack().Single().CallStackFunction);
            Assert.Empty(leaf.FindCallerPanels());
        }

        [Fact]
        public void CallStack_OfAVIUnknownToTheEngineIsItsError()
        {
            // An executable built directly on a VI reference the engine never made.
            var unknown = new LocalNativeRuntimeExecutableFunction((VIReference)987654321, "CallUnknown.vi", "CallUnknown.vi", _target,
                _library.MainNativeThreadDispatcher, null, null);
            Assert.Equal(1, Assert.Throws<NIErrorException>(() => unknown.GetCallStack()).Code);
            // ToArray forces the enumeration, so the engine's error is raised inside
            // Assert.Throws.
            Assert.Equal(1, Assert.Throws<NIErrorException>(() => unknown.FindCallerPanels().ToArray()).Code);
            Assert.Equal(1, Assert.Throws<NIErrorException>(() => unknown.GetClonePath(new QualifiedName("target")).ToArray()).Code);
        }
    }
}
