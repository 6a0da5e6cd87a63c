/*
 * Shows the last wizard page after an install or uninstall, with a success, canceled or failed
 * message built from the flags passed to the constructor. The constructor also records the outcome
 * through InstallationInfo. From this page the user can close the window, view the collected log
 * lines in a LogConsoleDialog, or save the installer log directory to a zip file. The same
 * LogCollector and CustomTarget passed in are handed on to the log dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Microsoft.Win32;

using NLog;

using SetupInstallCommon;
using static SetupInstallCommon.Logging;

using SetupInstallGUI.LogCollection;

using SetupInstallVSTO;

namespace SetupInstallGUI.UI;

public partial class FinishPage : Page
{
    private readonly bool _isInstall;
    private readonly bool _isSuccess;
    /// <summary>
    /// Replaced in the constructor by the collector passed in, so the dialog shows the same events
    /// the caller collected.
    /// </summary>
    private readonly LogCollector _logCollector = new LogCollector();
    private readonly CustomTarget _customTarget;

    /// <summary>
    /// A success result takes precedence over isCanceled; the error message is shown only
    /// when neither applies.
    /// </summary>
    public FinishPage(bool isInstall, bool installationSucceeded, LogCollector logCollector, CustomTarget customTarget, string errMsg = null, bool isCanceled = false)
    {
        this._isInstall = isInstall;
        this._isSuccess = installationSucceeded;
        this._logCollector = logCollector;
        this._customTarget = customTarget;

        this.InitializeComponent();

        // The branch order sets precedence. When neither success nor cancel applies, ErrorMessage
        // keeps its visibility and shows errMsg.
        if (this._isSuccess)
        {
            this.ResultLabel.Text = string.Format(ZalriTro.Localization.FinishPage_FinishMessage, this.GetTitle());
            this.ErrorMessage.Visibility = Visibility.Collapsed;
        }
        else if (isCanceled)
        {
            this.ResultLabel.Text = ZalriTro.Localization.FinishPage_InstallWasCanceled;
            this.ErrorMessage.Visibility = Visibility.Collapsed;
        }
        else
        {
            this.ResultLabel.Text = string.Format(ZalriTro.Localization.FinishPage_FinishMessage_Fail, this.GetTitle());
            this.ErrorMessage.Text = errMsg;
        }

        // Runs on every path, so a canceled run is recorded as a failure of the chosen action.
        InstallationInfo.UpdateExecutionResultInfo(this._isSuccess, this._isInstall);

        // Add KeyUp event handler for keyboard access
        this.KeyUp += this.OnKeyUp;
        // The page must be focusable to receive KeyUp. Clearing FocusVisualStyle hides the dashed
        // focus rectangle that focusing it would draw.
        this.Focusable = true;
        this.FocusVisualStyle = null;

        // Focus is taken on Loaded because the page cannot take keyboard focus before it is in the
        // visual tree.
        this.Loaded += (s, e) => this.Focus();
    }

    private void OnKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter and Escape both close the window, since this page has no other default action.
        // Setting Handled stops the key from bubbling further.
        if (e.Key == Key.Enter || e.Key == Key.Escape)
        {
            e.Handled = true;
            this.Button_Click_Close(sender, e);
        }
    }

    private string GetTitle()
    {
        if (!this._isInstall)
        {
            return ZalriTro.Localization.FinishPage_Uninstall;
        }

        return ZalriTro.Localization.FinishPage_Install;
    }

    private void Button_Click_ShowLogs(object sender, RoutedEventArgs e)
    {
        LogConsoleDialog logConsoleDialog = new LogConsoleDialog(this._isSuccess, this._customTarget, this._logCollector);
        logConsoleDialog.ShowDialog();
    }

    private void Button_Click_SaveLogs(object sender, RoutedEventArgs e)
    {
        // The action name goes into the default file name, e.g.
        // "DrasaTor_InstallerLogs_20240131_142530.zip".
        string actionName = this._isInstall ? "Installer" : "Uninstaller";

        var dialog = new SaveFileDialog
        {
            Filter = "Zip Files|*.zip",
            FileName = $"DrasaTor_{actionName}Logs_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
            InitialDirectory = Environment.CurrentDirectory,
        };
        // ShowDialog returns a nullable bool, and a null result is treated the same as Cancel.
        if (dialog.ShowDialog().GetValueOrDefault())
        {
            // Agent processes are stopped only after a failed install. If stopping them fails, the
            // error is logged and saving goes ahead.
            if (!this._isSuccess && this._isInstall)
            {
                try
                {
                    AgentInstaller.KillAllAgentProcess();
                }
                catch (Exception exception)
                {
                    var userDisplayLogger = LogManager.GetLogger("UserDisplayLogger");
                    userDisplayLogger.Error(exception, "Failed to kill all agent processes.");
                }
            }

            // Flushing and then shutting NLog down releases its file handles so the log directory
            // can be read. NLog writes nothing after this, so later log calls in this process are
            // lost.
            LogManager.Flush();
            LogManager.Shutdown(); // unlock directory

            var installerLogDirectory = Util.GetLocalInstallerLogDirectory(Utility.GetInstallerLocation(), true);

            // The log directory and the path the user chose in the dialog are passed to
            // DirectoryComposer.Compose.
            DirectoryComposer.Compose(installerLogDirectory, dialog.FileName);
        }
    }

    private void Button_Click_Close(object sender, RoutedEventArgs e)
    {
        // Closing the hosting window ends the wizard.
        Window parentWindow = Window.GetWindow(this);
        parentWindow.Close();
    }
}
