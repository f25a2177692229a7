using NationalInstruments.ExecutionFramework;

using NationalInstruments.NativeTarget.Runtime;
using NationalInstruments.Restricted;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary> Native Dialog Support. </summary>
    public static class NativeDialogSupport
    {
        /// <summary> The native dialog helper. </summary>
        private static INativeDialogHelper _nativeDialogHelper = null;

        /// <summary>   Sets the native dialog helper. </summary>
        /// <param name="nativeDialogHelper">   The native dialog helper. </param>
        public static void SetNativeDialogHelper(INativeDialogHelper nativeDialogHelper)
        {
            // Process-wide: each call replaces the previous helper, and passing null clears it.
            _nativeDialogHelper = nativeDialogHelper;
        }

        /// <summary> Gets the native dialog helper. </summary>
        /// <returns> The native dialog helper, or null if none is set. </returns>
        public static INativeDialogHelper GetNativeDialogHelper()
        {
            // Null until a helper has been set.
            return _nativeDialogHelper;
        }
    }
}
