using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using NationalInstruments.Core;
using NationalInstruments.Restricted.NativeTarget.Runtime;
using NationalInstruments.Core.IO;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary> Wrapper around the native runtime library (lvffrt.dll or lvrt.dll) using P/Invoke as a mechanism to invoke native functions. </summary>
    public class NCGLibrary : IDisposable
    {
        /// <summary>
        /// One native library per kind is shared by every NCGLibrary in the process; entries are
        /// added under _nativeInstanceLock and removed only when the native client fails to start.
        /// </summary>
        private static Dictionary<NCGLibraryKind, NativeSharedLibrary> _nativeInstances = new Dictionary<NCGLibraryKind, NativeSharedLibrary>();
        private static readonly object _nativeInstanceLock = new object();
        /// <summary>
        /// Read once per new kind in the constructor, so changing it only affects kinds not yet
        /// loaded.
        /// </summary>
        private static bool _shouldInitializeUnmanagedRuntime = true;

        /// <summary>
        /// Whether or not to initialize the unmanaged runtime when creating NCG Libraries.
        /// If set to false, the HE-Runtime will not be initialized. This will disable Property
        /// Node and Invoke Node support.
        /// </summary>
        public static bool ShouldInitializeUnmanagedRuntime
        {
            get { return _shouldInitializeUnmanagedRuntime; }
            set { _shouldInitializeUnmanagedRuntime = value; }
        }
        /// <summary>
        /// The string that replaces the exception returned by native code. Since there's no way to convert a native exception
        /// into a managed exception, calling code can return a generic exception with this error message.
        /// </summary>
        public static readonly string ExceptionAcrossBoundariesErrorMessage = LocalizationHelpers.NotLocalized("An exception was caught originating from native code. The stack may not have unwound correctly so the runtime may be in a corrupt state. Save your work and restart.");

        private static Dictionary<NCGLibraryKind, NativeLogRegistration> _nativeLogRegistrations = new Dictionary<NCGLibraryKind, NativeLogRegistration>();
        private static Dictionary<NCGLibraryKind, CoreEventLog> _coreEventLogs = new Dictionary<NCGLibraryKind, CoreEventLog>();

        /// <summary>
        /// Sets the user interface language of the calling thread.
        /// </summary>
		[DllImport("Kernel32.dll")]
		private static extern ushort SetThreadUILanguage(UInt16 languageId);

#pragma warning disable 1591 // Missing XML comment - I don't want to document these
        /// <summary>
        /// Use this object to call native function loaded via this library.
        /// </summary>
        public NativeSharedLibrary NativeInstance { get; private set; }

        /// <summary>
        /// The first instance of a kind loads the library, registers log forwarding, and starts and
        /// waits for the native client; later instances of the same kind reuse all of that (log
        /// forwarding that a Dispose took away is registered again) and only rebind the entry points.
        /// </summary>
        public NCGLibrary(NCGLibraryKind kind, string language)
        {
            IsDisposed = false;
            InitializedLocation = GetRuntimeLibraryPath(kind);

            lock (_nativeInstanceLock)
            {
                // Decided under the lock so two threads creating the same kind cannot both load
                // and initialize it.
                bool createNativeLibrary = !_nativeInstances.ContainsKey(kind);
                if (createNativeLibrary)
                {
                    _nativeInstances[kind] = new NativeSharedLibrary(InitializedLocation, false);
                    _log = Core.Log.Global.AddChildLog(GetLogNameForLibraryKind(kind));
                    _coreEventLogs[kind] = _log;

                    // The AppDomain handle is allocated only when the first library of any kind is
                    // loaded, so it is shared across kinds and the GCHandle is never freed here.
                    if (_nativeInstances.Count == 1)
                    {
                        AppDomainHandle = GCHandle.ToIntPtr(GCHandle.Alloc(AppDomain.CurrentDomain));
                    }
                }
                else
                {
                    // A later instance takes over the log created by the first instance of its
                    // kind rather than adding a second child log.
                    _log = _coreEventLogs[kind];
                }
                NativeInstance = _nativeInstances[kind];
                // Log forwarding is registered before the client starts, so entries produced
                // during InitLVClient already reach the managed log; forwarding that an earlier
                // Dispose took away is registered again.
                if (!_nativeLogRegistrations.ContainsKey(kind))
                {
                    _nativeLogRegistrations[kind] = new NativeLogRegistration(NativeInstance, HandleLogEntry);
                }
                _initLVClient = NativeInstance.LoadFunction<InitLVClientDelegate>("InitLVClient");
                _waitLVClientReady = NativeInstance.LoadFunction<WaitLVClientReadyDelegate>("WaitLVClientReady");
                _postUserProcedure = NativeInstance.LoadFunction<PostUserProcedureDelegate>("NCGLVPostUserProcess");
                _uninitLVClient = NativeInstance.LoadFunction<UninitLVClientDelegate>("UninitLVClient");
                _addWhitelistedExternalLib = NativeInstance.LoadFunction<AddWhitelistedExternalLib>("NCGAddWhitelistedExternalLib");
                _resetWhitelistedExternalLibs = NativeInstance.LoadFunction<ResetWhitelistedExternalLib>("NCGResetWhitelistedExternalLibs");
                _setLanguage = NativeInstance.LoadFunction<SetLanguageDelegate>("NCGSetLanguage");
                _setUseSharedErrorFiles = NativeInstance.LoadFunction<SetUseSharedErrorFilesDelegate>("NCGSetUseSharedErrorFiles");
                _isStartupThread = NativeInstance.LoadFunction<IsStartUpThreadDelegate>("NCGIsStartUpThread");

                if (createNativeLibrary)
                {
                    if (ShouldInitializeUnmanagedRuntime)
                    {
                        // The language string is marshaled by hand because InitLVClient takes a
                        // raw pointer; the finally block frees it even if either call throws.
                        IntPtr nativeLanguage = Utf8Marshaler.GetInstance(string.Empty).MarshalManagedToNative(GetNCGLanguage(language));
                        try
                        {
                            // WaitLVClientReady must follow InitLVClient on the same client
                            // handle; a non-success MgErr from either throws.
                            _initLVClient(out _client, ClientKind.kNCGClientKind, nativeLanguage).ThrowIfError("InitLVClient");
                            _waitLVClientReady(_client).ThrowIfError("WaitLVClientReady");
                        }
                        catch
                        {
                            // The library is taken out again, so the next instance of this kind
                            // loads and starts it anew.
                            _nativeLogRegistrations[kind].Dispose();
                            _nativeLogRegistrations.Remove(kind);
                            _nativeInstances.Remove(kind);
                            throw;
                        }
                        finally
                        {
                            Utf8Marshaler.GetInstance(string.Empty).CleanUpNativeData(nativeLanguage);
                        }
                    }

                    // Runs whether or not the unmanaged runtime was initialized, but only for the
                    // first instance of a kind.
                    _setUseSharedErrorFiles(true);
                }
            }

            // Called outside the lock because it may block until the native main thread runs a
            // posted procedure.
            DetermineUIThread();

            // The thread UI language is set on the native main thread, since SetThreadUILanguage
            // affects only the calling thread.
            MainNativeThreadDispatcher.Invoke(() =>
            {
                // The low 16 bits of the LCID are the language identifier; for example LCID 0x0409
                // gives 0x0409.
                ushort uiLanguageId = Convert.ToUInt16(CultureInfo.CurrentUICulture.LCID & 65535);
                SetThreadUILanguage(uiLanguageId);
            },
            ".ctor");
        }

        /// <summary> Whitelist list of DLLs </summary>
        public void AddWhitelistedDlls(IEnumerable<string> whitelistedDlls)
        {
            if (whitelistedDlls != null)
            {
                foreach (string dll in whitelistedDlls)
                {
                    // Each name is sent separately with the same fixed second argument; a null
                    // sequence is ignored, and duplicates are passed through as given.
                    _addWhitelistedExternalLib(dll, LocalizationHelpers.NotLocalized("<WHITELIST_PASSWORD>"));
                }
            }
        }

        /// <summary> Restore to prior whitelisting  </summary>
        public void ResetWhitelistedDlls()
        {
            _resetWhitelistedExternalLibs(LocalizationHelpers.NotLocalized("<RESET_WHITELIST_PASSWORD>"));
        }

        /// <summary>
        /// The NCG runtime engine that was initialized. This is most
        /// likely one of LVRT.dll or LVFFRT.dll.
        /// </summary>
        public string InitializedLocation { get; private set; }

        /// <summary>
        /// Dispatcher for Actions that need to be run on the native main thread.
        /// </summary>
        public NativeDispatcher MainNativeThreadDispatcher { get; private set; }

        /// <summary>
        /// If this instance of the library was disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// The current App Domain handle.
        /// </summary>
        public static IntPtr AppDomainHandle { get; private set; }

        /// <summary>
        /// Determines who has ownership over running callbacks on the UI thread and stores a delegate that can invoke code
        /// in either the executable owning the native thread or the executable owning the managed thread. This method must
        /// be called before the ncg dll has shutdown.
        /// </summary>
        private void DetermineUIThread()
        {
            // When the runtime was not initialized, or the caller is already the native startup
            // thread, the current dispatcher is used directly and nothing is posted.
            if (!ShouldInitializeUnmanagedRuntime || IsStartupThread())
            {
                MainNativeThreadDispatcher = new NativeDispatcher(PlatformDispatcher.Current);
                return;
            }

            var mainNativeDispatcherSetEvent = new System.Threading.ManualResetEvent(false);
            // The delegate is kept in a field while posted so the garbage collector does not
            // collect it before native code calls it back.
            _setMainNativeThreadDispatcher = (ignoredParameter1, ignoredParameter2, ignoredParameter3, ignoredParameter4) =>
            {
                MainNativeThreadDispatcher = new NativeDispatcher(PlatformDispatcher.Current);
                mainNativeDispatcherSetEvent.Set();
            };
            _postUserProcedure(_setMainNativeThreadDispatcher);
            // Blocks with no timeout until the native main thread runs the posted procedure; if
            // that thread never pumps, the constructor never returns.
            mainNativeDispatcherSetEvent.WaitOne();
            // Cleared only after the callback has signaled, which is the earliest point the native
            // side no longer needs it.
            _setMainNativeThreadDispatcher = null;
        }

        /// <summary>
        /// Uninitializes unmanaged code. When done using this object NCGLibrary should be disposed. Once released, this object
        /// can no longer be used to call unmanaged methods.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool IsStartupThread()
        {
            return _isStartupThread() != 0;
        }

        /// <summary>
        /// Disposes the log registrations of every kind, not just this instance's, and clears the
        /// shared table, while the shared library table keeps its entries; the next instance of a
        /// kind registers its log forwarding again.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                MainNativeThreadDispatcher = null;

                // Only the instance that started the client holds its handle and stops it.
                if (_client != IntPtr.Zero)
                {
                    _uninitLVClient(_client).LogIfError(2871903514u, "UninitLVClient");
                    _client = IntPtr.Zero;
                }

                // Under the constructor's lock, which reads and fills the same table.
                lock (_nativeInstanceLock)
                {
                    foreach (var nativeLogRegistration in _nativeLogRegistrations.Values)
                    {
                        nativeLogRegistration.Dispose();
                    }
                    _nativeLogRegistrations.Clear();
                }

                _initLVClient = null;
                _waitLVClientReady = null;
                _postUserProcedure = null;
                _uninitLVClient = null;

                IsDisposed = true;
            }
        }

        /// <summary>
        /// Maps Windows culture names to runtime language names; both the full tag and the bare
        /// language are listed because either form may be passed.
        /// </summary>
        private string GetNCGLanguage(string languageCode)
        {
            // We need to convert the Windows language code to the NCG language string. There exists the
            // enumeration NCGLangIndex but it does not map 1:1 to the NCG language string.
            Dictionary<string, string> languages = new Dictionary<string, string>
            {
                // NCGStrings for NCGLangIndex_U_French: 
                { "fr-FR", "French" }, { "fr", "French" },
                // NCGStrings for NCGLangIndex_U_German: 
                { "de-DE", "German"},  { "de", "German" },
                // NCGStrings for NCGLangIndex_U_Japanese
                { "ja-JP", "Japanese" },  { "ja", "Japanese" },
                // NCGStrings for NCGLangIndex_U_US
                { "en-US", "English" }, { "en", "English" },
                // NCGStrings for NCGLangIndex_U_Korean
                { "ko-KR", "Korean" }, { "ko", "Korean" },
                // NCGStrings for NCGLangIndex_U_Chinese
                {"zh-CN", "ChineseS"},
                // We explicitly do not support NCGStrings for NCGLangIndex_AC_Dummy
                // NCGStrings For NCGLangIndex_Duplicate and NCGLangIndex_AC_ND are "";
            };

            // A null code yields English without logging; an unknown code is logged and yields
            // English too.
            string ret = "English";
            if (languageCode != null && !languages.TryGetValue(languageCode, out ret))
            {
                Log.ReportErrorInternal(56434134u, "Language code" + languageCode + " not supported by NCG?");
                ret = "English";
            }
            return ret;
        }

        internal void HandleLogEntry(string file, int line, string rcsid, DebugOutputLevel level, int uid, string message)
        {
            LoggingSupport.HandleLogEntry(Log, file, line, rcsid, level, uid, message);
        }

        /// <summary>
        /// Logging passed through from NCGLibrary.
        /// </summary>
        public CoreEventLog Log
        {
            get { return _log; }
        }

        private static string GetLogNameForLibraryKind(NCGLibraryKind kind)
        {
            switch (kind)
            {
                case NCGLibraryKind.Compilation:
                    return LocalizationHelpers.NotLocalized("LVFFRT");
                case NCGLibraryKind.Execution:
                    return LocalizationHelpers.NotLocalized("LVRTE");
                default:
                    Core.Log.ReportErrorInternal(1484381034u, $"Unexpected NCGLibraryKind - {kind}");
                    return LocalizationHelpers.NotLocalized("Unknown NCG Library");
            }
        }

        private static string ExecutingDirectory
        {
            get
            {
                // CodeBase is a URI, so it is turned into a local path before taking the
                // directory.
                var uri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
                return LongPath.GetDirectoryName(uri.LocalPath);
            }
        }

        private static string Platform
        {
            get
            {
                if (Environment.Is64BitProcess)
                {
                    return LocalizationHelpers.NotLocalized("Win64");
                }
                return LocalizationHelpers.NotLocalized("Win32");
            }
        }

        private static IEnumerable<string> CompilationDependencyFiles
        {
            get
            {
                yield return LocalizationHelpers.NotLocalized("lvffrt.dll");
                yield return LocalizationHelpers.NotLocalized("labview.rsc");
                yield return LocalizationHelpers.NotLocalized("lvicon.rsc");
                yield return LocalizationHelpers.NotLocalized("lvobject.rsc");
                yield return LocalizationHelpers.NotLocalized("lvserver.rsc");
                yield return GetLocalizedResourceFile(LocalizationHelpers.NotLocalized("lvstring.rsc"));
            }
        }

        private static IEnumerable<string> ExecutionDependencyFiles
        {
            get
            {
                yield return LocalizationHelpers.NotLocalized("lvrt.dll");
                yield return LocalizationHelpers.NotLocalized("LV150000_BLASLAPACK.dll");
                yield return LocalizationHelpers.NotLocalized("lvanlys.dll");
                yield return LocalizationHelpers.NotLocalized("LVSceneGraph.dll");
                yield return LocalizationHelpers.NotLocalized("lvSimController.dll");
                yield return LocalizationHelpers.NotLocalized("mesa.dll");
                yield return LocalizationHelpers.NotLocalized("nicont.dll");
                yield return LocalizationHelpers.NotLocalized("nicontdt.dll");
                yield return LocalizationHelpers.NotLocalized("niCPULib.dll");
                yield return LocalizationHelpers.NotLocalized("nimdnsResponder.dll");
                yield return LocalizationHelpers.NotLocalized("nitaglv.dll");
                yield return LocalizationHelpers.NotLocalized("tdms.dll");
            }
        }

        private static string GetLocalizedResourceFile(string resource)
        {
            // Defaulting to English resources.
            return LongPath.Combine(LocalizationHelpers.NotLocalized("English"), resource);
        }

        /// <summary>
        /// Walks up from the assembly directory to the first ancestor holding an Imports folder and
        /// returns its lvffrt subfolder, or an empty string if none is found or access is denied.
        /// </summary>
        private static string FindFFRTDevelopmentDirectory()
        {
            string executingDirectory = ExecutingDirectory;

            try
            {
                while (!string.IsNullOrEmpty(executingDirectory))
                {
                    string importsDirectory = LongPath.Combine(executingDirectory, LocalizationHelpers.NotLocalized("Imports"));
                    if (LongPathDirectory.Exists(importsDirectory))
                    {
                        return LongPath.Combine(importsDirectory, LocalizationHelpers.NotLocalized("lvffrt"));
                    }

                    // GetDirectoryName returns null at a root, which ends the loop.
                    executingDirectory = LongPath.GetDirectoryName(executingDirectory);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Some folders (e.g. MyDocuments, in combination with Windows7's virtual folders) will throw UnauthorizedAccessException instead of returning null
            }
            return string.Empty;
        }

        /// <summary>
        /// By default, the runtime is located in the executing directory. If it does not exist there, then this method
        /// also tries the platform (Win32 or Win64) subfolder of the executing directory. GetRuntimeLibraryPath will throw an
        /// IO.FileNotFoundException if the runtime cannot be found.
        /// </summary>
        /// <returns>Path to runtime library</returns>
        /// <exception cref="FileNotFoundException">If the runtime cannot be found.</exception>
        public static string GetRuntimeLibraryPath(NCGLibraryKind kind)
        {
            string runtimeFileName;
            switch (kind)
            {
                case NCGLibraryKind.Compilation:
                    runtimeFileName = LocalizationHelpers.NotLocalized("lvffrt");
                    break;
                default:
                    runtimeFileName = LocalizationHelpers.NotLocalized("lvrt");
                    break;
            }

            // The assembly directory is tried first, then the Win32 or Win64 subfolder matching
            // the process bitness.
            string executingPath = LongPath.Combine(ExecutingDirectory, runtimeFileName + LocalizationHelpers.NotLocalized(".dll"));
            if (VerifyNCGDirectory(executingPath, kind))
            {
                return executingPath;
            }

            string platformPath = LongPath.Combine(ExecutingDirectory, Platform, runtimeFileName + LocalizationHelpers.NotLocalized(".dll"));
            if (VerifyNCGDirectory(platformPath, kind))
            {
                return platformPath;
            }

            // Reached only when the runtime DLL itself is absent in both places; a missing
            // secondary dependency throws earlier from VerifyNCGDirectory.
            throw new FileNotFoundException("Missing NCG dependencies: " + ExecutingDirectory);
        }

        private static bool VerifyNCGDirectory(string path, NCGLibraryKind kind)
        {
            string directory = LongPath.GetDirectoryName(path);
            IEnumerable<string> dependencyFiles;
            switch (kind)
            {
                case NCGLibraryKind.Compilation:
                    dependencyFiles = CompilationDependencyFiles;
                    break;
                default:
                    dependencyFiles = ExecutionDependencyFiles;
                    break;
            }

            // The first file is the runtime DLL itself; if it is absent the directory is just not
            // a candidate (false), but if it exists and a later dependency is missing, that is a
            // hard error.
            int index = 0;
            foreach (var file in dependencyFiles)
            {
                string fullpath = LongPath.Combine(directory, file);
                if (!LongPathFile.Exists(fullpath))
                {
                    if (index > 0)
                    {
                        throw new FileNotFoundException(LocalizationHelpers.NotLocalized("Missing NCG dependency: ") + fullpath);
                    }
                    return false;
                }
                ++index;
            }

            return true;
        }

        #region Delegates

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	    private delegate void SetLanguageDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string language);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	    private delegate void SetUseSharedErrorFilesDelegate(bool useSharedErrorFiles);

	    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate MgErr InitLVClientDelegate(out IntPtr client, ClientKind kind, IntPtr language);

	    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate MgErr WaitLVClientReadyDelegate(IntPtr client);

	    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate MgErr UninitLVClientDelegate(IntPtr client);

	    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void PostUserProcedureDelegate(PostedUserProc proc);

	    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void PostedUserProc(IntPtr ignoredParameter1, IntPtr ignoredParameter2, IntPtr ignoredParameter3, IntPtr ignoredParameter4);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void AddWhitelistedExternalLib([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string libName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string password);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ResetWhitelistedExternalLib([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "NationalInstruments.NativeTarget.Runtime.Utf8Marshaler")] string password);

        #endregion

        private InitLVClientDelegate _initLVClient;
        private WaitLVClientReadyDelegate _waitLVClientReady;
        private AddWhitelistedExternalLib _addWhitelistedExternalLib;
        private ResetWhitelistedExternalLib _resetWhitelistedExternalLibs;
        private UninitLVClientDelegate _uninitLVClient;

        private PostUserProcedureDelegate _postUserProcedure;
        private PostedUserProc _setMainNativeThreadDispatcher;
        private IntPtr _client;
        private readonly CoreEventLog _log;
        private SetLanguageDelegate _setLanguage;
        private SetUseSharedErrorFilesDelegate _setUseSharedErrorFiles;
        private IsStartUpThreadDelegate _isStartupThread;

        /// <summary>
        /// Keeps the callback delegate referenced for as long as native code may call it, and
        /// unregisters it on dispose or finalization.
        /// </summary>
        private sealed class NativeLogRegistration : IDisposable
        {
            public NativeLogRegistration(NativeSharedLibrary instance, LogEntryCallback callback)
            {
                _callback = callback;
                _registerGlobalLogEntryCallback = instance.LoadFunction<NCGRegisterGlobalLogEntryCallback>("NCGRegisterGlobalLogEntryCallback");
                _unregisterGlobalLogEntryCallback = instance.LoadFunction<NCGUnregisterGlobalLogEntryCallback>("NCGUnregisterGlobalLogEntryCallback");

                // Only entries at or above the minimum logging level are forwarded.
                _registerGlobalLogEntryCallback(LoggingSupport.MinimumLoggingLevel, _callback);
            }

            ~NativeLogRegistration()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool isDisposing)
            {
                // Unregistering happens at most once because the delegate is nulled afterwards, so
                // repeated Dispose calls and the finalizer are no-ops.
                _registerGlobalLogEntryCallback = null;
                if (_unregisterGlobalLogEntryCallback != null)
                {
                    _unregisterGlobalLogEntryCallback(_callback);
                    _unregisterGlobalLogEntryCallback = null;
                }
            }

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void NCGRegisterGlobalLogEntryCallback(DebugOutputLevel minimumLevel, LogEntryCallback callback);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void NCGUnregisterGlobalLogEntryCallback(LogEntryCallback callback);

            private NCGRegisterGlobalLogEntryCallback _registerGlobalLogEntryCallback;
            private NCGUnregisterGlobalLogEntryCallback _unregisterGlobalLogEntryCallback;
            private LogEntryCallback _callback;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int IsStartUpThreadDelegate();
    }
#pragma warning restore 1591
}
