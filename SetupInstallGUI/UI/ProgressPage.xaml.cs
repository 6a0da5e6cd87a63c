/*
 * Runs the install or uninstall work behind a WPF progress page and shows its outcome. The page
 * mirrors every installer log line into a console text box. During an install it checks the
 * product key, runs the prerequisites, installs and then runs the post-install steps. Meanwhile it
 * tails the agent's log file and moves the progress bar ahead with eased animations. Each path
 * ends in FinishProcessing or FinishAsCanceled, which record an exit status and navigate to
 * FinishPage. Cancellation comes in through NotifyCanceled and the per-install canceler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NLog;
using SetupChecker.logic;
using SetupInstallCommon;
using static SetupInstallCommon.Logging;
using static SetupInstallCommon.Util;
using SetupInstallGUI.LogCollection;
using SetupInstallGUI.Logic;
using SetupInstallGUI.UI.Component;
using SetupInstallVSTO;

namespace SetupInstallGUI.UI
{
    public partial class ProgressPage : Page
    {
        /// <summary>
        /// Target name under which SetupLogger registers the callback that copies each log event
        /// into the console box.
        /// </summary>
        public const string LOGGER_TARGETNAME_UICONSOLE = "UIConsole";
        /// <summary>
        /// Target returned by the callback registration. Its Layout renders both the replayed and
        /// the live log lines, and it is handed on to FinishPage.
        /// </summary>
        private CustomTarget _customTarget;

        readonly string _productKey;
        readonly string _emailAddress;
        readonly bool _isProductKeyAlreadyChecked;
        private readonly bool _isInstall = true;
        private Logger _logger;
        /// <summary>
        /// Holds the log events gathered before this page existed. OnLoad checks them for
        /// preprocessing errors, and OnErrorAsync builds its error text from them.
        /// </summary>
        private readonly LogCollector _logCollector = new LogCollector();
        /// <summary>
        /// Set only while Install is running, so that NotifyCanceled can reach the canceler that
        /// owns the token passed to the install steps.
        /// </summary>
        private InstallationCanceler _installationCanceler;

        /// <summary>
        /// Assigned by the hosting code. It is invoked from the agent-download callback set in
        /// AssignAgentDownloadedHandler.
        /// </summary>
        public Action RequestToDisableCancelButton { get; internal set; }

        public ProgressPage(
            string productKey,
            string emailAddress,
            LogCollector logCollector,
            bool isInstall = true,
            bool isProductKeyAlreadyChecked = false)
        {
            // SetupLogger runs before InitializeComponent. This only works because
            // AddLogToConsoleBox defers its append through the dispatcher, so LogConsoleTextBox
            // exists by the time the queued text is written.
            _productKey = productKey;
            _emailAddress = emailAddress;
            _isInstall = isInstall;
            _isProductKeyAlreadyChecked = isProductKeyAlreadyChecked;
            _logCollector = logCollector;

            SetupLogger();
            InitializeComponent();
        }

        /// <summary>
        /// async void because it is a Loaded event handler, so exceptions that escape Install or
        /// Uninstall are not observed here. Both of those methods catch their own failures and turn
        /// them into a finish page.
        /// </summary>
        public async void OnLoad(object sender, RoutedEventArgs e)
        {
            ExitStatusLogger.StartMeasuringTotalInstallationTime();

            // Display only errors that occurred in Preprocessing
            if (_logCollector.Logs.Any(log => log.IsError()))
            {
                // OnFinish fills the bar before OnErrorAsync colours it red and shows the
                // collected preprocessing errors. The install or uninstall never starts in this
                // case.
                OnFinish();
                await OnErrorAsync();
                return;
            }

            LogConsoleTextBox.Background = new SolidColorBrush(Color.FromArgb(32, 153, 153, 153));

            if (_isInstall)
            {
                // Every progress value set later (20, 35, 95, 100 and so on) assumes a 0 to 100
                // scale.
                ProgressIndicator.Maximum = 100;
                await Install();
            }
            else
            {
                ProgressIndicator.Maximum = 100;
                await Uninstall();
            }
        }

        private void SetupLogger()
        {
            // Registers AddLog as a callback target on the installer logger, so each later log
            // event is rendered and appended to the console box.
            _customTarget = Logging.EnableCustomCallback(
                "InstallerDefaultLogger", LOGGER_TARGETNAME_UICONSOLE, AddLog);

            _logger = LogManager.GetLogger("InstallerDefaultLogger");

            // Output all logs so far to textbox
            var preLogMessages = _logCollector.Logs.Select(log => _customTarget.Layout.Render(log));
            // Replays the events gathered before the callback existed, joined into one block, so
            // the console shows the full history in order before any live lines.
            AddLogToConsoleBox(string.Join("\n", preLogMessages));
        }

        private void AddLog(CustomTarget target, LogEventInfo logInfo)
        {
            var message = target.Layout.Render(logInfo);
            AddLogToConsoleBox(message);
        }

        private void AddLogToConsoleBox(string msg)
        {
            // InvokeAsync marshals the append onto the UI thread, so this can be called from
            // logger callbacks that fire on worker threads. It also queues the append rather than
            // running it immediately.
            Dispatcher.InvokeAsync(() =>
            {
                LogConsoleTextBox.AppendText(msg + "\n");
                LogConsoleTextBox.ScrollToEnd();
            });
        }

        private string ProductKeyErrorCodeToDialogMessage(ProductKeyErrorCode errorCode) { return CheckProductKeyLogic.GetErrorMessage(errorCode); }

        private async Task Install()
        {
            // Progress bar animation control
            using var progressBarAnimationCts = new CancellationTokenSource();
            // Agent log streaming control
            using var agentLogCts = new CancellationTokenSource();
            // The canceler, both token sources and the handler cleanup are all released in the
            // finally block. Cancel runs there, before the using declarations dispose the sources
            // at method exit.
            using var installationCanceler = new InstallationCanceler();
            _installationCanceler = installationCanceler;
            // The token is captured before the try block so the catch filters and the cancel
            // checks can tell a user cancel from a real failure.
            var externalCancelableToken = installationCanceler.CancellationToken;
            try
            {
                // Product Key Check
                if (!string.IsNullOrEmpty(_productKey) && !_isProductKeyAlreadyChecked)
                {
                    // Runs off the UI thread. A cancellation exception raised while the token is
                    // cancelled becomes ProductKeyErrorCode.Canceled instead of escaping.
                    var resultPkErrorCode =
                        await Task.Run(async () =>
                        {
                            try
                            {
                                return await CheckProductKeyLogic.Execute(_productKey, _emailAddress, externalCancelableToken);
                            }
                            catch (OperationCanceledException) when (externalCancelableToken.IsCancellationRequested)
                            {
                                return ProductKeyErrorCode.Canceled;
                            }
                        });

                    // A cancel ends as canceled. Any other key error shows the mapped message and
                    // navigates back to the previous page through ProcessGoBack, with no exit
                    // status recorded.
                    if (resultPkErrorCode != ProductKeyErrorCode.Success)
                    {
                        if (resultPkErrorCode == ProductKeyErrorCode.Canceled)
                        {
                            FinishAsCanceled();
                            return;
                        }

                        ErrorMessageDialog.ShowDialog(ProductKeyErrorCodeToDialogMessage(resultPkErrorCode),
                            Dispatcher);

                        await FinishProcessing(ProcessGoBack);
                        return;
                    }
                }

                // Start installation
                ProgressIndicator.Value += 20;
                // Fire-and-forget: after a 3 s delay the bar eases from 20 to 35 over 1 s. If the
                // prerequisites finish sooner, the next animation (35 to 40, starting after 5 s)
                // replaces it.
                _ = StartProgressBarAnimationAsync(20, 35, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(1), 
                    progressBarAnimationCts.Token);

                ExitStatusLogger.StartMeasuringInstallStepTime(ExitStatusLogger.InstallStep.PreRequirements);

                // PreRequirements
                var exitCode = await Task.Run(() =>
                    PreRequirementsLogic.Execute(
                        CommandLineArguments.Contains("/skipDependencyCheck"))
                );

                // A nonzero code while the token is cancelled is treated as a user cancel, not as
                // a failure, so no Failure status is written.
                if (exitCode != 0)
                {
                    if (externalCancelableToken.IsCancellationRequested)
                    {
                        FinishAsCanceled();
                        return;
                    }

                    ExitStatusLogger.SetExitStatus(
                        ExitStatusLogger.ExitStatus.Failure,
                        ExitStatusLogger.OperationType.Install,
                        "PreRequirementsLogic failed with exitCode=" + exitCode,
                        "PreRequirements", "");

                    await FinishProcessing(ProcessError);
                    return;
                }

                _ = StartProgressBarAnimationAsync(35, 40, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(8),
                    progressBarAnimationCts.Token);

                // Start agent log streaming to drive the progress bar
                _ = StartAgentLogStreamingForProgressBarAsync(agentLogCts.Token, progressBarAnimationCts.Token);

                // Installation
                exitCode = await Task.Run(async () =>
                {
                    // Options come from the command line first. The key and email entered on the
                    // page override them only when non-empty.
                    var options = InstallerOptions.BuildFromArgs(CommandLineArguments.Arguments);

                    if (!string.IsNullOrEmpty(_productKey))
                    {
                        options.ProductKey = _productKey;
                    }

                    if (!string.IsNullOrEmpty(_emailAddress))
                    {
                        options.EmailAddress = _emailAddress;
                    }

                    // Set just before the install so that the cancel button is disabled once the
                    // agent download finishes. ClearAgentDownloadHandler undoes it in the finally
                    // block.
                    AssignAgentDownloadedHandler();

                    try
                    {
                        return await ManualInstallerLogic.Install(options, externalCancelableToken);
                    }
                    catch (OperationCanceledException) when (externalCancelableToken.IsCancellationRequested)
                    {
                        // Both the cancel path and the logged exception path return nonzero codes,
                        // so the exitCode check below handles them. The cancel case is then told
                        // apart by the token, not by the code.
                        return 6;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Exception in ManualInstallerLogic.Install: {ex.Message}\n{ex.StackTrace}");
                        return 100;
                    }
                });

                if (exitCode != 0)
                {
                    if (externalCancelableToken.IsCancellationRequested)
                    {
                        FinishAsCanceled();
                        return;
                    }

                    ExitStatusLogger.SetExitStatus(
                        ExitStatusLogger.ExitStatus.Failure,
                        ExitStatusLogger.OperationType.Install,
                        "ManualInstallerLogic.Install failed with exitCode=" + exitCode,
                        "Install", "");

                    await FinishProcessing(ProcessError);
                    return;
                }

                // Stop the progress bar animation, and drop one that already ended and still
                // holds its value, so the values set below show.
                progressBarAnimationCts.Cancel();
                // Passing null removes the animation from ValueProperty. While an animation holds
                // the property, assignments to Value would not be visible.
                ProgressIndicator.BeginAnimation(ProgressBar.ValueProperty, null);

                // Start post-install steps
                ProgressIndicator.Value = 95;

                // The /startup flag is passed through to the post-install step. The bar sits at 95
                // during that step and is set to 100 once it returns, whatever the result.
                exitCode = await Task.Run(() =>
                    PostInstallLogic.ExecutePostInstall(CommandLineArguments.Contains("/startup"))
                );

                ProgressIndicator.Value = 100;

                if (exitCode != 0)
                {
                    ExitStatusLogger.SetExitStatus(
                        ExitStatusLogger.ExitStatus.Failure,
                        ExitStatusLogger.OperationType.Install,
                        "PostInstallLogic.ExecutePostInstall failed with exitCode=" + exitCode,
                        "PostInstall", "");
                }

                // A post-install failure has already recorded its own status above, and
                // OnErrorAsync will keep it because it only writes a generic status when none
                // exists.
                await FinishProcessing(exitCode != 0 ? ProcessError : ProcessSuccess);
            }
            catch (Exception) when (externalCancelableToken.IsCancellationRequested)
            {
                // Any exception thrown after a cancel request, of whatever type, is reported as a
                // cancel rather than an error.
                FinishAsCanceled();
            }
            catch (Exception exception)
            {
                ExitStatusLogger.SetExitStatus(
                    ExitStatusLogger.ExitStatus.Failure,
                    ExitStatusLogger.OperationType.Install,
                    "Exception during installation: " + exception.GetType().Name + " - " + exception.Message,
                    "Exception", "");

                await FinishProcessing(ProcessError, exception);
            }
            finally
            {
                // Stops the fire-and-forget animations and the log tail on every exit path.
                // Clearing the static download handler keeps AgentInstaller from calling back into
                // this page after it is done.
                progressBarAnimationCts.Cancel();
                agentLogCts.Cancel();
                ClearAgentDownloadHandler();
                // After this, NotifyCanceled does nothing.
                _installationCanceler = null;
            }
        }

        private async Task Uninstall()
        {
            try
            {
                // Uninstall uses fixed steps: +10 at start, +40 after the main step and 100 at the
                // end, with no animation or log tailing.
                ProgressIndicator.Value += 10;

                using var installationCanceler = new InstallationCanceler();
                var externalCancelableToken = installationCanceler.CancellationToken;

                var exitCode = await Task.Run(async () =>
                {
                    try
                    {
                        var options = InstallerOptions.BuildFromArgs(CommandLineArguments.Arguments);
                        // As in Install, a cancellation exception seen while the token is
                        // cancelled and any other exception are both turned into nonzero exit
                        // codes, so the code below never sees them thrown.
                        return await ManualInstallerLogic.Uninstall(options, externalCancelableToken);
                    }
                    catch (OperationCanceledException) when (externalCancelableToken.IsCancellationRequested)
                    {
                        return 6;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Exception in ManualInstallerLogic.Uninstall: {ex.Message}\n{ex.StackTrace}");
                        return 100;
                    }
                });

                if (exitCode != 0)
                {
                    ExitStatusLogger.SetExitStatus(
                        ExitStatusLogger.ExitStatus.Failure,
                        ExitStatusLogger.OperationType.Uninstall,
                        "ManualInstallerLogic.Uninstall failed with exitCode=" + exitCode,
                        "Uninstall", "");

                    await FinishProcessing(ProcessError);
                    return;
                }

                ProgressIndicator.Value += 40;

                exitCode = await Task.Run(() => PostInstallLogic.ExecutePostUninstall());

                ProgressIndicator.Value = 100;

                if (exitCode != 0)
                {
                    ExitStatusLogger.SetExitStatus(
                        ExitStatusLogger.ExitStatus.Failure,
                        ExitStatusLogger.OperationType.Uninstall,
                        "PostInstallLogic.ExecutePostUninstall failed with exitCode=" + exitCode,
                        "PostUninstall", "");
                }

                await FinishProcessing(exitCode != 0 ? ProcessError : ProcessSuccess);
            }
            catch (Exception exception)
            {
                ExitStatusLogger.SetExitStatus(
                    ExitStatusLogger.ExitStatus.Failure,
                    ExitStatusLogger.OperationType.Uninstall,
                    "Exception during uninstallation: " + exception.GetType().Name + " - " + exception.Message,
                    "Exception", "");

                await FinishProcessing(ProcessError, exception);
            }
        }

        /// <summary>
        /// Page-level outcome codes for FinishProcessing. They are separate from the installer exit
        /// codes checked above.
        /// </summary>
        private const int ProcessSuccess = 0;
        private const int ProcessError = 1;
        private const int ProcessGoBack = 2;

        /// <summary>
        /// Streams the agent log file to advance the progress bar
        /// and to record the timing of the installation steps.
        /// </summary>
        private async Task StartAgentLogStreamingForProgressBarAsync(
            CancellationToken agentLogToken,
            CancellationToken progressBarToken)
        {
            try
            {
                // The log directory is resolved once from the installer location. The second
                // argument to GetLocalInstallerLogDirectory is passed as true.
                var installerLocation = Utility.GetInstallerLocation();
                var logDir = SetupInstallCommon.Util.GetLocalInstallerLogDirectory(installerLocation, true);
                string targetLogFile = null;

                // Wait for agent log directory and file to appear
                while (!agentLogToken.IsCancellationRequested && targetLogFile == null)
                {
                    try
                    {
                        await Task.Delay(1000, agentLogToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    if (Directory.Exists(logDir))
                    {
                        // Find the most recently modified agent log file
                        targetLogFile = Directory.GetFiles(logDir, "DrasaTorAgent_InstallDrasaTor*.log")
                            .Where(file => (DateTime.Now - File.GetLastWriteTime(file)).TotalSeconds <= 30)
                            .OrderByDescending(File.GetLastWriteTime)
                            .FirstOrDefault();
                    }
                }

                if (targetLogFile == null)
                    return;

                AddLogToConsoleBox($"Streaming agent log from {targetLogFile}");

                // Stream the agent log file
                using var fileStream = new FileStream(targetLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fileStream);

                // Seek to end to only read new lines
                fileStream.Seek(0, SeekOrigin.End);

                // downloadLines counts download events seen. totalFiles adds up every announced
                // batch size, so two announcements of 10 give 20.
                int downloadLines = 0;
                int totalFiles = 0;
                // The loop ends only when Install cancels agentLogToken in its finally block. Stage
                // timings that were started but never stopped stay as ExitStatusLogger leaves them.
                while (!agentLogToken.IsCancellationRequested)
                {
                    // At end of file ReadLineAsync returns null. The loop then waits 300 ms and
                    // tries again, which tails the file as the agent appends to it.
                    string line = await reader.ReadLineAsync();
                    if (line != null)
                    {
                        // Detect sub command start
                        if (line.Contains("Start InstallDrasaTor sub command"))
                        {
                            // Queued on the dispatcher because the animation touches
                            // ProgressIndicator. It starts at once and eases 40 to 60 over 1 s.
                            Dispatcher.BeginInvoke((Func<Task>)(() =>
                                StartProgressBarAnimationAsync(40, 60, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1), progressBarToken)));
                        }

                        // Detect updater success
                        if (line.Contains("DrasaTorUpdater update successful"))
                        {
                            Dispatcher.BeginInvoke((Func<Task>)(() =>
                                StartProgressBarAnimationAsync(60, 70, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(1), progressBarToken)));
                        }

                        // Detect "Start to download N binary files" → capture total
                        if (line.Contains("Start to download ") && line.Contains(" binary files"))
                        {
                            // Example: "Start to download 12 binary files" gives idx just past
                            // "download ", and endIdx at " binary files". The text between them,
                            // "12", is parsed. If the count does not parse, totalFiles is left
                            // unchanged.
                            int idx = line.IndexOf("Start to download ", StringComparison.OrdinalIgnoreCase)
                                      + "Start to download ".Length;
                            int endIdx = line.IndexOf(" binary files", idx, StringComparison.OrdinalIgnoreCase);
                            if (endIdx > idx && int.TryParse(line.AsSpan(idx, endIdx - idx), out int total))
                                totalFiles += total;
                        }

                        // Only count "Download binary file" events — NOT "DownloadFileAsync"
                        if (line.Contains("DownloadFileAsync") || line.Contains("Download binary file"))
                        {
                            // A line that only mentions DownloadFileAsync is skipped outright. It
                            // is neither counted nor echoed to the console.
                            if (!line.Contains("Download binary file"))
                                continue;

                            downloadLines++;
                            int logStep = totalFiles > 0 ? Math.Max(1, totalFiles / 5) : 60;
                            bool isLastFile = totalFiles > 0 && downloadLines == totalFiles;

                            if (downloadLines % logStep != 0 && !isLastFile)
                                continue;

                            string logText = totalFiles > 0
                                ? $"{downloadLines}/{totalFiles}"
                                : $"{downloadLines}";

                            AddLogToConsoleBox($"Downloading required files... {logText} files downloaded");
                            // With a total, progress spans 70 to 95: 4 of 20 gives 75, eased to
                            // 77. With no total, each line adds 1/15, so 60 lines give 74, capped
                            // at 94. The target is always capped at 95, where the post-install
                            // step begins.
                            double progressValue = totalFiles > 0
                                ? 70 + (double)downloadLines / totalFiles * 25
                                : Math.Min(70 + downloadLines / 15.0, 94);
                            double target = Math.Min(progressValue + 2, 95);

                            Dispatcher.BeginInvoke((Func<Task>)(() =>
                                StartProgressBarAnimationAsync(progressValue, target,
                                    TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(2), progressBarToken)));
                            // Download lines skip the stage checks and the echo below. Only the
                            // throttled summary reaches the console.
                            continue;
                        }

                        // Track per-stage timing via agent log
                        else if (line.Contains("Install DrasaTorAlpha Addin"))
                        {
                            // The remaining branches map agent log markers to ExitStatusLogger
                            // stage timers. When a line begins one stage and ends another, the
                            // stop is recorded before the next start.
                            ExitStatusLogger.StartMeasuringInstallStepTime(
                                ExitStatusLogger.InstallStep.Install);
                        }
                        else if (line.Contains("Addin Installation has finished successfully"))
                        {
                            ExitStatusLogger.StopMeasuringInstallStepTime(
                                ExitStatusLogger.InstallStep.Install);
                        }
                        else if (line.Contains("Install DrasaTorHelper Addin"))
                        {
                            ExitStatusLogger.StartMeasuringInstallStepTime(
                                ExitStatusLogger.InstallStep.Addin);
                        }
                        else if (line.Contains("DrasaTorAlpha and helper update result: Success"))
                        {
                            ExitStatusLogger.StopMeasuringInstallStepTime(
                                ExitStatusLogger.InstallStep.Addin);
                            ExitStatusLogger.StartMeasuringInstallStepTime(
                                ExitStatusLogger.InstallStep.Manifest);
                        }
                        else if (line.Contains("Finish InstallDrasaTor sub command"))
                        {
                            ExitStatusLogger.StopMeasuringInstallStepTime(
                                ExitStatusLogger.InstallStep.Manifest);
                        }

                        // Every non-download line, stage markers included, is echoed to the
                        // console.
                        AddLogToConsoleBox(line);
                        continue;
                    }

                    try
                    {
                        // A cancel during the idle wait leaves the loop without an exception. The
                        // outer catch covers a cancel thrown from elsewhere.
                        await Task.Delay(300, agentLogToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when agentLogToken is cancelled
            }
            catch (Exception ex)
            {
                // Other errors, such as an unreadable file, only log a warning. The install itself
                // is not affected.
                _logger.Warn($"Agent log streaming error: {ex.Message}");
            }
        }

        private async Task StartProgressBarAnimationAsync(
            double startValue,
            double targetValue,
            TimeSpan startDelay,
            TimeSpan duration,
            CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation during the start delay means the animation never begins. The catch
                // below then clears whatever animation is currently on the bar.
                await Task.Delay(startDelay, cancellationToken);

                var animation = new DoubleAnimation
                {
                    From = startValue,
                    To = targetValue,
                    Duration = new Duration(duration),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                // A new BeginAnimation on ValueProperty takes over from any running animation.
                // With the default fill, the bar holds targetValue after the run ends.
                ProgressIndicator.BeginAnimation(ProgressBar.ValueProperty, animation);
                // Waiting out the duration keeps the call cancellable for the whole animation, so
                // a cancel mid-run also clears it.
                await Task.Delay(duration, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Animation cancelled — stop the UI animation manually
                ProgressIndicator.BeginAnimation(ProgressBar.ValueProperty, null);
            }
            catch
            {
                // Ignore animation errors
            }
        }

        private async Task FinishProcessing(int exitCode, Exception ex = null)
        {
            // Going back skips OnFinish and any status recording, so the user can correct the
            // product key on the previous page.
            if (exitCode == ProcessGoBack)
            {
                NavigationService.GoBack();
                return;
            }

            OnFinish();

            // A passed exception counts as failure even when the code is ProcessSuccess. Its
            // message and stack trace are logged before the error page is shown.
            if (ex == null && exitCode == ProcessSuccess)
            {
                OnSuccess();
            }
            else
            {
                if (ex != null)
                {
                    _logger.Error("Error Occurred!! message: " + ex.Message + "\n" + ex.StackTrace);
                }
                await OnErrorAsync();
            }
        }
        private void OnFinish()
        {
            // The animation has to be removed first, or it would keep overriding the Value set on
            // the next line.
            ProgressIndicator.BeginAnimation(ProgressBar.ValueProperty, null);
            ProgressIndicator.Value = ProgressIndicator.Maximum;
        }

        private void OnSuccess()
        {
            ExitStatusLogger.SetExitStatus(
                ExitStatusLogger.ExitStatus.Success,
                _isInstall ? ExitStatusLogger.OperationType.Install : ExitStatusLogger.OperationType.Uninstall,
                "Installation completed successfully", "", "");

            LogConsoleTextBox.Background = new SolidColorBrush(Color.FromArgb(32, 0, 153, 0));

            NavigationService.Navigate(new FinishPage(
                _isInstall,
                installationSucceeded: true,
                _logCollector,
                _customTarget));
        }

        private async Task OnErrorAsync()
        {
            // An existing status from a specific failure point is kept. Only an error with no
            // status gets the generic Unknown entry.
            if (!ExitStatusLogger.HasExitStatus())
            {
                ExitStatusLogger.SetExitStatus(
                    ExitStatusLogger.ExitStatus.Failure,
                    _isInstall ? ExitStatusLogger.OperationType.Install : ExitStatusLogger.OperationType.Uninstall,
                    "Installation failed", "Unknown", "");
            }

            ProgressIndicator.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0x00, 0x00)); // red
            ProgressIndicator.Value = ProgressIndicator.Maximum;
            LogConsoleTextBox.Background = new SolidColorBrush(Color.FromArgb(32, 255, 0, 0));

            ProcessLabel.Text = "Error Occurred";

            // For non-local installers, the reachability of the download URL is probed directly
            // and then through the system proxy. The PASS/FAIL results go to the logger, so they
            // reach the console and the collector.
            if (FixedConfig.IsLocalInstaller() == false)
            {
                var alphaDownloadUrl = QuateTec.GetAlphaDownloadUrl();
                List<CheckLogicBase> checkers = new List<CheckLogicBase>
            {
                new WebAccessCheckLogic(alphaDownloadUrl, null),
                new WebAccessCheckLogic(alphaDownloadUrl, System.Net.WebRequest.GetSystemWebProxy())
            };
                foreach (var checker in checkers)
                {
                    var result = await checker.Check();
                    var status = result.IsSuccess ? "PASS" : "FAIL";
                    _logger.Info($"[{checker.Name}: {status}] {result.Message}");
                }
            }

            // Show dialog with error logs that occurred in Postprocessing
            var errorMessageLogs = _logCollector.DisplayLogs.Where(log => log.IsError())
                .Select(log => log.Message);

            // If this list is empty, output all error logs
            if (errorMessageLogs.Count() == 0)
            {
                errorMessageLogs = _logCollector.Logs.Where(log => log.IsError())
                    .Select(log =>
                    {
                        // Example: level Error, message "{0}" and exception "Timeout" give
                        // "[Error] Timeout". The bare template is dropped, and the exception text
                        // is appended with no separator.
                        var msg = string.IsNullOrEmpty(log.Message) || log.Message == "{0}" ? "" : log.Message;
                        var ex = log.Exception?.Message ?? "";
                        return $"[{log.Level}] {msg}{ex}";
                    });

            }

            var errorMessage = string.Join("\n", errorMessageLogs);

            // The same joined text goes both to the dialog and to FinishPage.
            ErrorMessageDialog.ShowDialog(errorMessage, Dispatcher);

            NavigationService.Navigate(new FinishPage(
                _isInstall,
                installationSucceeded: false,
                _logCollector,
                _customTarget,
                errorMessage));
        }

        private void FinishAsCanceled()
        {
            // Fills the bar, records a Canceled status with the reason in the last argument, and
            // opens FinishPage with isCanceled set and installationSucceeded false.
            OnFinish();

            ExitStatusLogger.SetExitStatus(
                ExitStatusLogger.ExitStatus.Canceled,
                _isInstall ? ExitStatusLogger.OperationType.Install : ExitStatusLogger.OperationType.Uninstall,
                "", "", "User clicked 'Cancel' button during installation in ProcessPage");

            LogConsoleTextBox.Background = new SolidColorBrush(Color.FromArgb(32, 0, 153, 0));

            NavigationService.Navigate(new FinishPage(
                _isInstall,
                false,
                _logCollector,
                _customTarget,
                isCanceled: true));
        }

        private void AssignAgentDownloadedHandler()
        {
            // The moment when the agent is downloaded is the time to allow to cancel operation anymore
            AgentInstaller.OnAgentDownloadFinished = () =>
            {
                RequestToDisableCancelButton?.Invoke();
            };
        }

        private static void ClearAgentDownloadHandler()
        {
            AgentInstaller.OnAgentDownloadFinished = null;
        }

        public void NotifyCanceled()
        {
            // Reaches a canceler only while Install has one assigned. At any other time the call
            // does nothing.
            _installationCanceler?.NotifyCanceled();
        }

        /// <summary>
        /// Cancellation is offered only for installs whose installer location is PerUser.
        /// </summary>
        public bool IsCancellationEnabled =>
            _isInstall && Utility.GetInstallerLocation() == InstallerLocation.PerUser;
    }
}
