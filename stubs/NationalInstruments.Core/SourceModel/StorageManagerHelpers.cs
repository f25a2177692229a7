// Stand-in for the outside source model's storage path helpers. A storage path is
// "scheme:path", e.g. "nishared:merged/VI LAVa.lvlib/a_VI.vi".
using System;

namespace NationalInstruments.SourceModel
{
    /// <summary>Helpers for storage paths.</summary>
    public static class StorageManagerHelpers
    {
        /// <summary>
        /// Returns the scheme of a storage path (the text before the first ':') and leaves the rest
        /// in <paramref name="storagePath"/>. A path without a scheme is left as it is and gives an
        /// empty scheme.
        /// </summary>
        public static string SplitSchemeFromStoragePath(ref string storagePath)
        {
            if (storagePath == null)
            {
                throw new ArgumentNullException(nameof(storagePath));
            }
            int colon = storagePath.IndexOf(':');
            if (colon < 0)
            {
                return string.Empty;
            }
            string scheme = storagePath.Substring(0, colon);
            storagePath = storagePath.Substring(colon + 1);
            return scheme;
        }
    }
}
