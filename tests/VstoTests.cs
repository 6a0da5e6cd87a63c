using System.Net;
using System.Text;
using NLog;
using SetupInstallCommon;
using SetupInstallVSTO;
using Xunit;

namespace SetupInstall.Tests;

public class InstallerOptionsTests
{
    [Fact]
    public void ArgumentsRoundTripAndUnknownOptionsAreErrors()
    {
        using var folder = new DebugInstallFolder("/silent", "/startup", "/productkey", "key-1", "/proxy-address", "proxy:8080", "/log", "/tmp/x.log");
        var options = folder.Options;

        Assert.True(options.UseSilentInstallaion);
        Assert.True(options.UseAgentStartupMode);
        Assert.False(options.Uninstall);
        Assert.Equal("key-1", options.ProductKey);
        Assert.Equal("proxy:8080", options.ProxyAddress);
        Assert.False(options.HasError);
        // Parsing the output of ToArgs must give the same argument list again, including the debug
        // config path checked next.
        var again = InstallerOptions.BuildFromArgs(options.ToArgs());
        Assert.Equal(options.ToArgs(), again.ToArgs());
        Assert.Equal(folder.ConfigPath, again.DebugConfig.DebugConfigFilePath);

        // The list holds only one error, so "value" after the unknown option is not reported
        // separately, and /uninstall after it is still parsed.
        var wrong = InstallerOptions.BuildFromArgs(["/silent", "/no-such-option", "value", "/uninstall"]);
        Assert.True(wrong.HasError);
        Assert.Equal(["Unknown option: /no-such-option"], wrong.ParsingErrors);
        Assert.True(wrong.Uninstall);
    }

    [Fact]
    public void SavedKeyAndProxyFillOnlyWhatTheCommandLineLeftUnset()
    {
        using var folder = new DebugInstallFolder("/emailaddress", "given@example.com", "/proxy-account", "given-account");
        var logger = LogManager.GetLogger("InstallerDefaultLogger");
        // No proxy config exists yet, so the values read below can only come from the one saved in
        // this test.
        Assert.Null(ProxyConfig.Load(Utility.GetInstallerLocation(), logger));

        RegistrationManager.Instance.SetRegistrationData(new RegistrationManager.RegistrationData
        {
            key = "11111111-2222-3333-4444-555555555555",
            email_address = "saved@example.com",
            expired_at = DateTime.Now.AddYears(1).ToString(),
        });
        // The key file directory may not exist in a fresh install root, so it is created before
        // writing.
        var keyFile = Util.GetProductKeyFilePath(Utility.GetInstallerLocation(), true, false);
        Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
        RegistrationManager.Instance.WriteRegistrationDataToFile(keyFile);
        new ProxyConfig("saved-password") { UseProxy = true, Address = "saved-proxy:3128", Account = "saved-account" }
            .Save(Utility.GetInstallerLocation());

        var options = folder.Options;
        options.LoadOptionsFromExistingInstall(logger);

        // Key, proxy flag, address and password were not given on the command line and come from
        // the saved files; email and account were given and keep their command-line values.
        Assert.Equal("11111111-2222-3333-4444-555555555555", options.ProductKey);
        Assert.Equal("given@example.com", options.EmailAddress);
        Assert.True(options.UseProxy);
        Assert.Equal("saved-proxy:3128", options.ProxyAddress);
        Assert.Equal("given-account", options.ProxyAccount);
        Assert.Equal("saved-password", options.ProxyPassword);
    }
}

public class ProxyTests
{
    [Fact]
    public void LocatedProxyConfigIsReadBackWithItsPassword()
    {
        using var folder = new DebugInstallFolder();
        // The logger is initialized before LocateProxyConfig is called.
        new QuateTec(new Network()).InitLogger();

        // The password holds an @ and a space, so the read-back checks that both survive storage.
        QuateTec.LocateProxyConfig(true, "proxy.example:8080", "account", "p@ss word");

        Assert.True(File.Exists(Path.Combine(folder.InstallRoot, "ProxyConfig.yaml")));
        var config = ProxyConfig.Load(Utility.GetInstallerLocation(), LogManager.GetLogger("InstallerDefaultLogger"));
        Assert.NotNull(config);
        Assert.True(config.UseProxy);
        Assert.Equal("proxy.example:8080", config.Address);
        Assert.Equal("account", config.Account);
        Assert.Equal("p@ss word", config.GetPassword());
    }

