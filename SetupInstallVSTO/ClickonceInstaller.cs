/*
 * Installs and uninstalls an add-in by running VSTOInstaller.exe as a child process and reading
 * its exit code. Install drives InstallOnce in a retry loop. After a security failure it switches
 * to interactive mode, unless the caller asked for silent mode, and after a not-installed result
 * it moves the ClickOnce cache aside; it then logs one summary message. Each InstallOnce points
 * the per-user Deployment LogFilePath value in both registry views at fresh temp files, runs the
 * installer, and afterwards reads the logs back and restores the old values. The installer path
 * and both loggers are resolved once in the static constructor and shared by all methods.
 */
using Microsoft.Win32;
using NLog;
using SetupInstallCommon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Process = System.Diagnostics.Process;

namespace SetupInstallVSTO;

public class ClickonceInstaller
{
    /// <summary>
    /// Receives all progress and diagnostic messages, while s_display_logger below gets only the
    /// failure messages written for the user.
    /// </summary>
    private static readonly Logger s_logger;
    private static readonly Logger s_display_logger;

    /// <summary>
    /// Exit codes of VSTOInstaller.exe that this class branches on; any other non-zero code is
    /// reported as an unknown error.
    /// </summary>
    private const int VSTOEXITCODE_SUCCESS = 0;
    private const int VSTOEXITCODE_CANNOT_DOWNLOAD = -203;
    private const int VSTOEXITCODE_SECURITY = -300;
    private const int VSTOEXITCODE_NOTINSTALLED = -400;

    /// <summary>
    /// Bounds the retry loop in Install. The check compares the count of recorded codes, the -99999
    /// sentinel included, so before run k the set holds k-1 entries and at most six runs happen.
    /// </summary>
    private const int MAX_INSTALL_RETRY_CNT = 5;

    private static readonly string s_comDir;
    private static readonly string s_comDirX86;
    private static readonly string s_vstoInstallerPath;

    static ClickonceInstaller()
    {
        s_comDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
        s_comDirX86 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
        // Must come after the two folder assignments, because ResolveVstoInstallerPath reads
        // s_comDir and s_comDirX86 while the class is still being initialised.
        s_vstoInstallerPath = ResolveVstoInstallerPath();
        Logging.EnableConsoleOutput("InstallerDefaultLogger");
        s_logger = LogManager.GetLogger("InstallerDefaultLogger");
        s_display_logger = LogManager.GetLogger("UserDisplayLogger");
    }

    /// <summary>
    /// One registry view's redirected installer log: the temp file path set by InstallOnce and the
    /// previous LogFilePath value, which is null when there was none, so that value can be put back
    /// afterwards.
    /// </summary>
    private class LogFileInfo
    {
        public string LogFilePath { get; set; } = null!;
        public string? OldLogFilePath { get; set; }
        public RegistryView View { get; set; }
    }

    /// <summary>
    /// Prefers the copy under CommonProgramFiles, then the one under CommonProgramFilesX86. If
    /// neither exists it still returns the first path, so a missing installer only shows up when a
    /// process is started from it.
    /// </summary>
    private static string ResolveVstoInstallerPath()
    {
        var comDirPath = Path.Combine(s_comDir, "microsoft shared", "VSTO", "10.0", "VSTOInstaller.exe");
        if (!string.IsNullOrEmpty(s_comDir) && File.Exists(comDirPath))
        {
            return comDirPath;
        }

        var comDirX86Path = Path.Combine(s_comDirX86, "microsoft shared", "VSTO", "10.0", "VSTOInstaller.exe");
        if (!string.IsNullOrEmpty(s_comDirX86) && File.Exists(comDirX86Path))
        {
            return comDirX86Path;
        }

        return comDirPath;
    }

