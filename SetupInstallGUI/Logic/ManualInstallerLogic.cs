/*
 * Runs the installer in manual mode for install and uninstall, wrapping a QuateTec instance whose
 * network comes from the debug config's local agent file path. Install first removes an older
 * installation found in the registry hive picked by the installer location. An agent key wins and
 * ends that search; otherwise a registered ClickOnce manifest URL decides between an online and a
 * local ClickOnce removal. Only after that, and after a cancellation check, does QuateTec.Execute
 * run with the caller's options and token. Uninstall skips the old-version step and hands Execute
 * a fresh options object with three fields set.
 */
using Microsoft.Win32;
using NLog;
using SetupInstallCommon;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static SetupInstallCommon.Util;
using static SetupInstallVSTO.Utility;
using static SetupInstallVSTO.InstallerOptions;
using SetupInstallVSTO;

namespace SetupInstallGUI.Logic
{
    public class ManualInstallerLogic
    {
        /// <summary>
        /// If this key exists, its AgentType value selects which agent to uninstall before the new
        /// install.
        /// </summary>
        static readonly string s_agentRegKeyName = @"Software\DrasaTor\DrasaTorAlpha"; // BackwardCompatibility
        /// <summary>
        /// This key and the next are deleted when a local ClickOnce install is removed, so Word no
        /// longer lists those add-ins.
        /// </summary>
        static readonly string s_vsto64DrasaTorAlphaRegKeyName = @"Software\Microsoft\Office\Word\Addins\DrasaTorAlpha"; // BackwardCompatibility
        static readonly string s_vsto64DrasaTorHelperRegKeyName = @"Software\Microsoft\Office\Word\Addins\DrasaTorHelper"; // BackwardCompatibility

        private static Logger s_logger = LogManager.GetLogger("InstallerDefaultLogger");
        /// <summary>
        /// Returns -1 when old-version removal fails (unless the options skip that check) or when
        /// cancellation was already requested; otherwise it returns QuateTec.Execute's code, where
        /// 0 is logged as success.
        /// </summary>
        public static async Task<int> Install(InstallerOptions options, CancellationToken externalCancelableToken)
        {
            // Remove ClickOnce fo old version
            var success = await UninstallOldVersionClickonceOrAgent();
            // The old version is still uninstalled when the skip option is set; the option only
            // lets its failure pass.
            if (!options.SkipErrorCheckingForOldVersionUninstallation && !success)
            {
                s_logger.Error("Failed to uninstall old version.");
                return -1;
            }
            // The token is checked only here before Execute, so a cancel during the old-version
            // removal takes effect after that removal ends.
            if (externalCancelableToken.IsCancellationRequested)
            {
                // User pressed cancel button.
                return -1;
            }
            s_logger.Info("Manual Installer started.");
            var installer = new QuateTec(BuildNetwork(options));
            var retCode = await installer.Execute(options, externalCancelableToken);
            if (retCode == 0)
            {
                s_logger.Info("Manual Installer has finished successfully.");
            }
            return retCode;
        }

