using NationalInstruments.Core;
using System;
using System.Globalization;

namespace NationalInstruments.Restricted.NativeTarget.Runtime
{
    ///<summary>This class provides functions to take log entries from managed code and log them in the CEL.</summary>
    public static class LoggingSupport
    {
        ///<summary>This function takes a log entry from managed code and logs them in the CEL.
        /// The log entry handlers are hooked up to managed code that forwards log entries here
        /// to the CEL.</summary>
        ///<param name="log">The CEL interface.</param> 
        ///<param name="file">Name of the file where this log originated.</param> 
        ///<param name="line">Line number in the file where this log orginated.</param> 
        ///<param name="rcsid">String containing, among other information, the filename.</param>     
        ///<param name="level">Logging level for this logging statement.</param> 
        ///<param name="uid">UID for the error message. Not the same as the UID in the CEL.</param> 
        ///<param name="message">The log message.</param>
        ///<Exceptions>Any Exceptions encountered are caught so it's safe to call from unmanaged library.</Exceptions>
        public static void HandleLogEntry(CoreEventLog log, string file, int line, string rcsid, DebugOutputLevel level, int uid, string message)
        {
            // Exceptions accepted by ExceptionHelper.ShouldExceptionBeCaught, including ones from
            // formatting or the default case, are reported under the same uid instead of leaving
            // this method.
            try
            {
                string appendedMessage = string.Format(CultureInfo.InvariantCulture, "{0}({1}): {2}", file, line, message);
                // Only Warning, Abort and Crash reach the log; Inform, Dump and Internal are
                // dropped without output.
                switch (level)
                {
                    case DebugOutputLevel.Warning:
                        // In an unchecked context a negative uid wraps, so -1 is reported as
                        // 4294967295.
                        log.ReportErrorInternal((uint)uid, appendedMessage);
                        break;
                    case DebugOutputLevel.Abort:
                    case DebugOutputLevel.Crash:
                        log.ReportError((uint)uid, appendedMessage);
                        break;
                    case DebugOutputLevel.Inform:
                    case DebugOutputLevel.Dump:
                    case DebugOutputLevel.Internal:
                        //Not handled
                        break;
                    // A level outside the listed values throws, and the catch below reports that
                    // exception.
                    default:
                        throw new ArgumentOutOfRangeException("level", NationalInstruments.Core.LocalizationHelpers.NotLocalized("Value: ") + level);
                }
            }
            catch (Exception ex) when (ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                log.ReportError((uint)uid, ex);
            }

        }

        /// <summary> Gets the debug output level used to determine if log messages should be handled. </summary>
        public static DebugOutputLevel MinimumLoggingLevel { get; set; } = DebugOutputLevel.Warning;
    }
}
