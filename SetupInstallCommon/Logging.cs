/*
 * Configures NLog at run time: each Enable or Configure method builds a target named
 * loggerName_targetName and binds it with a rule to one logger name, so one logger can feed a
 * console, a file, a callback and a cloud log group at once. GetOrAddTarget is the shared path for
 * all of them. It runs under one lock and returns the target already in the configuration under
 * that name, so a repeated call only updates settings. The context methods store values in the
 * global diagnostics context, which the JSON layout of the cloud target reads each time an event
 * is rendered. ExitStatusLogger holds the outcome and stopwatches of the run in static fields
 * behind its own lock until LogExitStatus writes them as one line.
 */
using System.Diagnostics;
using NLog;
using NLog.AWS.Logger;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace SetupInstallCommon;

/// <summary>
/// Sets up the NLog outputs of the installer loggers ("InstallerDefaultLogger" and
/// "UserDisplayLogger") and the values that their layouts can show. Each output is a target named
/// after its logger, so calling a method again updates that target instead of adding another one.
/// </summary>
public static class Logging
{
    /// <summary>
    /// Renders the long date, the level in upper case inside brackets, and the message. When an
    /// exception is attached, its ToString text follows; otherwise that part is empty. The tests
    /// rely on a line such as "... [INFO] first".
    /// </summary>
    public const string DefaultLayout = "${longdate} [${uppercase:${level}}] ${message}${exception:format=tostring}";

    /// <summary>
    /// Log group that the cloud target is given; every event of the AWS target is filed under it.
    /// </summary>
    private const string AwsLogGroup = "DrasaTorInstaller";
    /// <summary>
    /// Only events of the logger with this name reach the cloud target, because the rule added in
    /// GetOrAddTarget matches this name.
    /// </summary>
    private const string AwsLoggerName = "InstallerDefaultLogger";

    /// <summary>
    /// Serializes the find-then-add in GetOrAddTarget, so two concurrent calls for the same name
    /// cannot both add a target.
    /// </summary>
    private static readonly object s_lock = new();

    /// <summary>
    /// Stores the values of this run in the global diagnostics context, where layouts read them
    /// with ${gdc:item=Name}.
    /// </summary>
    public static void SetupContext(string commitHash, string rootDomain, string channel, string installerType,
        string installerLocation, string privilege, string hashedProductKey)
    {
        GlobalDiagnosticsContext.Set("CommitHash", commitHash);
        GlobalDiagnosticsContext.Set("RootDomain", rootDomain);
        GlobalDiagnosticsContext.Set("Channel", channel);
        GlobalDiagnosticsContext.Set("InstallerType", installerType);
        GlobalDiagnosticsContext.Set("InstallerLocation", installerLocation);
        GlobalDiagnosticsContext.Set("Privilege", privilege);
        // Stored exactly as passed, unlike SetupContextForHashedProductKeyTowardsNonEmptyValue,
        // which hashes its argument first.
        GlobalDiagnosticsContext.Set("HashedProductKey", hashedProductKey);
    }

    /// <summary>
    /// Only a non-empty key replaces the stored one, and only its hash is kept.
    /// </summary>
    public static void SetupContextForHashedProductKeyTowardsNonEmptyValue(string productKey)
    {
        // A null or empty key leaves the value stored by an earlier call in place.
        if (!string.IsNullOrEmpty(productKey))
        {
            GlobalDiagnosticsContext.Set("HashedProductKey", Util.EnHash(productKey));
        }
    }

    public static void SetupInstallationStatusInfoInContext(bool isNewInstallation, bool lastSuccessInfoExists)
    {
        // Stored as booleans and turned into text only when a layout renders an event.
        GlobalDiagnosticsContext.Set("IsNewInstallation", isNewInstallation);
        GlobalDiagnosticsContext.Set("LastSuccessInfoExists", lastSuccessInfoExists);
    }

    public static void EnableConsoleOutput(string loggerName)
    {
        // The rule starts at Info, so Trace and Debug events of this logger never reach the
        // console.
        GetOrAddTarget(loggerName, "Console", LogLevel.Info, name => new ConsoleTarget(name) { Layout = DefaultLayout });
    }

    /// <summary>
    /// A later call for the same logger moves its log file to the new path.
    /// </summary>
    public static void EnableLogfileOutput(string loggerName, string filePath)
    {
        // The create lambda runs only when the target is new. For an existing target, the FileName
        // set on the next line is what moves the output.
        var target = GetOrAddTarget(loggerName, "Logfile", LogLevel.Trace, name => new FileTarget(name) { Layout = DefaultLayout, FileName = filePath });
        target.FileName = filePath;
    }

