using System.Globalization;
using System.IO.Compression;
using NLog;
using SetupInstallCommon;
using Xunit;
using static SetupInstallCommon.Logging;

namespace SetupInstall.Tests;

public class LoggingTests
{
    [Fact]
    public void CallbackTargetGetsEventsAndRendersWithTheSwitchedLayout()
    {
        var rendered = new List<string>();
        // The first call creates the target with DefaultLayout. The second finds that target and
        // only replaces its callback.
        EnableCustomCallback("CallbackTestLogger", "UIConsole", (target, e) => rendered.Add(target.Layout.Render(e)));
        // A second call replaces the callback instead of stacking a second target.
        EnableCustomCallback("CallbackTestLogger", "UIConsole", (target, e) => rendered.Add(target.Layout.Render(e)));
        var logger = LogManager.GetLogger("CallbackTestLogger");

        logger.Info("first");
        SwitchCustomCallbackLayout("CallbackTestLogger", "UIConsole", "${message}");
        logger.Info("second");

        // Two events give two entries. A stacked second target would have given four.
        Assert.Equal(2, rendered.Count);
        // The first event used DefaultLayout, so it carries the timestamp and the bracketed level.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d+ \[INFO\] first$", rendered[0]);
        // After the switch, the layout renders the bare message.
        Assert.Equal("second", rendered[1]);
    }

    [Fact]
    public void LogfileIsWrittenWhereEnableLogfileOutputSays()
    {
        var dir = Directory.CreateTempSubdirectory("setupinstall-log-").FullName;
        try
        {
            // The "logs" subfolder does not exist yet; the test relies on the file target creating
            // it.
            var path = Path.Combine(dir, "logs", "installer.log");
            var laterPath = Path.Combine(dir, "logs", "installer_later.log");
            EnableLogfileOutput("LogfileTestLogger", path);
            LogManager.GetLogger("LogfileTestLogger").Warn("written to the file");
            // A later call moves the log to the new file instead of adding a second one.
            EnableLogfileOutput("LogfileTestLogger", laterPath);
            LogManager.GetLogger("LogfileTestLogger").Info("written later");
            // Forces buffered writes to disk before the files are read.
            LogManager.Flush();

            // EndsWith skips the timestamp at the start of the line.
            Assert.EndsWith("[WARN] written to the file" + Environment.NewLine, File.ReadAllText(path));
            Assert.EndsWith("[INFO] written later" + Environment.NewLine, File.ReadAllText(laterPath));
        }
        finally
        {
            // Disposing the target closes its open file, so the folder can be deleted.
            LogManager.Configuration?.FindTargetByName<NLog.Targets.FileTarget>("LogfileTestLogger_Logfile")?.Dispose();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void IsErrorHoldsForErrorAndFatalOnly()
    {
        Assert.True(new LogEventInfo(LogLevel.Error, "x", "m").IsError());
        Assert.True(new LogEventInfo(LogLevel.Fatal, "x", "m").IsError());
        // Warn is the level just below Error, so it marks where IsError stops.
        Assert.False(new LogEventInfo(LogLevel.Warn, "x", "m").IsError());
    }

    [Fact]
    public void ExitStatusLoggerLogsTheLastStatusWithItsTimes()
    {
        var messages = new List<string>();
        // FormattedMessage is the bare message text, independent of the target's layout.
        EnableCustomCallback("ExitStatusTestLogger", "Capture", (_, e) => messages.Add(e.FormattedMessage));

        ExitStatusLogger.StartMeasuringTotalInstallationTime();
        ExitStatusLogger.StartMeasuringInstallStepTime(ExitStatusLogger.InstallStep.Install);
        ExitStatusLogger.StopMeasuringInstallStepTime(ExitStatusLogger.InstallStep.Install);
        ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.UnknownError, ExitStatusLogger.OperationType.Install, "exitCode = 1", "Install");
        // The second call overwrites every field of the first. The status 4 is printed as
        // "Cancelled", and OperationType, given as null, prints "None".
        ExitStatusLogger.SetExitStatus(ExitStatusLogger.ExitStatus.InstallerCanceledByUser, null, "", "", "User clicked Cancel");
        Assert.True(ExitStatusLogger.HasExitStatus());

        ExitStatusLogger.LogExitStatus(LogManager.GetLogger("ExitStatusTestLogger"));

        var message = Assert.Single(messages);
        Assert.Contains("ExitStatus: Cancelled", message);
        Assert.Contains("TechnicalDetails: User clicked Cancel", message);
        // No trace of the first status may remain.
        Assert.DoesNotContain("UnknownError", message);
        // The Install step appears with its seconds to one decimal, for example "Install=0.0s".
        Assert.Matches(@"StepTimes: \[.*Install=\d+\.\ds\b", message);
    }
}

public class DebugConfigTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, and Dispose runs
    /// after it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("setupinstall-debug-").FullName;

