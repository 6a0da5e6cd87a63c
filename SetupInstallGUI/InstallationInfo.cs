/*
 * Publishes whether this is a new installation and records run results in InstallerRegistry. A new
 * installation means there is no installer file at the installer path and no LastSuccessTime value
 * under the Install subkey. After a run, last-run time and version are always written, and
 * last-success values only on success. Both use the same timestamp.
 */
using System.IO;
using NLog;
using SetupInstallCommon;
using SetupInstallVSTO;

namespace SetupInstallGUI
{
    internal static class InstallationInfo
    {
        internal static void StoreInitStatusInfoToGlobalDiagnosticsContext()
        {
            Logging.SetupInstallationStatusInfoInContext(IsNewInstallation, InstallerRegistry.DoesLastSuccessInfoExist());
        }

        /// <summary>
        /// A flag if the current installation is a new installation or not 
        /// </summary>
        internal static bool IsNewInstallation => !HasInstallationFile && !InstallerRegistry.DoesLastSuccessInfoExist();

        internal static void UpdateExecutionResultInfo(bool success, bool isInstall)
        {
            var dateTime = DateTime.Now;
            // One DateTime.Now is shared by both writes, so on success the last-run and
            // last-success times match exactly.
            InstallerRegistry.UpdateLastRunInfo(dateTime, Utils.GetVersion(), isInstall);

            if (success)
            {
                InstallerRegistry.UpdateLastSuccessInfo(dateTime, Utils.GetVersion(), isInstall);
            }
        }

        public static bool HasInstallationFile =>
            File.Exists(
                    SetupInstallCommon.Util.GetInstallerPath(Utility.GetInstallerLocation()));
    }
}
