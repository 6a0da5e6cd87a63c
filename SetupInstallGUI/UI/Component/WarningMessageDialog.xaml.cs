/*
 * Shows a modal warning with a window title, heading, message and up to three buttons, and reports
 * which one closed it. Each button handler records its choice in a flag and closes the window; the
 * static ShowDialog builds the dialog on the given dispatcher, blocks until it closes and turns
 * the flags into a WarningDialogResult.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace SetupInstallGUI.UI.Component
{
    public partial class WarningMessageDialog : Window
    {
        public bool ContinueButtonClicked { get; set; } = false;
        public bool ThirdButtonClicked { get; set; } = false;

        /// <summary>
        /// The first button's label is replaced only when one is given; the second and third
        /// buttons are made visible only when their labels are passed.
        /// </summary>
        public WarningMessageDialog(string windowTitle, string title, string txt
            , string? firstButtonLabel = null
            , string? secondButtonLabel = null
            , string? thirdButtonLabel = null
            )
        {
            InitializeComponent();
            TitleBlock.Text = title;
            MessageBlock.Text = txt;
            Title = windowTitle;
            if (firstButtonLabel != null) CloseButton.Content = firstButtonLabel;
            if (secondButtonLabel != null)
            {
                SecondButton.Visibility = Visibility.Visible;
                SecondButton.Content = secondButtonLabel;
            }
            if (thirdButtonLabel != null)
            {
                ThirdButton.Visibility = Visibility.Visible;
                ThirdButton.Content = thirdButtonLabel;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ContinueButtonClicked = true;
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Sets no flag, so it yields Cancel, the same as closing the window by any other means.
        /// </summary>
        private void SecondButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        private void ThirdButton_Click(object sender, RoutedEventArgs e)
        {
            ThirdButtonClicked = true;
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Unlike the constructor, the parameters put owner before thirdButtonLabel.
        /// </summary>
        public static WarningDialogResult ShowDialog(string windowTitle, string title, string msg, Dispatcher dispatcher
            , string? firstButtonLabel = null
            , string? secondButtonLabel = null
            , Window? owner = null
            , string? thirdButtonLabel = null
            )
        {
            return dispatcher.Invoke(new Func<WarningDialogResult>(() =>
            {
                var d = new WarningMessageDialog(windowTitle, title, msg, firstButtonLabel, secondButtonLabel, thirdButtonLabel);
                if (owner != null)
                {
                    d.Owner = owner;
                    d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                d.ShowDialog();
                // The third-button flag is checked first; with neither flag set, for example when
                // the window is closed without a button, the result is Cancel.
                if (d.ThirdButtonClicked) return WarningDialogResult.ThirdButton;
                return d.ContinueButtonClicked ? WarningDialogResult.OK : WarningDialogResult.Cancel;
            }));
        }
    }
}
