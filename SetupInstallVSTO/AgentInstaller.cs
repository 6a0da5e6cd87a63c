/*
 * Installs and removes the agent executable: Install downloads it, checks its signature and runs
 * it with the "install-bd" command line. UnInstall stops its scheduled tasks, runs it with
 * "uninstall-bd", deletes the tasks and kills matching processes. In debug mode with the Visual
 * Studio project agent option, Install skips the download and runs the agent in-process through
 * the debug assembly loader. The only shared state is two NLog loggers, set up in the static
 * constructor, and a download callback. Each log helper writes to both loggers.
 */
using ZalriTro;
using NLog;
using SetupInstallCommon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static SetupInstallCommon.Util;

namespace SetupInstallVSTO
{
    /// <summary>
    /// Static-only class; nothing holds state between calls except the loggers and
    /// OnAgentDownloadFinished.
    /// </summary>
    public class AgentInstaller
    {
        /// <summary>
        /// Data contract type whose only serialized member is the version string.
        /// </summary>
        [DataContract]
        public class ApiVersion
        {
            [DataMember]
            public string version;
        }

        /// <summary>
        /// First argument of the agent command line on both install paths, the executable path and
        /// the debug DLL path, so both run the same subcommand.
        /// </summary>
        private static readonly string s_subcommand_install_bd = "install-bd";

        /// <summary>
        /// Static readonly fields may still be assigned inside the static constructor, so the null
        /// here is replaced before any method can use the loggers.
        /// </summary>
        private static readonly NLog.Logger s_logger = null;
        private static readonly NLog.Logger s_display_logger = null;


        // This callback function will be invoked when an agent download completes.
        public static Action OnAgentDownloadFinished { get; set; }

        /// <summary>
        /// Runs once before the first use of the class; console output is enabled for the default
        /// logger before that logger is fetched.
        /// </summary>
        static AgentInstaller()
        {
            SetupInstallCommon.Logging.EnableConsoleOutput("InstallerDefaultLogger");
            s_logger = LogManager.GetLogger("InstallerDefaultLogger");
            s_display_logger = LogManager.GetLogger("UserDisplayLogger");
        }

        // throws an exception if failed
        public static async Task<bool> Install(AgentType type, INetwork network, string debugConfigPath, bool skipValidateTask, bool skipRegisterTask, bool isOffline, CancellationToken cancellationToken)
        {
            // The download target follows the current installer location and can be a UNC path,
            // which is handled after verification.
            string agentPath = GetAgentFilePath(Utility.GetInstallerLocation(), true);

            // Both conditions are required for the debug branch. It skips the download, the timing
            // and the signature check, and returns true unless it throws.
            if (GlobalDebugManager.GetManager().IsDebugMode && GlobalDebugManager.GetInstallManager().InstallerUseVisualStudioProjectAgent)
            {
                await RunInstallDebugMode(agentPath, type, debugConfigPath, skipValidateTask, skipRegisterTask);
                return true;
            }

            // The step timer brackets only the download; if DownloadAgentBinary throws, the stop
            // call is not reached and the exception goes to the caller.
            SetupInstallCommon.Logging.ExitStatusLogger.StartMeasuringInstallStepTime(SetupInstallCommon.Logging.ExitStatusLogger.InstallStep.DownloadAgent);
            await DownloadAgentBinary(agentPath, network, cancellationToken);
            SetupInstallCommon.Logging.ExitStatusLogger.StopMeasuringInstallStepTime(SetupInstallCommon.Logging.ExitStatusLogger.InstallStep.DownloadAgent);

            // Util.IsDebug() turns off the check. A bad signature returns false instead of
            // throwing, and the logged path has the user name masked.
            if (!Util.IsDebug() && !SignatureVerifier.Verify(agentPath, isOffline, s_logger))
            {
                string path = Util.MaskUserNameInUserProfileRelatedPath(agentPath);
                LogError("The signature of the agent is not valid. Path:" + path, null);
                return false;
            }

            // If we use a network path, copy the file locally to avoid slow full/partial traversals
            System.Uri agentUriPath = new System.Uri(agentPath);
            // The helper is run from a local copy when the path is UNC; that copy is checked
            // again, since the network file may have changed after the check above.
            if (agentUriPath.IsUnc)
            {
                // The copy goes under LocalApplicationData. UnInstall also deletes that location
                // when the programs path is UNC.
                string localAgentPath = GetAgentFilePath(InstallerLocation.LocalApplicationData, true);
                CopyFileSafety(agentPath, localAgentPath);
                if (!Util.IsDebug() && !SignatureVerifier.Verify(localAgentPath, isOffline, s_logger))
                {
                    LogError("The signature of the agent is not valid. Path:" + Util.MaskUserNameInUserProfileRelatedPath(localAgentPath), null);
                    return false;
                }
                ExecuteAgentInstallCommand(localAgentPath, type, debugConfigPath, skipValidateTask, skipRegisterTask);
            }
            else
            {
                ExecuteAgentInstallCommand(agentPath, type, debugConfigPath, skipValidateTask, skipRegisterTask);
            }
            // Reached only after the agent process exited with code 0, because any other exit code
            // throws in ExecuteAgentInstallCommand.
            return true;
        }

