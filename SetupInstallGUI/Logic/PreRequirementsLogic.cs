/*
 * Installs missing prerequisites by running a helper program embedded as a resource. Execute
 * collects one flag per missing component, the .NET Framework and the VSTO runtime, and runs the
 * helper with those flags and a temp log path. It then copies the helper's log lines into the
 * installer log and returns the helper's exit code. Nothing runs when checking is skipped or
 * nothing is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using static SetupInstallCommon.Util;

namespace SetupInstallGUI.Logic
{
    public class PreRequirementsLogic
    {
        private const string Title = "SetupInstallPreRequirements";
        /// <summary>
        /// Returns 0 when skipped or when nothing is missing, the helper's exit code when it ran,
        /// and 1 when running it or reading its log threw.
        /// </summary>
        public static int Execute(bool skipDependencyChecking)
        {
            var logger = LogManager.GetLogger("InstallerDefaultLogger");
            if (skipDependencyChecking)
            {
                logger.Info("Dependency check for .NET framework and VSTO runtime is skipped.");
                return 0;
            }
            var cmd = new List<string>();
            if (!IsDotnetFrameworkInstalled())
            {
                logger.Info(".Net Framework is not Installed.");
                cmd.Add("/dotnet-framework");
            }
            // A "/skip-vsto" command-line argument leaves out the VSTO install even when the
            // runtime is missing.
            if (!IsInstalledTargetVSTO() && !CommandLineArguments.Contains("/skip-vsto"))
            {
                logger.Info("VSTO Runtime is not Installed.");
                cmd.Add("/vsto");
            }
            if (cmd.Count == 0)
            {
                logger.Info("ALl required libraries have been installed. Pre-requirement installation is skipped.");
                return 0;                
            }
            // The child writes its log to this temp file, which is read back once it exits and
            // then deleted. The path is quoted, since it may hold a space.
            var tempFilePath = Path.GetTempFileName();
            cmd.Add("/log");
            cmd.Add($"\"{tempFilePath}\"");
            try
            {
                // The arguments are joined with spaces, for example: /dotnet-framework /vsto /log
                // "C:\Temp\tmp1.tmp". The exit code is read below, so this call must return only
                // after the helper has exited.
                var process =
                    ExecuteBytesFileAndWait(Title, string.Join(' ', cmd),
                    Properties.Resources.SetupInstallPreRequirements);
                var lines = File.ReadAllLines(tempFilePath) ?? new string[] { };
                // The layout is switched to the bare message so the helper's lines appear as
                // written, and the default layout is put back after the loop.
                SetupInstallCommon.Logging.SwitchCustomCallbackLayout("InstallerDefaultLogger", "UIConsole", "${message}");
                foreach (var line in lines)
                {
                    logger.Info(line);
                }
                SetupInstallCommon.Logging.SwitchCustomCallbackLayout("InstallerDefaultLogger", "UIConsole", SetupInstallCommon.Logging.DefaultLayout);

                if (process.ExitCode == 0)
                {
                    logger.Info("Required library installation succeeded.");
                }

                return process.ExitCode;
            }
            catch (Exception e)
            {
                logger.Error(e);
                LogManager.GetLogger("UserDisplayLogger").Error("Failed to install .NET or VSTO Runtime. Administrative privilege is neccessary to install .NET or VSTO Runtime. Please contact your IT team to have DrasaTor installed on your machine if you don't have administrative priviledges.");
                return 1;
            }
            finally
            {
                // Runs on every path, including failure, so the temp log never stays behind.
                TryDeleteSeveralTimes(tempFilePath, logger);
            }
        }
    }
}
