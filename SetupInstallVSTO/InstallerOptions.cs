/*
 * Turns the installer's command-line arguments into a typed options object and back.
 * InstallerOptionsArgs checks each token against a fixed table of flag and value options and
 * collects unknown ones as parsing errors instead of throwing; BuildFromArgs then reads every
 * option out of it. LoadOptionsFromExistingInstall can fill in the key, email and proxy settings
 * the command line left empty, using a prior installation. ToArgs rebuilds an argument array so
 * the options can be passed on, and ToString renders the set options by reflection, optionally
 * masking sensitive values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using NLog;
using SetupInstallCommon;

namespace SetupInstallVSTO
{
    public class InstallerOptions
    {
        public bool SkipCertificateValidation { get; private set; }
        public bool SkipErrorCheckingForOldVersionUninstallation { get; private set; }
        public bool SkipRevertOnError { get; private set; }

        public string? ProductKey { get; set; }
        public string? EmailAddress { get; set; }
        public bool Uninstall { get; set; }

        public bool DeleteSettingFilesOnUninstall { get; set; }

        public bool UseSilentInstallaion { get; private set; }
        public bool SkipDependencyCheck { get; private set; }
        public bool InstallDotNetFramework { get; private set; }
        public bool InstallVsto { get; private set; }
        public bool SkipInstallVsto { get; private set; }
        public bool UseAgentStartupMode { get; set; }
        public bool SkipTaskValidation { get; set; }

		public bool DelCacheOfClickOnce { get; private set; }
        public string? LogFileLocation { get; private set; }
        public bool SkipAdminPrivilegeCheck { get; private set; }

        public bool SkipRegisterTaskScheduler { get; private set; }

        public bool UseProxy { get; private set; }
        public string? ProxyAddress { get; private set; }
        public string? ProxyAccount { get; private set; }
        public string? ProxyPassword { get; private set; }

        public List<string> ParsingErrors { get; private set; } = new List<string>();
        /// <summary>
        /// ParseArgs records unknown options in ParsingErrors instead of throwing, so callers must
        /// check this to learn that the command line was bad.
        /// </summary>
        public bool HasError { get { return ParsingErrors.Count > 0; } }

        public DebugConfig DebugConfig { get; private set; } = new DebugConfig();

        /// <summary>
        /// Every name read here must appear in s_argToType with the matching kind, or VerifyArg
        /// throws ArgumentException. SkipRegisterTaskScheduler is also true when FixedConfig
        /// enables it, regardless of the command line.
        /// </summary>
        public static InstallerOptions BuildFromArgs(string[] args)
        {
            InstallerOptionsArgs optionsArgs = new InstallerOptionsArgs(args);
            // Read before the object is built so DebugConfig.Load receives the path; the path is
            // null when the option was absent or given as the last token.
            var debugConfigPath = optionsArgs.GetValue("/debug-config-path");
            return new InstallerOptions
            {
                SkipCertificateValidation = optionsArgs.IsSet("/skip-certificateValidation"),
                SkipErrorCheckingForOldVersionUninstallation = optionsArgs.IsSet("/skip-errorCheckOldUninstallation"),
                SkipRevertOnError = optionsArgs.IsSet("/skip-revert"),
                ProductKey = optionsArgs.GetValue("/productkey"),
                EmailAddress = optionsArgs.GetValue("/emailaddress"),
                Uninstall = optionsArgs.IsSet("/uninstall"),
                DeleteSettingFilesOnUninstall = optionsArgs.IsSet("/delete-setting-files"),
                UseSilentInstallaion = optionsArgs.IsSet("/silent"),
                SkipDependencyCheck = optionsArgs.IsSet("/skipDependencyCheck"),
                InstallDotNetFramework = optionsArgs.IsSet("/dotnet-framework"),
                InstallVsto = optionsArgs.IsSet("/vsto"),
                SkipInstallVsto = optionsArgs.IsSet("/skip-vsto"),
                UseAgentStartupMode = optionsArgs.IsSet("/startup"),
				DelCacheOfClickOnce = optionsArgs.IsSet("/delcache"),
                LogFileLocation = optionsArgs.GetValue("/log"),
                SkipAdminPrivilegeCheck = optionsArgs.IsSet("/skip-adminCheck"),
                SkipTaskValidation = optionsArgs.IsSet("/skip-task-validation"),
                SkipRegisterTaskScheduler = FixedConfig.IsSkipRegisterTaskSchedulerEnabled() || optionsArgs.IsSet("/skip-register-task-scheduler"),
                UseProxy = optionsArgs.IsSet("/use-proxy"),
                ProxyAddress = optionsArgs.GetValue("/proxy-address"),
                ProxyAccount = optionsArgs.GetValue("/proxy-account"),
                ProxyPassword = optionsArgs.GetValue("/proxy-password"),
                ParsingErrors = optionsArgs.ParsingErrors,
                DebugConfig = DebugConfig.Load(debugConfigPath)
            };
        }

        /// <summary>
        /// Command-line values take precedence: the product key and email are filled only while
        /// still null. Proxy settings are adopted only when /use-proxy was not given and a stored
        /// configuration loads. UseProxy then takes the stored value, which may be false, and each
        /// proxy field is filled only if still null.
        /// </summary>
        public void LoadOptionsFromExistingInstall(Logger logger)
        {
            var location = Utility.GetInstallerLocation();

            var (productKey, emailAddress) = LoadKeyAndEmailFromExistingInstall(location);
            if (ProductKey == null && productKey != null)
            {
                logger.Info("Loaded Product Key from existing installation.");
                ProductKey = productKey;
            }

            if (EmailAddress == null && emailAddress != null)
            {
                logger.Info("Loaded email address from existing installation.");
                EmailAddress = emailAddress;
            }

            var proxyConfig = ProxyConfig.Load(location, logger);
            if (!UseProxy && proxyConfig != null)
            {
                logger.Info("Loaded proxy configuration from existing installation.");
                UseProxy = proxyConfig.UseProxy;

                if (ProxyAddress == null)
                {
                    ProxyAddress = proxyConfig.Address;
                }
                if (ProxyAccount == null)
                {
                    ProxyAccount = proxyConfig.Account;
                }
                if (ProxyPassword == null)
                {
                    ProxyPassword = proxyConfig.GetPassword();
                }
            }
        }

        /// <summary>
        /// Both items come from the product key file, and each is null when no registration data is
        /// loaded.
        /// </summary>
        private static (string?, string?) LoadKeyAndEmailFromExistingInstall(Util.InstallerLocation location)
        {
            var filePath = Util.GetProductKeyFilePath(location, true, true);
            var registrationData = Util.LoadRegistrationFromProductKeyFile(filePath);
            return (registrationData?.key, registrationData?.email_address);
        }

        /// <summary>
        /// Names of the properties that ToString(true) replaces with -Masked-; a new property
        /// holding credentials is hidden only if it is listed here.
        /// </summary>
        private static bool IsSensitiveProperty(string? propertyName)
        {
            switch (propertyName)
            {
                case "ProductKey":
                case "EmailAddress":
                case "ProxyPassword":
                case "ProxyAccount":
                case "ProxyAddress":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Unmasked: the key, email and proxy credentials appear in full in this string.
        /// </summary>
        public override string ToString()
        {
            return ToString(false);
        }


        /// <summary>
        /// Null and empty strings add nothing. Otherwise the option and its value go in as two
        /// separate elements, matching how ParseArgs reads a value option from the following token.
        /// </summary>
        private static void AddToArgArrayIfSet(string? argStringVal, string argName, List<string> args)
        {
            if (!string.IsNullOrEmpty(argStringVal))
            {
                args.Add(argName);
                args.Add(argStringVal);
            }
        }

        /// <summary>
        /// A true flag adds only its name; false adds nothing.
        /// </summary>
        private static void AddToArgArrayIfSet(bool argBoolVal, string argName, List<string> args)
        {
            if (argBoolVal)
            {
                args.Add(argName);
            }
        }

        /// <summary>
        /// Builds arguments that InstallerOptionsArgs parses back into the same options; the order
        /// differs from BuildFromArgs, but parsing does not depend on order. Example: a silent
        /// install with log path L gives [/silent, /log, L]. A SkipRegisterTaskScheduler set
        /// through FixedConfig is also emitted as an explicit flag.
        /// </summary>
        public string[] ToArgs()
        {
            List<string> args = new List<string>();
            AddToArgArrayIfSet(SkipCertificateValidation, "/skip-certificateValidation", args);
            AddToArgArrayIfSet(SkipErrorCheckingForOldVersionUninstallation, "/skip-errorCheckOldUninstallation", args);
            AddToArgArrayIfSet(SkipRevertOnError, "/skip-revert", args);
            AddToArgArrayIfSet(ProductKey, "/productkey", args);
            AddToArgArrayIfSet(EmailAddress, "/emailaddress", args);
            AddToArgArrayIfSet(Uninstall, "/uninstall", args);
            AddToArgArrayIfSet(DeleteSettingFilesOnUninstall, "/delete-setting-files", args);
            AddToArgArrayIfSet(UseSilentInstallaion, "/silent", args);
            AddToArgArrayIfSet(SkipDependencyCheck, "/skipDependencyCheck", args);
            AddToArgArrayIfSet(InstallDotNetFramework, "/dotnet-framework", args);
            AddToArgArrayIfSet(InstallVsto, "/vsto", args);
            AddToArgArrayIfSet(SkipInstallVsto, "/skip-vsto", args);
            AddToArgArrayIfSet(SkipTaskValidation, "/skip-task-validation", args);
            AddToArgArrayIfSet(SkipRegisterTaskScheduler, "/skip-register-task-scheduler", args);
            AddToArgArrayIfSet(UseAgentStartupMode, "/startup", args);
			AddToArgArrayIfSet(DelCacheOfClickOnce, "/delcache", args);
            AddToArgArrayIfSet(LogFileLocation, "/log", args);
            AddToArgArrayIfSet(SkipAdminPrivilegeCheck, "/skip-adminCheck", args);
            AddToArgArrayIfSet(UseProxy, "/use-proxy", args);
            AddToArgArrayIfSet(ProxyAddress, "/proxy-address", args);
            AddToArgArrayIfSet(ProxyAccount, "/proxy-account", args);
            AddToArgArrayIfSet(ProxyPassword, "/proxy-password", args);
            // Only the path is passed on, and BuildFromArgs reloads DebugConfig from it on the
            // receiving side.
            AddToArgArrayIfSet(DebugConfig?.DebugConfigFilePath, "/debug-config-path", args);
            return args.ToArray();
        }

        /// <summary>
        /// Walks all public instance properties by reflection. True booleans appear as the bare
        /// name and non-empty strings as Name = "value"; false flags, ParsingErrors and DebugConfig
        /// are left out. HasError is itself a bool property, so it appears whenever parsing failed.
        /// </summary>
        public string ToString(bool maskSensitiveData)
        {
            IEnumerable<PropertyInfo> propertyInfos = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            List<string> propertyStrings = new List<string>();

            foreach (PropertyInfo one in propertyInfos)
            {
                object? val = one.GetValue(this, null);
                if (val is bool boolVal)
                {
                    if (boolVal)
                    {
                        propertyStrings.Add(one.Name ?? "");
                    }
                }

                var valStr = val as string;
                if (valStr != null && string.IsNullOrEmpty(valStr) == false)
                {
                    var logVal = maskSensitiveData && IsSensitiveProperty(one.Name) ? "-Masked-" : valStr;

                    propertyStrings.Add(one.Name + " = \"" + logVal + "\"");
                }
            }

            return string.Join(", ", propertyStrings);
        }
    }

    /// <summary>
    /// Parses the raw arguments once, in the constructor, into a map from option name to value.
    /// Flags map to null, so presence in the map alone marks an option as given.
    /// </summary>
    internal class InstallerOptionsArgs
    {
        private enum ArgType
        {
            Flag,
            Value
        }

        /// <summary>
        /// Single table of option names and their kinds. Lookups use the dictionary's default
        /// case-sensitive comparison, so /SILENT counts as an unknown option.
        /// </summary>
        private static readonly Dictionary<string, ArgType> s_argToType = new Dictionary<string, ArgType>()
        {
            {"/skip-certificateValidation", ArgType.Flag},
            {"/skip-errorCheckOldUninstallation", ArgType.Flag},
            {"/skip-revert", ArgType.Flag},
            {"/productkey", ArgType.Value},
            {"/emailaddress", ArgType.Value},
            {"/uninstall", ArgType.Flag},
            {"/delete-setting-files", ArgType.Flag},
            {"/silent", ArgType.Flag},
            {"/skipDependencyCheck", ArgType.Flag},
            {"/dotnet-framework", ArgType.Flag},
            {"/vsto", ArgType.Flag},
            {"/skip-vsto", ArgType.Flag},
            {"/startup", ArgType.Flag},
            {"/delcache", ArgType.Flag},
            {"/log", ArgType.Value},
            {"/skip-adminCheck", ArgType.Flag},
            {"/skip-register-task-scheduler", ArgType.Flag},
            {"/use-proxy", ArgType.Flag},
            {"/proxy-address", ArgType.Value},
            {"/proxy-account", ArgType.Value},
            {"/proxy-password", ArgType.Value},
            {"/debug-config-path", ArgType.Value},
            {"/skip-task-validation", ArgType.Flag}
        };

        private readonly Dictionary<string, string?> _setArgToValue = new Dictionary<string, string?>();

        public List<string> ParsingErrors { get; private set; } = new List<string>();

        public InstallerOptionsArgs(string[] args)
        {
            (_setArgToValue, ParsingErrors) = ParseArgs(args);
        }

        /// <summary>
        /// An unknown token becomes an "Unknown option" error, and the token after it is skipped
        /// too unless it starts with /. Example: [/foo, bar, /silent] records one error, drops bar
        /// and sets /silent. A value option always takes the next token, even one starting with /:
        /// [/log, /silent] stores /silent as the log path and leaves the flag unset.
        /// </summary>
        private static (Dictionary<string, string?>, List<string>) ParseArgs(string[] args)
        {
            var argsParsed = new Dictionary<string, string?>();
            var parsingErrors = new List<string>();

            for (var i = 0; i < args.Length; i++)
            {
                // We are at the end of normal parsing. The rest can be the security token.
                if (!s_argToType.ContainsKey(args[i]))
                {
                    parsingErrors.Add("Unknown option: " + args[i]);

                    var maybeArgVal = args.Length > i + 1 ? args[i + 1] : null;
                    if (maybeArgVal != null && !maybeArgVal.StartsWith("/"))
                    {
                        i++;
                    }
                    continue;
                }

                // normal parsing
                if (s_argToType[args[i]] == ArgType.Value)
                {
                    // At the end of the array the value is null and i steps past the end, which
                    // ends the loop.
                    var nextStringToParse = args.Length > i + 1 ? args[i + 1] : null;
                    // A repeated option, for example "/log a /log b", keeps its last value.
                    argsParsed[args[i]] = nextStringToParse;
                    i++;
                }
                else
                {
                    // Flags store null; only the presence of the key matters to IsSet.
                    argsParsed[args[i]] = null;
                }
            }

            return (argsParsed, parsingErrors);
        }

        /// <summary>
        /// Also returns null for a value option given as the last token, so callers cannot tell
        /// that case from absence.
        /// </summary>
        public string? GetValue(string arg)
        {
            VerifyArg(arg, ArgType.Value);

            if (_setArgToValue.ContainsKey(arg))
            {
                return _setArgToValue[arg];
            }
            return null;
        }

        public bool IsSet(string arg)
        {
            VerifyArg(arg, ArgType.Flag);

            return _setArgToValue.ContainsKey(arg);
        }

        /// <summary>
        /// Guards against programming errors rather than user input: a name missing from
        /// s_argToType, a flag read as a value, or a value read as a flag throws ArgumentException.
        /// </summary>
        private static void VerifyArg(string arg, ArgType processingType)
        {
            if (s_argToType.ContainsKey(arg) == false)
            {
                throw new ArgumentException("Unknown argument: " + arg + " ( Did you forget to add it to the s_argToType dictionary? )");
            }

            if (processingType == ArgType.Value && s_argToType[arg] == ArgType.Flag)
            {
                throw new ArgumentException("Argument " + arg + " does not take a value. ( Are you calling GetValue instead of IsSet? )");
            }

            if (processingType == ArgType.Flag && s_argToType[arg] == ArgType.Value)
            {
                throw new ArgumentException("Argument " + arg + " requires a value. ( Are you calling IsSet instead of GetValue? )");
            }
        }

        /// <summary>
        /// Lists the parsed options as name or name=value, each followed by a space, in dictionary
        /// order; values are not masked.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kv in _setArgToValue)
            {
                sb.Append(kv.Key);
                if (kv.Value != null)
                {
                    sb.Append("=");
                    sb.Append(kv.Value);
                }
                sb.Append(" ");
            }

            return sb.ToString();
        }
    }
}