        // Uninstaller
        public static void UnInstall(AgentType type, bool isDeleteFolder, bool skipRegisterTask, bool deleteSettingFiles = false)
        {
            // Only the Service and Startup types run agent steps; any other type only reaches the
            // optional folder deletion below.
            LogInfo("Execute uninstall");
            if (type == AgentType.Service)
            {
                InstallerLocation installerLocation = Utility.GetInstallerLocation();
                string updaterTaskName = GetUpdaterTaskName(installerLocation);
                string serviceTaskName = GetServiceTaskName(installerLocation);
                string serviceOneTimeTaskName = GetOneTimeServiceTaskName(installerLocation);
                // Tasks are disabled and stopped before the agent's own uninstall and deleted only
                // after it. DisableAndStopTaskScheduler rethrows, so a failure here ends UnInstall
                // before the agent runs.
                if (!skipRegisterTask)
                {
                    DisableAndStopTaskScheduler(updaterTaskName);
                    DisableAndStopTaskScheduler(serviceTaskName);
                    DisableAndStopTaskScheduler(serviceOneTimeTaskName);
                }

                // Failures inside are logged as warnings and not thrown, so the task deletion and
                // process kill below still run.
                ExecuteAgentUninstall(installerLocation);

                if (!skipRegisterTask)
                {
                    DeleteTaskScheduler(updaterTaskName);
                    DeleteTaskScheduler(serviceTaskName);
                    DeleteTaskScheduler(serviceOneTimeTaskName);
                }

                KillAllAgentProcess();
            }
            else if (type == AgentType.Startup)
            {
                // For Startup, processes are killed first and then the agent binary is run with
                // uninstall-bd. Exceptions from that run are not caught and leave UnInstall.
                KillAllAgentProcess();
                ExecuteStartupUninstall();
            }

            if (isDeleteFolder)
            {
                InstallerLocation installerLocation = Utility.GetInstallerLocation();
                DeleteFolders(installerLocation, deleteSettingFiles);

                // When installed on a network path, local paths are also deleted
                if (IsUncPath(GetProgramsPath(installerLocation, true)))
                {
                    DeleteFolders(InstallerLocation.LocalApplicationData, deleteSettingFiles);
                }
            }
        }


        private static string[] CreateUpdaterRegisterArgument(string subCommand, AgentType type, string debugConfigPath, bool skipTaskValidation, bool skipRegisterTask)
        {
            var updaterRegisterArgument = new List<string> {
             subCommand,
             $"--addinrooturl=https://{Utility.GetRootDomain()}",
             $"--updaterrooturl=https://{Utility.GetRootDomain()}",
             $"--sortkey={Utility.GetSortKey()}",
             $"--channel={Utility.GetChannel()}",
             $"--agenttype={Util.GetAgentTypeString(type)}",
            };

            if (!string.IsNullOrEmpty(debugConfigPath))
            {
                updaterRegisterArgument.Add($"--debugconfigpath={debugConfigPath}");
            }

            if (skipRegisterTask)
            {
                updaterRegisterArgument.Add("--skipregistertask");
            }

            if (skipTaskValidation)
            {
                updaterRegisterArgument.Add("--skiptaskvalidation");
            }

            return updaterRegisterArgument.ToArray();
        }