    [Fact]
    public async Task ManualProxyWithCredentialsSendsBasicProxyAuthorization()
    {
        using var folder = new DebugInstallFolder();
        HttpClientFactory.UseProxy = true;
        HttpClientFactory.ProxyAddress = "http://proxy.example:8080";
        HttpClientFactory.ProxyAccount = "account";
        HttpClientFactory.ProxyPassword = "secret";

        using var client = await HttpClientFactory.Create(1000, LogManager.GetLogger("InstallerDefaultLogger"));

        var header = client!.DefaultRequestHeaders.ProxyAuthorization;
        Assert.NotNull(header);
        Assert.Equal("Basic", header.Scheme);
        // The Basic parameter is Base64 of "account:secret", decoded here to compare the plain
        // text.
        Assert.Equal("account:secret", Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter!)));
    }

    [Fact]
    public async Task ProxyWithoutPasswordSendsNoProxyAuthorization()
    {
        using var folder = new DebugInstallFolder();
        HttpClientFactory.UseProxy = true;
        HttpClientFactory.ProxyAddress = "http://proxy.example:8080";
        HttpClientFactory.ProxyAccount = "account";

        using var client = await HttpClientFactory.Create(1000, LogManager.GetLogger("InstallerDefaultLogger"));

        // With an account but no password, no proxy authorization header is set.
        Assert.Null(client!.DefaultRequestHeaders.ProxyAuthorization);
    }
}

public class DownloadTests
{
    /// <summary>
    /// Serves the agent on loopback; the first failingRequests requests get HTTP 500.
    /// </summary>
    private static (HttpListener listener, Uri url, Task served, Func<int> requests) Serve(byte[] body, int failingRequests)
    {
        // Binding port 0 lets the OS choose a free port; the listener is stopped at once so
        // HttpListener can take that number.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var number = ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{number}/");
        listener.Start();
        var count = 0;
        // Each request raises count; while count is at most failingRequests the reply is 500 with
        // "busy", otherwise 200 with the body and the loop ends. With failingRequests 1: request 1
        // gets 500, request 2 gets 200 and the task completes.
        var served = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                count++;
                context.Response.StatusCode = count <= failingRequests ? 500 : 200;
                var bytes = count <= failingRequests ? Encoding.UTF8.GetBytes("busy") : body;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
                if (count > failingRequests) return;
            }
        });
        // The count is returned as a closure so the test reads it after the server task finishes.
        return (listener, new Uri($"http://127.0.0.1:{number}/IxriNia/Agent/DrasaTorAgent.exe"), served, () => count);
    }

    [Fact]
    public async Task DownloadFetchesTheFileAfterRetryingAFailedAttempt()
    {
        using var folder = new DebugInstallFolder();
        // The default-proxy mode: no probing of outside hosts.
        HttpClientFactory.UseProxy = true;
        var body = Encoding.UTF8.GetBytes("agent binary");
        var (listener, url, served, requests) = Serve(body, failingRequests: 1);
        using var _ = listener;
        var destination = Path.Combine(folder.BaseDir, "DrasaTorAgent.exe");

        // The 10000 argument is passed as the timeout in the unit DownloadFileAsync expects.
        await new Network().DownloadFileAsync(url, destination, 10000, LogManager.GetLogger("InstallerDefaultLogger"), CancellationToken.None);

        // Awaiting the server task ensures the successful request has been answered before the
        // count is read; 2 means one failed attempt and one retry.
        await served;
        Assert.Equal(body, File.ReadAllBytes(destination));
        Assert.Equal(2, requests());
    }
}

public class AgentInstallerTests
{
    private static string StandInAgent => Path.Combine(AppContext.BaseDirectory, "stubs", "DrasaTorAgent.exe");

