/*
 * Checks how a local native runtime target works with its host. Each test builds a composition
 * host from the engine library's types, adding a panel-reference provider or a UI dispatcher where
 * needed. It then creates and initializes a target through that host, opens a VI from the VIs
 * folder beside the test assembly, and runs or inspects it. Targets made this way are kept in
 * _targets so Dispose uninitializes them, and the engine library itself comes from the shared
 * collection fixture. Panel references are read back through the dataspace's Panel property after
 * a run, and lifetime and tracing are watched through callbacks and an event listener. The
 * remaining tests call built applications, pseudo-path mapping, executable ids and flattened
 * buffers directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using NationalInstruments.Composition.Hosting;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.Restricted.NativeTarget;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using RunVI;
using Xunit;

namespace NativeTarget.Tests
{
    /// <summary>
    /// Front panels and the host's panel references, runtime tracing, test-set lifetime, the
    /// application reference, built applications, pseudo-paths and flattened object buffers.
    /// </summary>
    [Collection(EngineCollection.Name)]
    public class PanelAndHostTests : IDisposable
    {
        /// <summary>
        /// Upper bound on every wait for the engine to stop a run or raise a change, so a run that
        /// never finishes fails its assertion instead of hanging the test.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
        private readonly NativeRuntimeExecutionLibrary _library;
        /// <summary>
        /// Holds targets from CreateTarget, or ones registered by hand as in the lifetime-callback
        /// test, so Dispose can uninitialize each of them; a target created without being added
        /// here is left alone.
        /// </summary>
        private readonly List<LocalNativeRuntimeExecutionTarget> _targets = new List<LocalNativeRuntimeExecutionTarget>();

        public PanelAndHostTests(EngineFixture engine)
        {
            // All tests in the collection share this engine, so log counts are taken relative to a
            // value read before the action under test.
            _library = engine.Library;
        }

        public void Dispose()
        {
            // Uninitialize runs for every collected target in creation order, even when the test
            // failed after creating it.
            _targets.ForEach(target => target.Uninitialize());
        }

        /// <summary>
        /// Does the host's part as EngineHost.CreateTarget does, with the host's own parts (such as
        /// its panel-reference provider) and UI dispatcher in its composition host.
        /// </summary>
        private LocalNativeRuntimeExecutionTarget CreateTarget(CompositionHost host)
        {
            // The delegate answers false to every query; the target then gets a fresh engine
            // context and is registered for disposal. Until Initialize runs, the target has only
            // the default application reference, as the application-reference test shows.
            var target = LocalNativeRuntimeExecutionTarget.CreateInstance(host, () => false);
            target.Initialize(EngineHost.CreateContext());
            _targets.Add(target);
            return target;
        }

        private static CompositionHost Host(PlatformDispatcher dispatcher = null, IPanelReferenceProvider panels = null)
        {
            // The container holds only the library's exported types, and the second argument makes
            // the container thread-safe.
            var container = new CompositionContainer(new TypeCatalog(EngineHost.LibraryTypes()), true);
            if (panels != null)
            {
                // The provider is exported only when one is given, so a host built without one
                // offers the engine no IPanelReferenceProvider; the failure-logging test depends
                // on that.
                container.ComposeExportedValue(panels);
            }
            // A null dispatcher is passed through unchanged; only the test-set removal test
            // supplies a real one.
            return new CompositionHost(container, dispatcher);
        }

        /// <summary>As EngineHost.OpenVI, with the panel the host compiled (empty here) rather than none.</summary>
        private static LocalNativeRuntimeExecutableFunction Open(LocalNativeRuntimeExecutionTarget target, string name)
        {
            // The file is resolved under the VIs folder next to the test assembly, and that folder
            // is registered with the engine before the reference is taken so the engine can load
            // the VI by its runtime name.
            var vi = new ViDefinition(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VIs", name));
            EngineHost.SetVIFolder(vi.Folder);
            var viReference = NativeRuntimeExecutionLibrary.Instance.GetVIReference(vi.RuntimeName, 0, target.LVContext);
            // Asks for clone 0, takes the data item map and storages from the VI's definition, and
            // binds the executable to the library's main native thread dispatcher.
            return target.GetOrCreateRuntimeVI(viReference, vi.RuntimeName, string.Empty, vi.DataItemMap, vi.DataItemStorages, NativeRuntimeExecutionLibrary.Instance.MainNativeThreadDispatcher);
        }

        private static void RunToEnd(NativeTopLevelPanelExecutable executable)
        {
            bool stopped = false;
            // The handler is attached before StartRun so that a run which stops at once still sets
            // the flag, which is then polled for up to Patience.
            executable.ExecutionStopped += (sender, e) => stopped = true;
            executable.StartRun();
            Assert.True(EngineHost.WaitUntil(() => stopped, Patience));
        }

        /// <summary>The host's panel-reference provider: it answers each executable with a reference of its own.</summary>
        private sealed class PanelReferences : IPanelReferenceProvider
        {
            /// <summary>
            /// Base for the returned references: the n-th call returns Reference + n, so the first
            /// executable asked gets Reference + 1, as the first panel test expects.
            /// </summary>
            public const long Reference = 0x5A4E1;
            public readonly List<IPanelExecutable> Asked = new List<IPanelExecutable>();

            public PanelReference GetPanel(IPanelExecutable panelExecutable)
            {
                // The lock keeps the add and the count read together, so two concurrent calls can
                // never return the same reference.
                lock (Asked)
                {
                    Asked.Add(panelExecutable);
                    return new PanelReference(new IntPtr(Reference + Asked.Count));
                }
            }
        }

        private static ulong RunAndReadPanel(LocalNativeRuntimeExecutableFunction executable)
        {
            var dataspace = (NativeDataspace)executable.Dataspace;
            bool changed = false;
            // The flag is ORed, so a later change to some other property cannot clear a Panel
            // change already seen.
            dataspace.PropertyChanged += (sender, e) => changed |= e.PropertyName == "Panel";
            RunToEnd(executable);
            // The Panel change is awaited after the stop because its value may reach the managed
            // side only after ExecutionStopped has been raised.
            Assert.True(EngineHost.WaitUntil(() => changed, Patience));
            // The value is read as ulong, so a panel the engine never received reads back as 0.
            return (ulong)dataspace.GetPropertyValue("Panel");
        }

        [Fact]
        public void PanelReference_TheEngineAsksThroughItsCallbackAndTheHostsProviderAnswers()
        {
            var panels = new PanelReferences();
            var executable = Open(CreateTarget(Host(panels: panels)), "PanelReference.vi");

            // One call gives Reference + 1, and the single-element check shows the provider was
            // asked exactly once, for the executable opened here.
            Assert.Equal((ulong)PanelReferences.Reference + 1, RunAndReadPanel(executable));
            Assert.Same(executable, Assert.Single(panels.Asked));
        }

        [Fact]
        public void PanelReference_WithoutAProviderTheEngineGetsNoneAndTheFailureIsLogged()
        {
            var executable = Open(CreateTarget(Host()), "PanelReference.vi");
            // The count of this log id is taken before the run because earlier tests write to the
            // same log; the run must add exactly one entry.
            int logged = _library.Log.Entries.Count(entry => entry.Id == 1604040288u);

            // With no provider exported, the panel property reads zero.
            Assert.Equal(0ul, RunAndReadPanel(executable));
            Assert.Equal(logged + 1, _library.Log.Entries.Count(entry => entry.Id == 1604040288u));
        }

        [Fact]
        public void FrontPanelRuntime_MissingGivesNoHostPanelType()
        {
            // Reads the private static Lazy through reflection; forcing its value shows that the
            // host panel type resolves to null rather than throwing when no front-panel runtime is
            // present.
            var field = typeof(NativeTopLevelPanelExecutable).GetField("_runtimeHostPanelType", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Null(((Lazy<Type>)field.GetValue(null)).Value);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WindowClosed_PurgesTheVIFromTheEngineOnlyWhenAsked(bool purge)
        {
            var target = CreateTarget(Host());
            var executable = Open(target, "PanelReference.vi");
            // The reference is taken before the listener is removed so it can be compared with a
            // fresh lookup afterwards.
            var viReference = _library.GetVIReference("PanelReference.vi", 0, target.LVContext);
            if (purge)
            {
                executable.SetShouldBePurgedWhenWindowClosed();
            }

            // Adding and then removing the only listener turns state updates off, and the removal
            // is the point at which a VI marked for purging is purged.
            executable.AddExecutionStateUpdateListener();
            Assert.True(executable.AreExecutionStateUpdatesEnabled());
            executable.RemoveExecutionStateUpdateListener();

            Assert.False(executable.AreExecutionStateUpdatesEnabled());
            // A purged VI reads as bad through its old reference and a new lookup yields a
            // different reference; an unpurged VI stays idle under the same reference.
            Assert.Equal(purge ? ExecutionState.viBad : ExecutionState.viIdle, _library.GetExecutionState(viReference));
            Assert.Equal(purge, viReference != _library.GetVIReference("PanelReference.vi", 0, target.LVContext));
        }

        /// <summary>
        /// Records each event as its id, a colon and its payload items joined by spaces, for
        /// example "1: Copy.vi"; the list is locked because events may be written from engine
        /// threads.
        /// </summary>
        private sealed class Listener : EventListener
        {
            public readonly List<string> Events = new List<string>();

            protected override void OnEventWritten(EventWrittenEventArgs eventData)
            {
                lock (Events)
                {
                    Events.Add(eventData.EventId + ": " + string.Join(" ", eventData.Payload));
                }
            }
        }

        /// <summary>
        /// The host finds the event source through the library's provider export and enables it.
        /// Mono's EventSource and EventListener are empty (never enabled, nothing written), so
        /// under Mono the events are followed through the code; where the platform writes them,
        /// they are checked here.
        /// </summary>
        [Fact]
        public void Tracing_TheHostEnablesTheRuntimeEventSourceFromItsProvider()
        {
            var host = Host();
            var executable = Open(CreateTarget(host), "Copy.vi");
            // A separately built host returns the same instance, so there is one event source for
            // the process rather than one per host.
            var source = host.GetSharedExportedValues<IEventSourceProvider>().Single().EventSource;
            Assert.Same(source, Host().GetSharedExportedValues<IEventSourceProvider>().Single().EventSource);
            Assert.Equal("NativeTargetRuntimeEventSource", source.GetType().Name);
            using (var listener = new Listener())
            {
                listener.EnableEvents(source, EventLevel.Informational, (EventKeywords)3);
                RunToEnd(executable);
                // Disposing after the run writes the final event (id 1), which follows the run's
                // three state-change events (id 2).
                executable.Dispose();
                var expected = new[] { "2: Copy.vi Idle Reserved Unspecified", "2: Copy.vi Reserved Running Unspecified", "2: Copy.vi Running Idle Unspecified", "1: Copy.vi" };
                lock (listener.Events)
                {
                    // Where the platform never enables the source, no events arrive, so the
                    // expected list depends on IsEnabled.
                    Assert.Equal(source.IsEnabled() ? expected : new string[0], listener.Events);
                }
            }
        }

        [Fact]
        public void TestSet_RemovalTakesTheExecutableOutOfTheTargetAndDisposesItOnTheHostsDispatcher()
        {
            // The test thread's own dispatcher goes to the host, so work the target posts to it
            // runs only when this thread pumps a frame.
            var dispatcher = PlatformDispatcher.Current;
            var target = CreateTarget(Host(dispatcher));
            var executable = Open(target, "TestSet.vi");
            var viReference = _library.GetVIReference("TestSet.vi", 0, target.LVContext);
            var id = _library.GetVIIdentity(viReference).ToManagedRuntimeId();
            var dataspace = (NativeDataspace)executable.Dataspace;

            executable.StartRun();
            // A test-set VI stays running on the managed side while the engine already reports it
            // idle, and the wait needs both conditions.
            Assert.True(EngineHost.WaitUntil(() => executable.CurrentState.IsRunning() && _library.GetExecutionState(viReference) == ExecutionState.viIdle, Patience));
            // After its removal from the test set the target no longer finds the executable by its
            // id, yet the dataspace stays usable until the dispatcher runs the queued disposal.
            Assert.Null(target.TryGetNativeExecutable(id));
            Assert.Equal("Done", dataspace.PropertyNames.Single());
            // Pushing a frame lets the disposal queued on this thread's dispatcher run; after
            // that, reading the dataspace throws ObjectDisposedException.
            dispatcher.PushFrame(new DispatcherFrame { Continue = false });
            Assert.Throws<ObjectDisposedException>(() => dataspace.PropertyNames);
        }

        [Fact]
        public void TestSet_TheEngineSendsTheHostsOwnLifetimeCallbacks()
        {
            // The target is built by hand so the test's own lookup, added and removed callbacks go
            // into the full Initialize overload instead of the one-argument call CreateTarget
            // makes.
            var target = LocalNativeRuntimeExecutionTarget.CreateInstance(Host(), () => false);
            var calls = new List<string>();
            var references = new List<VIReference>();
            // Each callback records the VI name, the clone number and whether the context is this
            // target's, so the expected strings show one add and one remove of clone 0 in this
            // target's context.
            AddedToTestSetCallback added = (viReference, id) => { references.Add(viReference); calls.Add($"added {id.Name} {id.CloneNumber} {id.NativeLVContext == target.LVContext}"); };
            RemovedFromTestSetCallback removed = id => calls.Add($"removed {id.Name} {id.CloneNumber} {id.NativeLVContext == target.LVContext}");
            // The lookup callback maps an engine id to this target's executable; the five-argument
            // callback ignores its arguments.
            target.Initialize(EngineHost.CreateContext(), id => target.TryGetNativeExecutable(id.ToManagedRuntimeId()), (a, b, c, d, e) => { }, added, removed, false);
            _targets.Add(target);
            var executable = Open(target, "TestSet.vi");

            RunToEnd(executable);
            Assert.Equal(new[] { "added TestSet.vi 0 True", "removed TestSet.vi 0 True" }, calls);
            Assert.Equal(_library.GetVIReference("TestSet.vi", 0, target.LVContext), references.Single());
            Assert.Same(executable, target.TryGetNativeExecutable(_library.GetVIIdentity(references.Single()).ToManagedRuntimeId()));
            // The delegates are kept alive to the end so the collector cannot reclaim them while
            // the engine may still call them through native pointers.
            GC.KeepAlive(added);
            GC.KeepAlive(removed);
        }

        [Fact]
        public void ApplicationReference_ComesFromTheEngineForEachContext_DefaultForNullAndRemote()
        {
            var first = CreateTarget(Host());
            var second = CreateTarget(Host());

            // Each initialized target gets a non-zero application reference for its own context,
            // and the interface view reports the same value.
            Assert.NotEqual(IntPtr.Zero, first.ApplicationReference.Value);
            Assert.Equal(first.ApplicationReference, ((IProvideApplicationReference)first).ApplicationReferenceProvider.ApplicationReference);
            Assert.NotEqual(first.ApplicationReference, second.ApplicationReference);
            // A target that was never initialized, and the remote context, both give the default
            // reference.
            Assert.Equal(default(ApplicationReference), LocalNativeRuntimeExecutionTarget.CreateInstance(Host(), () => false).ApplicationReference);
            Assert.Equal(default(ApplicationReference), _library.GetApplicationReferenceFromContext(NativeLVContext.RemoteContext));
        }

        /// <summary>
        /// P/Invoke to the C library's chmod, used to make the generated script executable; it
        /// returns 0 on success.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        [Fact]
        public void BuiltApplication_StartsAsASeparateProcess_AndCannotBeAborted()
        {
            // A unique folder under the temp path, deleted with its contents in the finally block
            // whether the test passes or fails.
            var folder = Path.Combine(Path.GetTempPath(), "BuiltApp" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var app = Path.Combine(folder, "app");
                // The script writes its process id to a temporary file and then renames it, so the
                // .ran file appears only once it is complete and the poll never reads a
                // half-written id.
                File.WriteAllText(app, "#!/bin/sh\necho $$ > \"$0.tmp\" && mv \"$0.tmp\" \"$0.ran\"\n");
                // Octal 755 lets the owner read, write and execute the file, and everyone else
                // read and execute it.
                Assert.Equal(0, chmod(app, Convert.ToUInt32("755", 8)));
                var executable = new LocalApplicationComponentExecutable(app, "App", "Component::App", null);

                executable.StartRun();
                Assert.True(EngineHost.WaitUntil(() => File.Exists(app + ".ran"), Patience));
                // The id written by the script differs from the test process's id, which shows the
                // application ran as a separate process.
                Assert.NotEqual(Process.GetCurrentProcess().Id, int.Parse(File.ReadAllText(app + ".ran").Trim()));
                // Abort is not supported for this kind of executable, and a started application
                // does not count as a top-level run in progress.
                Assert.Throws<NotSupportedException>(() => executable.Abort());
                Assert.False(executable.IsRunInProgressAsTopLevel);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Only the lowercase nishared scheme is converted, to &lt;NIShared&gt; followed by the
        /// segments; the expected text uses '|' for the separator, which is replaced with the
        /// platform's before comparing. Uppercase NIShared, file: and scheme-less paths come back
        /// unchanged with false.
        /// </summary>
        [Theory]
        [InlineData("nishared:merged/VI LAVa.lvlib/a_VI.vi", true, "<NIShared>:|merged|VI LAVa.lvlib|a_VI.vi")]
        [InlineData("NIShared:merged/a_VI.vi", false, "NIShared:merged/a_VI.vi")]
        [InlineData("file:merged/a_VI.vi", false, "file:merged/a_VI.vi")]
        [InlineData("merged/a_VI.vi", false, "merged/a_VI.vi")]
        public void PseudoPath_MapsOnlyTheSharedStorageScheme(string storagePath, bool converted, string expected)
        {
            Assert.Equal(converted, NativePathHelpers.StoragePathToNativePseudoPath(storagePath, out var pseudoPath));
            Assert.Equal(converted ? expected.Replace('|', Path.DirectorySeparatorChar) : expected, pseudoPath);
        }

        [Fact]
        public void ExecutableIds_GiveDocumentNamesAndEditorIds()
        {
            var context = EngineHost.CreateContext();
            // The id text holds the document name, then '|' and the extra info; the doubled '||'
            // inside the name is not split, so the name keeps "a||b.vi" and the extra info is
            // "clone info".
            var id = new NativeExecutableId("Component::a||b.vi|clone info", context, "Component");
            Assert.Equal("Component::a||b.vi", id.GetDocumentName());
            Assert.Equal("clone info", id.GetDocumentExtraInfo());
            // An id without a '|' has empty extra info.
            Assert.Equal(string.Empty, new NativeExecutableId("a.vi", context, string.Empty).GetDocumentExtraInfo());

            var target = CreateTarget(Host());
            Open(target, "PanelReference.vi");
            var engineId = _library.GetVIIdentity(_library.GetVIReference("PanelReference.vi", 0, target.LVContext));
            // The editor id prefixes the qualified name, giving "Target\PanelReference.vi" with
            // clone 0 in the same context.
            var editorId = engineId.ToManagedEditorId(new QualifiedName("Target"));
            Assert.Equal(new NativeExecutableId("Target\\PanelReference.vi", 0, target.LVContext, string.Empty), editorId);
        }

        [Fact]
        public void FlattenedBuffer_CopiesAnEngineHandleBothWaysComparesByContentAndFreesTheHandle()
        {
            var text = new Utf8StringBuilder("flattened h\u00e9llo");
            using (var managed = new ManagedFlattenedObjectBuffer(text))
            {
                var native = managed.AllocateRuntimeNativeFlattenedObjectBuffer();
                // The native handle's size must equal the builder's Length.
                Assert.Equal((UIntPtr)(ulong)text.Length, _library.DSGetHandleSize(native.Value));
                using (var copy = new ManagedFlattenedObjectBuffer(native, _library))
                using (var other = new ManagedFlattenedObjectBuffer(new Utf8StringBuilder("flattened hello")))
                {
                    Assert.Equal(text.GetUtf8Bytes(), copy.RawBytes());
                    // Equality and hash code go by content, so the copy read back from the engine
                    // equals the original, while the same text spelled with a plain 'e' differs.
                    Assert.True(copy == managed);
                    Assert.Equal(managed.GetHashCode(), copy.GetHashCode());
                    Assert.False(other == managed);
                }
                native.DisposeHandle(_library);
                // DisposeHandle frees the engine handle and also zeroes the value held in native.
                Assert.Equal(IntPtr.Zero, native.Value);
            }

            var empty = new ManagedFlattenedObjectBuffer(new NativeFlattenedObjectBuffer(), _library);
            // An empty native buffer produces no handle on the way back, and it equals a buffer
            // made from an empty string.
            Assert.Equal(IntPtr.Zero, empty.AllocateNativeFlattenedObjectBuffer(_library).Value);
            Assert.True(empty == new ManagedFlattenedObjectBuffer(new Utf8StringBuilder(string.Empty)));

            // Live engine blocks are counted around one allocation: a buffer with content adds two
            // blocks, and freeing its handle brings the count back to where it was.
            long held = DebuggingTests.LiveBlocks();
            var handle = new ManagedFlattenedObjectBuffer(text).AllocateNativeFlattenedObjectBuffer(_library);
            Assert.Equal(held + 2, DebuggingTests.LiveBlocks());
            handle.DisposeHandle(_library);
            Assert.Equal(held, DebuggingTests.LiveBlocks());
        }
    }
}
