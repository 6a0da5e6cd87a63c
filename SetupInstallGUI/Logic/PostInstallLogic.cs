/*
 * Manages the Apps and Features uninstall entry and the installer copy kept on the machine.
 * ExecutePostInstall copies the running executable into place, deletes any existing entry from
 * both the 64-bit and 32-bit registry views, writes a fresh entry through the default view, then
 * copies config files for per-machine installs and logs missing VSTO files. ExecutePostUninstall
 * runs only the deletion step, and IsDrasaTorRegisteredOnApplicationList reports whether either
 * view still holds the entry. Every registry access opens the hive that GetRegistryHive picks for
 * the current installer location.
 */
using Microsoft.Win32;
using NLog;
using System;
using System.IO;
using static SetupInstallVSTO.Utility;

namespace SetupInstallGUI.Logic
{
    public class PostInstallLogic
    {
        /// <summary>
        /// Expression-bodied, so the logger is looked up by name on every use instead of being
        /// stored.
        /// </summary>
        private static Logger s_logger => LogManager.GetLogger("InstallerDefaultLogger");
        /// <summary>
        /// The RegKey constants are value names inside the uninstall entry, and the RegKeyValue
        /// constants hold what is written to them.
        /// </summary>
        const string RegKeyBundleAddonCode = "BundleAddonCode";
        const string RegKeyBundleCachePath = "BundleCachePath";
        const string RegKeyBundleDetectCode = "BundleDetectCode";
        const string RegKeyBundlePatchCode = "BundlePatchCode";
        const string RegKeyBundleProviderKey = "BundleProviderKey";
        const string RegKeyBundleTag = "BundleTag";
        const string RegKeyBundleVersion = "BundleVersion";
        const string RegKeyBundleUpgradeCode = "BundleUpgradeCode";
        const string RegKeyDisplayIcon = "DisplayIcon";
        const string RegKeyDisplayName = "DisplayName";
        const string RegKeyDisplayVersion = "DisplayVersion";
        const string RegKeyEngineVersion = "EngineVersion";
        const string RegKeyEstimatedSize = "EstimatedSize";
        const string RegKeyInstalled = "Installed";
        const string RegKeyNoModify = "NoModify";
        const string RegKeyPublisher = "Publisher";
        const string RegKeyQuietUninstallString = "QuietUninstallString";
        const string RegKeyResume = "Resume";
        const string RegKeyUninstallString = "UninstallString";
        const string RegKeyVersionMajor = "VersionMajor";
        const string RegKeyVersionMinor = "VersionMinor";
        const string RegKeyValueBundleVersion = "2.0.0.0";
        const string RegKeyValueBundleTag = "QuateTec_v2";
        const string RegKeyValueDisplayName = "QuateTec";
        const string RegKeyValueDisplayVersion = "2.0.0.0";
        const int RegKeyValueEstimatedSize = 3449;
        const int RegKeyValueInstalled = 1;
        const int RegKeyValueNoModify = 1;
        const string RegKeyValuePublisher = "DrasaTor";
        const int RegKeyValueResume = 3;
        const int RegKeyValueVersionMajor = 1;
        const int RegKeyValueVersionMinor = 1;
        const string RegSubkeyUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DrasaTorIntaller";
        /// <summary>
        /// This path is probed and deleted through the 32-bit view, while the plain path above goes
        /// through the 64-bit view.
        /// </summary>
        const string RegSubkeyUninstall32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\DrasaTorIntaller";