    /// <summary>
    /// Hands every event of the logger to the callback. A later call with the same names replaces
    /// the callback of the existing target.
    /// </summary>
    public static CustomTarget EnableCustomCallback(string loggerName, string targetName, Action<CustomTarget, LogEventInfo> callback)
    {
        // For an existing target, minLevel and the lambda are ignored. Only the callback is
        // swapped, so events are not delivered twice.
        var target = GetOrAddTarget(loggerName, targetName, LogLevel.Trace, name => new CustomTarget(name) { Layout = DefaultLayout });
        target.Callback = callback;
        return target;
    }

    public static void SwitchCustomCallbackLayout(string loggerName, string targetName, string layout)
    {
        // Does nothing when there is no configuration or no CustomTarget under that name. The
        // string is turned into an NLog layout by its implicit conversion.
        if (LogManager.Configuration?.FindTargetByName(TargetName(loggerName, targetName)) is CustomTarget target)
        {
            target.Layout = layout;
        }
    }

    /// <summary>
    /// Ships the installer log, with the values of the context, to the cloud log service.
    /// </summary>
    public static void ConfigureAwsLogger()
    {
        // Creates the target named "InstallerDefaultLogger_Aws" for Info and above. Because the
        // gdc items are rendered per event, values set after this call still appear in later
        // events.
        GetOrAddTarget(AwsLoggerName, "Aws", LogLevel.Info, name => new AWSTarget
        {
            Name = name,
            LogGroup = AwsLogGroup,
            Layout = new JsonLayout
            {
                Attributes =
                {
                    new JsonAttribute("time", "${longdate}"),
                    new JsonAttribute("level", "${level:uppercase=true}"),
                    new JsonAttribute("message", "${message}"),
                    new JsonAttribute("exception", "${exception:format=tostring}"),
                    new JsonAttribute("commitHash", "${gdc:item=CommitHash}"),
                    new JsonAttribute("channel", "${gdc:item=Channel}"),
                    new JsonAttribute("installerType", "${gdc:item=InstallerType}"),
                    new JsonAttribute("installerLocation", "${gdc:item=InstallerLocation}"),
                    new JsonAttribute("privilege", "${gdc:item=Privilege}"),
                    new JsonAttribute("hashedProductKey", "${gdc:item=HashedProductKey}"),
                    new JsonAttribute("isNewInstallation", "${gdc:item=IsNewInstallation}"),
                    new JsonAttribute("lastSuccessInfoExists", "${gdc:item=LastSuccessInfoExists}"),
                },
            },
        });
    }

    public static bool IsError(this LogEventInfo logEvent)
    {
        // Warn and lower levels are not errors.
        return logEvent.Level == LogLevel.Error || logEvent.Level == LogLevel.Fatal;
    }

    private static string TargetName(string loggerName, string targetName) => $"{loggerName}_{targetName}";

    /// <summary>
    /// Returns the target already registered under loggerName_targetName when it has type T;
    /// otherwise it calls create and adds a rule from minLevel to Fatal. For example, ("X",
    /// "Console") looks up "X_Console".
    /// </summary>
    private static T GetOrAddTarget<T>(string loggerName, string targetName, LogLevel minLevel, Func<string, T> create) where T : Target
    {
        lock (s_lock)
        {
            var name = TargetName(loggerName, targetName);
            var config = LogManager.Configuration;
            // An existing target makes the rest of the call a no-op, so minLevel and create are
            // only used the first time.
            if (config?.FindTargetByName(name) is T existing)
            {
                return existing;
            }

            var target = create(name);
            // With no configuration yet, a new one is built and assigned. Assigning it makes NLog
            // apply it, so no reconfigure call is needed on this branch.
            if (config == null)
            {
                config = new LoggingConfiguration();
                config.AddRule(minLevel, LogLevel.Fatal, target, loggerName);
                LogManager.Configuration = config;
            }
            else
            {
                config.AddRule(minLevel, LogLevel.Fatal, target, loggerName);
                // Loggers already handed out keep their old rules until this call.
                LogManager.ReconfigExistingLoggers();
            }
            return target;
        }
    }

    /// <summary>
    /// Hands each event to a callback, which renders it with target.Layout.Render(logEvent).
    /// </summary>
    public class CustomTarget : TargetWithLayout
    {
        public CustomTarget(string name)
        {
            Name = name;
        }

        public Action<CustomTarget, LogEventInfo>? Callback { get; set; }

        /// <summary>
        /// NLog calls this for each event routed to the target. With no callback set, the event is
        /// dropped.
        /// </summary>
        protected override void Write(LogEventInfo logEvent)
        {
            Callback?.Invoke(this, logEvent);
        }
    }