        /// <summary>
        /// The directory is created first so the copy or create below cannot fail on a missing
        /// folder. An existing file at agentPath is never overwritten. The first configured
        /// LocalAgentFilePath wins, install manager before agent manager, and an empty file is the
        /// fallback. agentPath is not passed on to the DLL run, which only needs the file to exist
        /// at the expected location.
        /// </summary>
        async private static Task RunInstallDebugMode(string agentPath, AgentType type, string debugConfigPath, bool skipValidateTask, bool skipRegisterTask)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(agentPath));

            if (GlobalDebugManager.GetInstallManager().Config.LocalAgentFilePath != null && !File.Exists(agentPath))
            {
                // If agent file doesn't exist, copy local file to expected path.
                File.Copy(GlobalDebugManager.GetInstallManager().Config.LocalAgentFilePath, agentPath);
            }
            else if (GlobalDebugManager.GetAgentManager().Config.LocalAgentFilePath != null && !File.Exists(agentPath))
            {
                // If agent file doesn't exist, copy local file to expected path.
                File.Copy(GlobalDebugManager.GetAgentManager().Config.LocalAgentFilePath, agentPath);
            }
            else if (!File.Exists(agentPath))
            {
                // Create an empty file at the expected path
                await File.Create(agentPath).DisposeAsync();
            }
            await ExecuteAgentInstallCommandDll(type, debugConfigPath, skipValidateTask, skipRegisterTask);
        }

        /// <summary>
        /// Runs the same install-bd arguments through the debug assembly loader inside this
        /// process. A nonzero exit code becomes an InvalidOperationException, and that or any
        /// loader exception is logged and rethrown.
        /// </summary>
        async private static Task ExecuteAgentInstallCommandDll(AgentType type, string debugConfigPath, bool skipValidateTask, bool skipRegisterTask)
        {
            s_logger.Trace("---------------------------------------------------------------------------------------");
            s_logger.Trace("RUNNING IN AGENT VISUAL STUDIO DEBUG MODE. ");
            s_logger.Trace("CHECK DEBUG CONSOLE OUTPUT FOR AGENT OUTPUT.");
            s_logger.Trace("---------------------------------------------------------------------------------------");

            string[] updaterRegisterArgument = CreateUpdaterRegisterArgument(s_subcommand_install_bd, type, debugConfigPath, skipValidateTask, skipRegisterTask);

            try
            {
                int exitCode = await VSDebugAgentAssemblyLoader.RunAgentCommand(updaterRegisterArgument, s_logger);
                if (exitCode != 0)
                {
                    throw new InvalidOperationException($"[DEBUG MODE] Failed to execute updater install from dll. ExitCode:{exitCode}. Check Debug Output for more details.");
                }
            }
            catch (Exception ex)
            {
                // The null-coalescing keeps the log call from receiving a null message.
                LogError(ex.Message ?? "", ex);
                throw;
            }
        }

        /// <summary>
        /// Each argument is quoted with QuoteArgument and joined with spaces into one command-line
        /// string. Positive and negative exit codes both throw; a negative code first logs a
        /// localized message. Every failure is logged again in the catch and rethrown to Install.
        /// </summary>
        private static void ExecuteAgentInstallCommand(string updaterPath, AgentType type, string debugConfigPath, bool skipValidateTask, bool skipRegisterTask)
        {
            string[] updaterRegisterArgument = CreateUpdaterRegisterArgument(s_subcommand_install_bd, type, debugConfigPath, skipValidateTask, skipRegisterTask);
            string argument = string.Join(" ", updaterRegisterArgument.Select(QuoteArgument));
            LogInfo("Execute Updater. updater path:" + updaterPath + " arguments:" + argument);
            try
            {
                using (Process process = new())
                {
                    process.StartInfo.Arguments = argument;
                    process.StartInfo.FileName = updaterPath;
                    ExecuteProcess(process);
                    // ExitCode can be read here because ExecuteProcess has already waited for the
                    // process to exit.
                    int exitCode = process.ExitCode;

                    if (exitCode > 0)
                    {
                        throw new Exception($"Failed to execute updater install. ExitCode:{process.ExitCode}");
                    }

                    else if (exitCode < 0)
                    {
                        // Format arguments are the exit code, the agent path and the literal
                        // "300MB", in that order. A plain new Exception() is passed only because
                        // LogError requires an exception.
                        string msg = String.Format(Localization.ErrorMessage_AgentIsTerminatedByUnexpectedly, process.ExitCode, updaterPath, "300MB") + "\n";
                        LogError(msg, new Exception());
                        throw new Exception($"Failed to execute updater install. ExitCode:{process.ExitCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Failed to execute updater install. UpdaterPath:" + updaterPath, ex);
                throw;
            }
        }

        /// <summary>
        /// Arguments with no space, tab or quote, and null or empty ones, are returned unchanged.
        /// The others are escaped for the usual Windows command-line parsing rules and wrapped in
        /// quotes.
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            if (string.IsNullOrEmpty(arg) || arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return arg;
            }
            // A run of backslashes before a quote is doubled and the quote gets its own backslash.
            // For example, a\"b c becomes a\\\"b c, so the target process reads back a\"b c.
            string escaped = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they do not escape the closing quote. For
            // example, C:\my dir\ becomes "C:\my dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// The programs folder is always deleted; setting files are removed only on request.
        /// </summary>
        private static void DeleteFolders(InstallerLocation instLoc, bool deleteSettingFiles)
        {
            string programsPath = GetProgramsPath(instLoc, true);
            LogInfo($"Delete Folders. Installer Location:{instLoc} directory:{programsPath}");
            DeleteDirectoryWithFailureRetries(programsPath);

            if (deleteSettingFiles)
            {
                DeleteSettingFiles(instLoc);
            }
        }

        /// <summary>
        /// Makes up to 20 recursive delete attempts, 3 seconds apart, which is about a minute at
        /// worst. After the last failure it returns without throwing, so callers cannot tell the
        /// folder survived.
        /// </summary>
        private static void DeleteDirectoryWithFailureRetries(string directory)
        {
            if (!Directory.Exists(directory))
            {
                LogInfo("Deleting folders wasn't executed because folder doesn't exist. path:" + directory);
                return;
            }
            int deleteFolderMaxRepeat = 20;
            for (int i = 0; i < deleteFolderMaxRepeat; i++)
            {
                try
                {
                    Directory.Delete(directory, true);
                    LogInfo("Delete directory Successfully. Path:" + directory);
                    break;
                }
                catch (Exception exception)
                {
                    LogWarning("Failed to delete directory. Path:" + directory, exception);
                    Thread.Sleep(3000);
                    continue;
                }
            }
        }

        /// <summary>
        /// Under the root path it deletes every subdirectory except the local installer directory,
        /// and it deletes the root's top-level files. It then deletes top-level files in the data
        /// root, leaving that folder's subdirectories alone. Any exception, including a missing
        /// data root during enumeration, ends the method with a warning and is never thrown.
        /// </summary>
        private static void DeleteSettingFiles(InstallerLocation instLoc)
        {
            try
            {
                string drasaTorRootPath = GetDrasaTorRootPath(instLoc, true);

                if (drasaTorRootPath == null)
                {
                    return;
                }

                if (!Directory.Exists(drasaTorRootPath))
                {
                    return;
                }
                LogInfo("Delete setting files in " + drasaTorRootPath);

                string skipPath = GetLocalInstallerDirectory(instLoc, true);

                foreach (var directory in Directory.EnumerateDirectories(drasaTorRootPath))
                {
                    // Plain ordinal string comparison: skipPath must match the enumerated path
                    // exactly, including case and any trailing separator, or the installer
                    // directory is deleted too.
                    if (skipPath != directory)
                    {
                        DeleteDirectoryWithFailureRetries(directory);
                    }
                }

                foreach (var file in Directory.EnumerateFiles(drasaTorRootPath))
                {
                    DeleteFileWithFailureRetries(file);
                }

                drasaTorRootPath = GetDrasaTorDataRootPath(instLoc, true);

                foreach (var file in Directory.EnumerateFiles(drasaTorRootPath))
                {
                    DeleteFileWithFailureRetries(file);
                }
            }
            catch (Exception ex)
            {
                LogWarning("An unknown error occurred while deleting setting files.", ex);
            }
        }

        /// <summary>
        /// Makes up to 5 attempts, 1 second apart, without throwing. Success is logged only when an
        /// earlier attempt failed, so a first-try delete stays quiet.
        /// </summary>
        private static void DeleteFileWithFailureRetries(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            // Trying a few times in case there is an exception
            int deleteRetryCount = 5;
            bool hasError = false;
            for (int i = 0; i < deleteRetryCount; i++)
            {
                try
                {
                    File.Delete(filePath);

                    if (hasError)
                    {
                        LogInfo("Delete file Successfully. Path: " + filePath);
                    }
                    break;
                }
                catch (Exception exception)
                {
                    hasError = true;

                    LogWarning("Failed to delete file. Path:" + filePath, exception);
                    Thread.Sleep(1000);
                    continue;
                }
            }
        }

        /// <summary>
        /// Returns the resolved path, which may be null or empty; the uninstall command runs only
        /// when that file exists.
        /// </summary>
        private static string ExecuteStartupUninstall()
        {
            string updaterPath = GetAgentRealFilePath(Utility.GetInstallerLocation(), true);

            if (String.IsNullOrEmpty(updaterPath))
            {
                return updaterPath;
            }

            if (File.Exists(updaterPath))
            {
                ExecuteUninstallDrasaTor(updaterPath);
            }
            return updaterPath;
        }

        /// <summary>
        /// Prefers the path registered in Task Scheduler, then falls back to the computed agent
        /// path. It returns null when neither file exists or when any lookup throws.
        /// </summary>
        private static string GetAgentFilePathForUninstallation(InstallerLocation instLoc)
        {
            try
            {
                string updaterPath = TaskSchedulerUtil.GetRegisteredAgentPath(Utility.GetInstallerLocation());
                if (!string.IsNullOrEmpty(updaterPath) && File.Exists(updaterPath))
                {
                    return updaterPath;
                }
                s_logger.Warn("Agent is not found from Task Scheduler.");

                updaterPath = GetAgentFilePath(instLoc, true);

                if (!string.IsNullOrEmpty(updaterPath) && File.Exists(updaterPath))
                {
                    return updaterPath;
                }
                s_logger.Warn("Agent is not found from GetAgentFilePath.");

                // Agent is not found.
                return null;
            }
            catch (Exception exception)
            {
                LogWarning($"Failed to get agent file path for uninstallation. InstallerLocation:{instLoc}", exception);
                return null;
            }
        }

        /// <summary>
        /// Unlike the Startup path, failures of the agent's uninstall are logged as warnings and
        /// swallowed here.
        /// </summary>
        private static void ExecuteAgentUninstall(InstallerLocation installerLocation)
        {
            string updaterPath = GetAgentFilePathForUninstallation(installerLocation);

            if (string.IsNullOrEmpty(updaterPath) || !File.Exists(updaterPath))
            {
                s_logger.Warn("Agent is not found. Skip uninstallation using Agent.");
                return;
            }

            try
            {
                ExecuteUninstallDrasaTor(updaterPath);
            }
            catch (Exception e)
            {
                s_logger.Warn(e, "Failed to execute agent uninstall command.");
            }
        }

        /// <summary>
        /// Waits for the agent to exit but does not read its exit code, so an uninstall that fails
        /// inside the agent goes unnoticed here.
        /// </summary>
        private static void ExecuteUninstallDrasaTor(string updaterPath)
        {
            using Process process = new();
            process.StartInfo.Arguments = "uninstall-bd";
            process.StartInfo.FileName = updaterPath;
            ExecuteProcess(process);
        }

        /// <summary>
        /// Creates the target folder before downloading. The callback fires only after the download
        /// completes without throwing, and the null-conditional call allows no subscriber.
        /// </summary>
        public async static Task DownloadAgentBinary(string agentFilePath, INetwork network, CancellationToken cancellationToken)
        {
            DirectoryInfo directoryInfo = Directory.CreateDirectory(Path.GetDirectoryName(agentFilePath));
            LogInfo("Created directory " + directoryInfo.FullName);
            System.Uri webUrl = new System.Uri(GetAgentURL());
            LogInfo($"Download agent from: {webUrl} to: {agentFilePath}");
            await network.DownloadFileAsync(webUrl, agentFilePath, 1800000u, s_logger, cancellationToken);
            LogInfo("Download has finished successfully.");
            OnAgentDownloadFinished?.Invoke();
        }

        /// <summary>
        /// Logs and rethrows; UnInstall relies on this to stop before running the agent's
        /// uninstall.
        /// </summary>
        public static void DisableAndStopTaskScheduler(string taskName)
        {
            try
            {
                LogInfo("Disable and stop task scheduler. taskname:" + taskName);
                TaskSchedulerUtil.DisableAndStopTaskScheduler(taskName);
            }
            catch (Exception e)
            {
                LogError($"Failed to disable and stop TaskName: " + taskName, e);
                throw;
            }
        }

        /// <summary>
        /// Logs and rethrows, so one failed deletion stops the deletion of the remaining tasks in
        /// UnInstall.
        /// </summary>
        public static void DeleteTaskScheduler(string taskName)
        {
            try
            {
                LogInfo("Delete task scheduler. taskname:" + taskName);
                TaskSchedulerUtil.DeleteTaskScheduler(taskName);
            }
            catch (Exception e)
            {
                LogError($"Failed to stop TaskName: " + taskName, e);
                throw;
            }
        }

        /// <summary>
        /// Every log helper writes the same entry to both the default logger and the user display
        /// logger.
        /// </summary>
        private static void LogError(string msg, Exception ex)
        {
            s_logger.Error(ex, msg);
            s_display_logger.Error(ex, msg);
        }

        private static void LogWarning(string msg, Exception ex)
        {
            s_logger.Warn(ex, msg);
            s_display_logger.Warn(ex, msg);
        }

        private static void LogInfo(string msg)
        {
            s_logger.Info(msg);
            s_display_logger.Info(msg);
        }

        /// <summary>
        /// Forces shell execution with no redirection, since .NET allows output redirection only
        /// when UseShellExecute is false. It blocks with no timeout until the process exits. The
        /// "finished successfully" line is logged whatever the exit code; callers check it
        /// themselves.
        /// </summary>
        private static void ExecuteProcess(Process proc)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            LogInfo("Command Start: " + proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.RedirectStandardError = false;
            proc.StartInfo.RedirectStandardOutput = false;
            proc.Start();
            proc.WaitForExit();
            LogInfo($"Command has finished successfully. (Elapsed: {stopwatch.Elapsed.TotalSeconds:F2} seconds)");
        }

        /// <summary>
        /// Uses the same root domain and channel that CreateUpdaterRegisterArgument passes to the
        /// agent.
        /// </summary>
        private static string GetAgentURL()
        {
            return Util.GetAgentURL($"https://{Utility.GetRootDomain()}", Utility.GetChannel());
        }

        /// <summary>
        /// Kills every process whose full path equals the agent path for the per-user, per-machine
        /// or LocalApplicationData location, compared case-insensitively. Kill failures are logged.
        /// Any exception while reading a process's path is ignored, and the loop moves on to the
        /// next process. It does not wait for the killed processes to exit.
        /// </summary>
        public static void KillAllAgentProcess()
        {
            Process[] processes = Process.GetProcesses();

            if (processes == null || processes.Length == 0)
            {
                return;
            }

            string updaterPathPerUser = GetAgentFilePath(InstallerLocation.PerUser, true);
            string updaterPathPerMachine = GetAgentFilePath(InstallerLocation.PerMachine, true);
            string updaterPathLocalApplicationData = GetAgentFilePath(InstallerLocation.LocalApplicationData, true);

            for (int i = 0; i < processes.Length; i++)
            {
                try
                {
                    Process proc = processes[i];
                    string procFullPath = GetProcessFullPath(proc);

                    bool isAgentProcess =
                        updaterPathPerUser.Equals(procFullPath, StringComparison.OrdinalIgnoreCase) ||
                        updaterPathPerMachine.Equals(procFullPath, StringComparison.OrdinalIgnoreCase) ||
                        updaterPathLocalApplicationData.Equals(procFullPath, StringComparison.OrdinalIgnoreCase)
                        ;

                    try
                    {
                        if (isAgentProcess)
                        {
                            proc.Kill();
                        }
                    }
                    catch (Exception exception)
                    {
                        LogWarning($"Failed to kill process. proc full path:{procFullPath}", exception);
                    }
                }
                catch { }
            }
        }
    }
}
