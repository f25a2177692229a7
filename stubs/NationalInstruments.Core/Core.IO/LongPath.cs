// Stand-in for the outside framework's long-path file helpers: they hand on to System.IO.
using System.IO;

namespace NationalInstruments.Core.IO
{
    /// <summary>Path helpers.</summary>
    public static class LongPath
    {
        /// <summary>The platform's directory separator.</summary>
        public static char DirectorySeparatorChar => Path.DirectorySeparatorChar;

        /// <summary>Joins two path parts.</summary>
        public static string Combine(string a, string b) => Path.Combine(a, b);

        /// <summary>Joins three path parts.</summary>
        public static string Combine(string a, string b, string c) => Path.Combine(a, b, c);

        /// <summary>The folder part of a path; null at a root.</summary>
        public static string GetDirectoryName(string path) => Path.GetDirectoryName(path);
    }

    /// <summary>Directory helpers.</summary>
    public static class LongPathDirectory
    {
        /// <summary>Whether the directory exists.</summary>
        public static bool Exists(string path) => Directory.Exists(path);
    }

    /// <summary>File helpers.</summary>
    public static class LongPathFile
    {
        /// <summary>Whether the file exists.</summary>
        public static bool Exists(string path) => File.Exists(path);
    }
}
