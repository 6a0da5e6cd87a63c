/*
 * Shows a modal information message with a chosen icon and button label, and can run a background
 * task while it is open. On load the task starts on the thread pool and receives a DialogUIUpdater
 * whose callbacks marshal icon and text changes onto the dialog's dispatcher. When the task ends,
 * successfully or not, the dialog closes itself; if the user closes it first, the task is told
 * through its DialogIsCancelled flag.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace SetupInstallGUI.UI.Component
{
    public partial class InformationDialog : Window
    {
        public IBackgroundTaskOfInformationDialog? BackgroundTask { get; internal set; } = null;

        /// <summary>
        /// Set by the worker when the task has ended and read by the Closed handler to tell a
        /// normal close from a user cancel.
        /// </summary>
        private bool _backgroundTaskFinished = false;

        public InformationDialog(string messageText, IBackgroundTaskOfInformationDialog? bgTask = null
            , PackIconKind icon = PackIconKind.AlertCircleOutline
            , string? buttonLabel = null
            , Window? owner = null
            , bool isResizable = false
            )
        {
            InitializeComponent();

            ResizeMode = isResizable ? ResizeMode.CanResize : ResizeMode.NoResize;

            Title = ZalriTro.Localization.MainWindow_WindowTitle;
            MessageBlock.Text = messageText;
            MessageIcon.Kind = icon;
            BackgroundTask = bgTask;

            this.Closed += new EventHandler(InformationDialog_Closed);

            CancelButton.Content = buttonLabel ?? ZalriTro.Localization.StartPage_Cancel;

            this.Loaded += InformationDialog_Loaded;

            if (owner != null)
            {
                this.Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        /// <summary>
        /// Cancelling is cooperative: the flag is only set here, and the task keeps running until
        /// it checks DialogIsCancelled.
        /// </summary>
        private void InformationDialog_Closed(object? sender, EventArgs e)
        {
            if (BackgroundTask != null && !_backgroundTaskFinished)
            {
                BackgroundTask.DialogIsCancelled = true;
                return;
            }
        }

        private void InformationDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a task the dialog stays open until its button closes it.
            if (BackgroundTask == null)
            {
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    await BackgroundTask?.PerformBackgroundTask(new DialogUIUpdater()
                    {
                        UpdateIcon = (PackIconKind icon, Color? color) =>
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                // The color is optional: null keeps the current foreground and
                                // changes only the icon kind.
                                MessageIcon!.Kind = icon;
                                if (color.HasValue) MessageIcon.Foreground = new SolidColorBrush(color.Value);
                            });
                        },
                        UpdateMessage = (string text) =>
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                MessageBlock.Text = text;
                            });
                        },
                    })!;
                }
                catch (Exception ex)
                {
                    // A failed task is logged, and the dialog closes as for a finished one.
                    NLog.LogManager.GetLogger("InstallerDefaultLogger").Error(ex, "The background task of the information dialog failed.");
                }
                // Set before the close request so InformationDialog_Closed sees a finished task
                // and does not flag it as cancelled.
                _backgroundTaskFinished = true;

                this.Dispatcher.Invoke(() =>
                {
                    Window.GetWindow(this).Close();
                });
            });
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }
    }
}
