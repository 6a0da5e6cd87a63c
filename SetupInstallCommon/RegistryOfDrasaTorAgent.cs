using System;
using Microsoft.Win32;
using NLog;

namespace SetupInstallCommon {
    /// <summary>
    /// Provides methods to manage the registry entries for DrasaTor Agent, including for agent feature flags.
    /// This class abstracts the interactions with the Windows registry to store
    /// and retrieve flags. Flags are a mechanism to capture one-time choices made during installation.
    /// For example, whether or not the product key should be copied to HKCU (for 1-click).
    /// </summary>
    public static class RegistryOfDrasaTorAgent {
        /// <summary>
        /// Member names are written to the registry as value names through ToString, so renaming a
        /// member orphans values already stored under the old name.
        /// </summary>
        public enum RegistryFlagName {
            EnableCopyProductKeyToUser, // 1-click install or reinstall: whether to copy product key to HKCU for the current user to access it, so that when uninstalling, the user can use the same product key for authentication.
            RegisterTaskScheduler // agent as tasks: whether to use Windows Task Scheduler to manage DrasaTorAgent as tasks instead of as Windows services.
        }

        /// <summary>
        /// Resolved lazily on first use, so the logger is only looked up when a flag operation
        /// actually logs. Not synchronized; a race just resolves the same named logger twice.
        /// </summary>
        private static NLog.Logger s_logger_cache = null;
        private static NLog.Logger s_logger {
            get {
                return s_logger_cache ??= LogManager.GetLogger("InstallerDefaultLogger");
            }
        }

        // Registry subkey of DrasaTor Agent.
        private static readonly string s_registrySubkeyDrasaTorAgent = @"Software\DrasaTor\DrasaTorAgent"; // Always the latest version. No need to make it version-specific.

        /// <summary>
        /// With writable true the subkey is created if absent, so a caller asking for write access
        /// never sees a missing key unless the hive itself is null.
        /// </summary>
        public static RegistryKey GetRegistryKeyOfDrasaTorAgent(Util.InstallerLocation installLocation, bool writable = true) {
            // Example: Registry.LocalMachine.CreateSubKey(@"Software\DrasaTor\DrasaTorAgent")
            var hiveKey = Util.GetRegistryHiveKey(installLocation);
            // Reads must not create the subkey as a side effect; a null result here means the
            // agent key does not exist yet.
            if(!writable) { // For read-only access, we can use OpenSubKey with writable = false, which will return null if the subkey does not exist.
                return hiveKey?.OpenSubKey(s_registrySubkeyDrasaTorAgent, writable: false);
            }
            return hiveKey?.CreateSubKey(s_registrySubkeyDrasaTorAgent, writable: true);
        }

        /// <summary>
        /// Unknown enum values, such as an int cast to the enum, throw here rather than writing an
        /// arbitrary value name.
        /// </summary>
        private static string GetValueName(RegistryFlagName flag) {
            return flag switch {
                RegistryFlagName.EnableCopyProductKeyToUser => flag.ToString(),
                RegistryFlagName.RegisterTaskScheduler => flag.ToString(),
                _ => throw new ArgumentOutOfRangeException(nameof(flag), flag, null)
            };
        }

        /// <summary>
        /// Writes a flag value to the Windows registry under the DrasaTor Agent subkey.
        /// The flag is a DWORD value whose raw integer effect depends on the flag type.
        /// For example: For the EnableCopyProductKeyToUser flag, set 1 to enable copying,
        /// or set 0 to disable copying the product key to the user's HKCU.
        /// </summary>
        public static void SetFlag(RegistryFlagName flag, Util.InstallerLocation installerLocation, int value,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = null) {
            // The key is disposed at the end of the method, after the value has been written.
            using var key = GetRegistryKeyOfDrasaTorAgent(installerLocation, writable: true);
            if(key == null) {
                s_logger.Error($"Failed to get registry key for {s_registrySubkeyDrasaTorAgent} at {installerLocation}");
                // Reached only when the hive key is null, since CreateSubKey would otherwise
                // create the subkey. The caller name comes from CallerMemberName, so the message
                // points at whoever requested the write.
                throw new InvalidOperationException($"{callerName}: Registry key for {s_registrySubkeyDrasaTorAgent} not found at {installerLocation}");
            }
            Util.SetRegistryKey(key, GetValueName(flag), value, RegistryValueKind.DWord, s_logger);
        }

