/*
 * Runs the installer either silently from the command line or through a window, depending on the
 * parsed options. Startup parses the arguments, merges in options from an existing install,
 * publishes them to static holders (CommandLineArguments, HttpClientFactory) and records the
 * pre-run status. In silent mode, a chain of steps runs: privilege and Word checks, then either
 * uninstall plus post-uninstall, or prerequisites, install and post-install. Each step can stop
 * the chain with its exit code. The finally block always records the run in the registry and shuts
 * the app down with the final exit code.
 */
using SetupInstallCommon;
using SetupInstallGUI.LogCollection;
using SetupInstallGUI.Logic;
using SetupInstallGUI.UI.Component;
using SetupInstallVSTO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Markup;
using static SetupInstallCommon.Logging;

namespace SetupInstallGUI
{
    public partial class App : Application
    {
        private async void App_Startup(object sender, StartupEventArgs e)
        {
            var options = InstallerOptions.BuildFromArgs(e.Args);
            GlobalDebugManager.GetManager().Initialize(options.DebugConfig);

            var logger = GetLogger();

            // Needs the logger, so it must come after GetLogger; the options it fills in are
            // included in the arguments published on the next line.
            options.LoadOptionsFromExistingInstall(logger);

            // Other code reads arguments through the static CommandLineArguments, so they must be
            // set here, before any install step runs.
            CommandLineArguments.Arguments = options.ToArgs();

            // Taken before any step changes the installer file or registry, so it describes the
            // state before this run.
            InstallationInfo.StoreInitStatusInfoToGlobalDiagnosticsContext();

            // Static proxy settings are set before any install logic creates HTTP clients.
            HttpClientFactory.UseProxy = options.UseProxy;
            HttpClientFactory.ProxyAddress = options.ProxyAddress;
            HttpClientFactory.ProxyAccount = options.ProxyAccount;
            HttpClientFactory.ProxyPassword = options.ProxyPassword;

            // Registered before any shutdown path, so the exit status collected by SetExitStatus
            // is logged on every exit, silent or GUI.
            Exit += (_, exitArgs) => ExitStatusLogger.LogExitStatus(logger);

            if (options.UseSilentInstallaion)
            {
                // Starts at 1, so any early return before a step succeeds reaches the finally
                // block as a failure and the process exits with code 1.
                int exitCode = 1;
                var operationType = options.Uninstall ? ExitStatusLogger.OperationType.Uninstall : ExitStatusLogger.OperationType.Install;
                // -1 attaches to the parent process's console, so Console output reaches the
                // terminal that started the installer.
                ConsoleHelper.AttachConsole(-1);
                ExitStatusLogger.StartMeasuringTotalInstallationTime();
                ExitStatusLogger.StartMeasuringInstallStepTime(ExitStatusLogger.InstallStep.WholeInstallation);
                // Arguments are logged through FormatCommandLineArgumentsSafe rather than as raw
                // e.Args.
                logger.Info($@"SilentMode CommandLineArguments: {Util.FormatCommandLineArgumentsSafe(e.Args)}");
                try
                {
                    if (options.HasError)
                    {
                        Console.Out.WriteLine(
                            $"\n{string.Join("\r\n", options.ParsingErrors)}\r\nPlease check {Utils.UrlInstallationManual} for more details.");
                        var warning = string.Join(" ", options.ParsingErrors);
                        ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.UnknownError, operationType, $@"Command line argument errors: {warning}");

                        ConsoleHelper.FreeConsole();
                        Current.Shutdown(-1);
                        return;
                    }

                    // The privilege check depends on the installer location, type and channel, and
                    // can be turned off with SkipAdminPrivilegeCheck.
                    if (!options.SkipAdminPrivilegeCheck)
                    {
                        if (!PrivilegeChecker.DoesCurrentUserSatisfyPrivilege(
                                SetupInstallVSTO.Utility.GetInstallerLocation(),
                                SetupInstallVSTO.Utility.GetInstallerType(),
                                SetupInstallVSTO.Utility.GetChannel()))

                        {
                            var user = WindowsIdentity.GetCurrent();
                            logger.Error(AdminWarningMessageBuilder.BuildWarningMessage(user.Name));
                            ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.PreconditionError, operationType, "User privilege level check failed");
                            Console.WriteLine(AdminWarningMessageBuilder.BuildWarningMessage(user.Name));
                            return;
                        }
                    }
                    // Precondition failures return without changing exitCode, so they end with
                    // code 1 and a PreconditionError status.
                    if (CheckWordProcessLogic.CheckAndLogRunningWordApps())
                    {
                        logger.Info("Microsoft Word is Running. To ensure DrasaTor is installed correctly, please close Word before installation.");
                        ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.PreconditionError, operationType, "Microsoft Word is running");
                        Console.WriteLine("Microsoft Word is Running. To ensure DrasaTor is installed correctly, please close Word before installation.");
                        return;
                    }

