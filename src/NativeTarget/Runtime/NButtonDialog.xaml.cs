/*
 * A message window with one, two or three buttons whose titles, visibility and default or cancel
 * roles are exposed as properties for its bindings. Each public constructor chains to a private
 * one that sets the message, title, three-button flag and initial ClickedButton, then fills in the
 * button properties. Button handlers and keyboard shortcuts record the pressed button in
 * ClickedButton and close the window, so callers read ClickedButton after it closes. In the
 * three-button form, No and Cancel values are exchanged consistently between the handlers and the
 * default choice. When the template is applied, the title is set to trim with an ellipsis and its
 * maximum width is bound to the window width.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;

using NationalInstruments.Controls;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.NativeTarget.Runtime
{
    [TemplatePart(Name = "PART_titleText", Type = typeof(TextBlock))]
    [TemplatePart(Name = "Part_CloseButton", Type = typeof(Button))]
    internal partial class NButtonDialog : BaseWindow, IRuntimeWindow
    {
        public string DialogTitle
        {
            get
            {
                return Title;
            }
            set
            {
                Title = value;
            }
        }

        public string MessageText { get; private set; }
        public TextAlignment MessageTextAlignment { get; private set; }

        #region OK
        public string OkButtonTitle { get; private set; }
        public Visibility OkButtonVisible { get; private set; }
        /// <summary>
        /// Set by each public constructor after the chained one returns; the IsDefault properties
        /// compare against it.
        /// </summary>
        readonly NativeDialogButton _defaultButton;

        public bool OkButtonIsDefault { get { return _defaultButton == NativeDialogButton.Ok; } }
        public bool OkButtonIsCancel { get { return _cancelButton == NativeDialogButton.Ok; } }
        #endregion

        #region Cancel
        public string CancelButtonTitle { get; private set; }
        public Visibility CancelButtonVisible { get; private set; }
        public bool CancelButtonIsDefault { get { return _defaultButton == NativeDialogButton.Cancel; } }
        public bool CancelButtonIsCancel { get { return _cancelButton == NativeDialogButton.Cancel; } }
        #endregion

        #region No
        public string NoButtonTitle { get; private set; }
        public Visibility NoButtonVisible { get; private set; }
        public bool NoButtonIsDefault { get { return _defaultButton == NativeDialogButton.No; } }
        public bool NoButtonIsCancel { get { return _cancelButton == NativeDialogButton.No; } }
        #endregion

        /// <summary>
        /// Fixed by the chained constructor call: Ok for the one-button form and Cancel for the
        /// others. The IsCancel properties read it.
        /// </summary>
        readonly NativeDialogButton _cancelButton;
        /// <summary>
        /// Selects the exchanged No and Cancel reporting in OnNo and OnCancel.
        /// </summary>
        readonly bool _threeButtonDialog;

        private NButtonDialog(string messageText, string dialogTitle, bool threeButtonDialog, NativeDialogButton cancelButton)
        {
            InitializeComponent();
            MessageText = messageText;
            MessageTextAlignment = TextAlignment.Left;
            DialogTitle = dialogTitle;
            _threeButtonDialog = threeButtonDialog;
            _cancelButton = cancelButton;
            // Starts as the cancel button's value, so a close that no handler or
            // OnCloseButtonClick records reports that button.
            ClickedButton = cancelButton;
            // Bindings resolve against this window's own properties, which are set only in the
            // constructors, apart from ClickedButton.
            DataContext = this;

            //target is not expected to run as a console app which is what led to this initialization occurring from this function.
            //However, if it is a console app then there should be no MainWindow anyway so there should be no behavior differences
            //from setting this property.
            if (Application.Current.MainWindow != this)
            {
                // The check keeps the window from being made its own owner when it is itself the
                // main window.
                Owner = Application.Current.MainWindow;
            }
        }

        /// <summary>
        /// Single-button form: Ok is both the default and the cancel button, so ClickedButton
        /// starts as Ok.
        /// </summary>
        public NButtonDialog(string messageText, string okButtonTitle, string dialogTitle) :
            this(messageText, dialogTitle, false, NativeDialogButton.Ok)
        {
            OkButtonTitle = okButtonTitle;
            OkButtonVisible = Visibility.Visible;
            CancelButtonVisible = Visibility.Collapsed;
            NoButtonVisible = Visibility.Collapsed;
            _defaultButton = NativeDialogButton.Ok;
        }

        /// <summary>
        /// Two-button form: Cancel is the cancel button, the caller picks the default, and No stays
        /// hidden.
        /// </summary>
        public NButtonDialog(string messageText, string okButtonTitle, string cancelButtonTitle, NativeDialogButton defaultButton,
                             string dialogTitle) :
            this(messageText, dialogTitle, false, NativeDialogButton.Cancel)
        {
            OkButtonTitle = okButtonTitle;
            OkButtonVisible = Visibility.Visible;
            CancelButtonTitle = cancelButtonTitle;
            CancelButtonVisible = Visibility.Visible;
            NoButtonVisible = Visibility.Collapsed;
            _defaultButton = defaultButton;
        }

        /// <summary>
        /// Shortcut keys are upper-cased and parsed as WPF Key names, so "y" becomes Key.Y; text
        /// that does not parse adds no binding and raises no error. Only the Shift and Control
        /// modifiers are supported.
        /// </summary>
        private void AddKeyBindingFromShortcut(NativeDialogKeyboardShortcut buttonShortcut, RelayCommand command)
        {
            Key key;
            if (Enum.TryParse<Key>(buttonShortcut.Key.ToUpper(CultureInfo.InvariantCulture), out key))
            {
                ModifierKeys modifierKeys = ModifierKeys.None;
                if (buttonShortcut.WithShift)
                {
                    modifierKeys = modifierKeys | ModifierKeys.Shift;
                }

                if (buttonShortcut.WithControl)
                {
                    modifierKeys = modifierKeys | ModifierKeys.Control;
                }

                InputBindings.Add(new KeyBinding() { Command = command, Key = key, Modifiers = modifierKeys });
            }
        }

        // for yes/no/cancel dialogs
        public NButtonDialog(string messageText, string yesButtonTitle, string noButtonTitle, string cancelButtonTitle,
                             NativeDialogButton defaultButton, string dialogTitle, DialogTextAlignment textAlignment,
                             NativeDialogThreeButtonDialogShortcutsCollection shortcuts, bool allowClose) :
            this(messageText, dialogTitle, true, NativeDialogButton.Cancel)
        {
            // Shortcuts one, two and three run the Yes, No and Cancel handlers, so they share the
            // handlers' No and Cancel exchange.
            AddKeyBindingFromShortcut(shortcuts.ButtonOneShortcut, new RelayCommand(DoYesCommand));
            AddKeyBindingFromShortcut(shortcuts.ButtonTwoShortcut, new RelayCommand(DoNoCommand));
            AddKeyBindingFromShortcut(shortcuts.ButtonThreeShortcut, new RelayCommand(DoCancelCommand));

            // Only this form sets ShowCloseButton; the others leave the base window's value.
            ShowCloseButton = allowClose;

            // Alignment values outside these three keep the Left set by the chained constructor.
            switch (textAlignment)
            {
                case DialogTextAlignment.Left:
                    {
                        MessageTextAlignment = TextAlignment.Left;
                    }
                    break;
                case DialogTextAlignment.Center:
                    {
                        MessageTextAlignment = TextAlignment.Center;
                    }
                    break;
                case DialogTextAlignment.Right:
                    {
                        MessageTextAlignment = TextAlignment.Right;
                    }
                    break;
            }

            OkButtonTitle = yesButtonTitle;
            OkButtonVisible = Visibility.Visible;
            CancelButtonTitle = cancelButtonTitle;
            CancelButtonVisible = Visibility.Visible;
            NoButtonTitle= noButtonTitle;
            NoButtonVisible = Visibility.Visible;
            // The requested default is mapped with the same No and Cancel exchange used in OnNo
            // and OnCancel: asking for Cancel makes NoButtonIsDefault true, and asking for No
            // makes CancelButtonIsDefault true. Any other value leaves _defaultButton at its
            // default.
            switch (defaultButton)
            {
                case NativeDialogButton.Ok:
                    _defaultButton = NativeDialogButton.Ok;
                    break;
                case NativeDialogButton.Cancel:
                    _defaultButton = NativeDialogButton.No;
                    break;
                case NativeDialogButton.No:
                    _defaultButton = NativeDialogButton.Cancel;
                    break;
            }
        }

        public NativeDialogButton ClickedButton { get; private set; }

        protected override void OnCloseButtonClick()
        {
            // Only records the choice; this override does not call Close itself.
            ClickedButton = NativeDialogButton.CloseButton;
        }

        /// <summary>
        /// These adapters let a RelayCommand's one-argument callback reach the click handlers,
        /// passing null event arguments that the handlers ignore.
        /// </summary>
        private void DoYesCommand(object sender)
        {
            OnYes(sender, null);
        }

        private void DoNoCommand(object sender)
        {
            OnNo(sender, null);
        }

        private void DoCancelCommand(object sender)
        {
            OnCancel(sender, null);
        }

        private void OnYes(object sender, RoutedEventArgs e)
        {
            ClickedButton = NativeDialogButton.Ok;
            Close();
        }

        private void OnNo(object sender, RoutedEventArgs e)
        {
            // In the three-button form this handler reports Cancel while OnCancel reports No,
            // matching the exchanged default mapping.
            if (_threeButtonDialog)
            {
                ClickedButton = NativeDialogButton.Cancel;
            }
            else
            {
                ClickedButton = NativeDialogButton.No;
            }
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            if (_threeButtonDialog)
            {
                ClickedButton = NativeDialogButton.No;
            }
            else
            {
                ClickedButton = NativeDialogButton.Cancel;
            }
            Close();
        }

        private void PlatformOnApplyTemplate()
        {
            // Part names must match exactly, including the different casing of Part_CloseButton. A
            // missing title part skips everything, and a missing close part skips only the width
            // binding.
            TextBlock titleText = (TextBlock)GetTemplateChild("PART_titleText");
            Button closeButton = (Button)GetTemplateChild("Part_CloseButton");
            if (titleText != null)
            {
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;
                titleText.TextWrapping = TextWrapping.NoWrap;
                if (closeButton != null)
                {
                    Binding maxWidthBinding;
                    // The SubtractionConverter parameter is twice the title's left margin when no
                    // close button is shown (20 for a margin of 10); otherwise it is the close
                    // button's width plus one left margin.
                    if (!ShowCloseButton)
                    {
                        maxWidthBinding =
                            new Binding("Width")
                            {
                                ElementName = "NButtonDialogWindow",
                                Converter = new SubtractionConverter(),
                                ConverterParameter = titleText.Margin.Left * 2
                            };
                    }
                    else
                    {
                        maxWidthBinding = new Binding("Width")
                        {
                            ElementName = "NButtonDialogWindow",
                            Converter = new SubtractionConverter(),
                            ConverterParameter = closeButton.Width + titleText.Margin.Left
                        };
                    }
                    BindingOperations.SetBinding(titleText, MaxWidthProperty, maxWidthBinding);
                }
            }
        }

        public override void OnApplyTemplate()
        {
            // Runs on every template application, so the trimming and width binding are set again
            // each time.
            base.OnApplyTemplate();
            PlatformOnApplyTemplate();
        }

        /// <summary>
        /// Always true for this window, as IRuntimeWindow requires it to report.
        /// </summary>
        public bool IsRuntimeWindow => true;
    }
}
