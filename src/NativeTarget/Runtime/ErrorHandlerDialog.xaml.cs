using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using NationalInstruments.Core;


namespace NationalInstruments.NativeTarget.Runtime
{
    /// <summary>
    /// Dialog that shows an error source and its details, with optional bolded text.
    /// </summary>
    partial class ErrorHandlerDialog
    {
        /// <summary>
        /// Window which automatically closes when the escape key is pressed.
        /// Command fires whenever the user presses the Escape key.
        /// </summary>
        public RelayCommand CloseWindowCommand
        {
            get
            {
                // A new command is built on each read, and the Escape key binding uses it to close
                // the window.
                return new RelayCommand(delegate (object o)
                {
                    Close();
                });
            }
        }


        /// <summary>
        /// Constructor to initialize the error window.
        /// Allows creation of an owner window and creation of a custom Error Window.
        /// </summary>
        /// <param name="source"> The name of the error source.</param>
        /// <param name="details">The details about the error.</param>
        /// <param name="boldStart">An array of locations the bolding begins at.</param>
        /// <param name="boldLengths">The length of the bold text strings.</param>
        /// <param name="button1Title">Title for button 1.</param>
        /// <param name="button2Title">Title for button 2.</param>
        /// <param name="warning">Warning symbol instead of red exclamation.</param>
        /// <param name="owner">The owner of this window.</param>
        public ErrorHandlerDialog(string source, string details, int[] boldStart, int[] boldLengths, string button1Title, string button2Title, bool warning = false, Window owner = null)
        {
            // Set up Dialog
            InitializeComponent();
            // Add key bindings so that the window closes when the escape key is pressed.
            InputBindings.Add(new KeyBinding(CloseWindowCommand, Key.Escape, ModifierKeys.None));

            // Change Button Displays
            if (button1Title == null)
            {
                // Only null hides a button. An empty title keeps the button visible with empty
                // content.
                _button1.Visibility = Visibility.Collapsed;
            }
            else
            {
                _button1.Content = button1Title;
            }
            if (button2Title == null)
            {
                _button2.Visibility = Visibility.Collapsed;
            }
            else
            {
                _button2.Content = button2Title;
            }
            
            // Fill in Data for the Expander and Detail Sections.
            _source.Text = source;

            if (warning)
            {
                // Only the warning case swaps the glyph image.
                _glyph.Source = ResourceHelpers.LoadBitmapImage(typeof(ResourceHelpers), "Resources/Images/Warning_32x32.png");
            }

            // Need to apply filters to details before adding to SourceBox
            _details.Document.Blocks.Clear();
            _details.Document.Blocks.Add(ApplyBold(boldLengths, boldStart, details));

            // Set Parent Window
            if(owner != null)
            {
                this.Owner = owner;
            }
            else
            {
                // With no owner given, the main application window becomes the owner, and the
                // dialog centers over it (CenterOwner).
                this.Owner = Application.Current.MainWindow;
            }
        }

        /// <summary>
        /// Applies bold formatting to the given ranges of the details text, such as
        /// VI names in the call hierarchy.
        /// </summary>
        private static Paragraph ApplyBold(int[] boldLengths, int[] boldStarts, string details)
        {
            var boldLengthsLength = boldLengths != null ? boldLengths.Length : 0;
            var boldStartsLength = boldStarts != null ? boldStarts.Length : 0;

            // Starts and lengths are paired by index. If the counts differ, including a null array
            // paired with a non-empty one, the text is shown without bold.
            bool assertionFailed = !(boldLengthsLength == boldStartsLength);

            if (!assertionFailed)
            {
                int minStart = 0;
                // Verify the input bold lengths and starts make sense in the context of the details text provided.
                for (int i = 0; !assertionFailed && i < boldStartsLength; i++)
                {
                    // Ranges must be ascending and non-overlapping: each start must be at or past
                    // the previous end. For example, starts {0,5} with lengths {3,2} pass (ends 3
                    // and 7), but starts {0,2} with lengths {3,1} fail because 2 < 3.
                    assertionFailed = (boldStarts[i] < minStart);
                    minStart = boldStarts[i] + boldLengths[i];
                }
                // The last range must also end within the text. For a 7-character text, a range
                // ending at 8 fails.
                assertionFailed = assertionFailed || minStart > details.Length;
            }

            var result = new Paragraph();

            // Failed checks show the whole text unformatted rather than throwing from the
            // constructor.
            if (assertionFailed)
            {
                // Just add the details which won't have any bold information.
                result.Inlines.Add(details);
            }
            else
            {
                // Text between ranges is added plain before each bold run. For example, "abc def"
                // with start 4 and length 3 gives "abc " plain followed by "def" in bold.
                int boldFinalPos = 0;
                for(int currentIndex = 0; currentIndex < boldStartsLength; currentIndex++)
                {
                    // Check if there is valid details text remaining and add the rest if there is not.
                    if(boldStarts[currentIndex] > boldFinalPos)
                    {
                        // There is some details text to handle add it.
                        result.Inlines.Add(details.Substring(boldFinalPos, boldStarts[currentIndex] - boldFinalPos));
                    }

                    // Add bold information
                    result.Inlines.Add(new Bold(new Run(details.Substring(boldStarts[currentIndex], boldLengths[currentIndex]))));
                    // Adjust the final position.
                    boldFinalPos = boldStarts[currentIndex] + boldLengths[currentIndex];
                }
                // Adds any text that follows the last bold range.
                if (boldFinalPos < details.Length)
                {
                    result.Inlines.Add(details.Substring(boldFinalPos, details.Length - boldFinalPos));
                }
            }

            return result;
        }

        /// <summary>
        /// Event handler to set the dialog result to be true when button one is clicked.
        /// </summary>
        /// <param name="sender">Sender of the click event.</param>
        /// <param name="e">Event Argumnets.</param>
        private void Button1Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog shown with ShowDialog. The second button is
            // IsCancel, so it closes with a false result instead.
            DialogResult = true;
        }
    }
}