                    // The canceler is disposed when this block ends, and its token is passed to
                    // the long-running install and uninstall calls.
                    using (InstallationCanceler installationCanceler = new InstallationCanceler())
                    {
                        var token = installationCanceler.CancellationToken;
                        Logging.ConfigureAwsLogger();


                        // Uninstall is a separate path that returns before the prerequisite and
                        // install steps.
                        if (options.Uninstall)
                        {
                            exitCode = await ManualInstallerLogic.Uninstall(options, token);

                            if (exitCode != 0)
                            {
                                logger.Error("Failed to uninstall");
                                // The last argument names the failing step in the exit status; the
                                // same pattern is used for each later step.
                                ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.UnknownError, operationType, $@"exitCode = {exitCode}", "Uninstall");
                                return;
                            }

                            exitCode = PostInstallLogic.ExecutePostUninstall();

                            if (exitCode != 0)
                            {
                                ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.UnknownError, operationType, $@"exitCode = {exitCode}", "PostUninstall");
                                logger.Error("Failed to post uninstall");
                                return;
                            }
                            ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.Success, operationType, $@"exitCode = {exitCode}");
                            return;
                        }

                        // Install order is prerequisites, then install, then post-install; the
                        // first nonzero code stops the chain and becomes the process exit code, so
                        // if Install returns 3 the status is tagged "Install" and the app shuts
                        // down with 3.
                        exitCode = PreRequirementsLogic.Execute(options.SkipDependencyCheck);
                        if (exitCode != 0)
                        {
                            ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.UnknownError, operationType, $@"exitCode = {exitCode}", "PreRequirements");
                            logger.Error("Failed to execute PreRequirementsLogic");
                            return;
                        }

                        exitCode = await ManualInstallerLogic.Install(options, token);

                        if (exitCode != 0)
                        {
                            ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.UnknownError, operationType, $@"exitCode = {exitCode}", "Install");
                            logger.Error("Failed to execute install");
                            return;
                        }

                        exitCode = PostInstallLogic.ExecutePostInstall(options.UseAgentStartupMode);
                        if (exitCode != 0)
                        {
                            ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.UnknownError, operationType, $@"exitCode = {exitCode}", "PostInstall");
                            logger.Error("Failed to execute PostInstallLogic");
                            return;
                        }
                        // The whole-installation timer is stopped only on this successful install
                        // path.
                        ExitStatusLogger.StopMeasuringInstallStepTime(ExitStatusLogger.InstallStep.WholeInstallation);
                        ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.Success, operationType, $@"exitCode = {exitCode}");
                    }
                }

                catch (Exception exc)
                {
                    // A step that throws fails the run with exit code 1, even after earlier steps
                    // returned 0.
                    exitCode = 1;
                    ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.UnknownError, operationType, $@"exception thrown: " + exc.Message + "\n" + exc.StackTrace, "Exception");
                    logger.Error("Unknown error happened!! message: " + exc.Message + "\n" + exc.StackTrace);
                    return;
                }

                finally
                {
                    // Runs after every return inside the try, including early precondition
                    // returns, so each silent run writes last-run info under the Install or
                    // Uninstall subkey, and last-success info only when exitCode is 0.
                    InstallationInfo.UpdateExecutionResultInfo(exitCode == 0, !options.Uninstall);
                    ConsoleHelper.FreeConsole();
                    Current.Shutdown(exitCode);
                }
            }
            else
            {
                // In GUI mode, parse errors show a dialog instead of the main window, and Shutdown
                // is not called here.
                if (options.HasError)
                {
                    ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.UnknownError, null, $@"Command line argument errors: {string.Join(" ", options.ParsingErrors)}");
                    new ErrorMessageDialog(
                        string.Join("\r\n", options.ParsingErrors) +
                        "\r\nPlease check the",
                        "installation instruction manual",
                        Utils.UrlInstallationManual,
                        "for more details.").Show();
                }
                else
                {
                    new MainWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen }.Show();
                }
            }
        }

        /// <summary>
        /// Log file names come from the local date as installer_yyyyMMdd.log in the installer log
        /// directory, so runs on the same day share one file.
        /// </summary>
        private static NLog.Logger GetLogger()
        {
            var logFilePath = $@"{Util.GetLocalInstallerLogDirectory(SetupInstallVSTO.Utility.GetInstallerLocation())}/installer_{DateTime.Now:yyyyMMdd}.log";
            Logging.EnableLogfileOutput("InstallerDefaultLogger", logFilePath);
            return NLog.LogManager.GetLogger("InstallerDefaultLogger");
        }
    }

    /// <summary>
    /// Static holder for the effective arguments; Arguments stays null until App_Startup assigns
    /// it, and both lookups pass it to Util.
    /// </summary>
    internal static class CommandLineArguments
    {
        public static string[] Arguments { get; set; }

        public static bool Contains(string arg)
        {
            return Util.IsArgsContains(Arguments, arg);
        }

        /// <summary>
        /// Gets the input parameter argument. example --i-option filename
        /// </summary>
        /// <param name="arg">--i-option</param>
        /// <returns>filename if matched in the arguments, null in otherwise</returns>
        public static string GetInputParameter(string arg)
        {
            return Util.GetInputParameter(Arguments, arg);
        }
    }
}
