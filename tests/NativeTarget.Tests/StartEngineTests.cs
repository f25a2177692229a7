/*
 * Checks how the shared engine was started and how it reports back. It covers where the runtime
 * library was loaded from, the client-start and UI-language log lines, and the separate main
 * native thread. It also covers forwarding of native log entries by level, the DLL whitelist, a
 * missing companion file, and the exception a failing engine call raises. Log checks filter the
 * shared log by entry id.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.Core;
using NationalInstruments.NativeTarget.Runtime;
using Xunit;

namespace NativeTarget.Tests
{
    [Collection(EngineCollection.Name)]
    public class StartEngineTests
    {
        private readonly NativeRuntimeExecutionLibrary _library;

        public StartEngineTests(EngineFixture engine)
        {
            _library = engine.Library;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LogDelegate(int level, int uid, string message);

        /// <summary>
        /// Native logging entry point loaded from the engine library, so the test can write entries
        /// as native code would; the cdecl attribute matches its calling convention.
        /// </summary>
        private static readonly LogDelegate LVStubLog = RunVI.EngineHost.Engine.LoadFunction<LogDelegate>("LVStubLog");

        /// <summary>
        /// Messages of all log entries with the given id, in log order.
        /// </summary>
        private string[] LogMessages(uint uid) => _library.Log.Entries.Where(e => e.Id == uid).Select(e => e.Message).ToArray();

        [Fact]
        public void StartEngine_LoadsClientOnItsMainThreadInEnglishForAnUnknownCulture()
        {
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lvrt.dll"), _library.InitializedLocation);
            Assert.Contains(LogMessages(1), m => m.EndsWith("client started: kind 6, language English"));
            Assert.Contains(_library.Log.Entries, e => e.Id == 56434134u && e.IsInternal);
            // The expected language is the LCID of the fixture's unknown UI culture, written as
            // four lowercase hex digits.
            int lcid = new System.Globalization.CultureInfo(EngineFixture.UnknownUICulture).LCID;
            Assert.Contains(LogMessages(3), m => m.EndsWith($"thread UI language 0x{lcid:x4} set on the main thread"));

            int workThread = 0;
            // Invoke runs the lambda on the main native thread and waits, so the id is set when it
            // returns; it must differ from the test thread's id and match the dispatcher's own.
            _library.MainNativeThreadDispatcher.Invoke(() => workThread = Thread.CurrentThread.ManagedThreadId);
            Assert.NotEqual(0, workThread);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, workThread);
            Assert.Equal(workThread, _library.MainNativeThreadDispatcher.ManagedThreadId);
        }

        [Fact]
        public void NativeLogEntries_ReachTheManagedLogByLevel()
        {
            // Level 3 arrives as an internal entry with a source-file prefix, level 4 as a
            // non-internal entry that also reaches the global log, and level 2 is dropped.
            LVStubLog(3, 7001, "a warning");
            LVStubLog(4, 7002, "an abort");
            LVStubLog(2, 7003, "only information");

            var warning = _library.Log.Entries.Single(e => e.Id == 7001);
            Assert.True(warning.IsInternal);
            Assert.Matches(@"^\w+\.c\(\d+\): a warning$", warning.Message);
            Assert.False(_library.Log.Entries.Single(e => e.Id == 7002).IsInternal);
            Assert.DoesNotContain(_library.Log.Entries, e => e.Id == 7003);
            Assert.Contains(Log.Global.Entries, e => e.Id == 7002);
        }

        [Fact]
        public void Whitelist_ReachesTheEngine()
        {
            _library.ResetWhitelistedDlls();
            _library.AddWhitelistedDlls(new[] { "first.dll", "second.dll" });
            // A null list adds nothing; the last log line still shows the two names.
            _library.AddWhitelistedDlls(null);
            Assert.EndsWith("whitelist added: 2 held [first.dll, second.dll]", LogMessages(4).Last());

            _library.ResetWhitelistedDlls();
            Assert.EndsWith("whitelist reset: 0 held []", LogMessages(4).Last());
        }

        [Fact]
        public void MissingCompanionFile_IsAFileNotFoundException()
        {
            string companion = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tdms.dll");
            // The companion file is moved aside and restored in finally so later tests find it;
            // after the restore the path resolves again to where the engine was loaded.
            File.Move(companion, companion + ".away");
            try
            {
                var error = Assert.Throws<FileNotFoundException>(() => NCGLibrary.GetRuntimeLibraryPath(NCGLibraryKind.Execution));
                Assert.Contains("tdms.dll", error.Message);
            }
            finally
            {
                File.Move(companion + ".away", companion);
            }
            Assert.Equal(_library.InitializedLocation, NCGLibrary.GetRuntimeLibraryPath(NCGLibraryKind.Execution));
        }

        [Fact]
        public void FailedEngineCall_ThrowsItsMgErr()
        {
            // The engine rejects this refnum; the exception carries a non-zero error code and
            // names the engine function in Source.
            var error = Assert.Throws<NIErrorException>(() => _library.ReleaseActiveXRefnum(12345));
            Assert.NotEqual((int)MgErr.mgNoErr, error.Code);
            Assert.Equal("Error calling NCGReleaseActiveXRefnum", error.Source);
        }
    }
}
