using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using System;
using System.Windows;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// The NativeDialogHandler provides a level of indirection between the native VI and the NativeDialog library. It handles the management of handle references and whether or not the library should throw exceptions.
    /// </summary>
    public class NativeDialogHandler
    {
        /// <summary>
        /// Behaviors for run details display dialogs
        /// </summary>
        public const int OkDetailsDialogType = 1;
        /// <summary>
        /// Behaviors for run details display dialogs
        /// </summary>
        public const int ContinueDetailsDialogType = 2;

        /// <summary>
        /// Delegate used to handle exceptions. Exceptions are either swallowed or logged depending on what is passed to the constructor
        /// </summary>
        private readonly Action<Exception> _exceptionHandler;
        /// <summary>
        /// Used for forwarding calls to the native dialog library in the recompiler.
        /// </summary>
        private readonly INativeDialogHelper _nativeDialogHelper;

        /// <summary>
        /// Private constructor, use the factory methods to construct NativeDialogHandler.
        /// </summary>
        /// <param name="exceptionHandler">The exception handler.</param>
        private NativeDialogHandler(Action<Exception> exceptionHandler)
        {
            // The handler decides whether failures below are logged or rethrown; every public
            // method routes caught exceptions through it.
            _exceptionHandler = exceptionHandler;
            // The helper is resolved once per handler, so a helper registered later is not picked
            // up by an existing instance.
            _nativeDialogHelper = NativeDialogSupport.GetNativeDialogHelper();
        }

        /// <summary>
        /// Creates an instance of the NativeDialogHandler that, in case of exceptions, logs them.
        /// </summary>
        /// <returns>An instance of the Native Dialog Handler.</returns>
        public static NativeDialogHandler CreateWithLoggingExceptionBehavior()
        {
            return new NativeDialogHandler(e => NativeRuntimeExecutionLibrary.Instance.Log.ReportError(803321098u, e));
        }

        /// <summary>
        /// Creates an instance of the NativeDialogHandler that, in case of exceptions, rethrows the exception.
        /// </summary>
        /// <returns>An instance of the Native Dialog Handler.</returns>
        public static NativeDialogHandler CreateWithRethrowExceptionBehavior()
        {
            // Rethrowing from inside the catch filter's handler means "throw e" resets the stack
            // trace to this lambda rather than the original throw site.
            return new NativeDialogHandler(e => throw e);
        }

        /// <summary>
        /// Runs the one button dialog.
        /// </summary>
        /// <param name="message">The message in the dialog window.</param>
        /// <param name="okButtonTitle">The title of the ok button.</param>
        /// <param name="dialogTitle">The title of the dialog window.</param>
        public void OnRunOneButtonDialog(string message, string okButtonTitle, string dialogTitle)
        {
            try
            {
                _nativeDialogHelper.OneButtonAlert(message, okButtonTitle, dialogTitle);
            }
            catch (Exception e) when (ExceptionHelper.ShouldExceptionBeCaught(e))
            {
                // With the logging behavior the call simply returns after the error is reported;
                // nothing is shown to the user.
                _exceptionHandler(e);
            }
        }

        /// <summary>
        /// Runs the two button dialog.
        /// </summary>
        /// <param name="message">The message in the dialog window.</param>
        /// <param name="okButtonTitle">The title of the ok button.</param>
        /// <param name="cancelTitle">The title of the cancel button.</param>
        /// <param name="defaultButton">The button that will receive focus by default in the dialog window.</param>
        /// <param name="dialogTitle">The title of the dialog window.</param>
        /// <returns>Result indicating the button that was pressed to close the dialog window.</returns>
        public int OnRunTwoButtonDialog(string message, string okButtonTitle, string cancelTitle, int defaultButton, string dialogTitle)
        {
            try
            {
                // The int is cast straight to NativeDialogButton without range checking, so
                // callers must pass a value the dialog understands.
                return (int)_nativeDialogHelper.TwoButtonAlert(message, okButtonTitle, cancelTitle, (NativeDialogButton)defaultButton, dialogTitle);
            }
            catch (Exception e) when (ExceptionHelper.ShouldExceptionBeCaught(e))
            {
                _exceptionHandler(e);
            }

            // Reached only when the logging behavior swallowed an exception; the caller sees the
            // default button as if it had been pressed.
            return defaultButton;
        }

        /// <summary>
        /// Runs the three button dialog.
        /// </summary>
        /// <param name="message">The message in the dialog window.</param>
        /// <param name="oneTitle">The title of the first button.</param>
        /// <param name="twoTitle">The title of the second button.</param>
        /// <param name="threeTitle">The title of the third button.</param>
        /// <param name="defaultButton">The button that will receive focus by default in the dialog window.</param>
        /// <param name="dialogTitle">The title of the dialog box.</param>
        /// <param name="justification">The justification of the text of the message.</param>
        /// <param name="shortcutInfo">Allows for the setting of shortcut keys for the three button dialog.</param>
        /// <param name="allowClose">If true, allows the user to close the dialog using the window X button, ESC or ALT-F4.</param>
        /// <returns>Result indicating the button that was pressed to close the dialog.</returns>
        public int OnRunThreeButtonDialog(string message, string oneTitle, string twoTitle, string threeTitle, int defaultButton, string dialogTitle, int justification, NativeDialogThreeButtonDialogShortcutsCollection shortcutInfo, int allowClose)
        {
            try
            {
                DialogTextAlignment justificationIn;
                // Any justification value outside Left, Right and Center, for example 7, falls
                // back to left alignment rather than failing.
                switch (justification)
                {
                    case (int)NativeDialogJustification.Left:
                        justificationIn = DialogTextAlignment.Left;
                        break;
                    case (int)NativeDialogJustification.Right:
                        justificationIn = DialogTextAlignment.Right;
                        break;
                    case (int)NativeDialogJustification.Center:
                        justificationIn = DialogTextAlignment.Center;
                        break;
                    default:
                        justificationIn = DialogTextAlignment.Left;
                        break;
                }

                return (int)_nativeDialogHelper.ThreeButtonAlert(message, oneTitle, twoTitle, threeTitle, (NativeDialogButton)defaultButton,
                    dialogTitle, justificationIn, shortcutInfo, allowClose != 0);
            }
            catch (Exception e) when (ExceptionHelper.ShouldExceptionBeCaught(e))
            {
                _exceptionHandler(e);
            }

            // Reached only after a logged failure; the default button stands in for a user choice.
            return defaultButton;
        }

        /// <summary>
        /// Runs the details display dialog.
        /// </summary>
        /// <param name="boldLengths">Contains lengths of text to bold within the details.</param>
        /// <param name="boldStart">Contains start positions of text to bold within the details.</param>
        /// <param name="boldCount">Number of bolded runs within the details.</param>
        /// <param name="source">The source of the details.</param>
        /// <param name="details">The details.</param>
        /// <param name="typeOfDialog">The type of dialog.</param>
        /// <param name="errorOrWarning">Indicates this is an error or warning.</param>
        /// <param name="continueTitle">The title of the continue button.</param>
        /// <param name="stopTitle">The title of the stop button.</param>
        /// <param name="okTitle">The title of the ok button.</param>
        /// <param name="stopEventPropagated">If the dialog has been closed with the stop button, this will be true after the dialog terminates, otherwise it will be false</param>
        public void OnRunDetailsDisplayDialog(
            int[] boldLengths,
            int[] boldStart,
            int boldCount,
            string source,
            string details,
            int typeOfDialog,
            int errorOrWarning,
            string continueTitle,
            string stopTitle,
            string okTitle,
            out int stopEventPropagated)
        {
            try
            {
                string rightButtonTitle;
                string leftButtonTitle = null;

                // Only type 1 gets a single OK button; every other value, including unknown ones,
                // gets the Continue and Stop pair.
                if (typeOfDialog == OkDetailsDialogType)
                {
                    rightButtonTitle = okTitle;
                }
                else
                {
                    rightButtonTitle = continueTitle;
                    leftButtonTitle = stopTitle;
                }

                // The helper takes start positions before lengths, the reverse of this method's
                // parameter order.
                bool dialogResult = _nativeDialogHelper.DetailsDisplayDialog(source, details, boldStart, boldLengths, rightButtonTitle,
                    leftButtonTitle, errorOrWarning == 0);

                // A true result means the right button closed the dialog, so stop is reported only
                // on a false result.
                stopEventPropagated = dialogResult ? 0 : 1;
            }
            catch (Exception e) when (ExceptionHelper.ShouldExceptionBeCaught(e))
            {
                _exceptionHandler(e);
                // On a logged failure execution is told not to stop.
                stopEventPropagated = 0;
            }
        }

        /// <summary>
        /// Gets the dialog owner window.
        /// </summary>
        /// <param name="ownerWindow">Contains the pointer to the owner window.</param>
        public void OnBeginModalDialog(out IntPtr ownerWindow)
        {
            try
            {
                _nativeDialogHelper.BeginModal(out ownerWindow);
            }
            catch (Exception e) when (ExceptionHelper.ShouldExceptionBeCaught(e))
            {
                _exceptionHandler(e);
                // A zero owner handle is returned when the lock could not be taken or the call
                // failed.
                ownerWindow = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Initiates the end modal.
        /// </summary>
        public void OnEndModalDialog()
        {
            try
            {
                // Must pair with a successful OnBeginModalDialog on the same thread, because the
                // helper releases a Mutex that only its owning thread may release.
                _nativeDialogHelper.EndModal();
            }
            catch (Exception e) when (ExceptionHelper.ShouldExceptionBeCaught(e))
            {
                _exceptionHandler(e);
            }
        }
    }
}