    [Fact]
    public void LoadedConfigRedirectsTheInstallFolderAndLocation()
    {
        var mock = Path.Combine(_dir, "mock");
        var path = Path.Combine(_dir, "debug.yaml");
        // PascalCase keys at the root, with the location value in lower case.
        File.WriteAllText(path, $"Installer:\n  Channel: TestChannel\nShared:\n  MockInstallFolder: {mock}\n  InstallerLocation: permachine\n");

        GlobalDebugManager.GetManager().Initialize(DebugConfig.Load(path));

        Assert.True(GlobalDebugManager.GetManager().IsDebugMode);
        // The test expects the mock folder to replace the root path even for a PerUser request.
        Assert.Equal(mock, Util.GetDrasaTorRootPath(Util.InstallerLocation.PerUser, true));
        Assert.Equal(Path.Combine(mock, "Programs"), Util.GetProgramsPath(Util.InstallerLocation.PerMachine, true));
        // The agent path given is outside any install folder, yet debug mode is expected to report
        // the Debug location.
        Assert.Equal(Util.InstallerLocation.Debug, Util.GetInstallLocationFromAgentPath("/anywhere/DrasaTorAgent.exe"));
        Assert.Equal(Util.InstallerLocation.PerMachine, SetupInstallVSTO.Utility.GetInstallerLocation());
        Assert.Equal("TestChannel", SetupInstallVSTO.Utility.GetChannel());
    }

    [Fact]
    public void DocumentedFormatWithADebugRootIsLoaded()
    {
        var mock = Path.Combine(_dir, "mock");
        var path = Path.Combine(_dir, "debug.yaml");
        // The lower-case format nests everything under a "debug" root. The doubled braces produce
        // "agent: {}", an empty YAML mapping.
        File.WriteAllText(path, $"debug:\n  installer:\n    channel: TestChannel\n    showInstallerLocationPopup: true\n  shared:\n    mockInstallFolder: {mock}\n  agent: {{}}\n");

        var config = DebugConfig.Load(path);

        Assert.Equal("TestChannel", config.Installer.Channel);
        Assert.Equal(mock, config.Shared.MockInstallFolder);
    }

    [Fact]
    public void BrokenConfigGivesTheDefaults()
    {
        var path = Path.Combine(_dir, "broken.yaml");
        // The flow sequence is never closed, so the text is not valid YAML.
        File.WriteAllText(path, "Shared: [unclosed\n  NoSuchKey: 1\n");

        GlobalDebugManager.GetManager().Initialize(DebugConfig.Load(path));

        // The test expects a load failure to give the defaults rather than an exception: no debug
        // mode, PerUser and the channel "IxriNia".
        Assert.False(GlobalDebugManager.GetManager().IsDebugMode);
        Assert.False(GlobalDebugManager.GetSharedConfigManager().HasDebugInstallFolderSet);
        Assert.Equal(Util.InstallerLocation.PerUser, SetupInstallVSTO.Utility.GetInstallerLocation());
        Assert.Equal("IxriNia", SetupInstallVSTO.Utility.GetChannel());
    }

    public void Dispose()
    {
        // Clears the global manager, so the next test does not inherit this configuration.
        GlobalDebugManager.DisposeManager();
        Directory.Delete(_dir, true);
    }
}

public class FileToolTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("setupinstall-files-").FullName;

    [Fact]
    public void ComposeZipsTheLogFolder()
    {
        var logs = Path.Combine(_dir, "logs");
        Directory.CreateDirectory(Path.Combine(logs, "agent"));
        File.WriteAllText(Path.Combine(logs, "installer_20240131.log"), "installer log");
        File.WriteAllText(Path.Combine(logs, "agent", "agent.log"), "agent log");
        var zipPath = Path.Combine(_dir, "logs.zip");

        DirectoryComposer.Compose(logs, zipPath);

        using var zip = ZipFile.OpenRead(zipPath);
        // Entry names are compared with forward slashes and sorted, so the check does not depend
        // on separator style or entry order.
        var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n);
        // The zip is expected to hold paths relative to the log folder, keeping the subfolder.
        Assert.Equal(["agent/agent.log", "installer_20240131.log"], names);
    }

    [Fact]
    public void MetadataVerifiesTheFileAndDetectsAChange()
    {
        var file = Path.Combine(_dir, "subscription_info.json");
        File.WriteAllText(file, "{\"edition\":\"basic\"}");

        FeatureSwitchMetadata.CreateAndSaveFileContentMetadata(file);

        // The metadata file is expected beside the checked file, under a fixed name.
        Assert.True(File.Exists(Path.Combine(_dir, "registration_metadata.json")));
        Assert.True(FeatureSwitchMetadata.VerifyFileHash(file));
        File.WriteAllText(file, "{\"edition\":\"premium\"}");
        // Changing the content after the metadata was saved must fail verification.
        Assert.False(FeatureSwitchMetadata.VerifyFileHash(file));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}