        /// <summary>
        /// Reads a flag value from the Windows registry under the DrasaTor Agent subkey.
        /// </summary>
        public static int? GetFlagRawValue(RegistryFlagName flag, Util.InstallerLocation installerLocation, bool ignoreException = false) {
            // Without ignoreException, registry errors such as access denied propagate to the
            // caller.
            try {
                using var key = GetRegistryKeyOfDrasaTorAgent(installerLocation, writable: false);
                var raw = key?.GetValue(GetValueName(flag));
                // A DWORD is read back as a boxed int. A value of any other kind, such as a string
                // "1", is treated as absent.
                if(raw is int intValue) {
                    return intValue;
                } else {
                    return null; // Not found or not an int value.
                }
            } catch(Exception ex) when(ignoreException) {
                s_logger.Warn(ex, $"Failed to read {GetValueName(flag)} flag from registry.");
                return null;
            }
        }

        /// <summary>
        /// Deletes a flag value from the registry under the DrasaTor Agent subkey. It is normal if the flag doesn't exist.
        /// </summary>
        public static void DeleteFlag(RegistryFlagName flag, Util.InstallerLocation installerLocation) {
            // Opens rather than creates, so deleting from a machine without the subkey never
            // creates it.
            using var key = Util.GetRegistryHiveKey(installerLocation)?.OpenSubKey(s_registrySubkeyDrasaTorAgent, writable: true);
            key?.DeleteValue(GetValueName(flag), throwOnMissingValue: false);
            s_logger.Info($"Deleted registry value {GetValueName(flag)} (if present).");
        }

        /// <summary>
        /// Convenience method to set a boolan flag value in the Windows registry, which is actually set to 1 or 0 raw integer value.
        /// </summary>
        public static void SetBoolFlag(RegistryFlagName flag, Util.InstallerLocation installerLocation, bool value) {
            SetFlag(flag, installerLocation, value ? 1 : 0);
        }

        /// <summary>
        /// Convenience method to get a boolean flag value from the Windows registry, which is actually interpreted from
        /// 1 or 0 raw integer value stored in the registry. Returns true if raw value is 1 else false.
        /// </summary>
        public static bool GetBoolFlag(RegistryFlagName flag, Util.InstallerLocation installerLocation, bool defaultValue, bool ignoreException = false) {
            var raw = GetFlagRawValue(flag, installerLocation, ignoreException);
            // Any nonzero value counts as true. A missing value, a value of another kind, or an
            // ignored read error falls back to defaultValue.
            return raw.HasValue ? raw.Value != 0 : defaultValue;
        }

        /// <summary>
        /// Best effort: used during uninstall, it never throws, and a failure on one flag does not
        /// stop the others from being deleted.
        /// </summary>
        public static void DeleteAllFlags(Util.InstallerLocation installerLocation) {
            RegistryFlagName[] allFlags;
            try {
                // Covers every enum member, so a newly added flag is cleared without changing this
                // method.
                allFlags = Enum.GetValues<RegistryFlagName>();
            }
            catch(Exception ex) {
                s_logger.Warn(ex, "RegistryOfDrasaTorAgent: DeleteAllFlags failed to get registry flags.");
                return;
            }
            foreach(var flag in allFlags) {
                try {
                    DeleteFlag(flag, installerLocation);
                }
                catch(Exception ex) {
                    s_logger.Warn(ex, $"Failed to delete {flag} registry value during uninstallation.");
                }
            }
        }
    }
}
