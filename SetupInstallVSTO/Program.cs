/*
 * Command-line installer entry: Main builds a Program with a network object and runs Execute.
 * Execute masks the proxy password in the logged arguments and saves the proxy settings. It then
 * checks any given product key, installs certificates unless /uninstall is given, and writes the
 * product key file. Finally it installs or removes the add-in through ClickOnce or an agent,
 * depending on installer type. The exit code is 0 on success and -1 on FAILED. Main returns 1 when
 * an exception escapes Execute.
 */
using NLog;
using SetupInstallCommon;
using SetupInstallVSTO.Properties;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SetupInstallVSTO
{
    public class Program
    {
        /// <summary>
        /// Static loggers set by InitLogger; the static helpers below log through them, so
        /// InitLogger must run before any of them.
        /// </summary>
        private static Logger s_logger;
        private static Logger s_display_logger;

        /// <summary>
        /// Base for the channel-specific ClickOnce manifest URLs built by the two Get*DownloadUrl
        /// methods.
        /// </summary>
        private const string BASE_DOWNLOAD_URL = "https://dl.vendor.example/enterprise";
        private const string ERRMSG_DOTNET_NOTINSTALLED = "The required version of .NET Framework isn't found on your machine. " +
                                             "You can download the installer from " +
                                             "http://download.microsoft.com/download/9/5/A/95A9616B-7A37-4AF6-BC36-D6EA96C8DAAE/dotNetFx40_Full_x86_x64.exe. " +
                                             "Please contact your IT team to install DrasaTor if you don't have administrative priviledge.";
        private const string ERRMSG_PRODUCTKEY_INVALID = "The product key is invalid. Please input the correct product key.";
        private const string INFOMSG_SKIPPED_DEPENDENCY_CHECKING_FOR_DOTNET = "Skipped dependency check for .NET framework.";

        /// <summary>
        /// FAILED is -1, so SUCCESS_FINISH is 0 and SUCCESS_CONTINUE is 1. Execute returns every
        /// result except CONTINUE as the exit code: FINISH gives 0 and FAILED gives -1. CONTINUE
        /// falls through to the final return 0.
        /// </summary>
        enum InstallResult
        {
            SUCCESS_FINISH,
            SUCCESS_CONTINUE,
            FAILED = -1
        }

        /// <summary>
        /// Used only by the agent install path.
        /// </summary>
        private readonly INetwork _network;

        public Program(INetwork network)
        {
            _network = network;
        }

        /// <summary>
        /// Passes when there is no /productkey argument or when the installer is local. Otherwise
        /// the key is checked online together with /emailaddress, and a rejection is shown to the
        /// user.
        /// </summary>
        private static bool PreCheck(string[] args)
        {
            if (FixedConfig.IsLocalInstaller())
            {
                s_logger.Info("Pre-check is skipped because of local installer.");
                return true;
            }

            s_logger.Info("Pre-check started.");

            bool result = true;

            var productKey = Util.GetInputParameter(args, "/productkey");
            if (!string.IsNullOrEmpty(productKey))
            {
                var emailAddress = Util.GetInputParameter(args, "/emailaddress");
                if (!CheckProductKey(productKey, emailAddress))
                {
                    s_logger.Error(ERRMSG_PRODUCTKEY_INVALID);
                    s_display_logger.Error(ERRMSG_PRODUCTKEY_INVALID);
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Retries once, after a two-second pause, only when the first call throws. A false result
        /// from the first call is returned as is. A second exception is treated as a network
        /// problem, reported to the user, and gives false.
        /// </summary>
        private static bool CheckProductKey(string productKey, string emailAddress)
        {
            try
            {
                return RegistrationManager.Instance.CheckProductKey(productKey, emailAddress, Utility.GetChannel(), isOfflineRegistration: false);
            }
            catch (Exception e)
            {
                s_logger.Warn(e);
                Thread.Sleep(2000);
                try
                {
                    return RegistrationManager.Instance.CheckProductKey(productKey, emailAddress, Utility.GetChannel(), isOfflineRegistration: false);
                }
                catch (Exception ex)
                {
                    s_logger.Error(ex);
                    s_display_logger.Error("Product key verification has failed due to network issues. Please contact your IT team. Have you confirmed if you have proper access to auth.vendor.example?");
                    return false;
                }

            }
        }

        /// <summary>
        /// For a channel value "beta" this gives BASE_DOWNLOAD_URL + "/beta/DrasaTorAlpha.vsto";
        /// the helper URL below uses "beta_helper" as its folder.
        /// </summary>
        public static string GetAlphaDownloadUrl()
        {
            var channel = Utility.GetChannel();
            return $"{BASE_DOWNLOAD_URL}/{channel}/DrasaTorAlpha.vsto";
        }

        public static string GetHelperDownloadUrl()
        {
            var channel = Utility.GetChannel();
            return $"{BASE_DOWNLOAD_URL}/{channel}_helper/DrasaTorHelper.vsto";
        }


        // e.g. /install /productkey=xxxx /emailaddress=user@example.com 
        [STAThread]
        public static async Task<int> Main(string[] args)
        {
            try
            {
                // Exceptions escaping Execute become exit code 1, distinct from the -1 of
                // InstallResult.FAILED.
                return await new Program(NetworkFactory.Create()).Execute(args);
            }
            catch (Exception ex)
            {
                s_logger.Error(ex);
                return 1;
            }
        }

        public void InitLogger(string[] args)
        {
            // Only the first call configures the loggers; later calls return at once.
            if (s_logger != null) { return; }
            Logging.EnableConsoleOutput("InstallerDefaultLogger");
            s_logger = LogManager.GetLogger("InstallerDefaultLogger");
            s_display_logger = LogManager.GetLogger("UserDisplayLogger");
        }

        public async Task<int> Execute(string[] args)
        {
            InitLogger(args);
            // Any argument containing the password switch is replaced whole, e.g.
            // "/proxy-password=abc" is logged as "/proxy-password=***". Select is lazy and is
            // evaluated by string.Join below.
            var loggedArgs = args.Select(arg => arg.Contains("/proxy-password=") ? "/proxy-password=***" : arg);
            s_logger.Info("Manual installation has started. arguments:" + string.Join(", ", loggedArgs));

            var useProxy = Util.IsArgsContains(args, "/use-proxy");
            var proxyAddress = Util.GetInputParameter(args, "/proxy-address");
            var proxyAccount = Util.GetInputParameter(args, "/proxy-account");
            var proxyPassword = Util.GetInputParameter(args, "/proxy-password");
            // The proxy settings are saved on every run, even without /use-proxy, and before the
            // product key check.
            LocateProxyConfig(useProxy, proxyAddress, proxyAccount, proxyPassword);

            if (!PreCheck(args))
            {
                return (int)InstallResult.FAILED;
            }

            if (!Util.IsArgsContains(args, "/uninstall"))
            {
                s_logger.Info("try to install certificate");
                // /skip-certificateValidation makes InstallCertificate return true, so certificate
                // problems no longer stop installation.
                if (CertificateHelper.InstallCertificate(!Util.IsArgsContains(args, "/skip-certificateValidation")) == false)
                {
                    return (int)InstallResult.FAILED;
                }
            }
            else
            {
                s_logger.Info("Certificate installation is skipped.");
            }

            // Runs for /uninstall too, whenever /productkey is given.
            LocateProductKey(args);

            // An installer type other than these two installs nothing and returns 0.
            switch (Utility.GetInstallerType())
            {
                case Util.InstallerType.Clickonce:
                    var result = InstallWithClickonce(args);
                    if (result != InstallResult.SUCCESS_CONTINUE)
                    {
                        return (int)result;
                    }
                    break;
                case Util.InstallerType.Agent:
                    var installResult = await InstallWithAgent(args);
                    if (installResult != InstallResult.SUCCESS_CONTINUE)
                    {
                        return (int)installResult;
                    }
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Defaults to the task scheduler agent; /startup selects the startup agent instead.
        /// </summary>
        private Util.AgentType GetAgentTypeFromArgs(string[] args)
        {
            var agentType = Util.AgentType.TaskScheduler;
            if (Util.IsArgsContains(args, "/startup"))
            {
                agentType = Util.AgentType.Startup;
            }

            return agentType;
        }

        /// <summary>
        /// Always uninstalls the existing agent first, passing whether /uninstall was requested,
        /// and stops there for /uninstall. On any exception it reverts with a full uninstall unless
        /// /skip-revert is given. Errors during the revert are logged but don't change the FAILED
        /// result.
        /// </summary>
        private async Task<Program.InstallResult> InstallWithAgent(string[] args)
        {

            var agentType = GetAgentTypeFromArgs(args);
            try
            {
                AgentInstaller.UnInstall(agentType, Util.IsArgsContains(args, "/uninstall"));
                if (Util.IsArgsContains(args, "/uninstall"))
                {
                    return InstallResult.SUCCESS_FINISH;
                }

                var result = await AgentInstaller.Install(agentType, _network);
                if (!result)
                {
                    return InstallResult.FAILED;
                }

                return InstallResult.SUCCESS_CONTINUE;
            }
            catch (Exception ex)
            {
                s_logger.Error("Error Occurred!!");
                s_logger.Error(ex);
                try
                {
                    if (!Util.IsArgsContains(args, "/skip-revert"))
                    {
                        s_logger.Info("Revert DrasaTor Installation because error occurred.");
                        AgentInstaller.UnInstall(agentType, true);
                    }
                }
                catch (Exception revertException)
                {
                    s_logger.Error("Error happened during revert.");
                    s_logger.Error(revertException);
                }

                return InstallResult.FAILED;
            }
        }

        public static void UninstallWithClickonce(string mainFilename, string helperFilename)
        {
            ClickonceInstaller.DeleteIfInstalled(mainFilename);
            ClickonceInstaller.DeleteIfInstalled(helperFilename);
        }

        /// <summary>
        /// Removes both apps, then installs the main app before the helper under the same id. A
        /// failed main install returns before the helper is tried.
        /// </summary>
        private InstallResult InstallWithClickonce(string[] args)
        {
            var mainAppDownloadUrl = GetAlphaDownloadUrl();
            var helperAppDownloadUrl = GetHelperDownloadUrl();
            // The file names without extension ("DrasaTorAlpha", "DrasaTorHelper") identify the
            // installed ClickOnce apps to be removed.
            var mainFilename = Path.GetFileNameWithoutExtension(mainAppDownloadUrl);
            var helperFilename = Path.GetFileNameWithoutExtension(helperAppDownloadUrl);

            // Always uninstall previous clickonce application before installing.
            UninstallWithClickonce(mainFilename, helperFilename);

            if (Util.IsArgsContains(args, "/uninstall"))
            {
                return InstallResult.SUCCESS_FINISH;
            }

            // The cache is cleared after the old apps are removed and before the new install.
            if (Util.IsArgsContains(args, "/delcache"))
            {
                ClickonceInstaller.DeleteCache();
            }

            var isSilentMode = Util.IsArgsContains(args, "/silent");
            var id = GetId();
            if (!ClickonceInstaller.Install("DrasaTorAlpha", id, mainAppDownloadUrl, isSilentMode))
            {
                return InstallResult.FAILED;
            }

            if (!ClickonceInstaller.Install("DrasaTorHelper", id, helperAppDownloadUrl, isSilentMode))
            {
                return InstallResult.FAILED;
            }

            return InstallResult.SUCCESS_CONTINUE;
        }

        private static void LocateProductKey(string[] args)
        {
            CreateProductKeyFile(args);
        }

        private static string GetProductKeyFilePath(bool isExpandEnvironmentVariable)
        {
            return Util.GetProductKeyFilePath(Utility.GetInstallerLocation(), isExpandEnvironmentVariable);
        }

        private static string GetProxyConfigFilePath(bool isExpandEnvironmentVariable)
        {
            return Util.GetProxyConfigFilePath(Utility.GetInstallerLocation(), isExpandEnvironmentVariable);
        }

        /// <summary>
        /// Does nothing without /productkey. Otherwise it creates the target directory and runs the
        /// online key check, whose result is ignored here. It then writes whatever registration
        /// data the manager holds. Exceptions from these calls propagate out of Execute.
        /// </summary>
        private static void CreateProductKeyFile(string[] args)
        {
            var productKey = Util.GetInputParameter(args, "/productkey") ?? "";
            if (string.IsNullOrEmpty(productKey))
            {
                return;
            }

            var productKeyFilePath = GetProductKeyFilePath(true);

            var productKeyFileDirectoryPath = Path.GetDirectoryName(productKeyFilePath);
            if (productKeyFileDirectoryPath != null && !Directory.Exists(productKeyFileDirectoryPath))
            {
                Directory.CreateDirectory(productKeyFileDirectoryPath);
            }

            var emailAddress = Util.GetInputParameter(args, "/emailaddress");
            var channel = Utility.GetChannel();
            RegistrationManager.Instance.CheckProductKey(productKey, emailAddress, channel, isOfflineRegistration: false);
            RegistrationManager.Instance.WriteRegistrationDataToFile(productKeyFilePath);
            s_logger.Info("Product key created at " + productKeyFilePath);
        }

        /// <summary>
        /// Writes the embedded key to the file, reloads it and runs an offline check so the
        /// registration data can be written back. A failed check is only logged, and the file is
        /// still written.
        /// </summary>
        private static void LocatePresetProductKey(string[] args)
        {
            s_logger.Info("Locating preset product key...");

            var productKey = Resources.ProductKey;
            var productKeyFilePath = GetProductKeyFilePath(true);
            var productKeyFileDirectoryPath = Path.GetDirectoryName(productKeyFilePath);

            if (productKeyFileDirectoryPath != null && !Directory.Exists(productKeyFileDirectoryPath))
            {
                Directory.CreateDirectory(productKeyFileDirectoryPath);
            }

            File.WriteAllText(productKeyFilePath, productKey);

            // Check the product key validation so that expiration date data is also written to file.
            var accessor = RegistrationManager.Instance;
            accessor.LoadLocalProductKey(productKeyFilePath);
            var productKeyTmp = accessor.GetProductKey();
            var emailAddress = Util.GetInputParameter(args, "/emailaddress");
            if (!accessor.CheckProductKey(productKeyTmp, emailAddress, Utility.GetChannel(), isOfflineRegistration: true))
            {
                s_logger.Warn("Failed to register product key.");
            }

            accessor.WriteRegistrationDataToFile(productKeyFilePath);
            s_logger.Info("Locate preset product key.");
        }

        /// <summary>
        /// The password goes through the constructor, the other settings through the initializer.
        /// The file is saved relative to the installer location.
        /// </summary>
        public static void LocateProxyConfig(
            bool useProxy,
            string proxyAddress, string proxyAccount, string proxyPassword)
        {
            s_logger.Info("Locating proxy config...");
            var proxyConfig = new ProxyConfig(proxyPassword)
            {
                UseProxy = useProxy,
                Address = proxyAddress,
                Account = proxyAccount,
            };
            proxyConfig.Save(Utility.GetInstallerLocation());
            s_logger.Info("Locate proxy config.");
        }


        /// <summary>
        /// Builds an id shaped like xxxxxx-xxxxxxxx-xx: the first 6 hash characters of the domain,
        /// the first 8 of the user name, then 2 of the hash of those two joined. That makes
        /// 6+1+8+1+2 = 18 characters, stable for the same domain and user.
        /// </summary>
        private static string GetId()
        {
            var domain = EnHash(Environment.UserDomainName).Substring(0, 6);
            var username = EnHash(Environment.UserName).Substring(0, 8);
            var id = domain + "-" + username;
            var hashCode = EnHash(id).Substring(0, 2);
            id = id + "-" + hashCode;

            return id;
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, written as lowercase hex with two characters per byte (64
        /// in all) and cut to the first 20. This covers the Substring lengths of up to 8 used in
        /// GetId.
        /// </summary>
        private static string EnHash(string plainText)
        {
            var formatter = SHA256.Create();
            var rawText = Encoding.UTF8.GetBytes(plainText);
            var hashText = formatter.ComputeHash(rawText);

            var result = string.Concat(hashText.Select(b => string.Format("{0:x2}", b)));
            return result.Substring(0, 20);
        }
    }
}
