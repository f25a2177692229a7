// Stand-in for the outside framework's message box switch: whether dialogs are shown, refused
// (tests that must not show any) or skipped and counted (tests that check they were asked for).
namespace NationalInstruments.Core
{
    /// <summary>How message boxes and dialogs are handled.</summary>
    public enum NIMessageBoxModes
    {
        /// <summary>Dialogs are shown.</summary>
        Show,

        /// <summary>Showing a dialog is an error.</summary>
        Assert,

        /// <summary>Dialogs are not shown; each is counted and its message recorded.</summary>
        NoOp,
    }

    /// <summary>The process-wide message box mode and what NoOp mode recorded.</summary>
    public static class NIMessageBox
    {
        /// <summary>The mode; <see cref="NIMessageBoxModes.Show"/> by default.</summary>
        public static NIMessageBoxModes Mode { get; set; } = NIMessageBoxModes.Show;

        /// <summary>How many dialogs were skipped in NoOp mode.</summary>
        public static int TestNoOpHitCount { get; set; }

        /// <summary>The message of the last dialog skipped in NoOp mode.</summary>
        public static string LastMessage { get; set; }
    }
}
