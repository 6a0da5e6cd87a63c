/*
 * Shows a modal error message, either as plain text with an optional save-logs button that runs a
 * caller-supplied action, or as text around a clickable link. The static ShowDialog helpers run on
 * the given dispatcher, so they can be called from a worker thread, and they block that thread
 * until the user closes the dialog.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

namespace SetupInstallGUI.UI.Component
{
    public partial class ErrorMessageDialog : Window
    {
        private readonly Action? _onSaveLogsClick;

        /// <summary>
        /// The save-logs button is made visible only when onSaveLogsClick is given; its label then
        /// comes from saveLogsButtonLabel, which may still be null.
        /// </summary>
        public ErrorMessageDialog(string txt, string? saveLogsButtonLabel = null, Action? onSaveLogsClick = null)
        {
            InitializeComponent();

            MessageBlock.Text = txt;

            _onSaveLogsClick = onSaveLogsClick;
            if (onSaveLogsClick != null)
            {
                SaveLogsButton.Content = saveLogsButtonLabel;
                SaveLogsButton.Visibility = Visibility.Visible;
            }
        }

        public ErrorMessageDialog(string preLinkText, string linkText, string linkUrl, string postLinkText)
        {
            InitializeComponent();
            InitMessageBlockWithLink(preLinkText, linkText, linkUrl, postLinkText);
        }


        /// <summary>
        /// Replaces the message content with the leading text, the link and the trailing text, with
        /// a space on each side of the link. linkUrl must be an absolute URI, otherwise the Uri
        /// constructor throws.
        /// </summary>
        private void InitMessageBlockWithLink(string preLinkText, string linkText, string linkUrl, string postLinkText)
        {
            MessageBlock.Inlines.Clear();
            MessageBlock.Inlines.Add(new Run(preLinkText + " "));

            var hyperlink = new Hyperlink(new Run(linkText))
            {
                NavigateUri = new Uri(linkUrl)
            };

            // Opens the address through the shell so the system's default handler for its scheme
            // is used; marking the event handled stops further navigation handling.
            hyperlink.RequestNavigate += (s, e) =>
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
                e.Handled = true;
            };

            MessageBlock.Inlines.Add(hyperlink);
            MessageBlock.Inlines.Add(new Run(" " + postLinkText)); // 後続テキスト（任意）

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        private void SaveLogsButton_Click(object sender, RoutedEventArgs e)
        {
            _onSaveLogsClick?.Invoke();
        }

        public static void ShowDialog(string msg, Dispatcher dispatcher)
        {
            dispatcher.Invoke(new Action(() =>
            {
                var d = new ErrorMessageDialog(msg);
                d.ShowDialog();
            }));
        }

        public static void ShowDialog(string msg, Dispatcher dispatcher, string saveLogsButtonLabel, Action onSaveLogsClick)
        {
            dispatcher.Invoke(new Action(() =>
            {
                var d = new ErrorMessageDialog(msg, saveLogsButtonLabel, onSaveLogsClick);
                d.ShowDialog();
            }));
        }
    }
}