    public static bool Install(string title, string id, string url, bool argSilentMode)
    {
        s_logger.Info(title + " installation started.");

        int RetryInstall()
        {
            // Holds every exit code seen so far, seeded with the -99999 sentinel on the first
            // pass; a code that repeats ends the loop. Trace: the silent run returns -300, the
            // mode turns interactive, and the second run returns -300 again. That code is already
            // in the set, so the loop stops and returns -300.
            var occurredExitCode = new HashSet<int>();
            var isRetrySilent = true;
            var exitCode = -99999;
            while (exitCode != VSTOEXITCODE_SUCCESS 
                && !occurredExitCode.Contains(exitCode) 
                && occurredExitCode.Count() <= MAX_INSTALL_RETRY_CNT)
            {
                // Skipped only on the first pass while the set is empty, so every retry waits two
                // seconds first.
                if (occurredExitCode.Count() != 0)
                {
                    // To improve probability for full install success.
                    Thread.Sleep(2000);
                }
                // Recording the previous code before the run makes the loop condition test each
                // new code against all earlier ones.
                occurredExitCode.Add(exitCode);
                exitCode = InstallOnce(id, url, isRetrySilent);
                if (exitCode == VSTOEXITCODE_SECURITY)
                {
                    if (argSilentMode)
                    {
                        // When installer works in silent mode, it doesn't work with retry in non-silent mode.
                        break;
                    }
                    // Later runs omit /silent, and the flag is never set back to true within this
                    // call.
                    isRetrySilent = false;
                }
                else if (exitCode == VSTOEXITCODE_NOTINSTALLED)
                {
                    // Moves the ClickOnce cache aside before the next pass; a failure there is
                    // only logged and the loop continues.
                    DeleteCache();

                    // Don't break due to some patch need to retry when it is notinstalled.
                }
            }
            // This is 0 on success, the repeated code when a repeat stopped the loop, the sixth
            // run's code when the count ran out, or -300 when silent mode broke out.
            return exitCode;
        }

        // Writes the single summary line. Only failures also go to the display logger, and -400 as
        // well as every unlisted code fall into the unknown-error branch.
        void LogResult(int resultCode)
        {
            if (resultCode == VSTOEXITCODE_SECURITY)
            {
                if (argSilentMode)
                {
                    var message = title + " Instalation has failed due to security issues.  Please retry installer without silent option.";
                    s_logger.Error(message);
                    s_display_logger.Error(message);
                }
                else
                {
                    var message = title + " Instalation has failed due to security issues.";
                    s_logger.Error(message);
                    s_display_logger.Error(message);
                }
            }
            else if (resultCode == VSTOEXITCODE_CANNOT_DOWNLOAD)
            {
                var message = title + " Instalation has failed due to network issue.  Please contact your IT team. Have you confirmed you have access to dl.drasator.com?";
                s_logger.Error(message);
                s_display_logger.Error(message);
            }
            else if (resultCode == VSTOEXITCODE_SUCCESS)
            {
                s_logger.Info(title + " Instalation succeeded.");
            }
            else
            {
                // resultCode == VSTOEXITCODE_NOTINSTALLED: may suggests failure of clickonce cache deletion.
                var message = title + " Instalation has failed due to unknown error.";
                s_logger.Error(message);
                s_display_logger.Error(message);
            }
        }

        int exitCode = RetryInstall();
        LogResult(exitCode); // Log once.
        // Only exit code 0 counts as success; the numeric code itself is not returned to the
        // caller.
        return exitCode == 0;
    }

    /// <summary>
    /// Uninstalls only when the add-in's registry entry holds a Manifest value containing .vsto.
    /// Any exception, including a failed process start, is logged as "not installed" and swallowed.
    /// </summary>
    public static void DeleteIfInstalled(string filename)
    {
        try
        {
            var url = GetManifestUrl(filename);
            if (!string.IsNullOrEmpty(url) && url.Contains(".vsto"))
            {
                s_logger.Info("deleting " + url);
                using var proc = new Process
                {
                    StartInfo = { Arguments = "/uninstall " + url + " /silent", FileName = s_vstoInstallerPath, UseShellExecute = true }
                };
                // Blocks until the uninstall finishes; its exit code is not examined.
                proc.Start();
                proc.WaitForExit();
            }
        }
        catch (Exception)
        {
            s_logger.Info(filename + " is not installed. Skipping Uninstall.");
        }
    }

