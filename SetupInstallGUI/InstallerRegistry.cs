/*
 * Reads and writes run and success records under Software\DrasaTor\QuateTec\Install or \Uninstall,
 * in the registry hive chosen from the installer location. The value names are the Keys enum
 * names. The read reports false for a missing root, a missing subkey, a missing value or any
 * exception. Writes create the subkey when needed. Any exception is logged and swallowed, so
 * registry trouble never fails the installer.
 */
using NLog;
using SetupInstallCommon;
using SetupInstallVSTO;

namespace SetupInstallGUI
{
    internal class InstallerRegistry
    {
        internal enum Keys
        {
            LastSuccessTime,
            LastSuccessVersion,
            LastRunTime,
            LastRunVersion
        }

        private const string INSTALL_SUBKEY_NAME = "Install";

        private const string UNINSTALL_SUBKEY_NAME = "Uninstall";

        /// <summary>
        /// isInstall defaults to true, so callers without an argument check the Install subkey.
        /// </summary>
        internal static bool DoesLastSuccessInfoExist(bool isInstall = true)
        {
            try
            {
                using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Util.GetRegistryHive(Utility.GetInstallerLocation()), Microsoft.Win32.RegistryView.Default))
                {
                    if (root == null)
                    {
                        return false;
                    }
                    var installType = isInstall ? INSTALL_SUBKEY_NAME : UNINSTALL_SUBKEY_NAME;

                    // Opened read-only, so a check never creates the subkey.
                    using (var key = root.OpenSubKey(RegistrySubkeyStartup + $@"\{installType}", false))
                    {
                        if (key == null)
                        {
                            return false;
                        }

                        // Only the presence of LastSuccessTime is checked; LastSuccessVersion is
                        // not read.
                        var lastSuccessTimeValue = key.GetValue(Keys.LastSuccessTime.ToString());
                        return lastSuccessTimeValue != null;
                    }
                }
            }
            catch (Exception e)
            {
                s_logger.Error(e);
                return false;
            }
        }

        private static readonly string RegistrySubkeyStartup = @"Software\DrasaTor\QuateTec";

        internal static void UpdateLastRunInfo(DateTime dateTime, string version, bool isInstall)
        {
            UpdateInfoInternal(dateTime, version, Keys.LastRunTime, Keys.LastRunVersion, isInstall);
        }

        internal static void UpdateLastSuccessInfo(DateTime dateTime, string version, bool isInstall)
        {
            UpdateInfoInternal(dateTime, version, Keys.LastSuccessTime, Keys.LastSuccessVersion, isInstall);
        }

        /// <summary>
        /// Shared by the last-run and last-success writers, which differ only in the pair of value
        /// names they pass.
        /// </summary>
        private static void UpdateInfoInternal(DateTime dateTime, string version, Keys runTimeKey, Keys versionKey, bool isInstall)
        {
            var installType = isInstall ? INSTALL_SUBKEY_NAME : UNINSTALL_SUBKEY_NAME;

            try
            {
                using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Util.GetRegistryHive(Utility.GetInstallerLocation()), Microsoft.Win32.RegistryView.Default))
                {
                    // CreateSubKey opens the subkey if it exists or creates it, writable, so the
                    // first run creates the Install or Uninstall subkey.
                    using (var key = root.CreateSubKey(RegistrySubkeyStartup + $@"\{installType}", true))
                    {
                        // The "o" format stores an ISO 8601 round-trip string with fractional
                        // seconds and, for a local DateTime.Now, the UTC offset.
                        key.SetValue(runTimeKey.ToString(), dateTime.ToString("o"));
                        key.SetValue(versionKey.ToString(), version);
                    }
                }
            }
            catch (Exception e)
            {
                s_logger.Error(e);
            }
        }

        /// <summary>
        /// Same logger name as the one App.GetLogger returns, so registry errors go to that named
        /// logger.
        /// </summary>
        private static Logger s_logger = LogManager.GetLogger("InstallerDefaultLogger");
    }
}