    [Fact]
    public async Task InstallCopiesTheAgentIntoProgramsAndRunsInstall()
    {
        using var folder = new DebugInstallFolder();
        var agentPath = Util.GetAgentFilePath(Utility.GetInstallerLocation(), true);

        var ok = await AgentInstaller.Install(Util.AgentType.Startup, new LocalFileNetwork(StandInAgent), folder.ConfigPath,
            false, true, false, CancellationToken.None);

        Assert.True(ok);
        // The agent path resolves under the mock install root, at Programs/agent.
        Assert.Equal(Path.Combine(folder.InstallRoot, "Programs", "agent", "DrasaTorAgent.exe"), agentPath);
        var call = File.ReadAllText(Path.Combine(Path.GetDirectoryName(agentPath)!, "agent-calls.log")).Trim();
        Assert.Equal("install-bd --addinrooturl=https://dl-agent.example --updaterrooturl=https://dl-agent.example " +
                     $"--sortkey=1 --channel=IxriNia --agenttype=StartUp --debugconfigpath={folder.ConfigPath} --skipregistertask", call);
    }

    [Fact]
    public async Task AgentExitingWithAnErrorCodeMakesTheInstallThrow()
    {
        using var folder = new DebugInstallFolder();
        var failingAgent = Path.Combine(folder.BaseDir, "failing-agent");
        // A shell script that exits with code 3 stands in for the agent; the owner execute bit
        // lets it be started as a process.
        File.WriteAllText(failingAgent, "#!/bin/sh\nexit 3\n");
        File.SetUnixFileMode(failingAgent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var ex = await Assert.ThrowsAsync<Exception>(() => AgentInstaller.Install(Util.AgentType.Startup,
            new LocalFileNetwork(failingAgent), null, false, false, false, CancellationToken.None));

        // The thrown message carries the agent's exit code.
        Assert.Contains("ExitCode:3", ex.Message);
    }
}

public class QuateTecTests
{
    [Fact]
    public async Task UninstallWithDeleteSettingFilesKeepsOnlyTheInstallerFolder()
    {
        // Uninstall together with /delete-setting-files, over an install root holding Programs,
        // Installer/logs, cache and productkey.xml.
        using var folder = new DebugInstallFolder("/uninstall", "/startup", "/delete-setting-files");
        var root = folder.InstallRoot;
        Directory.CreateDirectory(Path.Combine(root, "Programs", "agent"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "DrasaTorAgent.exe"), Path.Combine(root, "Programs", "agent", "DrasaTorAgent.exe"));
        Directory.CreateDirectory(Path.Combine(root, "Installer", "logs"));
        Directory.CreateDirectory(Path.Combine(root, "cache"));
        File.WriteAllText(Path.Combine(root, "productkey.xml"), "<RegistrationData />");

        var rc = await new QuateTec(NetworkFactory.Create(null)).Execute(folder.Options, CancellationToken.None);

        Assert.Equal(0, rc);
        // Only the Installer folder may remain: Programs, cache and the key file are all removed.
        Assert.Equal([Path.Combine(root, "Installer")], Directory.GetDirectories(root));
        Assert.Empty(Directory.GetFiles(root));
    }

    [Fact]
    public async Task FailedOfflineInstallIsReverted()
    {
        // The extra YAML adds an Installer section after Shared that sets the installer type to
        // AgentOffline.
        using var folder = new DebugInstallFolder("Installer:\n  InstallerType: AgentOffline\n", ["/startup", "/skip-certificateValidation"]);
        var programs = Path.Combine(folder.InstallRoot, "Programs");
        Directory.CreateDirectory(Path.Combine(programs, "agent"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "DrasaTorAgent.exe"), Path.Combine(programs, "agent", "DrasaTorAgent.exe"));

        // Writing the offline flag to the registry fails here, after the agent was prepared.
        var rc = await new QuateTec(NetworkFactory.Create(null)).Execute(folder.Options, CancellationToken.None);

        // A -1 return code with the Programs folder gone shows that the prepared agent was removed
        // when the install failed.
        Assert.Equal(-1, rc);
        Assert.False(Directory.Exists(programs));
    }

    [Fact]
    public void PrivilegeRuleFollowsTheInstallerLocation()
    {
        // No Windows identity here, so the process counts as a non-administrator.
        Assert.False(PrivilegeChecker.IsAdministrator());
        // As a non-administrator, a per-machine install is refused while a per-user install is
        // allowed.
        Assert.False(PrivilegeChecker.DoesCurrentUserSatisfyPrivilege(Util.InstallerLocation.PerMachine, Util.InstallerType.Agent, "IxriNia"));
        Assert.True(PrivilegeChecker.DoesCurrentUserSatisfyPrivilege(Util.InstallerLocation.PerUser, Util.InstallerType.Agent, "IxriNia"));
    }
}
