/*
 * Checks how engine error codes become text and how the dialogs a VI asks for reach a dialog
 * helper, with the answers going back into the VI's data. Targets come from CreateTarget, which
 * keeps each one so Dispose can uninitialize it. VIs run through Run, which waits for
 * ExecutionStopped and then reads the indicators. The constructor installs the recording
 * UserAtTheDialogs before any target exists, and Dispose clears it only after the targets are
 * gone. The assertions compare the recorded dialog arguments, the ErrorReported events or the
 * dataspace values with the expected ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using NationalInstruments.DataValues;
using NationalInstruments.Design;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.NativeTarget.Runtime;
using RunVI;
using Xunit;

namespace NativeTarget.Tests
{
    /// <summary>
    /// Errors (the engine's error table, explanations, execution errors reaching the target's
    /// dialog and the host's error event) and the dialogs the engine asks for. Under Mono no WPF
    /// window can show, so the dialog helper handed to the library is <see cref="UserAtTheDialogs"/>.
    /// </summary>
    [Collection(EngineCollection.Name)]
    public class ErrorAndDialogTests : IDisposable
    {
        /// <summary>
        /// Upper bound for each wait on the engine; if a VI has not stopped by then, the Assert in
        /// Run fails the test instead of letting it hang.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Execution-error dialog texts are compared using the platform newline, whereas the
        /// explained details strings in these tests are written with \n.
        /// </summary>
        private static readonly string NL = Environment.NewLine;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test records into an empty list
        /// of dialogs.
        /// </summary>
        private readonly UserAtTheDialogs _user = new UserAtTheDialogs();
        /// <summary>
        /// Every target made through CreateTarget, kept so Dispose can uninitialize each one.
        /// </summary>
        private readonly List<LocalNativeRuntimeExecutionTarget> _targets = new List<LocalNativeRuntimeExecutionTarget>();

        /// <summary>
        /// Runs before every test, because xUnit builds a fresh instance each time, so the recorder
        /// is installed anew for each test.
        /// </summary>
        public ErrorAndDialogTests()
        {
            // Before any target: a target's dialog handler takes the helper there is when it is initialized.
            NativeDialogSupport.SetNativeDialogHelper(_user);
        }

        /// <summary>
        /// Uninitializes the targets before clearing the helper, the reverse of the constructor's
        /// order, so no target outlives the helper it took.
        /// </summary>
        public void Dispose()
        {
            _targets.ForEach(target => target.Uninitialize());
            NativeDialogSupport.SetNativeDialogHelper(null);
        }

        /// <summary>
        /// hostReportsErrors is passed to EngineHost; with true, the ErrorReported test sees no
        /// dialogs and receives events instead. hostParts are extra types for the host's
        /// composition, such as AutomaticErrorHandlingOn.
        /// </summary>
        private LocalNativeRuntimeExecutionTarget CreateTarget(bool hostReportsErrors = false, params Type[] hostParts)
        {
            var target = EngineHost.CreateTarget(hostReportsErrors, hostParts);
            _targets.Add(target);
            return target;
        }

        /// <summary>Runs the VI on the target until it stops; gives its dataspace, indicators read.</summary>
        private static NativeDataspace Run(LocalNativeRuntimeExecutionTarget target, string name, Action<NativeExecutable> beforeRun = null)
        {
            // VIs are looked up in a "VIs" folder under the test assembly's base directory.
            var executable = EngineHost.OpenVI(target, new ViDefinition(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VIs", name)));
            bool stopped = false;
            // Subscribed before StartRun so that a VI which finishes quickly cannot stop before
            // the handler is attached.
            executable.ExecutionStopped += (sender, e) => stopped = true;
            // Lets a test attach handlers to the executable, such as ErrorReported, before the run
            // begins.
            beforeRun?.Invoke(executable);
            executable.StartRun();
            // WaitUntil returns false once Patience has passed without the flag being set.
            Assert.True(EngineHost.WaitUntil(() => stopped, Patience));
            var dataspace = (NativeDataspace)executable.Dataspace;
            // Asks for an update under the Always condition, so the read does not depend on
            // whether anything observes the indicator bindings.
            dataspace.Update(PeriodicUpdateCondition.Always);
            return dataspace;
        }

        /// <summary>
        /// Covers the three lookup forms. For an unknown code such as 5000, TryGetDescription
        /// returns false with a null description, GetDescription throws ArgumentException, and
        /// GetDescriptionOrDefault returns the given default, or an empty string when none is
        /// given.
        /// </summary>
        [Fact]
        public void ErrorDatabase_AnswersFromTheEngineTable_AndAnUnknownCodeTakesTheDefault()
        {
            Assert.True(ErrorDatabase.TryGetDescription((int)MgErr.fNotFound, out var description));
            Assert.Equal("File not found.", description);
            Assert.Equal("Stack overflow.", ErrorDatabase.GetDescription((int)MgErr.mgErrStackOverflow));
            Assert.Equal("Not enough memory to complete this operation.", ErrorDatabase.GetDescriptionOrDefault((int)MgErr.mFullErr, "none"));

            Assert.False(ErrorDatabase.TryGetDescription(5000, out description));
            Assert.Null(description);
            Assert.Throws<ArgumentException>(() => ErrorDatabase.GetDescription(5000));
            Assert.Equal("none", ErrorDatabase.GetDescriptionOrDefault(5000, "none"));
            Assert.Equal(string.Empty, ErrorDatabase.GetDescriptionOrDefault(5000));

            // A true status gives an "Error" heading. The details are the heading, the source,
            // "Possible reason(s):" and the description of code 7. BoldStart and BoldLengths mark
            // the two heading runs, which BoldRuns cuts back out.
            var explained = ErrorDatabase.GetFormattedErrorDescription(true, 7, "Open File in Main.vi");
            Assert.Equal("Open File in Main.vi", explained.Source);
            Assert.Equal("Error 7 occurred at Open File in Main.vi\n\nPossible reason(s):\n\nFile not found.", explained.Details);
            Assert.Equal(new[] { "Error 7 occurred at", "Possible reason(s):" }, BoldRuns(explained.Details, explained.BoldStart, explained.BoldLengths));
        }

        /// <summary>
        /// Row by row: a "&lt;3&gt;" JSON source gives the location and a desc that replaces the
        /// code's description. "&lt;append&gt;" adds its text after the description of warning 56.
        /// Code 0 gives "No error." with an empty source. A "&lt;4&gt;" JSON array gives "Multiple
        /// locations" with one numbered entry per inner cluster, and an inner source can itself be
        /// "&lt;3&gt;" JSON.
        /// </summary>
        [Theory]
        [InlineData(true, 7, "<3>{\"loc\":\"Open File in Main.vi\",\"desc\":\"The settings file is gone.\"}", "Open File in Main.vi",
            "Error 7 occurred at Open File in Main.vi\n\nPossible reason(s):\n\nThe settings file is gone.")]
        [InlineData(false, 56, "Wait in Main.vi<append>The device did not answer.", "Wait in Main.vi",
            "Warning 56 occurred at Wait in Main.vi\n\nPossible reason(s):\n\nThe operation timed out.\nThe device did not answer.")]
        [InlineData(false, 0, "", "", "No error.")]
        [InlineData(true, 1, "<4>[{\"status\":true,\"code\":7,\"source\":\"<3>{\\\"loc\\\":\\\"Main.vi\\\"}\"},{\"status\":false,\"code\":56,\"source\":\"Wait\"}]",
            "Multiple locations", "Error 678100 occurred at Multiple locations\n\nPossible reason(s):\n\n0. Error 7 at Main.vi\nFile not found.\n1. Warning 56 at Wait\nThe operation timed out.")]
        public void ExplainErrorInformation_ExplainsAnErrorCluster(bool status, int code, string source, string where, string details)
        {
            // The explainer is a shared export of the target's host composition, so a target is
            // created only to obtain that host.
            var explainer = CreateTarget().Host.GetSharedExportedValue<IExplainErrorInformationProvider>();
            // A cluster with the status, code and source elements of an error cluster, in that
            // order.
            var explained = explainer.GetExplainErrorInformation(new DynamicCluster(new[] { "status", "code", "source" }, new object[] { status, code, source }));
            Assert.Equal(where, explained.Source);
            Assert.Equal(details, explained.Details);
        }

        [Fact]
        public void ExecutionError_ReachesTheTargetsHandler_WhichShowsItWithTheCodesDescription()
        {
            // ErrorCodes.vi raises seven execution errors (listed in the ErrorReported test). With
            // a default target, each becomes a one-button dialog on the recorder.
            Run(CreateTarget(), "ErrorCodes.vi");

            Assert.Equal(7, _user.Dialogs.Count);
            // Entry 5 is error 7: the message is the code's description, two newlines, the VI's
            // own text and a final newline, with an empty OK title and the title "VI Execution
            // Error".
            Assert.Equal(new object[] { "one", "File not found." + NL + NL + "Missing." + NL, "", "VI Execution Error" }, _user.Dialogs[5]);
            // Code 5000 has no description in the table, so only the VI's text and the newline
            // remain.
            Assert.Equal(new object[] { "one", "Unknown." + NL, "", "VI Execution Error" }, _user.Dialogs[6]);
        }

        [Fact]
        public void ExecutionError_ReachesTheHostAsErrorReported_InTheFormatOfItsCode()
        {
            var reported = new List<ErrorReportedEventArgs>();
            // The handler is attached through beforeRun and locks the list because the event may
            // be raised off the test thread.
            Run(CreateTarget(hostReportsErrors: true), "ErrorCodes.vi", executable => executable.ErrorReported += (sender, e) => { lock (reported) { reported.Add(e); } });

            // When the host reports errors, no dialog reaches the helper.
            Assert.Empty(_user.Dialogs);
            // The wording depends on the code. 125, 2, 1529 and 1516 each have their own sentence,
            // 1042 reads "stopped with error", and the rest read "reported error N:". Each message
            // ends with the VI's text and the description, so 5000 ends in a trailing space.
            Assert.Equal(new[]
            {
                "ErrorCodes.vi (called from ErrorCodes.vi) ran out of stack space (error 125). Too deep. Stack overflow.",
                "Not enough memory to run ErrorCodes.vi (called from ErrorCodes.vi) (error 2). No room. Not enough memory to complete this operation.",
                "The VI call chain is too deep in ErrorCodes.vi (called from ErrorCodes.vi) (error 1529). Chain. The VI call chain is deeper than the configured limit.",
                "A library function called by ErrorCodes.vi (called from ErrorCodes.vi) overwrote memory (error 1516). Overwritten. A library function overwrote memory of the engine.",
                "ErrorCodes.vi (called from ErrorCodes.vi) stopped with error 1042: Recursed. A VI that is not reentrant called itself.",
                "ErrorCodes.vi (called from ErrorCodes.vi) reported error 7: Missing. File not found.",
                "ErrorCodes.vi (called from ErrorCodes.vi) reported error 5000: Unknown. ",
            }, reported.Select(e => e.ToString(CultureInfo.InvariantCulture)));
            // Only the second report, error 2, is flagged as out of memory.
            Assert.Equal(new[] { false, true, false, false, false, false, false }, reported.Select(e => e.IsOutOfMemoryError));
        }

        [Fact]
        public void Dialogs_ReachTheHandlerConverted_AndTheAnswersGoBackIntoTheVIsData()
        {
            // Dialogs.vi asks for a modal section with one-, two- and three-button dialogs in
            // between, as the recorded order shows.
            var dataspace = Run(CreateTarget(), "Dialogs.vi");

            // Shortcut text such as "x  " traces to a first button with key x and two buttons with
            // an empty key, joined by single spaces.
            Assert.Equal(new[]
            {
                new object[] { "begin" },
                new object[] { "one", "Saved.", "", "Save" },
                new object[] { "two", "Overwrite the file?", "Overwrite", "Keep", NativeDialogButton.Ok, "Save" },
                new object[] { "three", "Save changes?", "Save", "Don't Save", "Cancel", NativeDialogButton.No, "Closing", DialogTextAlignment.Center, "ctrl+s ctrl+shift+d ", true },
                new object[] { "three", "Fails.", "A", "B", "C", NativeDialogButton.Cancel, "Broken", DialogTextAlignment.Left, "x  ", false },
                new object[] { "end" },
            }, _user.Dialogs);
            // The Owner indicator holds the handle that BeginModal handed out.
            Assert.Equal(0x5150L, dataspace.GetPropertyValue("Owner"));
            // The helper's Cancel and No answers arrive as integers in the VI's indicators.
            Assert.Equal((int)NativeDialogButton.Cancel, dataspace.GetPropertyValue("TwoAnswer"));
            Assert.Equal((int)NativeDialogButton.No, dataspace.GetPropertyValue("ThreeAnswer"));
            // The helper failed: the default button stands in for the user's choice.
            Assert.Equal((byte)NativeDialogButton.Cancel, dataspace.GetPropertyValue("FailedAnswer"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DetailsDialog_ShowsOnlyWhenTheAutomaticErrorHandlingSettingAndTheErrorKindCallForIt(bool automaticErrorHandling)
        {
            // The AutomaticErrorHandlingOn export is added to the host only when the theory
            // parameter is true.
            var dataspace = Run(CreateTarget(false, automaticErrorHandling ? new[] { typeof(AutomaticErrorHandlingOn) } : new Type[0]), "DialogDetails.vi");

            // The unhandled error 1003 has a Continue/Stop pair, so the helper answers false; this
            // dialog appears only with automatic error handling on.
            var unhandled = new object[] { "details", "Run Main.vi", "Error 1003 occurred at Run Main.vi\n\nPossible reason(s):\n\nThe VI is broken and cannot run.",
                "Error 1003 occurred at|Possible reason(s):", "Continue", "Stop", false };
            // The warning has only an OK button (a null left title), so the helper answers true;
            // it shows in both cases.
            var nonInteractive = new object[] { "details", "Wait in Main.vi", "Warning 56 occurred at Wait in Main.vi\n\nPossible reason(s):\n\nThe operation timed out.",
                "Warning 56 occurred at|Possible reason(s):", "OK", null, true };
            // The third element is the bold runs joined with "|", which are the two headings.
            Assert.Equal(automaticErrorHandling ? new[] { unhandled, nonInteractive } : new[] { nonInteractive }, _user.Dialogs);
            // HandledStopped and NonInteractiveStopped stay false in both cases; only
            // UnhandledStopped follows the setting.
            Assert.Equal(false, dataspace.GetPropertyValue("HandledStopped"));
            Assert.Equal(automaticErrorHandling, dataspace.GetPropertyValue("UnhandledStopped"));
            Assert.Equal(false, dataspace.GetPropertyValue("NonInteractiveStopped"));
        }

        /// <summary>
        /// Pairs each start with the length at the same index and cuts that substring out, so
        /// lengths must be at least as long as starts.
        /// </summary>
        private static string[] BoldRuns(string text, IReadOnlyList<int> starts, IReadOnlyList<int> lengths) =>
            starts.Select((start, i) => text.Substring(start, lengths[i])).ToArray();

        /// <summary>The host's setting for automatic error handling: on by default.</summary>
        [Export(typeof(IAutomaticErrorHandlingFeatureDefault))]
        public sealed class AutomaticErrorHandlingOn : IAutomaticErrorHandlingFeatureDefault
        {
            /// <summary>
            /// Picked up through the Export attribute when the type is passed as a host part.
            /// </summary>
            public bool IsAutomaticErrorHandlingEnabledByDefault => true;
        }

        /// <summary>
        /// The user at the dialogs: records each dialog as the library hands it over, and answers
        /// as a user would (Cancel, No, stop where the dialog offers it); the window of a dialog
        /// titled "Broken" fails to show.
        /// </summary>
        private sealed class UserAtTheDialogs : INativeDialogHelper
        {
            /// <summary>
            /// Each entry begins with a kind tag, followed by the call's arguments in order; tests
            /// read the list only after the run has stopped.
            /// </summary>
            public List<object[]> Dialogs { get; } = new List<object[]>();

            private void Record(params object[] dialog)
            {
                // Locked because the library may call the helper from a thread other than the
                // test's.
                lock (Dialogs)
                {
                    Dialogs.Add(dialog);
                }
            }

            public void OneButtonAlert(string message, string okButtonTitle, string dialogTitle) => Record("one", message, okButtonTitle, dialogTitle);

            public NativeDialogButton TwoButtonAlert(string message, string okButtonTitle, string cancelTitle, NativeDialogButton defaultButton, string dialogTitle)
            {
                Record("two", message, okButtonTitle, cancelTitle, defaultButton, dialogTitle);
                // Cancel is returned whatever the default button is.
                return NativeDialogButton.Cancel;
            }

            public NativeDialogButton ThreeButtonAlert(string message, string oneTitle, string twoTitle, string threeTitle, NativeDialogButton defaultButton, string dialogTitle,
                DialogTextAlignment justification, NativeDialogThreeButtonDialogShortcutsCollection shortcutsCollection, bool allowClose)
            {
                // Each shortcut becomes "ctrl+" if WithControl is set, then "shift+" if WithShift
                // is set, then the key; a shortcut with both flags and key d gives "ctrl+shift+d".
                var shortcuts = new[] { shortcutsCollection.ButtonOneShortcut, shortcutsCollection.ButtonTwoShortcut, shortcutsCollection.ButtonThreeShortcut }
                    .Select(s => (s.WithControl ? "ctrl+" : "") + (s.WithShift ? "shift+" : "") + s.Key);
                Record("three", message, oneTitle, twoTitle, threeTitle, defaultButton, dialogTitle, justification, string.Join(" ", shortcuts), allowClose);
                // The dialog is recorded before the throw, so the failed dialog still shows in
                // Dialogs while the VI receives the default button.
                if (dialogTitle == "Broken")
                {
                    throw new InvalidOperationException("The window cannot show.");
                }
                return NativeDialogButton.No;
            }

            public bool DetailsDisplayDialog(string source, string details, int[] boldStart, int[] boldLengths, string rightButtonTitle, string leftButtonTitle, bool warning)
            {
                Record("details", source, details, string.Join("|", BoldRuns(details, boldStart, boldLengths)), rightButtonTitle, leftButtonTitle, warning);
                // True when the dialog has no left button, false when it offers one.
                return leftButtonTitle == null;
            }

            public void BeginModal(out IntPtr ownerWindow)
            {
                Record("begin");
                // The handle the Owner indicator is compared with in the dialogs test.
                ownerWindow = new IntPtr(0x5150);
            }

            public void EndModal() => Record("end");
        }
    }
}