public class ProductKeyTests
{
    /// <summary>
    /// Throws if called, so a call that reaches the server surfaces as an error instead of a
    /// result.
    /// </summary>
    private sealed class UnreachableLicenseServer : RegistrationManager.IAuthApi
    {
        public Task<HttpResponseMessage> Auth(StringContent context, CancellationToken cancellationToken)
            => throw new InvalidOperationException("the licence server must not be called");
    }

    [Fact]
    public async Task MalformedKeyIsInvalidWithoutANetworkCall()
    {
        // Resets the shared registration state that other tests may have left behind.
        RegistrationManager.ClearStatus();
        RegistrationManager.Instance.AuthApiInstance = new UnreachableLicenseServer();

        Assert.Equal(ProductKeyErrorCode.InvalidFormat, await RegistrationManager.Instance.CheckProductKey("not-a-key", "", "IxriNia"));
        // An empty key is expected to be rejected the same way as a malformed one.
        Assert.Equal(ProductKeyErrorCode.InvalidFormat, await RegistrationManager.Instance.CheckProductKey("", "", "IxriNia"));
    }

    [Fact]
    public async Task WellFormedKeyIsNotRegisteredByTheRefusingServer()
    {
        RegistrationManager.ClearStatus();
        RegistrationManager.Instance.AuthApiInstance = new LicenseServerStandIn.RefusingLicenseServer();

        var result = await RegistrationManager.Instance.CheckProductKey(Guid.NewGuid().ToString(), "user@example.com", "IxriNia");

        Assert.Equal(ProductKeyErrorCode.NotRegistered, result);
        // A refused key must not be kept as the current product key.
        Assert.Null(RegistrationManager.Instance.GetProductKey());
    }
}

public class NetworkRetryTests
{
    private static readonly Logger s_logger = LogManager.GetLogger("InstallerDefaultLogger");

    [Fact]
    public async Task RetriesAfterAFailure()
    {
        var timeouts = new List<uint>();

        // The lambda throws directly instead of returning a faulted task. The try around the await
        // in WithNetworkRetryAsync catches both, and the one-second pause between attempts makes
        // this test take about that long.
        await Util.WithNetworkRetryAsync("test", s_logger, timeout =>
        {
            timeouts.Add(timeout);
            return timeouts.Count == 1 ? throw new HttpRequestException("first attempt fails") : Task.CompletedTask;
        }, 5000, 3);

        // Both attempts got the same timeout. retryCount is 3, but success on the second attempt
        // ends the loop.
        Assert.Equal([5000u, 5000u], timeouts);
    }

    [Fact]
    public async Task GivesUpAfterTheLastAttempt()
    {
        var calls = 0;

        // With retryCount 2, attempt 1 is caught and retried. Attempt 2 fails the when filter, so
        // its exception leaves the method.
        await Assert.ThrowsAsync<HttpRequestException>(() => Util.WithNetworkRetryAsync("test", s_logger,
            _ => { calls++; throw new HttpRequestException("always fails"); }, 5000, 2));

        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task StopsOnCancellation()
    {
        var calls = 0;

        await Assert.ThrowsAsync<OperationCanceledException>(() => Util.WithNetworkRetryAsync("test", s_logger,
            _ => { calls++; throw new OperationCanceledException(); }, 5000, 3));

        // The plain cancellation is expected to be rethrown on the first attempt, without a retry.
        Assert.Equal(1, calls);
    }
}

public class LocalizationTests
{
    [Fact]
    public void StringsComeFromTheFileOfTheUiLanguage()
    {
        // The UI culture is saved and restored in finally, so other tests keep the original
        // language.
        var saved = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
            // Each language file carries its own tag string, which shows which file the strings
            // came from.
            Assert.Equal("__JAPANESE__", ZalriTro.Localization.SelectLanguage_TagForCurrentUILanguage);
            Assert.Equal("キャンセル", ZalriTro.Localization.StartPage_Cancel);

            CultureInfo.CurrentUICulture = new CultureInfo("ko-KR");
            Assert.Equal("__KOREAN__", ZalriTro.Localization.SelectLanguage_TagForCurrentUILanguage);

            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            Assert.Equal("__ENGLISH__", ZalriTro.Localization.SelectLanguage_TagForCurrentUILanguage);
        }
        finally
        {
            CultureInfo.CurrentUICulture = saved;
        }
    }
}