    /// <summary>
    /// Returns null when the key or the Manifest value is absent, when the value is not a string,
    /// or when opening throws. The key is requested with read-write subtree checking, though only a
    /// read follows.
    /// </summary>
    public static string? GetManifestUrl(string AppName)
    {
        // AppName == e.g. WdSkyLineAddin.x
        try
        {
            string keyName = @"SOFTWARE\Microsoft\Office\Word\Addins\" + AppName;
            using (var mainRegkey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
            {
                using (var key = mainRegkey.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    return key?.GetValue("Manifest") as string;
                }
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs the installer once and returns its raw exit code. Before the run, both the 32-bit and
    /// 64-bit registry views get LogFilePath pointed at new temp files, and any .config file beside
    /// VSTOInstaller.exe is removed. Afterwards both logs are read back, 32-bit first,
    /// concatenated, and written out only on a non-zero code.
    /// </summary>
    public static int InstallOnce(string id, string url, bool isSilent)
    {
        LogFileInfo SetLogFileForVSTO(RegistryView view)
        {
            using (var mainRegkey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            {
                using (var key = mainRegkey.CreateSubKey(@"SOFTWARE\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment"))
                {
                    var oldLogFilePath = key.GetValue("LogFilePath");
                    // GetTempFileName creates an empty file, so the later ReadAllText finds a file
                    // even when the installer writes no log.
                    var logFilePath = Path.GetTempFileName();
                    key.SetValue("LogFilePath", logFilePath, RegistryValueKind.String);
                    return new LogFileInfo { LogFilePath = logFilePath, OldLogFilePath = (string?)oldLogFilePath, View = view };
                }
            }
        }

        string GetVSTOLogContent(LogFileInfo loginfo)
        {
            // Clickonce helpfully writes an error file that, if available, has useful diagnostic
            // information. The process return value is typically a generic code that doesn't say much
            // and only occasionally writes the log file.
            //
            // This needs party trick voodoo - we have to set LogFilePath before making the "in" call
            // but we can't know the path until after we have executed the command. In this case we
            // find out the path after, set it to somewhere new, execute the command, read the log file
            // that now exists, then restore the original setting.
            string log = File.ReadAllText(loginfo.LogFilePath);
            using (var mainRegkey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, loginfo.View))
            {
                using (var key = mainRegkey.CreateSubKey(@"SOFTWARE\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment"))
                {
                    // Restores the prior state exactly: a value that did not exist before is
                    // removed rather than left pointing at the deleted temp file.
                    if (loginfo.OldLogFilePath == null)
                    {
                        key.DeleteValue("LogFilePath");
                    }
                    else
                    {
                        key.SetValue("LogFilePath", loginfo.OldLogFilePath, RegistryValueKind.String);
                    }
                }
            }
            // A failed delete is ignored; the temp file stays behind, but the log text is still
            // returned.
            try
            {
                File.Delete(loginfo.LogFilePath);
            }
            catch (Exception)
            {
            }
            return log;
        }

        void DeleteConfigFile()
        {
            // Targets VSTOInstaller.exe.config next to the resolved installer; a failure only logs
            // a warning and the install goes ahead.
            var configFilePath = s_vstoInstallerPath + ".config";
            try
            {
                if (File.Exists(configFilePath))
                {
                    File.Delete(configFilePath);
                }
            }
            catch (Exception)
            {
                s_logger.Warn("Failed to delete config file. FilePath: " + configFilePath);
            }
        }

        // Set log file path of VSTO in registry
        var logView32 = SetLogFileForVSTO(RegistryView.Registry32);
        // Each view's LogFileInfo is kept so that GetVSTOLogContent can later read that view's log
        // and restore its previous value.
        var logView64 = SetLogFileForVSTO(RegistryView.Registry64);
        DeleteConfigFile();

        Process ExecuteVSTOInstall()
        {
            var filename = Path.GetFileNameWithoutExtension(url);
            s_logger.Info("Installing " + filename + " ... ");
            // Example: url X.vsto with id 42 gives "/install X.vsto?id=42", with " /silent"
            // appended only in silent mode; the logged name is X.
            var arg = "/install " + url + "?id=" + id + (isSilent ? " /silent" : "");
            var proc = new Process
            {
                StartInfo = { Arguments = arg, FileName = s_vstoInstallerPath, UseShellExecute = true }
            };

            proc.Start();
            proc.WaitForExit();
            return proc;
        }
        Process proc;
        string log;
        try
        {
            proc = ExecuteVSTOInstall();
        }
        finally
        {
            // After every run, also one that succeeds or cannot start, the logs are read, the
            // registry values restored and the temp files deleted; the log is written out only
            // on failure.
            log = GetVSTOLogContent(logView32);
            log += GetVSTOLogContent(logView64);
        }
        // Disposes the process handle on return. proc is always assigned here, because a failed
        // start leaves through the finally block with its exception.
        using var _ = proc;
        if (proc.ExitCode != 0)
        {
            s_logger.Warn($"Done with exit code: {proc.ExitCode}.\n{log}");

        }
        else
        {
            s_logger.Info($"Done with exit code: {proc.ExitCode}.");
        }

        return proc.ExitCode;
    }

    /// <summary>
    /// Rather than deleting Apps\2.0 under local app data, renames it to Apps\backup after removing
    /// any older backup, so only one backup is kept. A missing Apps\2.0 makes Move throw, and that
    /// is logged as a warning like any other failure.
    /// </summary>
    public static void DeleteCache()
    {
        try
        {
            s_logger.Info("Deleting ClickOnce cache...");
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appFolderPath = Path.Combine(localAppDataPath, "Apps", "2.0");
            var backupFolderPath = Path.Combine(localAppDataPath, "Apps", "backup");
            if (Directory.Exists(backupFolderPath))
            {
                new DirectoryInfo(backupFolderPath).Delete(true);
            }
            Directory.Move(appFolderPath, backupFolderPath);
        }
        catch (Exception ex)
        {
            s_logger.Warn($"Failed to delete ClickOnce cache. Exception: {ex}");
        }
    }

    // ここから先は不具合対応用のコード。
    public static int BugfixForTimeOutException(string id, string url, bool isSilent)
    {
        // Runs the same /install command line as InstallOnce but without log redirection, config
        // removal or retries, and returns the raw exit code.
        s_logger.Info("Pre-installation is executed.");

        var arg = "/install " + url + "?id=" + id + (isSilent ? " /silent" : "");
        using var proc = new Process
        {
            StartInfo = { Arguments = arg, FileName = s_vstoInstallerPath, UseShellExecute = true }
        };

        proc.Start();
        proc.WaitForExit();
        return proc.ExitCode;
    }
}
