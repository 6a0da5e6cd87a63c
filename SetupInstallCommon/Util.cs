using System.Security.Principal;
using Microsoft.Win32;
using NLog;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Runtime.Loader;
using System.Threading.Tasks;

namespace SetupInstallCommon;

public partial class Util
{
    public const string ArgProductKey = "/productkey";
    public const string ArgEmailAddress = "/emailaddress";
    public const string ArgVSTO = "/vsto";
    public const string ArgDotnetFramework = "/dotnet-framework";
    public const string ArgDotnet = "/dotnet";
    public const string ArgUninstall = "/uninstall";
    public const string ArgDeleteSettingFiles = "/delete-setting-files";
    public const string ArgDelcache = "/delcache";
    public const string ArgSilent = "/silent";
    public const string ArgSkipDependencyCheck = "/skipDependencyCheck";
    public const string ArgLog = "/log";
    public const string ArgVersion2 = "/version2";
    public const string ArgSkipVstoInstallation = "/skip-vsto";
    public const string ArgStartup = "/startup";
    public const string ArgSkipCertificateValidation = "/skip-certificateValidation";
    public const string ArgSkipRevert = "/skip-revert";
    public const string ArgSkipErrorCheckingForOldVersionUninstallation = "/skip-errorCheckOldUninstallation";
    public const string ArgUseProxy = "/use-proxy";
    public const string ArgProxyAddress = "/proxy-address";
    public const string ArgProxyAccount = "/proxy-account";
    public const string ArgProxyPassword = "/proxy-password";
    public const string ArgSkipAdminCheck = "/skip-adminCheck";
    public const string ArgSkipRegisterTaskScheduler = "/skip-register-task-scheduler";
    public const string ArgSkipTaskValidation = "/skip-task-validation";
    public const string ArgDebugConfigPath = "/debug-config-path";

    private static readonly string s_taskNamePrefixService = "DrasaTorService";
    private static readonly string s_taskNamePrefixUpdater = "DrasaTorUpdater";

    public static readonly string TaskFolderName = "DrasaTor";

    private static readonly string s_filenameAgent = "DrasaTorAgent.exe";

    public static readonly string RegSubkeyUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\QuateTec";

    public const string AppNameDrasaTorAlpha = "DrasaTorAlpha";
    public const string AppNameDrasaTorHelper = "DrasaTorHelper";

    public static readonly string ChannelTorrovikUserIdentity = "TorrovikUserIdentity";
    public static readonly string ChannelSYLETO = "SYLETO";
    private static readonly Logger s_logger = LogManager.GetLogger("InstallerDefaultLogger");
    private static readonly Logger s_display_logger = LogManager.GetLogger("UserDisplayLogger");

    private const string DefaultLanguage = "en-US";
    private static readonly string[] SupportedUILanguages = ["en-US", "ja-JP", "ko-KR"];

    private const string InstallerFolderName = "Installer";
    private const string InstallerLogFolderName = "logs";

    public static void SetAppLanguageFromSystem()
    {
        var uicode = CultureInfo.CurrentUICulture.Name;
        var culture = SupportedUILanguages.Contains(uicode) ? uicode : DefaultLanguage;
        var ci = new CultureInfo(culture);

        Thread.CurrentThread.CurrentCulture = ci;
        Thread.CurrentThread.CurrentUICulture = ci;
        CultureInfo.DefaultThreadCurrentCulture = ci;
        CultureInfo.DefaultThreadCurrentUICulture = ci;
    }

    /// <summary>
    /// Returns the parameter obtained from the arguments
    /// </summary>
    /// <param name="args"></param>
    /// <param name="parameter"></param>
    /// <returns></returns>
    public static string? GetInputParameter(string[] args, string parameter)
    {
        if (args == null) return null;
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == parameter)
            {
                return args.Length > i + 1 ? args[i + 1] : null;
            }

