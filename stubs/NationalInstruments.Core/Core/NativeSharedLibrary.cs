// Stand-in for the outside framework's native library loader: it opens the library with dlopen
// and binds each export to a delegate, so every call crosses a real native boundary.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NationalInstruments.Core
{
    /// <summary>A native shared library and its exports.</summary>
    public class NativeSharedLibrary
    {
        private const int RTLD_NOW = 2;
        private const int RTLD_GLOBAL = 0x100;
        private readonly IntPtr _handle;

        /// <summary>Opens the library at the given path.</summary>
        /// <param name="path">Full path of the library.</param>
        /// <param name="useAlteredSearchPath">Whether the library's own folder is searched for its dependencies (always so here).</param>
        public NativeSharedLibrary(string path, bool useAlteredSearchPath)
        {
            Path = path;
            _handle = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
            if (_handle == IntPtr.Zero)
            {
                throw new DllNotFoundException(path + ": " + Marshal.PtrToStringAnsi(dlerror()));
            }
        }

        /// <summary>Path the library was opened from.</summary>
        public string Path { get; }

        /// <summary>Binds an export to a delegate of type T.</summary>
        /// <exception cref="EntryPointNotFoundException">When the library has no such export.</exception>
        public T LoadFunction<T>(string name) where T : class
        {
            IntPtr function = dlsym(_handle, name);
            if (function == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException(name + " in " + Path);
            }
            return (T)(object)Marshal.GetDelegateForFunctionPointer(function, typeof(T));
        }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlerror();
    }
}
