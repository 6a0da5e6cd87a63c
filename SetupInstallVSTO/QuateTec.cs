/*
 * Runs a manual install or uninstall of a VSTO add-in and its helper, either as a background agent
 * (online or offline) or through ClickOnce. Execute is the entry point and runs the steps in
 * order: it sets up logging, saves the proxy config, validates any supplied product key, installs
 * certificates, and places the product key file. It then stops the prep timer and dispatches on
 * the installer type to one install path. Each path returns an InstallResult, which Execute turns
 * into an integer exit code. The two static loggers are shared by every method here, so InitLogger
 * must run before any static member that logs, including the public LocateProxyConfig.
 */
using NLog;
using SetupInstallCommon;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using ZalriTro;
using Microsoft.Win32;
using System.Net.Http;
using System.Linq;
using static SetupInstallCommon.RegistrationManager;
using static SetupInstallCommon.Util;

namespace SetupInstallVSTO
{
    public class QuateTec
    {
        /// <summary>
        /// Static and shared by all instances. It stays null until InitLogger runs, and every
        /// logging method here dereferences it without a check.
        /// </summary>
        private static Logger s_logger;

        /// <summary>
        /// Receives the localized, user-facing error texts, while s_logger gets the technical
        /// details.
        /// </summary>
        private static Logger s_display_logger;

        /// <summary>
        /// Execute casts these values to its int result. SUCCESS_CONTINUE means the install path
        /// completed and Execute goes on to return 0. SUCCESS_FINISH also reads as 0 but is
        /// returned at once after an uninstall. FAILED gives -1 and CANCEL_BY_EXTERNAL gives -2.
        /// </summary>
        private enum InstallResult
        {
            SUCCESS_FINISH = 0,
            SUCCESS_CONTINUE = 1,
            FAILED = -1,
            CANCEL_BY_EXTERNAL = -2
        }

        /// <summary>
        /// The channel segment is appended per add-in, for example channel c gives
        /// BASE/c/DrasaTorAlpha.vsto and BASE/c_helper/DrasaTorHelper.vsto.
        /// </summary>
        private const string BASE_DOWNLOAD_URL = "https://downloads.vendor.example/enterprise";

        /// <summary>
        /// Passed to AgentInstaller.Install on both the online and offline agent paths; the
        /// ClickOnce path does not use it.
        /// </summary>
        private readonly INetwork _network;

        public QuateTec(INetwork network)
        {
            _network = network;
        }

        // error handling

        private const string ERRMSG_PRODUCTKEY_INVALID = "The product key is invalid. Please input the correct product key.";

        /// <summary>
        /// Codes not listed, including Success itself, fall to the default and yield the
        /// unknown-error text.
        /// </summary>
        internal static string GetProductKeyErrorMessage(ProductKeyErrorCode errorCode)
        {
            return errorCode switch
            {
                ProductKeyErrorCode.InvalidFormat => Localization.ProductKeyError_InvalidFormat,
                ProductKeyErrorCode.Expired => Localization.ProductKeyError_Expired,
                ProductKeyErrorCode.NotRegistered => Localization.ProductKeyError_NotRegistered,
                ProductKeyErrorCode.NetworkError => Localization.ProductKeyError_NetworkError,
                ProductKeyErrorCode.CancelByExternal => Localization.ProductKeyError_CancelByExternal,
                _ => Localization.ProductKeyError_UnknownError,
            };
        }

