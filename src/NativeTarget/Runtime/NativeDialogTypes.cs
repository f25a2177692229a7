namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Buttons of the dialogs the native runtime asks for; the values are the native codes, passed
    /// both ways as int.
    /// </summary>
    public enum NativeDialogButton
    {
        /// <summary>The first (OK / Yes) button.</summary>
        Ok = 0,

        /// <summary>The Cancel button.</summary>
        Cancel = 1,

        /// <summary>The No button.</summary>
        No = 2,

        /// <summary>The window's close button.</summary>
        CloseButton = 3
    }

    /// <summary>
    /// Text justification codes of the native three-button dialog.
    /// </summary>
    public enum NativeDialogJustification
    {
        /// <summary>Left aligned.</summary>
        Left = 0,

        /// <summary>Centered.</summary>
        Center = 1,

        /// <summary>Right aligned.</summary>
        Right = 2
    }

    /// <summary>
    /// Alignment of a dialog's message text.
    /// </summary>
    public enum DialogTextAlignment
    {
        /// <summary>Left aligned.</summary>
        Left,

        /// <summary>Centered.</summary>
        Center,

        /// <summary>Right aligned.</summary>
        Right
    }

    /// <summary>
    /// A keyboard shortcut for one button of a three-button dialog.
    /// </summary>
    public class NativeDialogKeyboardShortcut
    {
        /// <summary>Whether the Ctrl key is part of the shortcut.</summary>
        public bool WithControl { get; set; }

        /// <summary>Whether the Shift key is part of the shortcut.</summary>
        public bool WithShift { get; set; }

        /// <summary>The action key, a letter; null or empty for none.</summary>
        public string Key { get; set; }
    }

    /// <summary>
    /// The keyboard shortcuts of the three buttons of a three-button dialog.
    /// </summary>
    public class NativeDialogThreeButtonDialogShortcutsCollection
    {
        /// <summary>Shortcut of the first button.</summary>
        public NativeDialogKeyboardShortcut ButtonOneShortcut { get; set; } = new NativeDialogKeyboardShortcut();

        /// <summary>Shortcut of the second button.</summary>
        public NativeDialogKeyboardShortcut ButtonTwoShortcut { get; set; } = new NativeDialogKeyboardShortcut();

        /// <summary>Shortcut of the third button.</summary>
        public NativeDialogKeyboardShortcut ButtonThreeShortcut { get; set; } = new NativeDialogKeyboardShortcut();
    }
}
