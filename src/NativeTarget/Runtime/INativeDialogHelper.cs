using System;

namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Shows the dialogs the native runtime asks for.
    /// </summary>
    public interface INativeDialogHelper
    {
        /// <summary>Shows a message with one button.</summary>
        void OneButtonAlert(string message, string okButtonTitle, string dialogTitle);

        /// <summary>Shows a message with two buttons and returns the one chosen.</summary>
        NativeDialogButton TwoButtonAlert(string message, string okButtonTitle, string cancelTitle, NativeDialogButton defaultButton, string dialogTitle);

        /// <summary>Shows a message with three buttons and returns the one chosen.</summary>
        NativeDialogButton ThreeButtonAlert(string message, string oneTitle, string twoTitle, string threeTitle, NativeDialogButton defaultButton, string dialogTitle,
            DialogTextAlignment justification, NativeDialogThreeButtonDialogShortcutsCollection shortcutsCollection, bool allowClose);

        /// <summary>Shows error or warning details; returns whether the right button was chosen.</summary>
        bool DetailsDisplayDialog(string source, string details, int[] boldStart, int[] boldLengths, string rightButtonTitle, string leftButtonTitle, bool warning);

        /// <summary>A modal dialog begins; gives the window that owns it.</summary>
        void BeginModal(out IntPtr ownerWindow);

        /// <summary>The modal dialog ended.</summary>
        void EndModal();
    }
}