        /// <summary>
        /// Returns false only when a product key was supplied and its check returned anything other
        /// than Success; an empty key passes without any check.
        /// </summary>
        private static async Task<bool> PreCheck(InstallerOptions options, CancellationToken cancellationToken)
        {
            // Local installers skip validation entirely, even when a key was supplied.
            if (FixedConfig.IsLocalInstaller())
            {
                s_logger.Info("Pre-check is skipped because of local installer.");
                return true;
            }

            s_logger.Info("Pre-check started.");
            var ret = true;
            var productKey = options.ProductKey;
            if (!string.IsNullOrEmpty(productKey))
            {
                var emailAddress = options.EmailAddress;
                var errcode = await CheckProductKey(productKey, emailAddress, cancellationToken);
                // CancelByExternal and NetworkError also fail the pre-check, and each failure is
                // written to both loggers.
                if (errcode != ProductKeyErrorCode.Success)
                {
                    s_logger.Error($"{ERRMSG_PRODUCTKEY_INVALID} {errcode}");
                    s_display_logger.Error(GetProductKeyErrorMessage(errcode));
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Makes at most two server calls, and retries only when the first call throws; a returned
        /// error code is passed back unchanged. If the token is already cancelled, the first call's
        /// exception lands in the outer catch, and Task.Delay then throws
        /// OperationCanceledException, which the filtered catch turns into CancelByExternal. Any
        /// other failure on the retry becomes NetworkError.
        /// </summary>
        private static async Task<ProductKeyErrorCode> CheckProductKey(string productKey, string emailAddress, CancellationToken cancellationToken)
        {
            bool forceRefresh = false;
            try
            {
                return await RegistrationManager.Instance.CheckProductKey(productKey, emailAddress, Utility.GetChannel(), forceRefresh, cancellationToken);
            }
            catch (Exception ex)
            {
                // Logged only as a warning because a retry follows.
                s_logger.Warn(ex);

                // 通信エラーの発生が稀にあるので、リトライをする。
                try
                {
                    // The delay honours the token, so a cancellation during the wait is reported
                    // as CancelByExternal rather than as a network error.
                    await Task.Delay(2000, cancellationToken); // retry after 2 seconds.
                    return await RegistrationManager.Instance.CheckProductKey(productKey, emailAddress, Utility.GetChannel(), false, cancellationToken);
                }
                catch (OperationCanceledException cancelEx) when (cancellationToken.IsCancellationRequested)
                {
                    s_logger.Info(cancelEx, "Product key verification was cancelled.");
                    return ProductKeyErrorCode.CancelByExternal;
                }
                catch (Exception retryEx)
                {
                    s_logger.Error(retryEx);
                    return ProductKeyErrorCode.NetworkError;
                }
            }
        }

        public static string GetAlphaDownloadUrl()
        {
            return $"{BASE_DOWNLOAD_URL}/{Utility.GetChannel()}/DrasaTorAlpha.vsto";
        }

        public static string GetHelperDownloadUrl()
        {
            return $"{BASE_DOWNLOAD_URL}/{Utility.GetChannel()}_helper/DrasaTorHelper.vsto";
        }

        /// <summary>
        /// Guarded by s_logger, so repeated calls (or calls from another instance) do nothing. The
        /// logging context is set up before the named loggers are fetched, so that they pick it up.
        /// </summary>
        public void InitLogger()
        {
            if (s_logger != null)
            {
                return;
            }

            var commitHash = GetCommitHash();
            var rootDomain = Utility.GetRootDomain();
            var channel = Utility.GetChannel();
            var mode = Utility.GetInstallerType().ToString();
            var location = Utility.GetInstallerLocation().ToString();
            var privilege = PrivilegeChecker.IsAdministrator() ? "Administrator" : "User";
            Logging.SetupContext(commitHash, rootDomain, channel, mode, location, privilege, "");
            Logging.EnableConsoleOutput("InstallerDefaultLogger");
            Logging.ConfigureAwsLogger();
            s_logger = LogManager.GetLogger("InstallerDefaultLogger");
            s_display_logger = LogManager.GetLogger("UserDisplayLogger");
        }

        /// <summary>
        /// Returns 0 on success or completed uninstall, -1 on failure, and -2 only when the agent
        /// install is cancelled. Proxy settings are saved before the pre-check and every later
        /// step.
        /// </summary>
        public async Task<int> Execute(InstallerOptions options, CancellationToken externalCancelableToken)
        {
            InitLogger();
            s_logger.Info("Manual installation has started. arguments:" + options.ToString(true));
            s_logger.Trace($"Manual installation has started. arguments:{options}");

            // setup proxy config. BO-617
            LocateProxyConfig(HttpClientFactory.UseProxy, HttpClientFactory.ProxyAddress, HttpClientFactory.ProxyAccount, HttpClientFactory.ProxyPassword);

            // pre-check
            if (!await PreCheck(options, externalCancelableToken))
            {
                // A failed pre-check stops here, before any certificate or install change is made.
                return -1;
            }

            // install certificates.
            if (!options.Uninstall)
            {
                var installerLocation = Utility.GetInstallerLocation();
                s_logger.Info("try to install certificate");
                // Certificates are only installed when not uninstalling. A failure returns -1
                // before the product key is placed.
                if (!await CertificateHelper.InstallCertificateAsync(!options.SkipCertificateValidation, installerLocation, 3, true))
                {
                    return -1;
                }
            }
            else
            {
                s_logger.Info("Certificate installation is skipped.");
            }

            // Cancellation is checked here between steps; the certificate call above is not given
            // the token.
            if (externalCancelableToken.IsCancellationRequested)
            {
                return -1;
            }

            // install product key and create config json
            var installerType = Utility.GetInstallerType();
            // This runs for uninstalls too, since it is not guarded by options.Uninstall.
            // Exceptions thrown while placing the key are not caught in this method.
            await LocateProductKey(options, installerType, externalCancelableToken);


            // Marks the end of the InstallPrep timing, so that measured step covers everything up
            // to the type-specific install.
            Logging.ExitStatusLogger.StopMeasuringInstallStepTime(Logging.ExitStatusLogger.InstallStep.InstallPrep);

            // Installer types without a case here perform no install step and fall through to
            // return 0.
            switch (installerType)
            {
                case Util.InstallerType.Agent:
                    {
                        var rc = await InstallWithAgent(options, externalCancelableToken);
                        if (rc != InstallResult.SUCCESS_CONTINUE)
                        {
                            return (int)rc;
                        }
                    }
                    break;
                case Util.InstallerType.AgentOffline:
                    {
                        var rc = await InstallWithAgentOffline(options, externalCancelableToken);
                        if (rc != InstallResult.SUCCESS_CONTINUE)
                        {
                            return (int)rc;
                        }
                    }
                    break;
                case Util.InstallerType.Clickonce:
                    {
                        var rc = InstallWithClickonce(options);
                        if (rc != InstallResult.SUCCESS_CONTINUE)
                        {
                            return (int)rc;
                        }
                    }
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Startup is chosen only when UseAgentStartupMode is set; otherwise TaskScheduler is used.
        /// </summary>
        private AgentType GetAgentTypeFromInstallerOptions(InstallerOptions options)
        {
            var type = AgentType.TaskScheduler;
            if (options.UseAgentStartupMode)
            {
                type = AgentType.Startup;
            }
            return type;
        }

        /// <summary>
        /// Removes any existing agent first, then either clears the registry flags (uninstall) or
        /// installs. An install writes the embedded subscription info and its metadata, sets the
        /// offline-mode flag and installs the agent. This path has no cancellation-specific catch,
        /// so a cancellation ends as FAILED after the revert below.
        /// </summary>
        private async Task<InstallResult> InstallWithAgentOffline(InstallerOptions options, CancellationToken externalCancelableToken)
        {
            var agentType = GetAgentTypeFromInstallerOptions(options);

            try
            {
                var installerLocation = Utility.GetInstallerLocation();
                // Always runs first, so a reinstall starts from a removed agent. options.Uninstall
                // and DeleteSettingFilesOnUninstall are forwarded here, but the revert below
                // passes fixed values.
                AgentInstaller.UnInstall(agentType, options.Uninstall, true, options.DeleteSettingFilesOnUninstall);
                if (options.Uninstall)
                {
                    RegistryOfDrasaTor.DeleteAllFlags(installerLocation);
                    return InstallResult.SUCCESS_FINISH;
                }

                // subscription_info.jsonを配置する
                s_logger.Info("Prepare subscription info file for AgentOffline mode.");
                try
                {
                    // If writing the subscription file fails, the inner catch returns FAILED
                    // directly, without the revert in the outer catch.
                    string subscriptionPath = GetSubscriptionInfoFilePath(installerLocation, true, false);
                    string? subscriptionFolderPath = Path.GetDirectoryName(subscriptionPath);
                    if (!string.IsNullOrEmpty(subscriptionFolderPath) && !Directory.Exists(subscriptionFolderPath))
                    {
                        Directory.CreateDirectory(subscriptionFolderPath);
                    }
                    await File.WriteAllTextAsync(subscriptionPath, Properties.Resources.AgentOfflineSubscriptionInfoFile);
                    // The metadata is created after the file is written, so it describes the
                    // content just saved.
                    FeatureSwitchMetadata.CreateAndSaveFileContentMetadata(subscriptionPath);
                }
                catch (Exception ex)
                {
                    s_logger.Error(ex, "Failed to write subscription info file for AgentOfflineMode.");
                    return InstallResult.FAILED;
                }
                // The mode comes from the build resource; an unrecognised value sets None.
                RegistryOfDrasaTor.SetAgentOfflineFlag(installerLocation, GetAgentOfflineMode());

                // The fifth and sixth arguments are fixed to true here, where InstallWithAgent
                // passes options.SkipRegisterTaskScheduler and false.
                if (!await AgentInstaller.Install(agentType, _network, options.DebugConfig.DebugConfigFilePath, options.SkipTaskValidation, true, true, externalCancelableToken))
                {
                    return InstallResult.FAILED;
                }
                return InstallResult.SUCCESS_CONTINUE;
            }
            catch (Exception ex)
            {
                s_logger.Error("Error Occurred");
                s_logger.Error(ex);
                try
                {
                    // As on the online path, the revert is a full uninstall that keeps setting
                    // files; the task-scheduler skip flag is true as everywhere in offline mode.
                    if (options.SkipRevertOnError == false)
                    {
                        s_logger.Info("Revert DrasaTor Installation because error occurred.");
                        AgentInstaller.UnInstall(agentType, true, true, false);
                    }
                }
                catch (Exception ex2)
                {
                    s_logger.Error("Error happened during revert.");
                    s_logger.Error(ex2);
                }
                return InstallResult.FAILED;
            }
        }

        /// <summary>
        /// Removes any existing agent, then either deletes both registry flag sets (uninstall) or
        /// writes the agent flags and installs. A cancellation of the external token always reverts
        /// and returns CANCEL_BY_EXTERNAL. An OperationCanceledException without a cancelled token
        /// is handled as an ordinary error instead.
        /// </summary>
        private async Task<InstallResult> InstallWithAgent(InstallerOptions options, CancellationToken externalCancelableToken)
        {
            var agentType = GetAgentTypeFromInstallerOptions(options);

            try
            {
                AgentInstaller.UnInstall(agentType, options.Uninstall, false, options.DeleteSettingFilesOnUninstall);

                var installerLocation = Utility.GetInstallerLocation();
                if (options.Uninstall)
                {
                    RegistryOfDrasaTor.DeleteAllFlags(installerLocation);
                    RegistryOfDrasaTorAgent.DeleteAllFlags(installerLocation);
                    return InstallResult.SUCCESS_FINISH;
                }
                // The copy-product-key flag is written only for per-machine installs, taking its
                // value from the fixed config.
                if (installerLocation == InstallerLocation.PerMachine)
                {
                    var copyProductKeyToUser = FixedConfig.IsCopyProductKeyToUserEnabledForPerMachine();
                    RegistryOfDrasaTorAgent.SetBoolFlag(RegistryOfDrasaTorAgent.RegistryFlagName.EnableCopyProductKeyToUser, installerLocation, copyProductKeyToUser);
                }
                // The registry stores the inverse of SkipRegisterTaskScheduler, and it is written
                // before Install runs.
                RegistryOfDrasaTorAgent.SetBoolFlag(RegistryOfDrasaTorAgent.RegistryFlagName.RegisterTaskScheduler, installerLocation, !options.SkipRegisterTaskScheduler);

                if (!await AgentInstaller.Install(agentType, _network, options.DebugConfig.DebugConfigFilePath, options.SkipTaskValidation, options.SkipRegisterTaskScheduler, false, externalCancelableToken))
                {
                    return InstallResult.FAILED;
                }
            }
            catch (OperationCanceledException) when (externalCancelableToken.IsCancellationRequested)
            {
                s_logger.Info("Installation was cancelled.");
                try
                {
                    s_logger.Info("Revert DrasaTor Installation.");
                    // The revert on cancellation ignores SkipRevertOnError.
                    AgentInstaller.UnInstall(agentType, true, false, false);
                }
                catch (Exception ex2)
                {
                    s_logger.Error(ex2, "Error happened during revert.");
                }
                return InstallResult.CANCEL_BY_EXTERNAL;
            }
            catch (Exception ex)
            {
                s_logger.Error("Error Occurred");
                s_logger.Error(ex);
                try
                {
                    if (options.SkipRevertOnError == false)
                    {
                        s_logger.Info("Revert DrasaTor Installation because error occurred.");
                        AgentInstaller.UnInstall(agentType, true, false, false);
                    }
                }
                catch (Exception ex2)
                {
                    s_logger.Error("Error happened during revert.");
                    s_logger.Error(ex2);
                }
                return InstallResult.FAILED;
            }

            return InstallResult.SUCCESS_CONTINUE;
        }

        /// <summary>
        /// Uninstall the DrasaTor using stored VSTO path.
        /// </summary>
        public static void UninstallWithClickonce(string mainFilename, string helperFilename)
        {
            // Both add-ins are removed by their ClickOnce name; as the method name implies, each
            // is deleted only if installed.
            ClickonceInstaller.DeleteIfInstalled(mainFilename);
            ClickonceInstaller.DeleteIfInstalled(helperFilename);
        }

        /// <summary>
        /// Removes both add-ins, then returns if uninstalling; otherwise it optionally clears the
        /// ClickOnce cache and installs the main add-in and then the helper. The helper is
        /// attempted only after the main install succeeds. If the helper fails, the main add-in is
        /// left installed.
        /// </summary>
        private InstallResult InstallWithClickonce(InstallerOptions options)
        {
            // VSTOインストーラーの存在を確認
            var vstoPaths = new[]
            {
            // x86アプリケーションの場合
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), "Microsoft Shared", "VSTO", "10.0", "VSTOInstaller.exe"),
            // 32ビットアプリケーションの場合
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "microsoft shared", "VSTO", "10.0", "VSTOInstaller.exe")
        };

            // Only logs whether the VSTO installer is present at each path; a missing installer
            // does not stop the install.
            foreach (var path in vstoPaths)
            {
                if (File.Exists(path))
                {
                    s_logger.Info("VSTOInstaller.exe exists: " + path);
                }
                else
                {
                    s_logger.Info("VSTOInstaller.exe does not exist: " + path);
                }
            }

            var downloadUrlAlpha = GetAlphaDownloadUrl();
            var downloadUrlHelper = GetHelperDownloadUrl();

            // The ClickOnce names come from the file names in the URLs, "DrasaTorAlpha" and
            // "DrasaTorHelper", and are the same names used for uninstalling.
            var mainFilename = Path.GetFileNameWithoutExtension(downloadUrlAlpha);
            var helperFilename = Path.GetFileNameWithoutExtension(downloadUrlHelper);

            // Uninstall DrasaTor if it's already installed.
            UninstallWithClickonce(mainFilename, helperFilename);

            if (options.Uninstall)
            {
                return InstallResult.SUCCESS_FINISH;
            }

            if (options.DelCacheOfClickOnce)
            {
                // BO-1773 シングルユーザー環境において、管理者権限で一定時間後に削除
                ClickonceInstaller.DeleteCache();
            }

            bool useSilentInstallaion = options.UseSilentInstallaion;
            // Derived only from the user's domain and user name, so the same user always gets the
            // same id.
            var id = GetId();
            if (FixedConfig.IsNAChannel())
            {
                // Applied only on the channel that IsNAChannel selects, and before the main
                // install.
                ClickonceInstaller.BugfixForTimeOutException(id, downloadUrlAlpha, useSilentInstallaion);
            }
            // install DrasaTor
            if (!ClickonceInstaller.Install("DrasaTorAlpha", id, downloadUrlAlpha, useSilentInstallaion))
            {
                return InstallResult.FAILED;
            }

            // install DrasaTor Helper
            if (!ClickonceInstaller.Install("DrasaTorHelper", id, downloadUrlHelper, useSilentInstallaion))
            {
                return InstallResult.FAILED;
            }
            return InstallResult.SUCCESS_CONTINUE;
        }

        /// <summary>
        /// Checks the sources in priority order: a preset key built into the installer, then a key
        /// entered by the user, then a debug key from resources. When none applies, no product key
        /// file is written.
        /// </summary>
        private static async Task LocateProductKey(InstallerOptions options, Util.InstallerType installerType, CancellationToken cancellationToken)
        {
            if (FixedConfig.IsProductKeyIncluded())
            {
                // The installer itself includes the product key.
                await LocatePresetProductKey(options, cancellationToken);
            }
            else if (FixedConfig.DoesInputProductKey())
            {
                await CreateProductKeyFile(options, true, cancellationToken);
            }
            else if (!string.IsNullOrEmpty(Properties.Resources.ProductKeyValue))
            {
                // The installer itself includes the product key.
                // This is only for debugging.

                // BO-560 [Installer変更] プロダクトキーが欠落していた場合のケアについて
                options.ProductKey = Properties.Resources.ProductKeyValue.Trim();
                // The debug key replaces options.ProductKey. For AgentOffline the key is not
                // checked with the server, and local registration data is used instead.
                await CreateProductKeyFile(options, installerType != Util.InstallerType.AgentOffline, cancellationToken);
            }
        }

        /// <summary>
        /// Resolves the path for the current installer location; with fallback disabled, callers
        /// get the primary path.
        /// </summary>
        private static string GetProductKeyFilePath(bool isExpandEnvironmentVariable, bool useFallbackPathIfNotFound = true)
        {
            return Util.GetProductKeyFilePath(Utility.GetInstallerLocation(), isExpandEnvironmentVariable, useFallbackPathIfNotFound);
        }

        /// <summary>
        /// Does nothing for a null or empty key. Otherwise it makes sure the folder exists, fills
        /// RegistrationManager either from the server or from local data, and writes that state to
        /// the key file. Exceptions from the server call propagate to the caller.
        /// </summary>
        private static async Task CreateProductKeyFile(InstallerOptions options, bool checkProductKey, CancellationToken extraCancellationToken)
        {
            var productKey = options.ProductKey ?? "";
            if (string.IsNullOrEmpty(productKey))
            {
                return;
            }

            var prodKeyPath = GetProductKeyFilePath(isExpandEnvironmentVariable: true, useFallbackPathIfNotFound: false);
            var directoryPath = Path.GetDirectoryName(prodKeyPath);
            if (directoryPath != null && !Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            var emailAddress = options.EmailAddress;
            if (checkProductKey)
            {
                // Check with license server.
                await RegistrationManager.Instance.CheckProductKey(productKey, emailAddress, Utility.GetChannel(), false, extraCancellationToken);
            }
            else
            {
                // The expiry is 100 years from now, formatted with the current culture's default
                // date format. The organization is the trimmed channel resource.
                RegistrationManager.Instance.SetRegistrationData(new RegistrationData { key = productKey, expired_at = DateTime.Now.AddYears(100).ToString(), organization = Properties.Resources.Channel.Trim() });
            }

            RegistrationManager.Instance.WriteRegistrationDataToFile(prodKeyPath);
            s_logger.Info("Product key created");
            s_logger.Trace($"Product key created at {prodKeyPath}");
        }

        /// <summary>
        /// Writes the embedded key to the key file and loads it back through RegistrationManager.
        /// It then checks the key with a forced refresh and overwrites the same file with the
        /// resulting registration data, so the raw key does not remain there. A failed check only
        /// logs a warning.
        /// </summary>
        private static async Task LocatePresetProductKey(InstallerOptions options, CancellationToken cancellationToken)
        {
            s_logger.Info("Locating preset product key...");

            // create product key file
            var productKey = Properties.Resources.ProductKey;
            var prodKeyPath = GetProductKeyFilePath(isExpandEnvironmentVariable: true, useFallbackPathIfNotFound: true);
            var directoryPath = Path.GetDirectoryName(prodKeyPath);
            if (directoryPath != null && !Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            File.WriteAllText(prodKeyPath, productKey);

            // check product key and create json file
            RegistrationManager.Instance.LoadLocalProductKey(prodKeyPath);
            var key = RegistrationManager.Instance.GetProductKey();
            var emailAddress = options.EmailAddress;
            var errorCode = await RegistrationManager.Instance.CheckProductKey(key, emailAddress, Utility.GetChannel(), true, cancellationToken);
            if (errorCode != ProductKeyErrorCode.Success)
            {
                s_logger.Warn("Failed to register product key.");
            }

            RegistrationManager.Instance.WriteRegistrationDataToFile(prodKeyPath);
            s_logger.Info("Locate preset product key.");
        }

        /// <summary>
        /// Logs before doing anything else, so InitLogger must have run first. The password goes to
        /// the constructor, and the other settings are assigned afterwards.
        /// </summary>
        public static void LocateProxyConfig(bool useProxy, string proxyAddress, string proxyAccount, string proxyPassword)
        {
            s_logger.Info("Locating proxy config...");
            var config = new ProxyConfig(proxyPassword);
            config.UseProxy = useProxy;
            config.Address = proxyAddress;
            config.Account = proxyAccount;

            // proxy.json will be copied into the directory of product key file in DrasaTor.
            config.Save(Utility.GetInstallerLocation());
            s_logger.Info("Locate proxy config.");
        }

        // Uniq Id if it's data could not be retrived.
        private static string GetId()
        {
            // The id has the form 6 hex characters, a hyphen, 8 hex characters, a hyphen and a
            // 2-character checksum, 18 characters in total. The checksum is hashed from the first
            // 15 characters, including the hyphen.
            var hashedDomain = EnHash(Environment.UserDomainName).Substring(0, 6);
            var hashedUserName = EnHash(Environment.UserName).Substring(0, 8);
            var id = hashedDomain + "-" + hashedUserName;
            var checksum = EnHash(id).Substring(0, 2);
            return id + "-" + checksum;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 into 64 lowercase hex characters and keeps the first
        /// 20; callers take shorter prefixes of that.
        /// </summary>
        private static string EnHash(string plainText)
        {
            using var sha256 = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(plainText);
            byte[] hash = sha256.ComputeHash(bytes);
            return string.Concat(hash.Select(b => $"{b:x2}")).Substring(0, 20);
        }

        // Build時に注入されたコミットハッシュを取得する
        private string GetCommitHash()
        {
            // Trimmed because the value comes from a build-time resource; InitLogger passes it
            // into the logging context.
            return Properties.Resources.CommitHash.Trim();
        }

        /// <summary>
        /// Matches the trimmed resource exactly and case-sensitively, so "offline" maps to Offline,
        /// while "Offline" or an empty value maps to None.
        /// </summary>
        internal static RegistryOfDrasaTor.AgentOfflineMode GetAgentOfflineMode()
        {
            string mode = Properties.Resources.AgentOfflineMode.Trim();
            return mode switch
            {
                "offline" => RegistryOfDrasaTor.AgentOfflineMode.Offline,
                "trial" => RegistryOfDrasaTor.AgentOfflineMode.Trial,
                _ => RegistryOfDrasaTor.AgentOfflineMode.None,
            };
        }
    }
}