        return null;
    }

    /// <summary>
    /// Replace the parameter obtained from the arguments
    /// </summary>
    /// <param name="args"></param>
    /// <param name="key"></param>
    /// <param name="val"></param>
    /// <returns> Replaced original value </returns>
    public static string? ReplaceInputParameter(string[] args, string key, string val)
    {
        if (args == null) return null;
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == key)
            {
                var origVal = args.Length > i + 1 ? args[i + 1] : null;
                args[i + 1] = val;
                return origVal;
            }

        return null;
    }

    public static void AddToArgsIfValueExists(List<string> args, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            args.Add(name);
            args.Add(value);
        }
    }

    public static bool IsArgsContains(string[] args, string command)
    {
        if (args == null) return false;

        foreach (var arg in args)
            if (arg == command)
                return true;

        return false;
    }

    public static string FormatCommandLineArgumentsSafe(string[] args)
    {
        var origProxyAccount = ReplaceInputParameter(args, ArgProxyAccount, "HIDE_PROXY_ID");
        var origProxyPassword = ReplaceInputParameter(args, ArgProxyPassword, "HIDE_PROXY_PASS");

        var result = $"[{string.Join(", ", args)}]";
        ReplaceInputParameter(args, ArgProxyAccount, origProxyAccount);
        ReplaceInputParameter(args, ArgProxyPassword, origProxyPassword);
        return result;
    }

    public enum InstallerType
    {
        Clickonce = 0,
        Agent = 1,
        AgentOffline = 2

    }

    public enum InstallerLocation
    {
        PerUser = 0,
        PerMachine = 1,
        LocalApplicationData = 2,
        Debug = 3
    }
    
    public enum AgentType
    {
        TaskScheduler = 0,
        Startup = 1,
        Service = TaskScheduler,
    }

    public static Process ExecuteBytesFileAndWait(string title, string arguments, byte[] bytes)
    {
        var tmpFilePath = Path.Combine(Path.GetTempPath(), $@"{title}{Guid.NewGuid()}.exe");
        try
        {
            File.WriteAllBytes(tmpFilePath, bytes);
            var proc = new Process
                { StartInfo = { Arguments = arguments, FileName = tmpFilePath, UseShellExecute = true } };
            proc.Start();
            proc.WaitForExit();

            return proc;
        }
        finally
        {
            TryDeleteSeveralTimes(tmpFilePath, null);
        }
    }

    public static void TryDeleteSeveralTimes(string filePath, ILogger? logger)
    {
        const int maxRetryAttempts = 5;
        const int delayBetweenRetry = 1000;
        for (var attempt = 0; attempt < maxRetryAttempts; attempt++)
        {
            Thread.Sleep(delayBetweenRetry);

            if (DeleteFileSafety(filePath))
            {
                return;
            }
        }

        logger?.Warn($"Failed to delete {Path.GetFileName(filePath)}");
    }

    private static bool DeleteFileSafety(string? filePath)
    {
        if (String.IsNullOrEmpty(filePath))
        {
            return true; // Avoid deleting everything in the current directory when calling Path.GetFileName(null).
        }

        if (!File.Exists(filePath))
        {
            return true;
        }

        try
        {
            File.SetAttributes(filePath, FileAttributes.Normal);
        }
        catch
        {
            // ignored
        }

        try
        {
            File.Delete(filePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void DeleteDirectorySafety(string dirPath)
    {
        if (!Directory.Exists(dirPath))
        {
            return;
        }

        try
        {
            Directory.Delete(dirPath, true);
        }
        catch
        {
            // ignored
        }
    }

    public static void DeleteDirectorySafely(string dirPath, ILogger logger, string logTag)
    {
        try
        {
            if (Directory.Exists(dirPath))
            {
                Directory.Delete(dirPath, true);
            }
        }
        catch (Exception ex)
        {
            logger.Warn(ex, $"{logTag}: Failed to delete {dirPath}.");
        }
    }
    public static void DeleteFileSafely(string filePath, ILogger logger, string logTag)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception ex)
        {
            logger.Warn(ex, $"{logTag}: Failed to delete {filePath}.");
        }
    }

    public static bool IsAnyFileInUse(string dirPath)
    {
        if (!Directory.Exists(dirPath))
            return false;
        foreach (string filePath in Directory.EnumerateFiles(dirPath, "*",
                     SearchOption.AllDirectories))
        {
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                   // ファイルは排他取得できていて使用されていないと判断
                }
            }
            catch (IOException ex)
            {
                //ファイルが使用中やアクセス権がなかった場合の処理
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // 共有構造（通常のFileStreamでアクセスできるかどうか）から、アクセス権が足りなくて処理失敗した場合の処理
                // （他でロックしていても通常のFileStreamで読み取りなどする場合成功しうる）
                return true;
            }
        }
        return false;
    }




    public static bool IsDotnetFrameworkInstalled()
    {
        var ret = IsDotnetFrameworkInstalled(RegistryView.Registry64);
        if (ret) return true;
        ret = IsDotnetFrameworkInstalled(RegistryView.Registry32);
        if (ret) return true;

        return false;
    }

    private static bool IsDotnetFrameworkInstalled(RegistryView registryView)
    {
        //https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
        var dotnetInstalled = GetRegistryValueDword(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\",
            "Install",
            registryView);
        if (dotnetInstalled == -1) return false;

        var dotnetRelease = GetRegistryValueDword(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\",
            "Release",
            registryView);
        return dotnetRelease >= 461808;
    }

    public static bool IsInstalledTargetVSTO()
    {
        //v4R have preference
        var ret = IsInstalledTargetVSTO(RegistryView.Registry32);
        if (ret) return true;
        ret = IsInstalledTargetVSTO(RegistryView.Registry64);
        if (ret) return true;

        return false;
    }

    private static bool IsInstalledTargetVSTO(RegistryView registryView)
    {
        var v4RVersion = GetRegistryValue(@"SOFTWARE\Microsoft\VSTO Runtime Setup\v4R\",
            "Version",
            registryView);
        var v4Version = GetRegistryValue(@"SOFTWARE\Microsoft\VSTO Runtime Setup\v4\",
            "Version",
            registryView);

        return IsTargetVSTOVersion(v4RVersion, 40303) || IsTargetVSTOVersion(v4Version, 21022);
    }

    public static RegistryKey? OpenSubKeyOrNull(RegistryKey rootKey, string key)
    {
        try
        {
            return rootKey.OpenSubKey(key);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void DeleteSubKey(RegistryKey rootKey, string subKey)
    {
        try
        {
            rootKey.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
        }
        catch (Exception)
        {
        }
    }

    public static string? GetRegistryValue(string key, RegistryKey regKey)
    {
        try
        {
            return regKey.GetValue(key) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string? GetRegistryValue(string subkey, string key, RegistryKey rootKey)
    {
        try
        {
            using var regkey = rootKey.OpenSubKey(subkey);
            return regkey.GetValue(key) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? GetRegistryValue(string subkey, string key, RegistryView registryView)
    {
        var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
        return GetRegistryValue(subkey, key, rootKey);
    }

    private static int GetRegistryValueDword(string subkey, string key, RegistryView registryView)
    {
        try
        {
            var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            using var regkey = rootKey.OpenSubKey(subkey);
            var value = regkey.GetValue(key);

            if (value is Int32)
            {
                return (int)value;
            }

            return -1;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    private static bool IsTargetVSTOVersion(string? vstoVersion, int targetVersion)
    {
        if (vstoVersion == null)
        {
            return false;
        }

        var versionArray = vstoVersion.Split('.');
        if (versionArray == null || versionArray.Length != 3)
        {
            return false;
        }

        if (int.TryParse(versionArray[0], out int major))
        {
            if (major >= 11)
            {
                return true;
            }
            else if (major <= 9)
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        if (int.TryParse(versionArray[1], out int minor))
        {
            if (minor >= 1)
            {
                return true;
            }
        }
        else
        {
            return false;
        }

        if (int.TryParse(versionArray[2], out int build))
        {
            return build >= targetVersion;
        }

        return false;
    }

    public static string GetDrasaTorRootPath(InstallerLocation instLoc, bool isExpandEnvironmentVariable)
    {
        if (GlobalDebugManager.GetManager().IsDebugMode && GlobalDebugManager.GetSharedConfigManager().HasDebugInstallFolderSet)
        {
            return GlobalDebugManager.GetSharedConfigManager().GetDebugInstallPath();
        }
        string? ret = isExpandEnvironmentVariable switch
        {
            true => instLoc switch
            {
                InstallerLocation.PerUser => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                             @"\DrasaTor",
                InstallerLocation.PerMachine => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                                                @"\DrasaTor",
                InstallerLocation.LocalApplicationData => Environment.GetFolderPath(Environment.SpecialFolder
                                                              .LocalApplicationData) +
                                                          @"\DrasaTor",
                _ => null
            },
            false => instLoc switch
            {
                InstallerLocation.PerUser => @"%AppData%\DrasaTor",
                InstallerLocation.PerMachine => @"%ProgramFiles%\DrasaTor",
                InstallerLocation.LocalApplicationData => @"%LocalAppData%\DrasaTor",
                _ => null
            },
        };

        if (string.IsNullOrEmpty(ret))
        {
            throw new Exception($"Unknown Installer Location is specified. Installer Location:{instLoc}");
        }

        return ret;
    }

    public static StoreLocation GetStoreLocation(InstallerLocation instLoc)
    {
        StoreLocation? ret = instLoc switch
        {
            InstallerLocation.PerUser => StoreLocation.CurrentUser,
            InstallerLocation.PerMachine => StoreLocation.LocalMachine,
            _ => null
        };

        if (ret == null)
        {
            throw new Exception($"Unknown Installer Location is specified. Installer Location:{instLoc}");
        }

        return (StoreLocation)ret;
    }


    public static RegistryKey GetRegistryHiveKey(InstallerLocation instLoc)
    {
        RegistryKey? ret = instLoc switch
        {
            InstallerLocation.PerUser => Registry.CurrentUser,
            InstallerLocation.PerMachine => Registry.LocalMachine,
            _ => null
        };

        if (ret == null)
        {
            throw new Exception($"Unknown Installer Location is specified. Installer Location:{instLoc}");
        }

        return ret;
    }


    public static RegistryHive GetRegistryHive(InstallerLocation instLoc)
    {
        RegistryHive? ret = instLoc switch
        {
            InstallerLocation.PerUser => RegistryHive.CurrentUser,
            InstallerLocation.PerMachine => RegistryHive.LocalMachine,
            InstallerLocation.Debug => RegistryHive.CurrentUser,
            _ => null
        };

        if (ret == null)
        {
            throw new Exception($"Unknown Installer Location is specified. Installer Location:{instLoc}");
        }

        return (RegistryHive)ret;
    }


    public static string GetLocalInstallerDirectory(InstallerLocation instLoc, bool isExpandEnvironmentVariable)
    {
        return Path.Combine(GetDrasaTorRootPath(instLoc, isExpandEnvironmentVariable), InstallerFolderName);
    }

    public static string GetInstallerPath(InstallerLocation instLoc, bool isExpandEnvironmentVariable)
    {
        return GetLocalInstallerDirectory(instLoc, isExpandEnvironmentVariable) + @"\QuateTec.exe";
    }

    public static string GetRealInstallerPath(InstallerLocation instLoc, bool isExpandEnvironmentVariable)
    {
        var installerPath = GetInstallerPath(instLoc, isExpandEnvironmentVariable);
        if(IsUncPath(installerPath) == false)
        {
            return installerPath;
        }
        else
        {
            return GetInstallerPath(InstallerLocation.LocalApplicationData, isExpandEnvironmentVariable);
        }
    }

    public static string GetLocalInstallerLogDirectory(InstallerLocation instLoc, bool isExpandEnvironmentVariable)
    {
        return Path.Combine(GetDrasaTorDataRootPath(instLoc, isExpandEnvironmentVariable), InstallerFolderName, InstallerLogFolderName);
    }

    public static string GetServiceTaskName(InstallerLocation instLoc)
    {
        if (instLoc == InstallerLocation.PerMachine)
        {
            return s_taskNamePrefixService;
        }
        return s_taskNamePrefixService + "_" + GetUserSID();
    }

    public static string GetOneTimeServiceTaskName(InstallerLocation instLoc)
    {
        var serviceTaskName = GetServiceTaskName(instLoc);
        return "TempTask_" + serviceTaskName;
    }

    public static string GetUpdaterTaskName(InstallerLocation instLoc)
    {
        if (instLoc == InstallerLocation.PerMachine)
        {
            return s_taskNamePrefixUpdater;
        }
        return s_taskNamePrefixUpdater + "_" + GetUserSID();
    }

    public static string GetUserSID()
    {
        //一部の環境で以下の例外がでている
        //https://stackoverflow.com/questions/35992631/c-sharp-windowsidentity-getcurrent-throws-argumentnullexception
        try
        {
            return WindowsIdentity.GetCurrent().User.ToString();
        }
        catch (Exception ex1)
        {
            //システムアカウント（SYSTEM権限）で実行したとき
            s_logger.Warn(ex1, "Failed to get SID by GetCurrent. Try to use Translate.");
            try
            {
                var osUserName = Environment.UserName;
                var ntAccount = new NTAccount(osUserName);
                var sid = ntAccount.Translate(typeof(SecurityIdentifier));
                return $"{sid}";
            }
            catch (Exception ex2)
            {
                s_logger.Warn(ex2, "Failed to get SID by Translate.");
                throw;
            }
        }
    }

    public static string GetProgramsPath(InstallerLocation instLoc, bool isExpandEnvironmentVariable)
    {
        return Path.Combine(GetDrasaTorRootPath(instLoc, isExpandEnvironmentVariable), "Programs");
    }

    public static string GetAgentFolder(InstallerLocation instLoc, bool isExpandEnvironmentVariable)
    {
        return Path.Combine(GetProgramsPath(instLoc, isExpandEnvironmentVariable), "agent");
    }

    public static string GetAgentRealFilePath(InstallerLocation installLocation, bool isExpandEnvironmentVariable)
    {
        var agentFilePath = GetAgentFilePath(installLocation, isExpandEnvironmentVariable);
        bool isUNC = IsUncPath(agentFilePath);
        if(isUNC)
        {
            return GetAgentFilePath(InstallerLocation.LocalApplicationData, isExpandEnvironmentVariable);
        }
        else
        {
            return agentFilePath;
        }
    }

    public static string GetAgentFilePath(InstallerLocation instLoc, bool isExpandEnvironmentVariable)
    {
        return Path.Combine(GetAgentFolder(instLoc, isExpandEnvironmentVariable), GetAgentFileName());
    }

    /// <summary>
    /// Productkey for drasator
    /// </summary>
    /// <param name="instLoc"></param>
    /// <param name="isExpandEnvironmentVariable"></param>
    /// <param name="useFallbackPathIfNotFound"></param>
    /// <returns></returns>
    public static string GetProductKeyFilePath(InstallerLocation instLoc, bool isExpandEnvironmentVariable, bool useFallbackPathIfNotFound = true)
    {
        return BuildFilePathFromDataRootDirectory(instLoc, isExpandEnvironmentVariable, "productkey.xml", useFallbackPathIfNotFound);
    }

    /// <summary>
    /// package edition, remote sort, wideget limitation info.
    /// </summary>
    /// <param name="installerLocation"></param>
    /// <param name="isExpandEnvironmentVariable"></param>
    /// <param name="useFallbackPathIfNotFound"></param>
    /// <returns></returns>
    public static string GetSubscriptionInfoFilePath(InstallerLocation installerLocation, bool isExpandEnvironmentVariable, bool useFallbackPathIfNotFound = true)
    {
        return BuildFilePathFromDataRootDirectory(installerLocation, isExpandEnvironmentVariable, "subscription_info.json", useFallbackPathIfNotFound);
    }

    public static string GetProxyConfigFilePath(InstallerLocation instLoc, bool isExpandEnvironmentVariable, bool useFallbackPathIfNotFound = true)
    {
        return BuildFilePathFromDataRootDirectory(instLoc, isExpandEnvironmentVariable, "ProxyConfig.yaml", useFallbackPathIfNotFound);
    }

    public static string GetServiceConfigFilePath(InstallerLocation instLoc, bool isExpandEnvironmentVariable, bool useFallbackPathIfNotFound = true)
    {
        return BuildFilePathFromDataRootDirectory(instLoc, isExpandEnvironmentVariable, "ServiceConfig.yaml", useFallbackPathIfNotFound);
    }

    public static void CopyConfigFileToAppDataFromInstallerLocationDataRoot(InstallerLocation sourceInstallerLocation, string configFileName, NLog.ILogger logger, 
        bool overwriteExistingConfig = true)
    {
        if(sourceInstallerLocation == InstallerLocation.PerUser)
        {
            //Same path for perusser and appdata
            return;
        }

        var destinationFilePath = BuildFilePathFromDataRootDirectory(InstallerLocation.PerUser, true, configFileName);

        if(!overwriteExistingConfig)
        {
            if(File.Exists(destinationFilePath))
            {
                logger.Info($"{configFileName} already exists in AppData. Skip copying.");
                return;
            }
        }

        var sourceFilePath = BuildFilePathFromDataRootDirectory(sourceInstallerLocation, true, configFileName);
        var programDataDir = GetDrasaTorDataRootPath(InstallerLocation.PerMachine, true);

        var sourceInstLocStr = sourceInstallerLocation.ToString();
        if(sourceInstallerLocation == InstallerLocation.PerMachine)
        {
            sourceInstLocStr = sourceFilePath.StartsWith(programDataDir, StringComparison.OrdinalIgnoreCase) ? "ProgramData" : "Program Files";
        }

        logger.Info($"Copy {configFileName} from {sourceInstLocStr} to AppData.");
        if(!File.Exists(sourceFilePath))
        {
            logger.Warn($"{configFileName} doesn't exist in {sourceInstLocStr}. Skip copying.");
            return;
        }

        CopyFileSafety(sourceFilePath, destinationFilePath);        
        logger.Info($"Finished copying {configFileName}");
    }

    public static void CopyAllConfigFilesToAppDataFromInstallerLocationDataRoot(InstallerLocation installerLocation, NLog.ILogger logger, bool copyProductKey = true)
    {
        if(copyProductKey)
        {
            CopyConfigFileToAppDataFromInstallerLocationDataRoot(installerLocation,"productkey.xml", logger, false);
        }

        CopyConfigFileToAppDataFromInstallerLocationDataRoot(installerLocation, "ProxyConfig.yaml", logger);
        CopyConfigFileToAppDataFromInstallerLocationDataRoot(installerLocation, "ServiceConfig.yaml", logger);
    }


    /// <summary>
    /// DrasaTor root directory to save settings for above windows 7
    /// </summary>
    /// <param name="instLoc"></param>
    /// <param name="isExpandEnvironmentVariable"></param>
    /// <returns></returns>
    public static string GetDrasaTorDataRootPath(InstallerLocation instLoc, bool isExpandEnvironmentVariable)
    {
        if (instLoc == InstallerLocation.PerMachine)
        {
            if(isExpandEnvironmentVariable)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DrasaTor");
            }
            else
            {
                return @"%ProgramData%\DrasaTor";
            }
        }

        return GetDrasaTorRootPath(instLoc, isExpandEnvironmentVariable);
    }

    /// <summary>
    /// Get full file path from %programdata%\DrasaTor or %appdata%\DrasaTor
    /// </summary>
    /// <param name="instLoc"></param>
    /// <param name="isExpandEnvironmentVariable">If true, return path with expanded environment variable.</param>
    /// <param name="fileName"></param>
    /// <param name="useFallbackPathIfNotFound">If true, it will try to find existing file by path(%appdata%\DrasaTor). If not found, it will return path from %programdata%\DrasaTor. If false and file doesn't exist, it will return path from %programdata%\DrasaTor.</param>
    /// <returns></returns>
    public static string BuildFilePathFromDataRootDirectory(InstallerLocation instLoc, bool isExpandEnvironmentVariable, string fileName, bool useFallbackPathIfNotFound = true)
    {
        var path = Path.Combine(GetDrasaTorDataRootPath(instLoc, isExpandEnvironmentVariable), fileName);

        if (!useFallbackPathIfNotFound || File.Exists(path))
        {
            return path;
        }

        return Path.Combine(GetDrasaTorRootPath(instLoc, isExpandEnvironmentVariable), fileName);
    }

    public static string GetAgentFileName()
    {
        return s_filenameAgent;
    }

    public static void SetRegistryKey(RegistryKey subkey, string name, object value, RegistryValueKind valueKind, NLog.ILogger logger)
    {
        logger.Trace($"Set registry key. subkey:{subkey} name:{name} value:{value} kind:{valueKind}");
        subkey.SetValue(name, value, valueKind);
    }

    public static InstallerLocation GetInstallLocationFromAgentPath(string agentPath)
    {
        if (GlobalDebugManager.GetManager().IsDebugMode && GlobalDebugManager.GetSharedConfigManager().HasDebugInstallFolderSet)
        {
            return InstallerLocation.Debug;
        }

        if (GlobalDebugManager.GetManager().IsDebugMode && GlobalDebugManager.GetSharedConfigManager().Config.InstallerLocation != null)
        {
            return GetEnumFromString<InstallerLocation>(GlobalDebugManager.GetSharedConfigManager().Config.InstallerLocation);
        }

        if(agentPath.StartsWith(GetProgramsPath(InstallerLocation.PerMachine, true), StringComparison.OrdinalIgnoreCase))
        {
            return InstallerLocation.PerMachine;
        }

        return InstallerLocation.PerUser;
    }

    public static TEnum GetEnumFromString<TEnum>(string enumString) where TEnum : struct, Enum
    {
        if (!Enum.TryParse<TEnum>(enumString.Trim(), ignoreCase: true, out var result))
        {
            throw new InvalidOperationException($"Invalid {typeof(TEnum).Name}: {enumString}");
        }
        return result;
    }

    public static InstallerLocation GetInstallLocationIncludingLocalApplicationDataFromAgentPath(string agentPath)
    {
        if (GlobalDebugManager.GetSharedConfigManager().HasDebugInstallFolderSet)
        {
            return InstallerLocation.Debug;
        }

        if(agentPath.StartsWith(GetProgramsPath(InstallerLocation.PerMachine, true), StringComparison.OrdinalIgnoreCase))
        {
            return InstallerLocation.PerMachine;
        }

        if (agentPath.StartsWith(GetProgramsPath(InstallerLocation.LocalApplicationData, true), StringComparison.OrdinalIgnoreCase))
        {
            return InstallerLocation.LocalApplicationData;
        }

        return InstallerLocation.PerUser;
    }

    public static void CopyFileSafety(string srcFilePath, string dstFilePath)
    {
        if (File.Exists(dstFilePath))
        {
            File.Delete(dstFilePath);
        }

        var dirPath = Path.GetDirectoryName(dstFilePath);
        if (!Directory.Exists(dirPath))
        {
            Directory.CreateDirectory(dirPath);
        }

        File.Copy(srcFilePath, dstFilePath);
    }

    public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive = true, bool isDeleteDstDirectory = false)
    {
        var dir = new DirectoryInfo(sourceDir);
        if (!dir.Exists)
        {
            return;
        }

        DirectoryInfo[] dirs = dir.GetDirectories();

        Directory.CreateDirectory(destinationDir);

        foreach (FileInfo file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destinationDir, file.Name);
            file.CopyTo(targetFilePath, overwrite: true);
        }

        //COPY THE SUBDIR IF recursive Flag is True
        if (recursive)
        {
            foreach (DirectoryInfo subDir in dirs)
            {
                string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                CopyDirectory(subDir.FullName, newDestinationDir, recursive, isDeleteDstDirectory);
            }
        }
    }

    public static void SynchronizeFolders(string sourceFolder, string destinationFolder)
    {
        try
        {
            if (!Directory.Exists(sourceFolder))
            {
                s_logger.Error("Source folder does not exist.");
                return;
            }

            if (!Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
                s_logger.Info("Destination folder created.");
            }

            // Synchronize sub-folders
            foreach (string subDirPath in Directory.GetDirectories(sourceFolder))
            {
                var subDirName = Path.GetFileName(subDirPath);
                var dstSubDirPath = Path.Combine(destinationFolder, subDirName);
                if (!Directory.Exists(dstSubDirPath))
                {
                    Directory.CreateDirectory(dstSubDirPath);
                    s_logger.Info("Created destination subdirectory: " + subDirName);
                }

                // Recursively synchronize sub-folders
                SynchronizeFolders(subDirPath, dstSubDirPath);
            }


            // Check each file in the source folder
            foreach (string srcItemPath in Directory.GetFiles(sourceFolder))
            {
                var fileName = Path.GetFileName(srcItemPath);
                var dstFilePath = Path.Combine(destinationFolder, fileName);

                if (!File.Exists(dstFilePath) || new FileInfo(srcItemPath).Length != new FileInfo(dstFilePath).Length)
                {
                    //ターゲットより古い場合 (VSTOアップデートしてから1.6.10.0端末に入れて、オートアップデートかかった場合)
                    s_logger.Warn("File missing - " + fileName + ". Copying to destination folder.");
                    File.Copy(srcItemPath, dstFilePath, true);
                }
            }
        }
        catch (Exception ex)
        {
            s_logger.Error("Error while synchronizing folders: " + ex.Message);
        }
    }

    public static List<string> ListNonExistingVSTOFiles(InstallerLocation instLoc)
    {
        try
        {
            var drasaTorAlphaProgramDir = Path.Combine(GetProgramsPath(instLoc, true), AppNameDrasaTorAlpha);
            var nonExistingVSTOFiles = new List<string>();
            foreach (string dirPath in Directory.GetDirectories(drasaTorAlphaProgramDir))
            {
                var vstoPath = Path.Combine(Path.Combine(drasaTorAlphaProgramDir, dirPath),
                    "DrasaTorAlpha.vsto");
                if (!File.Exists(vstoPath))
                {
                    nonExistingVSTOFiles.Add(vstoPath);
                }
            }

            return nonExistingVSTOFiles;
        }
        catch (Exception ex)
        {
            s_logger.Warn(ex, "Failed to check VSTO file existence.");
            return new List<string>();
        }
    }


    public static string GetAgentURL(string rootUrl, string channel)
    {
        return rootUrl + @"/" + channel + @"/Agent/DrasaTorAgent.exe";
    }

    public static string GetAgentVersionURL(string rootUrl, string channel)
    {
        return rootUrl + @"/" + channel + @"/Agent/version";
    }

    public static bool IsUncPath(string path)
    {
        try
        {
            var uri = new Uri(path);
            return uri.IsUnc;
        }
        catch
        {
            return false;
        }
    }

    public static readonly string AGENTTYPE_TASK_SCHEDULER = "TaskScheduler";
    public static readonly string AGENTTYPE_STARTUP = "StartUp";

    public static string GetAgentTypeString(AgentType type)
    {
        return type == AgentType.Startup ? AGENTTYPE_STARTUP : AGENTTYPE_TASK_SCHEDULER;
    }

    public static AgentType GetAgentTypeFromString(string? agentTypeString)
    {
        if (string.IsNullOrEmpty(agentTypeString))
            return AgentType.TaskScheduler;

        if (AGENTTYPE_STARTUP.Equals(agentTypeString))
            return AgentType.Startup;

        return AgentType.TaskScheduler;
    }

    public static string GetProcessFullPath(Process? proc)
    {
        try
        {
            return proc?.MainModule?.FileName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// ハッシュ(先頭20文字)を返す
    /// </summary>
    public static string EnHash(string str)
    {
        using SHA256 sha256Hash = SHA256.Create();

        // ComputeHash - returns byte array
        var encodedAddr = Encoding.UTF8.GetBytes(str);
        return string.Concat(sha256Hash.ComputeHash(encodedAddr).Select(b => $"{b:x2}"))[..20];
    }

    public static string EncodeUriForLocalVsto(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        if (!uri.IsAbsoluteUri || !uri.IsFile)
            throw new ArgumentException("URI must be an absolute file URI", nameof(uri));

        return uri.AbsoluteUri.Replace("&", "%26");
    }

    public static bool HasTimeoutException(Exception ex)
    {
        return TryExtractTimeoutException(ex, out _);
    }

    public static bool TryExtractTimeoutException(Exception ex, out WrappedTimeoutException? timeoutException)
    {
        if (ex == null)
        {
            timeoutException = null;
            return false;
        }

        if (ex is WrappedTimeoutException wrappedTimeoutException)
        {
            timeoutException = wrappedTimeoutException;
            return true;
        }

        if (ex is TimeoutException te)
        {
            timeoutException = new WrappedTimeoutException(te);
            return true;
        }

        if (ex.InnerException is TimeoutException innerException)
        {
            timeoutException = new WrappedTimeoutException(innerException);
            return true;
        }

        if (ex is AggregateException aggregateException)
        {
            foreach (var inner in aggregateException.InnerExceptions)
            {
                if (inner is TimeoutException timeoutInner)
                {
                    timeoutException = new WrappedTimeoutException(timeoutInner);
                    return true;
                }
            }
        }

        timeoutException = null;
        return false;
    }

    public static bool IsExpired(DateTime expirationDate)
    {
        //expiration date should be valid until the end of the expiration date.
        var nextDayOfExpirationDate = expirationDate.AddDays(1);

        return DateTime.Now >= nextDayOfExpirationDate;
    }

    //必ずしもfilepathがproductkey.xmlである必要はない。
    public static RegistrationManager.RegistrationData? LoadRegistrationFromProductKeyFile(string filePath)
    {
        if (!File.Exists(filePath))
            return null;

        var xmlSerializer = new XmlSerializer(typeof(RegistrationManager.RegistrationData));

        using (var sr = new StreamReader(filePath, Encoding.UTF8))
        using (var reader = XmlReader.Create(sr, new XmlReaderSettings()))
        {
            try
            {
                return (RegistrationManager.RegistrationData?)xmlSerializer.Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                //XmlException: Data at the root level is invalid.  Line 2, position 1.
                return null;
            }
        }
    }

    /// <summary>
    /// destinationFolder 内にファイル上書き保存
    /// </summary>
    /// <param name="binary"></param>
    /// <param name="destinationFolder"></param>
    /// <returns></returns>
    public static void ExtractZipFileIntoDirectoryFromBinary(byte[] binary, string destinationFolder)
    {
        Directory.CreateDirectory(destinationFolder);

        var destinationRoot = Path.GetFullPath(destinationFolder);
        if (!Path.EndsInDirectorySeparator(destinationRoot))
        {
            destinationRoot += Path.DirectorySeparatorChar;
        }

        using var ms = new MemoryStream(binary);
        using var archive = new ZipArchive(ms, ZipArchiveMode.Read);

        foreach (var entry in archive.Entries)
        {
            var entryPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
            if (!entryPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"Zip entry is outside of the destination folder: {entry.FullName}");
            }

            var dir = Path.GetDirectoryName(entryPath);

            if(!String.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (!String.IsNullOrEmpty(entry.Name))
            {
                using var entryStream = entry.Open();
                using var targetStream = File.Create(entryPath);
                entryStream.CopyTo(targetStream);
            }
        }
    }

    public static void ExtractSingleFile(byte[] zipBytes, string targetFilePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));

        using var ms = new MemoryStream(zipBytes);
        using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
        var entry = archive.Entries.Single(e => !string.IsNullOrEmpty(e.Name));

        using var entryStream = entry.Open();
        using var targetStream = File.Create(targetFilePath);
        entryStream.CopyTo(targetStream);
    }


    public static InstallerLocation GetInstallerLocationFromString(string installationLocation)
    {
        if (Enum.TryParse(installationLocation, ignoreCase: true, out InstallerLocation result))
        {
            return result;
        }

        throw new ArgumentException("Invalid installation location: " + installationLocation);
    }

    public static Task<bool> IsReachableAsync(Uri uri, HttpClient? client = null)
    {
        ArgumentNullException.ThrowIfNull(uri);

        if (!uri.IsAbsoluteUri)
            throw new ArgumentException("URI must be absolute", nameof(uri));

        // async メソッドは引数検証を内部に回して即返す方針
        return IsReachableCoreAsync(uri, client);
    }

    private static async Task<bool> IsReachableCoreAsync(Uri uri, HttpClient? client = null)
    {
        client ??= new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, uri);
            using var response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead);

            return response.IsSuccessStatusCode;
        }
        catch
        {
            // DNS失敗、接続拒否、TLS失敗、タイムアウトなど
            return false;
        }
    }

    public static async Task<int> ExecuteProcessAsync(Process proc, NLog.ILogger logger, int timeoutMs = -1)
    {
        return await ExecuteProcessAsync(proc, timeoutMs, LogInfo: s=>logger.Info(s));
    }

    public static async Task<int> ExecuteProcessAsync(Process proc, int timeoutMs = -1, Action<string>? LogInfo = null)
    {
        ArgumentNullException.ThrowIfNull(proc);

        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);

            var stopWatch = Stopwatch.StartNew();
            {
                LogInfo?.Invoke("Command Start: " + proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                proc.StartInfo.UseShellExecute = true;
                
                proc.StartInfo.RedirectStandardError = false;
                proc.StartInfo.RedirectStandardOutput = false;
                proc.Start();

                // Wait for exit, cancellation, or timeout
                await proc.WaitForExitAsync(cts.Token);
            }

            LogInfo?.Invoke(@$"Command has finished, exit code: {proc.ExitCode}, (Elapsed: {stopWatch.Elapsed.TotalSeconds:F2} seconds)");
            return proc.ExitCode;
        }
        catch (OperationCanceledException)
        {
            LogInfo?.Invoke("Command timed out: " + proc.StartInfo.FileName);
            await KillProcessSafeAsync();
            throw;
        }
        catch (Exception ex)
        {
            LogInfo?.Invoke("Command failed: " + proc.StartInfo.FileName + ". Exception: " + ex.Message);
            // Ensure process is dead
            await KillProcessSafeAsync();
            throw;
        }

        async Task KillProcessSafeAsync()
        {
            try
            {
                if (proc.Id > 0 && !proc.HasExited)
                {
                    proc.Kill();
                    await proc.WaitForExitAsync(CancellationToken.None);
                }
            }
            catch
            {
                // swallow
            }
        }
    }


    public static string CreateTempFilePath(string extension = "")
    {
        var tempDir = Path.GetTempPath();
        var fileName = Path.GetRandomFileName();
        if(!String.IsNullOrEmpty(extension))
        {
            if(extension.StartsWith('.'))
            {
                fileName = Path.ChangeExtension(fileName, extension);
            }
        }
        return Path.Combine(tempDir, fileName);
    }

    /// <summary>
    /// Agentが動いているか判定する
    /// </summary>
    /// <returns></returns>
    public static bool IsExecutableRunMarkerExists(Util.InstallerLocation instLoc, bool isExpandEnvironmentVariable, string markerFileName)
    {
        var dataDir = Util.GetDrasaTorDataRootPath(instLoc, isExpandEnvironmentVariable);
        var filePath = Path.Combine(dataDir, markerFileName);
        return ExecutableRunMarker.Exists(filePath);
    }

    /// <summary>
    /// 動作中であるとマークする
    /// </summary>
    public static bool CreateExecutableRunMarker(Util.InstallerLocation instLoc, bool isExpandEnvironmentVariable, string markerFileName)
    {
        var dataDir = Util.GetDrasaTorDataRootPath(instLoc, isExpandEnvironmentVariable);
        var filePath = Path.Combine(dataDir, markerFileName);
        return ExecutableRunMarker.Create(filePath);
    }

    /// <summary>
    /// 動作中でないとマークする
    /// </summary>
    public static bool DeleteExecutableRunMarker(Util.InstallerLocation instLoc, bool isExpandEnvironmentVariable, string markerFileName)
    {
        var dataDir = Util.GetDrasaTorDataRootPath(instLoc, isExpandEnvironmentVariable);
        var filePath = Path.Combine(dataDir, markerFileName);
        return ExecutableRunMarker.Delete(filePath);
    }

    /// <summary>
    /// パス中に出現したユーザー名(初期値のみ対応)を書き分ける
    /// </summary>
    /// <returns></returns>
    public static string MaskUserNameInUserProfileRelatedPath(string path)
    {
        // 空なら安全にそのまま返す
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        // 例: C:\Users\UserName\AppData 等
        // ドライブを保持（C:）
        // ユーザー名（tanaka, 田中... など）を含み続けるところは消す
        // Case-Insensitive

        try
        {
            return s_usernameInPathRegex.Replace(path,
                m => m.Groups["drive"].Value + "*****");
        }
        catch (Exception ex)
        {
            // ログ
            s_logger.Error(ex);
            return path;
        }
    }

    private static readonly Regex s_usernameInPathRegex = new Regex(
                              @"^(?<drive>[A-Za-z]:\\Users\\)(?<user>[^\\]{1,50})",
                              RegexOptions.IgnoreCase);

    public static bool IsDebugBuild()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }

    public static bool IsDebug()
    {
        if(GlobalDebugManager.GetManager()?.IsDebugMode ?? false)
        {
            return true;
        }
        return IsDebugBuild();
    }

    public partial class WrappedTimeoutException : Exception
    {
        public TimeoutException? TimeoutException { get => _timeoutException; }
        TimeoutException? _timeoutException;

        public override string ToString()
        {
            return string.Empty;
        }
    }
}