        /// <summary>
        /// Always returns 0 when it finishes; any exception from copying or from the registry
        /// propagates to the caller instead.
        /// </summary>
        public static int ExecutePostInstall(bool isStartup)
        {
            var location = SetupInstallVSTO.Utility.GetInstallerLocation();
            s_logger.Info("Start post installation process.");
            PutInstallerToLocalMachine();
            // Clearing both views before writing means a repeated install leaves one fresh entry
            // with no values left over from an earlier run.
            ExecutePostUninstallBody();
            // RegistryView.Default follows the process bitness, so the entry is written to the
            // view that matches this process.
            AddInstallerToApplicationAndFeature(RegistryView.Default, isStartup);
            // Copy Config only to first execution to avoid UX is different for every time opening DrasaTor.
            if (location == SetupInstallCommon.Util.InstallerLocation.PerMachine) { 
                SetupInstallCommon.Util.CopyAllConfigFilesToAppDataFromInstallerLocationDataRoot(location, s_logger,
                    SetupInstallCommon.FixedConfig.IsCopyProductKeyToUserEnabledForPerMachine());
            }
            // Missing VSTO files are only logged as warnings and never change the result.
            foreach (var path in SetupInstallCommon.Util.ListNonExistingVSTOFiles(location)) {
                s_logger.Warn("VSTO file doesn't exist. path:" + path);
            }
            s_logger.Info("Finished post installation process successfully.");
            return 0;
        }

        /// <summary>
        /// Copies the running executable twice: once to GetInstPath, which swaps a UNC location for
        /// the per-user path, and once to the location's own installer path. If
        /// Environment.ProcessPath is null, CopyFile throws.
        /// </summary>
        public static void PutInstallerToLocalMachine()
        {
            var curPath = Environment.ProcessPath;
            CopyFile(curPath, GetInstPath(true));
            CopyFile(curPath, SetupInstallCommon.Util.GetInstallerPath(GetInstallerLocation(), true));
        }

        /// <summary>
        /// The existing file is deleted first because File.Copy without overwrite throws when the
        /// target exists. Missing directories are created. An installer run from the target itself
        /// is already in place and is left as it is.
        /// </summary>
        private static void CopyFile(string curPath, string toPath)
        {
            s_logger.Info($"Move installer to local directory. src:{curPath} dst:{toPath}");
            // Example: source "C:\A\setup.exe" and target "c:\a\SETUP.EXE" count as the same file,
            // so nothing is copied; otherwise the delete below would remove the running source.
            if (string.Equals(Path.GetFullPath(curPath), Path.GetFullPath(toPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var toDir = Path.GetDirectoryName(toPath);
            Directory.CreateDirectory(toDir);
            if (File.Exists(toPath))
            {
                File.Delete(toPath);
            }
            File.Copy(curPath, toPath);
        }

        // https://docs.microsoft.com/en-us/windows/win32/msi/uninstall-registry-key
        public static void AddInstallerToApplicationAndFeature(RegistryView registryView, bool isStartup)
        {
            s_logger.Info($"Add DrasaTor to Application and Feature.");
            using (var hive = RegistryKey.OpenBaseKey(SetupInstallCommon.Util.GetRegistryHive(GetInstallerLocation()), registryView))
            {
                using (var regUninstall = hive.CreateSubKey(RegSubkeyUninstall))
                {
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyBundleAddonCode, new string[0], RegistryValueKind.MultiString, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyBundleCachePath, GetInstPath(true), RegistryValueKind.String, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyBundleDetectCode, new string[0], RegistryValueKind.MultiString, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyBundlePatchCode, new string[0], RegistryValueKind.MultiString, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyBundleProviderKey, "", RegistryValueKind.String, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyBundleTag, RegKeyValueBundleTag, RegistryValueKind.String, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyBundleUpgradeCode, new string[0], RegistryValueKind.MultiString, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyBundleVersion, RegKeyValueBundleVersion, RegistryValueKind.String, s_logger);
                    // The ",0" suffix picks the first icon resource inside the executable.
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyDisplayIcon, GetInstPath(true) + ",0", RegistryValueKind.String, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyDisplayName, RegKeyValueDisplayName, RegistryValueKind.String, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyDisplayVersion, RegKeyValueDisplayVersion, RegistryValueKind.String, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyEngineVersion, "", RegistryValueKind.String, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyEstimatedSize, RegKeyValueEstimatedSize, RegistryValueKind.DWord, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyInstalled, RegKeyValueInstalled, RegistryValueKind.DWord, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyNoModify, RegKeyValueNoModify, RegistryValueKind.DWord, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyPublisher, RegKeyValuePublisher, RegistryValueKind.String, s_logger);

                    // Example: "C:\x y\setup.exe" /uninstall /silent, plus " /startup" when
                    // isStartup is set; the path is quoted so a space does not split it.
                    var quietUninstallString = $"\"{GetInstPath(true)}\" /uninstall /silent";
                    if (isStartup)
                    {
                        quietUninstallString += " /startup";
                    }
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyQuietUninstallString, quietUninstallString, RegistryValueKind.String, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyResume, RegKeyValueResume, RegistryValueKind.DWord, s_logger);
                    // Same command as the quiet string above, but without /silent, so it runs the
                    // interactive uninstall.
                    var uninstallString = $"\"{GetInstPath(true)}\" /uninstall";
                    if (isStartup)
                    {
                        uninstallString += " /startup";
                    }
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyUninstallString, uninstallString, RegistryValueKind.String, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyVersionMajor, RegKeyValueVersionMajor, RegistryValueKind.DWord, s_logger);
                    SetupInstallCommon.Util.SetRegistryKey(regUninstall, RegKeyVersionMinor, RegKeyValueVersionMinor, RegistryValueKind.DWord, s_logger);
                }
            }
        }

