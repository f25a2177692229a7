/*
 * Main starts the engine, runs an optional VI, then prints the engine log and disposes the
 * library, returning 0 unless the run was refused or timed out. EngineHost.Join is called before
 * the first use of NativeRuntimeExecutionLibrary.Instance, as that method's contract asks. RunVI
 * sets the dialog helper, creates a target whose errors go to the host, opens the VI and writes
 * its controls. It then starts the run, polls for up to 30 seconds for the stopped event and
 * prints the states, indicators and subVI clone numbers. Uninitialize comes last because the clone
 * query still reads target.LVContext.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;

namespace RunVI
{
    /// <summary>
    /// Does what the host program does: starts the runtime library in the engine, and runs a VI.
    /// Usage: RunVI.exe [--whitelist name.dll[,name.dll...]] [vi-file [control=value ...]]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Example: "--whitelist a.dll,b.dll x.vi n=3" gives whitelist ["a.dll", "b.dll"];
            // without the flag, whitelist is empty.
            var whitelist = args.SkipWhile(a => a != "--whitelist").Skip(1).FirstOrDefault()?.Split(',') ?? new string[0];
            // Drops the flag and its value, so the same example gives rest ["x.vi", "n=3"].
            var rest = args.TakeWhile(a => a != "--whitelist").Concat(args.SkipWhile(a => a != "--whitelist").Skip(2)).ToArray();

            EngineHost.Join();
            var library = NativeRuntimeExecutionLibrary.Instance;
            Console.WriteLine($"engine loaded from: {library.InitializedLocation}");

            int mainThread = 0;
            // Invoke runs the lambda on the engine's main thread, so the printed id is that
            // thread's id.
            library.MainNativeThreadDispatcher.Invoke(() => mainThread = Thread.CurrentThread.ManagedThreadId);
            Console.WriteLine($"main-thread work runs on thread {mainThread} (this program's thread is {Thread.CurrentThread.ManagedThreadId})");

            if (whitelist.Length > 0)
            {
                library.AddWhitelistedDlls(whitelist);
            }

            // With no VI file, nothing runs and the result stays 0.
            int result = rest.Length > 0 ? RunVI(new ViDefinition(rest[0]), rest.Skip(1)) : 0;

            Console.WriteLine("engine log:");
            foreach (var entry in library.Log.Entries)
            {
                Console.WriteLine($"  {entry}");
            }
            library.Dispose();
            return result;
        }

        private static int RunVI(ViDefinition vi, IEnumerable<string> controlValues)
        {
            // The target's dialog handler takes the helper there is when the target is initialized;
            // dialogs show on the host's UI thread, which is the engine's main thread.
            NativeDialogSupport.SetNativeDialogHelper(new NativeDialogHelper(NativeRuntimeExecutionLibrary.Instance.MainNativeThreadDispatcher));
            // hostReportsErrors routes execution errors to ErrorReported below instead of to a
            // dialog.
            var target = EngineHost.CreateTarget(hostReportsErrors: true);
            var executable = EngineHost.OpenVI(target, vi);
            executable.ErrorReported += (sender, e) => Console.WriteLine($"execution error: {e.ToString(CultureInfo.CurrentCulture)}");

            var dataspace = (NativeDataspace)executable.Dataspace;
            var states = new List<string>();
            bool stopped = false;
            executable.ExecutionStateChangedFromExecutable += (sender, e) => states.Add(e.NewState.ToString());
            executable.ExecutionStopped += (sender, e) => stopped = true;

            // The split keeps at most two parts, so "s=a=b" sets control "s" to "a=b".
            foreach (var assignment in controlValues.Select(a => a.Split(new[] { '=' }, 2)))
            {
                // Single throws unless exactly one control has that name.
                var item = vi.Items.Single(i => i.Name == assignment[0] && i.IsControl);
                dataspace.SetPropertyValue(item.Name, item.Parse(assignment[1]));
            }

            int result = 0;
            try
            {
                executable.StartRun();
                // stopped is set by the ExecutionStopped handler; WaitUntil checks it about every
                // millisecond.
                if (!EngineHost.WaitUntil(() => stopped, TimeSpan.FromSeconds(30)))
                {
                    Console.WriteLine("the VI did not stop in time");
                    result = 1;
                }
            }
            catch (Exception error)
            {
                Console.WriteLine($"run refused: {error.Message}");
                // A StartRun exception is reported and still reaches the printing below.
                result = 1;
            }

            Console.WriteLine($"{vi.RuntimeName} execution states: {string.Join(" -> ", states)}");
            dataspace.Update(PeriodicUpdateCondition.Always);
            foreach (var item in vi.Items.Where(i => !i.IsControl))
            {
                Console.WriteLine($"  {item.Name} = {dataspace.GetPropertyValue(item.Name)}");
            }
            foreach (var subVI in vi.SubVIs)
            {
                var clones = NativeRuntimeExecutionLibrary.Instance.GetAllClones(subVI, target.LVContext).Select(clone => clone.CloneNumber);
                Console.WriteLine($"{subVI} clones: {string.Join(", ", clones)}");
            }
            target.Uninitialize();
            return result;
        }
    }
}
