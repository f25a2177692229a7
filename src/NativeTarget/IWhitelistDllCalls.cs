using System.Collections.Generic;

namespace NationalInstruments.NativeTarget
{
    /// <summary>
    /// If implemented, gives you DLL names that you whitelist-list to run
    /// </summary>
    public interface IWhitelistDllCalls
    {
        /// <summary>
        /// Allow calls to these dlls
        /// </summary>
        IEnumerable<string> AllowedDlls { get; }
    }
}