        /// <summary>
        /// Example: if the location's installer path is "\\server\share\...", the per-user path is
        /// returned instead, so the uninstall entry never points at a network path.
        /// </summary>
        private static string GetInstPath(bool isExpandEnvironmentVariable)
        {
            var path = SetupInstallCommon.Util.GetInstallerPath(SetupInstallVSTO.Utility.GetInstallerLocation(), isExpandEnvironmentVariable);
            if (SetupInstallCommon.Util.IsUncPath(path))
            {
                // Windows cannnot uninstall if UninstallString path is network path.
                return SetupInstallCommon.Util.GetInstallerPath(SetupInstallCommon.Util.InstallerLocation.PerUser, isExpandEnvironmentVariable);
            }
            return path;
        }

        /// <summary>
        /// Always returns 0 from the body; registry exceptions propagate.
        /// </summary>
        public static int ExecutePostUninstall()
        {
            s_logger.Info("Start post uninstallation process.");
            var returnCode = ExecutePostUninstallBody();
            s_logger.Info("Finish post uninstallation process successfully.");
            return returnCode;
        }

        private static int ExecutePostUninstallBody()
        {
            // Both views are cleared no matter which one the entry was written to.
            ExecutePostUninstall(RegSubkeyUninstall, RegistryView.Registry64);
            ExecutePostUninstall(RegSubkeyUninstall32, RegistryView.Registry32);
            return 0;
        }

        /// <summary>
        /// The subkey is opened only to test that it exists and is closed again before deletion,
        /// because DeleteSubKey throws when the key is missing and also when it has child keys.
        /// </summary>
        private static void ExecutePostUninstall(string subkeyStr, RegistryView registryView)
        {
            using (var hive = RegistryKey.OpenBaseKey(SetupInstallCommon.Util.GetRegistryHive(SetupInstallVSTO.Utility.GetInstallerLocation()), registryView))
            {
                using (var subkey = hive.OpenSubKey(subkeyStr))
                {
                    // When local config file is not downloaded, this method fails(because the key subkeyStr doesn't exist in the registry).
                    if (subkey == null) // Support update installer.
                    {
                        return;
                    }
                }
                hive.DeleteSubKey(subkeyStr);
                s_logger.Info("Delete registry. subkey:" + subkeyStr);
            }
        }

        public static bool IsDrasaTorRegisteredOnApplicationList()
        {
            // The 64-bit view is checked first, and the 32-bit view only when that finds nothing.
            return FindSubRegistryKey(RegSubkeyUninstall, RegistryView.Registry64) || FindSubRegistryKey(RegSubkeyUninstall32, RegistryView.Registry32);
        }

        /// <summary>
        /// Any exception, such as denied access, is treated as the key being absent.
        /// </summary>
        private static bool FindSubRegistryKey(string subkeyStr, RegistryView registryView)
        {
            try
            {
                using (var hive = RegistryKey.OpenBaseKey(SetupInstallCommon.Util.GetRegistryHive(SetupInstallVSTO.Utility.GetInstallerLocation()), registryView))
                {
                    using (var subkey = hive?.OpenSubKey(subkeyStr))
                    {
                        return subkey != null;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
