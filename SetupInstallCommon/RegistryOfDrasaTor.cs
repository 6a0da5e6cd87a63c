/*
 * Stores installer flags as integer values under a DrasaTor subkey of the registry hive that
 * Util.GetRegistryHiveKey picks for an install location. SetFlag and GetFlagRawValue are the base
 * operations. The bool and AgentOffline helpers convert to and from the stored DWORD. DeleteFlag
 * and DeleteAllFlags remove values without creating the key.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using NLog;

namespace SetupInstallCommon
{
    public static class RegistryOfDrasaTor
    {
        /// <summary>
        /// Each member's name is used directly as the registry value name through GetValueName.
        /// </summary>
        public enum RegistryFlagName
        {
            AgentOffline,
        }

        /// <summary>
        /// Numbers stored as the DWORD; GetAgentOfflineFlag maps 1 and 2 back to these members and
        /// reads 0 or any other number as None.
        /// </summary>
        public enum AgentOfflineMode
        {
            None = 0,
            Offline = 1,
            Trial = 2,
        }

        private static readonly string s_registrySubkeyDrasaTor = @"Software\DrasaTor";
        private static NLog.Logger s_logger_cache;
        private static NLog.Logger s_logger => s_logger_cache ?? (s_logger_cache = NLog.LogManager.GetLogger("InstallerDefaultLogger"));

        /// <summary>
        /// The caller must dispose the returned key; null means the hive for the location is null
        /// or, for read access, the subkey does not exist.
        /// </summary>
        public static RegistryKey GetRegistryKeyOfDrasaTor(Util.InstallerLocation installLocation, bool writable = true)
        {
            var root = Util.GetRegistryHiveKey(installLocation);
            // Readers open the key without creating it, so a read never leaves an empty DrasaTor
            // key behind; null means the hive or key is missing.
            if (!writable) 
            {
                // do not create a new one if it doesn't exist
                return root?.OpenSubKey(s_registrySubkeyDrasaTor, writable);
            }
            return root?.CreateSubKey(s_registrySubkeyDrasaTor, writable);
        }

        /// <summary>
        /// An undefined enum value, such as a cast integer, throws ArgumentOutOfRangeException
        /// instead of producing an unexpected value name.
        /// </summary>
        private static string GetValueName(RegistryFlagName flag)
        {
            return flag switch
            {
                _ when flag == RegistryFlagName.AgentOffline => flag.ToString(),
                _ => throw new ArgumentOutOfRangeException(nameof(flag), flag, null),
            };
        }

        /// <summary>
        /// The value is written as a DWORD; a missing key throws InvalidOperationException naming
        /// the caller, so a failed write is never silent here.
        /// </summary>
        public static void SetFlag(RegistryFlagName flag, Util.InstallerLocation installerLocation, int value, [CallerMemberName] string callerName = null)
        {
            using var registryKey = GetRegistryKeyOfDrasaTor(installerLocation);
            if (registryKey == null)
            {
                s_logger.Error($"Failed to get registry key for {s_registrySubkeyDrasaTor} at {installerLocation}");
                throw new InvalidOperationException($"{callerName}: Registry key for {s_registrySubkeyDrasaTor} not found at {installerLocation}");
            }
            Util.SetRegistryKey(registryKey, GetValueName(flag), value, RegistryValueKind.DWord, s_logger);
        }

        /// <summary>
        /// Null when the key or value is absent or the value is not an int, such as a string or a
        /// QWORD read back as long; exceptions propagate unless ignoreException is set, in which
        /// case they are logged and also give null.
        /// </summary>
        public static int? GetFlagRawValue(RegistryFlagName flag, Util.InstallerLocation installerLocation, bool ignoreException = false)
        {
            try
            {
                using var registryKey = GetRegistryKeyOfDrasaTor(installerLocation, false);
                var rawValue = registryKey?.GetValue(GetValueName(flag));
                if (rawValue is int intValue)
                {
                    return intValue;
                }
                return null;
            }
            catch (Exception ex) when (ignoreException)
            {
                s_logger.Warn(ex, "Failed to read " + GetValueName(flag) + " flag from registry.");
                return null;
            }
        }

        public static void DeleteFlag(RegistryFlagName flag, Util.InstallerLocation installerLocation)
        {
            // Opens writable without creating the key, so a missing key means nothing is deleted;
            // DeleteValue with false ignores a missing value, and the log line is written either
            // way.
            using var registryKey = Util.GetRegistryHiveKey(installerLocation)?.OpenSubKey(s_registrySubkeyDrasaTor, true);
            registryKey?.DeleteValue(GetValueName(flag), false);
            s_logger.Info("Deleted registry value " + GetValueName(flag) + " (if present).");
        }

        public static void SetBoolFlag(RegistryFlagName flag, Util.InstallerLocation installerLocation, bool value)
        {
            SetFlag(flag, installerLocation, value ? 1 : 0);
        }

        public static bool GetBoolFlag(RegistryFlagName flag, Util.InstallerLocation installerLocation, bool ignoreException = false)
        {
            var value = GetFlagRawValue(flag, installerLocation, ignoreException);
            // Any nonzero stored value reads as true, for example 2; a missing or non-int value
            // reads as false.
            return value is not null && value.GetValueOrDefault() != 0;
        }

        public static void SetAgentOfflineFlag(Util.InstallerLocation installerLocation, AgentOfflineMode mode)
        {
            SetFlag(RegistryFlagName.AgentOffline, installerLocation, (int)mode);
        }

        /// <summary>
        /// readOk is false only when reading throws; a missing or non-int value counts as a
        /// successful read of None.
        /// </summary>
        public static (bool readOk, AgentOfflineMode mode) GetAgentOfflineFlag(Util.InstallerLocation installerLocation)
        {
            try
            {
                var statusValue = GetFlagRawValue(RegistryFlagName.AgentOffline, installerLocation);
                if (statusValue != null)
                {
                    var status = statusValue.GetValueOrDefault();
                    var modeValue = AgentOfflineMode.None;
                    switch (status)
                    {
                        case 1:
                            modeValue = AgentOfflineMode.Offline;
                            break;
                        case 2:
                            modeValue = AgentOfflineMode.Trial;
                            break;
                        default:
                            // 0 is the expected None value; any other unknown number, for example
                            // 5, is logged and still treated as None.
                            if (status != 0)
                            {
                                s_logger.Warn($"Read unexpected value {status} for {GetValueName(RegistryFlagName.AgentOffline)} from registry.");
                            }
                            break;
                    }
                    s_logger.Info($"Read {GetValueName(RegistryFlagName.AgentOffline)}={modeValue} from registry.");
                    return (true, modeValue);
                }
                s_logger.Info(GetValueName(RegistryFlagName.AgentOffline) + " flag not found or not an integer in registry.");
                return (true, AgentOfflineMode.None);
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed to read " + GetValueName(RegistryFlagName.AgentOffline) + " flag from registry.");
                return (false, AgentOfflineMode.None);
            }
        }

        /// <summary>
        /// Each flag is deleted in its own try, so one failure is logged and the remaining flags
        /// are still attempted.
        /// </summary>
        public static void DeleteAllFlags(Util.InstallerLocation installerLocation)
        {
            RegistryFlagName[] flags;
            try
            {
                flags = Enum.GetValues<RegistryFlagName>();
            }
            catch (Exception ex)
            {
                s_logger.Warn(ex, "RegistryOfDrasaTor: DeleteAllFlags failed to get registry flags.");
                return;
            }
            foreach (var flag in flags)
            {
                try
                {
                    DeleteFlag(flag, installerLocation);
                }
                catch (Exception ex)
                {
                    s_logger.Warn(ex,
                        $"Failed to delete {flag} registry value during uninstallation.");
                }
            }
        }
    }
}
