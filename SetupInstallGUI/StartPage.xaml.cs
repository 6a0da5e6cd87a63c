/*
 * Runs the installer's first page. It sets the UI language and logging, and asks for confirmation
 * when the user lacks the required privilege. It fills the proxy controls from the command line
 * and, on Start, moves to the product-key page. Start first stores the proxy choice in the static
 * HttpClientFactory settings, then makes sure Word is closed or skipped, then on a worker task
 * asks the web service, behind a modal progress dialog, whether an e-mail address is required. Log
 * events are copied into a LogCollector that is handed to the next page, so logging must be set up
 * before anything logs.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using SetupInstallCommon;
using static SetupInstallCommon.Logging;
using static SetupInstallCommon.Util;
using SetupInstallGUI.UI.Component;
using SetupInstallGUI.LogCollection;
using SetupInstallVSTO;
using System;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using NLog;

namespace SetupInstallGUI
{
    public partial class StartPage : Page, IRefreshablePage
    {
        /// <summary>
        /// Receives each event of the default and display loggers through AddLog and AddDisplayLog;
        /// the same instance is passed to the product-key page, so events logged here travel on
        /// with it.
        /// </summary>
        private readonly LogCollector _logCollector = new LogCollector();
        private const string LOGGER_TARGETNAME_LOGCOLLECTOR = "LogCollector";
        private NLog.Logger _logger;
        private NLog.Logger _displayLogger;
        /// <summary>
        /// Number of attempts IsEmailRequired makes against the web service before it rethrows the
        /// last error.
        /// </summary>
        private const int s_retryCountForCheckingEmailRequired = 3;
        public StartPage()
        {
            InitializeComponent();

            // The local installer hides the proxy options because it does not use the web
            // service.
            if (FixedConfig.IsLocalInstaller())
                ProxyOptionsPanel.Visibility = Visibility.Collapsed;

            // Runs before any localized text on the page is built below.
            Util.SetAppLanguageFromSystem();
            // _logger is null until SetupLogger assigns it, so this call must come before the
            // first log call on the next line.
            SetupLogger();
            _logger.Info("CommandLineArguments: " + Util.FormatCommandLineArgumentsSafe(CommandLineArguments.Arguments));

            // When the privilege check fails the user is asked whether to continue; declining
            // records an aborted exit status and shuts down, and the return keeps the rest of the
            // constructor from running.
            if (!PrivilegeChecker.DoesCurrentUserSatisfyPrivilege(Utility.GetInstallerLocation(), Utility.GetInstallerType(), Utility.GetChannel()))
            {
                _logger.Info($"Admin warning dialog is displayed. [{PrivilegeChecker.IsProcessElevatedLogText}]");
                if (!ShowAdminWarningDialog())
                {
                    ExitStatusLogger.SetExitStatus(SetupInstallCommon.Logging.ExitStatusLogger.ExitStatus.EXIT_ABORTED,
                        null, "User privilege level check failed", "", "");
                    Application.Current.Shutdown();
                    return;
                }
            }

            BuildStartMessage();

            // Command-line options pre-fill the proxy controls, so a proxy given on the command
            // line is used when the user just presses Start.
            var options = InstallerOptions.BuildFromArgs(CommandLineArguments.Arguments);
            UseProxyCheckBox.IsChecked = options.UseProxy;
            ProxyAddressTextBox.Text = options.ProxyAddress;
            ProxyAccountTextBox.Text = options.ProxyAccount;
            ProxyPasswordTextBox.Password = options.ProxyPassword;
            // ユーザーの設定状況から自動で表示させる
            (string.IsNullOrEmpty(options.ProxyAddress) ?  UseDefaultProxyRadioButton : ManualProxySettingRadioButton).IsChecked = true;

            KeyUp += OnKeyUp;
            Focusable = true; // キーイベントを受け取るために必要
            FocusVisualStyle = null;
            // Focus is taken only once the page is loaded; without it Enter and Escape would not
            // reach OnKeyUp.
            Loaded += (s, e) => Focus();
        }

        /// <summary>
        /// Builds the greeting: the trimmed law-firm text from resources formatted into the start
        /// message, a blank line, then the current Windows user name. RefreshTranslatedText calls
        /// it again, which is why the first line assigns Text instead of appending to what is
        /// there.
        /// </summary>
        private void BuildStartMessage()
        {
            string lawFirmName = Properties.Resources.LawFirm_txt.Trim();
            StartMessage.Text = string.Format(ZalriTro.Localization.StartMessage, lawFirmName);
            StartMessage.Text += "\n\n";
            StartMessage.Text += string.Format(ZalriTro.Localization.TargetUserName, Environment.UserName);
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            // Enter acts as Start only while Start is enabled, so it cannot start a second check.
            if (e.Key == Key.Enter && StartButton.IsEnabled)
            {
                e.Handled = true;
                InstallButton_Click(sender, e);
            }

            // Escape behaves like the Cancel button whether or not a check is running.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelButton_Click(sender, e);
            }
        }

        /// <summary>
        /// Sets the shared logging context, then routes the default logger to a file and to the
        /// collector, and the display logger to the collector only.
        /// </summary>
        private void SetupLogger()
        {
            Logging.SetupContext(Utils.GetCommitHash(), Utility.GetRootDomain(), Utility.GetChannel(), Utility.GetInstallerType().ToString(), Utility.GetInstallerLocation().ToString(), PrivilegeChecker.IsAdministrator() ? "Administrator" : "User", "");

            // The file name carries the yyyyMMdd date, so all runs on the same day share one file
            // name.
            var logFile = $"{Util.GetLocalInstallerLogDirectory(Utility.GetInstallerLocation(), true)}/installer_{DateTime.Now:yyyyMMdd}.log";
            Logging.EnableLogfileOutput("InstallerDefaultLogger", logFile);

            // Every event on the default logger is also kept in memory by _logCollector, which is
            // passed on to later pages.
            Logging.EnableCustomCallback("InstallerDefaultLogger", LOGGER_TARGETNAME_LOGCOLLECTOR, AddLog);
            Logging.ConfigureAwsLogger();
            _logger = NLog.LogManager.GetLogger("InstallerDefaultLogger");

            Logging.EnableCustomCallback("UserDisplayLogger", LOGGER_TARGETNAME_LOGCOLLECTOR, AddDisplayLog);
            _displayLogger = NLog.LogManager.GetLogger("UserDisplayLogger");
        }

        /// <summary>
        /// Each call appends one event; default-logger events go to Logs and display-logger events
        /// to DisplayLogs.
        /// </summary>
        private void AddLog(CustomTarget target, LogEventInfo logInfo)
        {
            _logCollector.Logs.Add(logInfo);
        }
        private void AddDisplayLog(CustomTarget target, LogEventInfo logInfo)
        {
            _logCollector.DisplayLogs.Add(logInfo);
        }

        /// <summary>
        /// Logs product name, release id and build from the registry; a missing value leaves a
        /// blank in the line instead of failing, and any registry error is logged rather than
        /// thrown.
        /// </summary>
        private void LogWindowsVersion()
        {
            try
            {
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key != null)
                {
                    string productName = key.GetValue("ProductName")?.ToString();
                    string releaseId = key.GetValue("ReleaseId")?.ToString();
                    string currentBuild = key.GetValue("CurrentBuild")?.ToString();
                    _logger.Info($"OS Version: {productName} {releaseId} (Build {currentBuild})");
                }
                else
                {
                    _logger.Info("Unknown Windows Version");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to get Windows version.");
            }
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // ApplyProxySettingFromUI returns true when the proxy input is invalid, so the click
            // stops here; otherwise the proxy settings are stored before the web check below
            // starts.
            if (ApplyProxySettingFromUI()) return;
            if (!IsWordClosedAfterDisplayingWarnings())
            {
                _logger.Info("Microsoft Word is Running. To ensure DrasaTor is installed correctly, please close Word before installation.");
                return;
            }

            // Disabled before the worker starts, so neither a second click nor Enter (OnKeyUp
            // checks IsEnabled) can start another check; each failure path below re-enables it,
            // while success leaves the page.
            StartButton.IsEnabled = false;

            // The check runs off the UI thread; UI work inside goes through Dispatcher.
            Task.Run(async () =>
            {
                bool isEmailRequired = false;
                try
                {
                    // The timeout and cancel handlers sit before the general one so those two
                    // cases get their own handling.
                    isEmailRequired = await IsEmailRequiredWithDialog();
                }
                catch (Util.WrappedTimeoutException ex)
                {
                    _logger.Error(ex, "Timeout occurred while checking email required.");
                    await Dispatcher.InvokeAsync(() => StartButton.IsEnabled = true);
                    // The message includes the request address carried by the exception, or
                    // unknown when it has none.
                    ErrorMessageDialog.ShowDialog($"{ZalriTro.Localization.Warnings_ErrorNoResponseFromWebAPI}\n( URL : {ex.RequestUri ?? "unknown"}‚ )", Dispatcher);
                    return;
                }
                catch (OperationCanceledException ex)
                {
                    // A cancel is not treated as an error: it is logged at info level and no
                    // dialog is shown.
                    _logger.Info(ex, "User cancelled the check for email required.");
                    await Dispatcher.InvokeAsync(() => StartButton.IsEnabled = true);
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to execute check for email required.");
                    await Dispatcher.InvokeAsync(() => StartButton.IsEnabled = true);
                    ErrorMessageDialog.ShowDialog(ZalriTro.Localization.Warnings_ErrorNoResponseFromWebAPI, Dispatcher);
                    return;
                }

                // Reached only when the check returned an answer.
                await GoToInputProductKeyPage(isEmailRequired);

            });
        }

        /// <summary>
        /// Returns true when no Word process is found, when the user picks the skip button, or when
        /// a recheck finds Word closed. Returns false on cancel, on a cancelled recheck, or after
        /// 30 rounds without success, the last case also recording an aborted exit status.
        /// </summary>
        private bool IsWordClosedAfterDisplayingWarnings()
        {
            if (!CheckWordProcessLogic.CheckAndLogRunningWordApps())
            {
                return true;
            }

            // Falls back to the application's main window when the page is not hosted in a window.
            var mainWindow = Window.GetWindow(this) ?? Application.Current.MainWindow;

            for (var i = 0; i < 30; i++)
            {
                var result = WarningMessageDialog.ShowDialog(
                    ZalriTro.Localization.Warnings_Warning,
                    ZalriTro.Localization.Warnings_Warning,
                    ZalriTro.Localization.Warnings_WordIsRunningMessage,
                    Dispatcher,
                    ZalriTro.Localization.Warnings_RetryCheckWordIsRunning,
                    ZalriTro.Localization.Warnings_CancelCheckingWordIsRunning,
                    mainWindow,
                    ZalriTro.Localization.Warnings_SkipWordCheckAndInstall
                    );

                // The third button skips the check and installs, the first button rechecks, and
                // any other result cancels.
                if (result == WarningDialogResult.ThirdButton)
                {
                    _logger.Info($"User chose to proceed with installation while Word is running.");
                    return true;
                }

                if (result != WarningDialogResult.FirstButton)
                {
                    return false; // ユーザーがキャンセルを選択
                }

                //Wordインストア版起動中の場合があるため、2秒間隔で5回までWordの起動をチェックする
                var checkingWordRunningTask = new CheckingWordRunningTask();
                // The modal dialog runs CheckingWordRunningTask and blocks until it closes; its
                // two flags then decide the outcome, and when neither is set the warning is shown
                // again.
                var informationDialog = new InformationDialog(ZalriTro.Localization.Warnings_RecheckingWordIsClosedMessage, checkingWordRunningTask, owner: mainWindow);
                informationDialog.ShowDialog();

                if (checkingWordRunningTask.WordIsClosed)
                {
                    return true; // Wordが閉じていれば成功
                }
                if (checkingWordRunningTask.DialogIsCancelled)
                {
                    return false;
                }
                // ループを継続して、再度チェック
            }

            ExitStatusLogger.SetExitStatus(SetupInstallCommon.Logging.ExitStatusLogger.ExitStatus.EXIT_ABORTED, null, "Word check retry limit exceeded", "", "");
            return false; // リトライ上限
        }

        /// <summary>
        /// Reads product key and e-mail from the command line, empty when absent, and navigates on
        /// the UI thread, passing them with the e-mail flag, IsInputProductKey and the shared
        /// collector.
        /// </summary>
        private async Task GoToInputProductKeyPage(bool isEmailRequired)
        {
            _logger.Info($"Input Product Key Panel is displayed");

            await Dispatcher.InvokeAsync(() =>
            {
                var productKey = CommandLineArguments.GetInputParameter("/productkey") ?? "";
                var email = CommandLineArguments.GetInputParameter("/emailaddress") ?? "";

                var keyInputPage = new UI.InputProductKeyPage(isEmailRequired, IsInputProductKey(), _logCollector, productKey, email);
                NavigationService.Navigate(keyInputPage);
            });
        }

        /// <summary>
        /// Navigates on the UI thread to the progress page, passing empty strings and the shared
        /// collector.
        /// </summary>
        private async Task GoToProgressPage()
        {
            _logger.Info($"Process Page is displayed");

            await Dispatcher.InvokeAsync(() =>
            {
                var progressPage = new UI.ProgressPage("", "", _logCollector, true, false);
                NavigationService.Navigate(progressPage);
            });
        }

        private Task<bool> IsEmailRequiredWithDialog()
        {
            // A local installer never asks the web service and always reports that no e-mail is
            // needed.
            if (FixedConfig.IsLocalInstaller())
                return Task.FromResult(false);
            // The online case runs IsEmailRequired inside a progress dialog whose first message is
            // formatted with 30.
            return RunWithProgressDialog(string.Format(ZalriTro.Localization.Warnings_CheckingEmailRequiredMessage, 30), IsEmailRequired);
        }

        /// <summary>
        /// Background work for the recheck dialog: up to five checks, the first immediate and the
        /// rest 2 seconds apart, so about 8 seconds in all. The first check that finds no Word
        /// process shows a green confirmation, keeps it visible for 1 second, then sets
        /// WordIsClosed. Running out of checks leaves both flags false.
        /// </summary>
        private class CheckingWordRunningTask : IBackgroundTaskOfInformationDialog
        {                
            public bool WordIsClosed { get; private set; }
            public bool DialogIsCancelled { get; set; }
            public async Task PerformBackgroundTask(DialogUIUpdater uiUpdater)
            {
                for (var i = 0; i < 5; i++)
                {
                    if (i > 0)
                    {
                        await Task.Delay(2000);
                    }

                    // The flag is read before each check, so a cancel takes effect within one
                    // 2-second wait.
                    if (DialogIsCancelled)
                    {
                        return;
                    }

                    if (!CheckWordProcessLogic.CheckAndLogRunningWordApps())
                    {
                        uiUpdater.UpdateIcon(PackIconKind.CheckCircleOutline, System.Windows.Media.Colors.Green);
                        uiUpdater.UpdateMessage(ZalriTro.Localization.Warnings_Confirmed);
                        await Task.Delay(1000);
                        WordIsClosed = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Adapts a function to the dialog's background-task interface. The function receives the
        /// dialog's UpdateMessage so it can change the shown text. Its result or exception is
        /// stored, not thrown, so that RunWithProgressDialog can raise it after the dialog has
        /// closed.
        /// </summary>
        private class DelegateBackgroundTask<T> : IBackgroundTaskOfInformationDialog
        {
            private readonly Func<Action<string>, Task<T>> _work;

            public DelegateBackgroundTask(Func<Action<string>, Task<T>> work)
            {
                _work = work;
            }
            public bool DialogIsCancelled { get; set; }
            public T Result { get; private set; }
            public Exception Error { get; private set; }

            public async Task PerformBackgroundTask(DialogUIUpdater uiUpdater)
            {
                try
                {
                    Result = await _work(uiUpdater.UpdateMessage);
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }
        }

        /// <summary>
        /// Shows the dialog modally on the UI thread and waits until it closes, then turns the
        /// stored state into the outcome. A cancel raises OperationCanceledException first, even if
        /// the work also failed; otherwise a stored error is rethrown; otherwise the result is
        /// returned.
        /// </summary>
        private async Task<T> RunWithProgressDialog<T>(string initialMessage, Func<Action<string>, Task<T>> work)
        {
            var task = new DelegateBackgroundTask<T>(work);

            await Dispatcher.InvokeAsync(() =>
            {
                var mainWindow = Window.GetWindow(this) ?? Application.Current.MainWindow;
                var dialog = new InformationDialog(initialMessage, task, owner: mainWindow);
                dialog.ShowDialog();
            });

            if (task.DialogIsCancelled)
                throw new OperationCanceledException();
            if (task.Error != null)
                throw task.Error;

            return task.Result;
        }

        /// <summary>
        /// Asks the web service up to s_retryCountForCheckingEmailRequired times, 2 seconds apart,
        /// returning the first answer. A timeout is extracted by TryExtractTimeoutException and
        /// thrown as WrappedTimeoutException on the last attempt, so the caller can show the
        /// request address. Other errors are rethrown unchanged on the last attempt.
        /// </summary>
        private async Task<bool> IsEmailRequired(Action<string> updateMessage)
        {
            _logger.Info($"Start executing email check with WEB API.");
            updateMessage?.Invoke(string.Format(ZalriTro.Localization.Warnings_CheckingEmailRequiredMessage, 30));

            for (int i = 0; i < s_retryCountForCheckingEmailRequired; i++)
            {
                Util.WrappedTimeoutException timeoutException = null;
                try
                {
                    var result = await RegistrationManager.Instance.CheckEmailRequiredChannel(Properties.Resources.Channel);
                    return result;
                }
                catch (Exception ex) when (Util.TryExtractTimeoutException(ex, out timeoutException))
                {
                    _logger.Warn(timeoutException, "A timeout occurred.");
                    if (i + 1 >= s_retryCountForCheckingEmailRequired)
                        throw timeoutException;
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex);
                    if (i + 1 >= s_retryCountForCheckingEmailRequired)
                        throw;
                }

                // Shows the number of the attempt about to run: after the first failure i is 0, so
                // the message reads attempt 2 of 3.
                updateMessage?.Invoke(string.Format(ZalriTro.Localization.Warnings_RetryingCheckingEmailRequiredMessage, i + 2, s_retryCountForCheckingEmailRequired));

                await Task.Delay(2000);
                _logger.Info($"retry executing email check with WEB API.");
            }

            throw new Exception("Failed to check email required.");
        }

        /// <summary>
        /// Asks for a zip path, defaulting to a timestamped name in the current directory. NLog is
        /// flushed first so buffered entries reach the log directory before it is packed.
        /// </summary>
        private void SaveInstallerLogs()
        {
            var saveFileDialog = new SaveFileDialog()
            {
                Filter = "Zip Files|*.zip",
                FileName = $"DrasaTor_InstallerLogs_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
                InitialDirectory = System.Environment.CurrentDirectory
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                LogManager.Flush();
                DirectoryComposer.Compose(Util.GetLocalInstallerLogDirectory(Utility.GetInstallerLocation(), true), saveFileDialog.FileName);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Records a cancel exit status before the window closes.
            ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.EXIT_CANCEL,
#pragma warning disable 618
                null, "", "", $"User clicked Cancel button on StartPage");
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// A local installer never asks for a product key; otherwise FixedConfig decides.
        /// </summary>
        private bool IsInputProductKey()
        {
            if (FixedConfig.IsLocalInstaller()) return false;
            return FixedConfig.DoesInputProductKey();
        }

        /// <summary>
        /// Shows the privilege warning with the current Windows account name. It logs the message
        /// to both loggers, so it also lands in the collector's display list. Returns true only for
        /// the OK result; any other result counts as quitting.
        /// </summary>
        private bool ShowAdminWarningDialog()
        {
            var dialogMsg = AdminWarningMessageBuilder
                .BuildWarningMessageForDialog(WindowsIdentity.GetCurrent().Name, ZalriTro.Localization.AdminWarning_ContinueWithAdmin);
            var result = WarningMessageDialog.ShowDialog(ZalriTro.Localization.AdminWarning_DialogTitle, ZalriTro.Localization.AdminWarning_Title, dialogMsg,
                Dispatcher, ZalriTro.Localization.AdminWarning_ContinueWithAdmin, ZalriTro.Localization.AdminWarning_QuitInstall, Application.Current.MainWindow);
            _logger.Warn(dialogMsg);
            _displayLogger.Warn(dialogMsg);
            var continueWithAdmin = result == WarningDialogResult.OK;
            _logger.Info("Installing on admin: " + (continueWithAdmin ? "Continue button clicked." : "Quit button clicked."));

            return continueWithAdmin;
        }

        /// <summary>
        /// Returns true when the input is invalid and the caller must stop, false after storing the
        /// settings. With the proxy on and the default proxy chosen, address, account and password
        /// are stored as empty strings. With manual chosen, a blank address is refused. With the
        /// proxy off, the typed values are still stored alongside UseProxy false.
        /// </summary>
        private bool ApplyProxySettingFromUI()
        {
            var useProxy = UseProxyCheckBox.IsChecked ?? false;
            var proxyAddress = ProxyAddressTextBox.Text;
            var proxyAccount = ProxyAccountTextBox.Text;
            var proxyPassword = GetProxyPassword();
            if (useProxy)
            {
                if (UseDefaultProxyRadioButton.IsChecked ?? false)
                {
                    proxyAddress = proxyAccount = proxyPassword = "";
                }
                else if ((ManualProxySettingRadioButton.IsChecked ?? false) && string.IsNullOrWhiteSpace(proxyAddress))
                {
                    SetupInstallGUI.UI.Component.ErrorMessageDialog.ShowDialog(ZalriTro.Localization.Proxy_AddressIsNotEntered, Dispatcher);
                    return true;
                }
            }
            HttpClientFactory.UseProxy = useProxy;
            HttpClientFactory.ProxyAddress = proxyAddress;
            HttpClientFactory.ProxyAccount = proxyAccount;
            HttpClientFactory.ProxyPassword = proxyPassword;
            return false;
        }

        /// <summary>
        /// The plain text box and the password box mirror each other; whichever is visible holds
        /// the current value.
        /// </summary>
        private string GetProxyPassword()
        {
            if (ProxyPasswordTextBox.Visibility == Visibility.Visible)
                return ProxyPasswordTextBox.Password;
            else
                return ProxyPlainPasswordTextBox.Text;
        }

        /// <summary>
        /// Toggles between masked and plain password entry, copying the value into the box being
        /// shown so nothing typed is lost, then focusing it with the caret at the end.
        /// </summary>
        private void ProxyPasswordVisibleButton_Click(object sender, RoutedEventArgs e)
        {
           if (ProxyPasswordTextBox.Visibility == Visibility.Visible)
            {
                ProxyPasswordTextBox.Visibility = Visibility.Hidden;
                ProxyPlainPasswordTextBox.Visibility = Visibility.Visible;
                EyePackIcon.Kind = PackIconKind.Eye;
                ProxyPlainPasswordTextBox.Text = ProxyPasswordTextBox.Password;
                ProxyPlainPasswordTextBox.Focus();
                ProxyPlainPasswordTextBox.CaretIndex = ProxyPlainPasswordTextBox.Text?.Length ?? 0;
            }
            else
            {
                ProxyPasswordTextBox.Visibility = Visibility.Visible;
                ProxyPlainPasswordTextBox.Visibility = Visibility.Hidden;
                EyePackIcon.Kind = PackIconKind.EyeOff;
                ProxyPasswordTextBox.Password = ProxyPlainPasswordTextBox.Text;
                ProxyPasswordTextBox.Focus();
                MoveCaretIndexOfPasswordBox(ProxyPasswordTextBox, ProxyPasswordTextBox.Password?.Length ?? 0, 0);
            }
        }

        // ref: https://stackoverflow.com/questions/18391412/set-position-of-caret-in-a-passwordbox
        private static void MoveCaretIndexOfPasswordBox(PasswordBox passwordBox, int start, int length)
        {
            // PasswordBox has no public caret setting, so its non-public Select method is called
            // by reflection. If the method is missing or fails, the exception is swallowed and
            // only the caret placement is lost.
            try
            {
                var method = passwordBox.GetType().GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic);
                method.Invoke(passwordBox, new object[] { start, length });
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Resets every translated text on the page after a language change; BuildStartMessage
        /// rebuilds the greeting in full.
        /// </summary>
        void IRefreshablePage.RefreshTranslatedText()
        {
            BuildStartMessage();
            StartButton.Content = ZalriTro.Localization.StartPage_Start;
            CancelButton.Content = ZalriTro.Localization.StartPage_Cancel;
            UseProxyCheckBox.Content = ZalriTro.Localization.Proxy_UseProxy;
            UseDefaultProxyRadioButton.Content = ZalriTro.Localization.Proxy_UseDefaultProxy;
            ManualProxySettingRadioButton.Content = ZalriTro.Localization.Proxy_ManualSetting;
            ProxyAddressLabel.Content = ZalriTro.Localization.Proxy_Address;
            ProxyAccountLabel.Content = ZalriTro.Localization.Proxy_Account;
            ProxyPasswordLabel.Content = ZalriTro.Localization.Proxy_Password;
        }
    }
}
