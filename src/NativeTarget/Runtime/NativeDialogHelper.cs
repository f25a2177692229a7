using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// This helper class wraps up the NButtonDialog, which is used to display native UI.
    /// This class also handles showing those UIs in the correct thread context, which is
    /// why it is given a dispatcher.
    /// </summary>
    public class NativeDialogHelper : INativeDialogHelper
    {
        /// <summary>
        /// This is a mutex sitting around.  We want to block previous launches of native dialog while others are in flight.
        /// </summary>
        private readonly Mutex _mutualLock = new Mutex();

        /// <summary>
        /// The dispatcher of the UI thread that this dialog should run on.
        /// </summary>
        private readonly PlatformDispatcher _uiDispatcher;

        /// <summary>
        /// The owner window the dialog has.
        /// </summary>
        private readonly IntPtr _ownerWindow;

        /// <summary>
        /// Initializes a new instance of the NativeDialogHelper class.
        /// </summary>
        /// <param name="uiDispatcher">The dispatcher of the UI thread that this dialog should run on - will be null if in headless mode.</param>
        public NativeDialogHelper(PlatformDispatcher uiDispatcher)
        {
            // The owner window is always zero here; BeginModal therefore always hands back a zero
            // handle.
            _uiDispatcher = uiDispatcher;
            _ownerWindow = IntPtr.Zero;
        }

        /// <summary>
        /// Displays a one button alert (OK) with the given ok button title.
        /// </summary>
        /// <param name="message">The message to show the user.</param>
        /// <param name="okButtonTitle">The title to show on the OK button.</param>
        /// <param name="dialogTitle">The title of the dialog box.</param>
        public void OneButtonAlert(string message, string okButtonTitle, string dialogTitle)
        {
            if (string.IsNullOrEmpty(okButtonTitle))
            {
                // Null and empty titles both fall back to the localized default, so callers cannot
                // show a blank button.
                okButtonTitle = PublicResources.DialogOK;
            }

            // The Mutex serializes all dialogs of this helper so only one is in flight; it is held
            // across the blocking UI call and released in finally even if the dialog throws.
            _mutualLock.WaitOne();
            try
            {
                // With no dispatcher (headless mode) nothing is shown and the call returns
                // immediately.
                if (_uiDispatcher != null)
                {
                    // Invoke blocks the calling thread until the dialog closes on the UI thread,
                    // which is why the result can be read afterwards.
                    _uiDispatcher.Invoke(
                        PlatformDispatcher.AsyncOperationAlwaysValid,
                        (Action)(() =>
                    {
                        switch (NIMessageBox.Mode)
                        {
                            case NIMessageBoxModes.Show:
                                // The currently active window becomes the owner, so a dialog
                                // opened over another dialog stacks as its child.
                                new NButtonDialog(message, okButtonTitle, dialogTitle).ShowModal(GetModalDialogOwner());
                                break;
                            case NIMessageBoxModes.Assert:
                                // In Assert mode showing any dialog is treated as an error; the
                                // exception carries the dialog details and the stack.
                                ThrowShowInAssertException("Here are the one button alert details. message: '" + message + "'. okButtonTitle: '" + okButtonTitle
                                    + "'. dialogTitle: '" + dialogTitle);
                                break;
                            case NIMessageBoxModes.NoOp:
                                // NoOp mode records the call for tests instead of showing UI.
                                NIMessageBox.TestNoOpHitCount++;
                                NIMessageBox.LastMessage = message;
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }));
                }
            }
            finally
            {
                _mutualLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Displays a two button alert (OK & cancel) with the given OK and cancel button titles and a default button.
        /// </summary>
        /// <param name="message">The message to show the user.</param>
        /// <param name="okButtonTitle">The title to show on the OK button.</param>
        /// <param name="cancelTitle">The title to show on the Cancel button.</param>
        /// <param name="defaultButton">Button to show by default on the alert dialog.</param>
        /// <param name="dialogTitle">The title of the dialog box.</param>
        /// <returns>The button clicked by the user to exit the alert.</returns>
        public NativeDialogButton TwoButtonAlert(string message, string okButtonTitle, string cancelTitle, NativeDialogButton defaultButton, string dialogTitle)
        {
            // Stays at the default value when headless, in NoOp mode, or when the dialog throws
            // before a button is read.
            NativeDialogButton buttonClicked = default(NativeDialogButton);

            if (string.IsNullOrEmpty(okButtonTitle))
            {
                okButtonTitle = PublicResources.DialogOK;
            }

            if (string.IsNullOrEmpty(cancelTitle))
            {
                cancelTitle = PublicResources.DialogCancel;
            }

            _mutualLock.WaitOne();
            try
            {
                if (_uiDispatcher != null)
                {
                    _uiDispatcher.Invoke(
                        PlatformDispatcher.AsyncOperationAlwaysValid,
                        (Action)(() =>
                    {
                        switch (NIMessageBox.Mode)
                        {
                            case NIMessageBoxModes.Show:
                                NButtonDialog dialog = new NButtonDialog(message, okButtonTitle, cancelTitle, defaultButton, dialogTitle);
                                dialog.ShowModal(GetModalDialogOwner());
                                // The clicked button is copied out of the closure; it is read
                                // after Invoke returns.
                                buttonClicked = dialog.ClickedButton;
                                break;
                            case NIMessageBoxModes.Assert:
                                ThrowShowInAssertException("Here are the two button alert details. okButtonTitle: '" + okButtonTitle + "'. cancelTitle: '" + cancelTitle
                                + "'. dialogTitle: '" + dialogTitle + "' message: '" + message + "'. ");
                                break;
                            case NIMessageBoxModes.NoOp:
                                NIMessageBox.TestNoOpHitCount++;
                                buttonClicked = default(NativeDialogButton);
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }));
                }
            }
            finally
            {
                _mutualLock.ReleaseMutex();
            }

            return buttonClicked;
        }

        /// <summary>
        /// Displays a three button alert (Yes, No, & cancel) with the given button titles and a default button.
        /// </summary>
        /// <param name="message">The message to show the user.</param>
        /// <param name="oneTitle">The title to show on button 1 (Yes button).</param>
        /// <param name="twoTitle">The title to show on button 2 (No button).</param>
        /// <param name="threeTitle">The title to show on button 3 (Cancel button).</param>
        /// <param name="defaultButton">Button to show by default on the alert dialog.</param>
        /// <param name="dialogTitle">The title of the dialog box.</param>
        /// <param name="justification">The left, center or right justification of the text.</param>
        /// <param name="shortcutsCollection">Allows for the setting of shortcut keys for the three button dialog.</param>
        /// <param name="allowClose">If true, allows the user to close the dialog using the window X button, ESC or ALT-F4.</param>
        /// <returns>The button clicked by the user to exit the alert.</returns>
        public NativeDialogButton ThreeButtonAlert(string message, string oneTitle, string twoTitle, string threeTitle, NativeDialogButton defaultButton, string dialogTitle, DialogTextAlignment justification, NativeDialogThreeButtonDialogShortcutsCollection shortcutsCollection, bool allowClose)
        {
            // Default result for headless and NoOp runs.
            NativeDialogButton buttonClicked = default(NativeDialogButton);

            if (string.IsNullOrEmpty(oneTitle))
            {
                oneTitle = PublicResources.DialogYes;
            }

            if (string.IsNullOrEmpty(twoTitle))
            {
                twoTitle = PublicResources.DialogNo;
            }

            if (string.IsNullOrEmpty(threeTitle))
            {
                threeTitle = PublicResources.DialogCancel;
            }

            _mutualLock.WaitOne();
            try
            {
                if (_uiDispatcher != null)
                {
                    _uiDispatcher.Invoke(
                        PlatformDispatcher.AsyncOperationAlwaysValid,
                        (Action)(() =>
                    {
                        switch (NIMessageBox.Mode)
                        {
                            case NIMessageBoxModes.Show:
                                NButtonDialog dialog = new NButtonDialog(message, oneTitle, twoTitle, threeTitle, defaultButton, dialogTitle, justification, shortcutsCollection, allowClose);
                                dialog.ShowModal(GetModalDialogOwner());
                                buttonClicked = dialog.ClickedButton;
                                break;
                            case NIMessageBoxModes.Assert:
                                ThrowShowInAssertException("Here are the three button alert details. oneTitle: '" + oneTitle + "'. twoTitle: '" + twoTitle + "'. threeTitle: '" + threeTitle
                                + "'. dialogTitle: '" + dialogTitle + "'. Message: '" + message + "'. ");
                                break;
                            case NIMessageBoxModes.NoOp:
                                NIMessageBox.TestNoOpHitCount++;
                                buttonClicked = default(NativeDialogButton);
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }));
                }
            }
            finally
            {
                _mutualLock.ReleaseMutex();
            }

            return buttonClicked;
        }

        /// <summary>
        /// Displays a two button alert (OK & Stop) with the given bold text.
        /// </summary>
        /// <param name="source">The source string of the dialog.</param>
        /// <param name="details">The details string of the dialog.</param>
        /// <param name="boldStart">The array for the positions of the bold text.</param>
        /// <param name="boldLengths">The array for the length of the bold text.</param>
        /// <param name="button1Title">The title to show on the right button.</param>
        /// <param name="button2Title">The title to show on the left button.</param>
        /// <param name="warning">Indicates if this is the error or warning message.</param>
        /// <returns>True if clicked OK or false if Stop.</returns>
        public bool DetailsDisplayDialog(string source, string details, int[] boldStart, int[] boldLengths, string button1Title, string button2Title, bool warning)
        {
            // The lock is taken before the try, so ReleaseMutex in finally only runs once it is
            // actually owned.
            _mutualLock.WaitOne();
            bool ok = false;
            try
            {
                if (_uiDispatcher != null)
                {
                    _uiDispatcher.Invoke(
                        PlatformDispatcher.AsyncOperationAlwaysValid,
                        (Action)(() =>
                    {
                        switch (NIMessageBox.Mode)
                        {
                            case NIMessageBoxModes.Show:
                                ErrorHandlerDialog dlg = new ErrorHandlerDialog(source, details, boldStart, boldLengths, button1Title, button2Title, warning, null);
                                dlg.ShowModal(GetModalDialogOwner());
                                // DialogResult is nullable; reading Value throws if the dialog
                                // closed without setting it.
                                ok = dlg.DialogResult.Value;
                                break;
                            case NIMessageBoxModes.Assert:
                                ThrowShowInAssertException("Here are the error dialog details. source: '" + source + "'. Details: '" + details + "'. The button titles are '" + button1Title + "' and '" + button2Title);
                                break;

                            case NIMessageBoxModes.NoOp:
                                // NoOp mode reports the right button, so automated runs continue
                                // rather than stop.
                                ok = true;
                                NIMessageBox.TestNoOpHitCount++;
                                break;
                            default:
                                throw new NotImplementedException();
                        }
                    }));
                }
            }
            finally
            {
                _mutualLock.ReleaseMutex();
            }

            return ok;
        }

        /// <summary>
        /// Acquires the dialog lock and returns the owner window. The lock is held until EndModal is called.
        /// </summary>
        /// <param name="ownerWindow">Contains the IntPtr of the owner window.</param>
        public void BeginModal(out IntPtr ownerWindow)
        {
            // Unlike the dialog methods, the lock stays held after return; every call must be
            // matched by EndModal on the same thread, or later dialogs wait forever.
            _mutualLock.WaitOne();
            ownerWindow = _ownerWindow;
        }

        /// <summary>
        /// Releases the dialog lock acquired by BeginModal.
        /// </summary>
        public void EndModal()
        {
            // Mutex ownership is per thread, so calling this from a thread that did not call
            // BeginModal throws.
            _mutualLock.ReleaseMutex();
        }

        /// <summary>
        /// Returns the active dialog in the app, if any. This enables new dialogs to be displayed in parent-child relationships.
        /// </summary>
        /// <returns>The dialog that should used as the owner for running dialogs.</returns>
        private static Window GetModalDialogOwner()
        {
            return WindowExtensions.GetActiveWindow();
        }

        /// <summary>
        /// Asserts that we should not be showing messages right now.
        /// </summary>
        /// <param name="details">The details to include in the exception.</param>
        private static void ThrowShowInAssertException(string details)
        {
            StackTrace stackTrace = new StackTrace();
            // The message names DetailsDisplayDialog for every dialog kind, so the details text is
            // what tells them apart.
            throw new InvalidOperationException("VINativeDialogHelper.DetailsDisplayDialog() called in Assert mode: "
                + details
                + "'. Stack trace:\n"
                + stackTrace.ToString());
        }
    }
}
