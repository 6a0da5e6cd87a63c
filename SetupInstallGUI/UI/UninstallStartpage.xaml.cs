/*
 * Start page for uninstalling: Enter or the uninstall button starts it, and Escape or the cancel
 * button closes the window. Starting sets up a timestamped log file, routes entries from the
 * default logger and the user display logger into a shared LogCollector, logs the command-line
 * arguments and then navigates to a ProgressPage that receives the collector.
 */
using NLog;
using SetupInstallGUI.LogCollection;
using SetupInstallVSTO;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SetupInstallCommon;
using ZalriTro;

namespace SetupInstallGUI.UI
{
    public partial class UninstallStartpage : Page, IRefreshablePage
    {
        private const string LOGGER_TARGETNAME_LOGCOLLECTOR = "LogCollector";
        /// <summary>
        /// Handed to the progress page, so entries logged after navigation still land in the same
        /// lists.
        /// </summary>
        private readonly LogCollector _logCollector = new LogCollector();

        public UninstallStartpage()
        {
            InitializeComponent();
            Util.SetAppLanguageFromSystem();
            KeyUp += OnKeyUp;

            // to prevent lose focus by modal dialog.
            Focusable = true;
            // Clearing the focus visual stops the page from drawing a focus rectangle once it
            // takes focus for its key handling.
            FocusVisualStyle = null;
            Loaded += (s, e) => Focus();
        }

        /// <summary>
        /// Key events reach the page only while it or a child has keyboard focus, which is why the
        /// constructor makes it focusable and focuses it on load.
        /// </summary>
        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                UninstallButton_Click(sender, e);
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelButton_Click(sender, e);
            }
        }

        private void AddLog(Logging.CustomTarget target,NLog.LogEventInfo logInfo)
        {
            _logCollector.Logs.Add(logInfo);
        }

        private void AddDisplayLog(Logging.CustomTarget target, NLog.LogEventInfo logInfo)
        {
            _logCollector.DisplayLogs.Add(logInfo);
        }


        private void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            // The file name is the start time in yyyyMMdd_HHmmss form, inside the local log
            // directory resolved from the installer location.
            var logFilePath = $@"{Util.GetLocalInstallerLogDirectory(Utility.GetInstallerLocation(), true)}/installer_{DateTime.Now:yyyyMMdd_HHmmss}.log";
            Logging.EnableLogfileOutput("InstallerDefaultLogger", logFilePath);
            Logging.EnableCustomCallback("InstallerDefaultLogger", LOGGER_TARGETNAME_LOGCOLLECTOR, AddLog);
            var logger = LogManager.GetLogger("InstallerDefaultLogger");

            // Messages on the display logger go to DisplayLogs, while the default logger feeds
            // Logs; the progress page gets both through the shared collector.
            Logging.EnableCustomCallback("UserDisplayLogger", LOGGER_TARGETNAME_LOGCOLLECTOR, AddDisplayLog);
            LogManager.GetLogger("UserDisplayLogger");

            logger.Info("Uninstall CommandLineArguments: " + Util.FormatCommandLineArgumentsSafe(CommandLineArguments.Arguments));

            // Move to uninstallation page
            var progressPage = new ProgressPage("","", _logCollector,false, false);
            NavigationService.Navigate(progressPage);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// An explicit interface implementation, so it is reachable only through an
        /// IRefreshablePage reference.
        /// </summary>
        void IRefreshablePage.RefreshTranslatedText()
        {
            UninstallButton.Content = ZalriTro.Localization.UninstallStartPage_Start;
            CancelButton.Content = ZalriTro.Localization.StartPage_Cancel;
            StartMessage.Text = ZalriTro.Localization.UninstallStartPage_Title;
        }
    }
}
