using System;
using System.Linq;
using System.Threading;
using NationalInstruments.NativeTarget.Runtime;

namespace RunVI
{
    /// <summary>
    /// Does what the host program does: starts the runtime library in the engine and reports what
    /// the engine did.
    /// Usage: RunVI.exe [--whitelist name.dll[,name.dll...]]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var whitelist = args.SkipWhile(a => a != "--whitelist").Skip(1).FirstOrDefault()?.Split(',') ?? new string[0];

            EngineHost.Join();
            var library = NativeRuntimeExecutionLibrary.Instance;
            Console.WriteLine($"engine loaded from: {library.InitializedLocation}");

            int mainThread = 0;
            library.MainNativeThreadDispatcher.Invoke(() => mainThread = Thread.CurrentThread.ManagedThreadId);
            Console.WriteLine($"main-thread work runs on thread {mainThread} (this program's thread is {Thread.CurrentThread.ManagedThreadId})");

            if (whitelist.Length > 0)
            {
                library.AddWhitelistedDlls(whitelist);
            }

            Console.WriteLine("engine log:");
            foreach (var entry in library.Log.Entries)
            {
                Console.WriteLine($"  {entry}");
            }
            library.Dispose();
            return 0;
        }
    }
}
