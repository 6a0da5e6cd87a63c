/*
 * Reports whether any process named WINWORD is running and logs each one's ID and name; it returns
 * false both when none runs and when the lookup fails.
 */
using System;
using System.Diagnostics;
using NLog;

namespace SetupInstallCommon
{
    public class CheckWordProcessLogic
    {
        private static readonly Logger s_logger = LogManager.GetLogger("InstallerDefaultLogger");
        public static bool CheckAndLogRunningWordApps()
        {
            try
            {
                Process[] procs = Process.GetProcessesByName("WINWORD");
                // GetProcessesByName returns an empty array when nothing matches, so the length
                // test decides.
                if (procs == null || procs.Length == 0)
                {
                    return false;
                }
                foreach (var proc in procs)
                {
                    s_logger.Info($"Microsoft Word is currently running. Process ID: {proc.Id}, Process Name: {proc.ProcessName}");
                }
                return true;
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed to check Word process status.");
                return false;
            }
        }

    }
}
