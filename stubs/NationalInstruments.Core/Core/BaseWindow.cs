// Stand-in for the outside framework's base window of dialogs, and for finding the active window.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace NationalInstruments.Core
{
    /// <summary>
    /// A window whose close button (the title bar's, or a template part named "Part_CloseButton")
    /// can be disabled, and which is shown modally over an owner.
    /// </summary>
    public class BaseWindow : Window
    {
        /// <summary>Identifies <see cref="ShowCloseButton"/>.</summary>
        public static readonly DependencyProperty ShowCloseButtonProperty =
            DependencyProperty.Register(nameof(ShowCloseButton), typeof(bool), typeof(BaseWindow), new PropertyMetadata(true, OnShowCloseButtonChanged));

        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_CLOSE = 0xF060;
        private ButtonBase _closeButton;

        /// <summary>Whether the user may close the window with its close button (or Alt+F4). True by default.</summary>
        public bool ShowCloseButton
        {
            get => (bool)GetValue(ShowCloseButtonProperty);
            set => SetValue(ShowCloseButtonProperty, value);
        }

        /// <summary>Shows the window modally over the owner (when one is given) and returns its dialog result.</summary>
        public bool? ShowModal(Window owner)
        {
            if (owner != null && owner != this)
            {
                Owner = owner;
            }
            return ShowDialog();
        }

        /// <summary>Called when the user closes the window with its close button, before it closes.</summary>
        protected virtual void OnCloseButtonClick()
        {
        }

        /// <inheritdoc />
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_closeButton != null)
            {
                _closeButton.Click -= HandleCloseButtonClick;
            }
            _closeButton = GetTemplateChild("Part_CloseButton") as ButtonBase;
            if (_closeButton != null)
            {
                _closeButton.Click += HandleCloseButtonClick;
                UpdateCloseButton();
            }
        }

        /// <inheritdoc />
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(HandleWindowMessage);
        }

        private static void OnShowCloseButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((BaseWindow)d).UpdateCloseButton();

        private void UpdateCloseButton()
        {
            if (_closeButton != null)
            {
                _closeButton.Visibility = ShowCloseButton ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void HandleCloseButtonClick(object sender, RoutedEventArgs e)
        {
            if (ShowCloseButton)
            {
                OnCloseButtonClick();
                Close();
            }
        }

        private IntPtr HandleWindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (message == WM_SYSCOMMAND && (wParam.ToInt64() & 0xFFF0) == SC_CLOSE)
            {
                if (ShowCloseButton)
                {
                    OnCloseButtonClick();
                }
                else
                {
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }
    }

    /// <summary>Window helpers.</summary>
    public static class WindowExtensions
    {
        /// <summary>The application's active window (on the UI thread), or null.</summary>
        public static Window GetActiveWindow() =>
            Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
    }
}