        // Why VSTO uninstaller doesn't uninstall automatically? : Because the value of "\HKLM\Software\Microsoft\Office\Word\Addins\$AddIn.Name\Manifest" is not clickonce manifest file path.
        private static async Task<bool> UninstallOldVersionClickonceOrAgent()
        {
            try
            {
                using (var hive = RegistryKey.OpenBaseKey(GetRegistryHive(GetInstallerLocation()), RegistryView.Default))
                {
                    // Agent BackwardCompatibility
                    using (var regAgent = OpenSubKeyOrNull(hive, s_agentRegKeyName))
                    {
                        if (regAgent != null)
                        {
                            var agent = GetAgentTypeFromString(GetRegistryValue("AgentType", regAgent));
                            AgentInstaller.UnInstall(agent, true, false, false);
                            PostInstallLogic.ExecutePostUninstall();
                            // An agent install ends the search here, so a ClickOnce registration
                            // that also exists is not looked at in this run.
                            return true;
                        }
                    }
                }
                // Click Once
                var manifestUrl = ClickonceInstaller.GetManifestUrl("DrasaTorAlpha");
                if (manifestUrl != null)
                {
                    if (manifestUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        var alphaUrl = QuateTec.GetAlphaDownloadUrl();
                        var helperUrl = QuateTec.GetHelperDownloadUrl();
                        // The file names come from the current download URLs; for example a URL
                        // ending in "/Main.vsto" gives "Main".
                        var mainFilename = Path.GetFileNameWithoutExtension(alphaUrl);
                        var helperFilename = Path.GetFileNameWithoutExtension(helperUrl);
                        QuateTec.UninstallWithClickonce(mainFilename, helperFilename);
                        PostInstallLogic.ExecutePostUninstall();
                        return true;
                    }
                    else if (manifestUrl.StartsWith("file", StringComparison.OrdinalIgnoreCase) || manifestUrl.Split('|').Length == 2)
                    {
                        return await UninstallWithLocalClickonce();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed to uninstall old version");
                return false;
            }
        }
        /// <summary>
        /// Cuts the path after its last "DrasaTor" segment, compared ignoring case, or returns null
        /// when there is none. Example: "C:\Apps\DrasaTor\bin\a.exe /uninstall" gives
        /// "C:\Apps\DrasaTor".
        /// </summary>
        private static string FindDrasaTorRootDir(string path) {
            // Splitting uses only the platform separator, and a null path throws here, which
            // UninstallWithLocalClickonce catches and reports as failure.
            var segments = path.Split(Path.DirectorySeparatorChar).ToList();
            var index = segments.FindLastIndex(s => string.Equals(s, "DrasaTor", StringComparison.OrdinalIgnoreCase));
            if (index == -1) {
                return null;
            }
            var dirs = segments.Where((_, i) => i <= index);
            return string.Join(Path.DirectorySeparatorChar.ToString(), dirs);
        }

        /// <summary>
        /// Reads the registered UninstallString to find the install root, removes that root's bin
        /// folder, then deletes the uninstall entry and both Word add-in keys from the same hive.
        /// </summary>
        private static async Task<bool> UninstallWithLocalClickonce()
        {
            try
            {
                using (var reg = RegistryKey.OpenBaseKey(
                           GetRegistryHive(GetInstallerLocation()), RegistryView.Default)) {
                    var root = FindDrasaTorRootDir(GetRegistryValue(RegSubkeyUninstall, "UninstallString", reg));
                    // Without a DrasaTor segment, only the registry entries are removed.
                    if (root != null) {
                        // Only the bin folder is removed; anything else under the root stays in
                        // place.
                        DeleteDirectorySafety(Path.Combine(root, "bin"));
                    }
                    DeleteSubKey(reg, RegSubkeyUninstall);
                    DeleteSubKey(reg, s_vsto64DrasaTorAlphaRegKeyName);
                    DeleteSubKey(reg, s_vsto64DrasaTorHelperRegKeyName);
                }
                return true;
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed to uninstall with local Clickonce");
                return false;
            }
        }

        /// <summary>
        /// Only DeleteSettingFilesOnUninstall and UseAgentStartupMode carry over from
        /// specifiedOptions; its DebugConfig is still used, but only to build the network.
        /// </summary>
        public static async Task<int> Uninstall(InstallerOptions specifiedOptions, CancellationToken cancellationToken)
        {
            var logger = LogManager.GetLogger("InstallerDefaultLogger");
            logger.Info("Manual Installer started.");
            var options = new InstallerOptions
            {
                Uninstall = true,
                DeleteSettingFilesOnUninstall = specifiedOptions.DeleteSettingFilesOnUninstall,
                UseAgentStartupMode = specifiedOptions.UseAgentStartupMode
            };

            var installer = new QuateTec(BuildNetwork(specifiedOptions));
            var retCode = await installer.Execute(options, cancellationToken);
            if (retCode == 0)
            {
                logger.Info("Manual Uninstaller has finished successfully.");
            }
            else
            {
                logger.Info("Manual Installer failed to uninstall.");
            }

            return retCode;
        }
        /// <summary>
        /// options.DebugConfig and its Installer must be non-null, or this throws before any work
        /// starts.
        /// </summary>
        private static INetwork BuildNetwork(InstallerOptions options) {
            return NetworkFactory.Create(options.DebugConfig.Installer.LocalAgentFilePath);
        }
    }
}
