// Stand-in for the outside framework's Core Event Log (CEL): it records every entry it is given,
// and hands each child's entries on to its parent, so the host can read what was reported.
using System;
using System.Collections.Generic;

namespace NationalInstruments.Core
{
    /// <summary>One recorded log entry.</summary>
    public sealed class CoreEventLogEntry
    {
        internal CoreEventLogEntry(string logName, uint id, bool isInternal, string message, Exception exception)
        {
            LogName = logName;
            Id = id;
            IsInternal = isInternal;
            Message = message;
            Exception = exception;
        }

        /// <summary>Name of the log the entry was reported to.</summary>
        public string LogName { get; }

        /// <summary>The reporter's identifier.</summary>
        public uint Id { get; }

        /// <summary>True for internal errors (ReportErrorInternal), false for errors and failed asserts.</summary>
        public bool IsInternal { get; }

        /// <summary>The message, if any.</summary>
        public string Message { get; }

        /// <summary>The exception, if any.</summary>
        public Exception Exception { get; }

        /// <inheritdoc />
        public override string ToString() => $"[{LogName}] {(IsInternal ? "internal " : string.Empty)}{Id}: {Message ?? Exception?.Message}";
    }

    /// <summary>A log that records entries; a child log also passes them to its parent.</summary>
    public class CoreEventLog
    {
        private readonly List<CoreEventLogEntry> _entries = new List<CoreEventLogEntry>();
        private readonly CoreEventLog _parent;

        internal CoreEventLog(string name, CoreEventLog parent)
        {
            Name = name;
            _parent = parent;
        }

        /// <summary>Name of this log.</summary>
        public string Name { get; }

        /// <summary>A copy of the entries recorded so far, this log's and its children's.</summary>
        public IReadOnlyList<CoreEventLogEntry> Entries
        {
            get { lock (_entries) { return _entries.ToArray(); } }
        }

        /// <summary>Creates a log whose entries are recorded here too.</summary>
        public CoreEventLog AddChildLog(string name) => new CoreEventLog(name, this);

        /// <summary>Records an error when the condition does not hold.</summary>
        public void Assert(uint id, bool condition, string message)
        {
            if (!condition)
            {
                Record(new CoreEventLogEntry(Name, id, false, message, null));
            }
        }

        /// <summary>Records an error.</summary>
        public void ReportError(uint id, string message) => Record(new CoreEventLogEntry(Name, id, false, message, null));

        /// <summary>Records an error.</summary>
        public void ReportError(uint id, Exception exception) => Record(new CoreEventLogEntry(Name, id, false, exception?.Message, exception));

        /// <summary>Records an error.</summary>
        public void ReportError(uint id, Exception exception, string message) => Record(new CoreEventLogEntry(Name, id, false, message, exception));

        /// <summary>Records an internal error.</summary>
        public void ReportErrorInternal(uint id, string message) => Record(new CoreEventLogEntry(Name, id, true, message, null));

        /// <summary>Records an internal error.</summary>
        public void ReportErrorInternal(uint id, Exception exception) => Record(new CoreEventLogEntry(Name, id, true, exception?.Message, exception));

        private void Record(CoreEventLogEntry entry)
        {
            for (var log = this; log != null; log = log._parent)
            {
                lock (log._entries)
                {
                    log._entries.Add(entry);
                }
            }
        }
    }

    /// <summary>The process-wide log.</summary>
    public static class Log
    {
        /// <summary>The root log.</summary>
        public static CoreEventLog Global { get; } = new CoreEventLog("Global", null);

        /// <summary>Records an error in the global log when the condition does not hold.</summary>
        public static void Assert(uint id, bool condition, string message) => Global.Assert(id, condition, message);

        /// <summary>Records an error in the global log.</summary>
        public static void ReportError(uint id, string message) => Global.ReportError(id, message);

        /// <summary>Records an error in the global log.</summary>
        public static void ReportError(uint id, Exception exception, string message) => Global.ReportError(id, exception, message);

        /// <summary>Records an internal error in the global log.</summary>
        public static void ReportErrorInternal(uint id, string message) => Global.ReportErrorInternal(id, message);

        /// <summary>Records an internal error in the global log.</summary>
        public static void ReportErrorInternal(uint id, Exception exception) => Global.ReportErrorInternal(id, exception);

        /// <summary>Records an internal error in the global log, formatted.</summary>
        public static void ReportErrorInternal(uint id, string format, params object[] args) =>
            Global.ReportErrorInternal(id, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args));
    }
}