    /// <summary>
    /// Keeps the outcome of the run, and how long it and its steps took, for the log written on exit.
    /// </summary>
    public static class ExitStatusLogger
    {
        /// <summary>
        /// The aliases share values with the main names, so a status set as InstallerCanceledByUser
        /// reads back as 4, the same as Cancelled.
        /// </summary>
        public enum ExitStatus
        {
            Success = 0,
            Failure = 1,
            UnknownError = 2,
            PreconditionError = 3,
            Cancelled = 4,

            Canceled = Cancelled,
            InstallerCanceledByUser = Cancelled,
            [Obsolete("Use Cancelled.")] EXIT_CANCEL = Cancelled,
            [Obsolete("Use PreconditionError.")] EXIT_ABORTED = PreconditionError,
        }

        public enum OperationType
        {
            Install,
            Uninstall,
        }

        public enum InstallStep
        {
            WholeInstallation,
            InstallPrep,
            PreRequirements,
            DownloadAgent,
            Install,
            Addin,
            Manifest,
        }

        /// <summary>
        /// Guards every static field below. The fields are never reset, so a second run in the same
        /// process sees the values of the first.
        /// </summary>
        private static readonly object s_statusLock = new();
        private static readonly Dictionary<InstallStep, Stopwatch> s_stepTimes = new();
        private static Stopwatch? s_totalTime;
        private static ExitStatus? s_status;
        private static OperationType? s_operationType;
        private static string s_commandLineOptions = "";
        private static string s_errorMessage = "";
        private static string s_technicalDetails = "";

        /// <summary>
        /// The last call wins.
        /// </summary>
        public static void SetExitStatus(ExitStatus exitStatus, OperationType? operationType, string commandLineOptions,
            string errorMessage = "", string technicalDetails = "")
        {
            // Every field is overwritten, including errorMessage and technicalDetails, which fall
            // back to "" when omitted.
            lock (s_statusLock)
            {
                s_status = exitStatus;
                s_operationType = operationType;
                s_commandLineOptions = commandLineOptions;
                s_errorMessage = errorMessage;
                s_technicalDetails = technicalDetails;
            }
        }

        public static bool HasExitStatus()
        {
            lock (s_statusLock)
            {
                return s_status != null;
            }
        }

        public static void StartMeasuringTotalInstallationTime()
        {
            lock (s_statusLock)
            {
                s_totalTime = Stopwatch.StartNew();
            }
        }

        public static void StartMeasuringInstallStepTime(InstallStep step)
        {
            lock (s_statusLock)
            {
                // Starting a step again replaces its stopwatch and drops the earlier measurement.
                s_stepTimes[step] = Stopwatch.StartNew();
            }
        }

        public static void StopMeasuringInstallStepTime(InstallStep step)
        {
            lock (s_statusLock)
            {
                // Stopping a step that was never started does nothing.
                if (s_stepTimes.TryGetValue(step, out var stopwatch))
                {
                    stopwatch.Stop();
                }
            }
        }

        /// <summary>
        /// Writes the last status with the measured times; a run that set no status logs that too.
        /// </summary>
        public static void LogExitStatus(Logger logger)
        {
            lock (s_statusLock)
            {
                // Each step prints its seconds with one decimal, such as 2.345 s printed as
                // "Install=2.3s". A stopwatch still running gets " (not stopped)".
                var times = string.Join(", ", s_stepTimes.Select(kv =>
                    $"{kv.Key}={kv.Value.Elapsed.TotalSeconds:F1}s{(kv.Value.IsRunning ? " (not stopped)" : "")}"));
                var total = s_totalTime == null ? "not measured" : $"{s_totalTime.Elapsed.TotalSeconds:F1}s";
                // A switch is used instead of ToString because the alias values share numbers, and
                // ToString could return any of their names. The discard arm covers 4 and any value
                // not named above.
                var status = s_status switch
                {
                    null => "NotSet",
                    ExitStatus.Success => "Success",
                    ExitStatus.Failure => "Failure",
                    ExitStatus.UnknownError => "UnknownError",
                    ExitStatus.PreconditionError => "PreconditionError",
                    _ => "Cancelled",
                };
                // Only Success is logged at Info. NotSet, failures and cancellation are logged at
                // Warn.
                logger.Log(s_status == ExitStatus.Success ? LogLevel.Info : LogLevel.Warn,
                    $"ExitStatus: {status}, OperationType: {s_operationType?.ToString() ?? "None"}, " +
                    $"CommandLineOptions: {s_commandLineOptions}, ErrorMessage: {s_errorMessage}, " +
                    $"TechnicalDetails: {s_technicalDetails}, TotalTime: {total}, StepTimes: [{times}]");
            }
        }
    }
}
