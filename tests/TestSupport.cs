using LicenseServerStandIn;
using SetupInstallCommon;
using SetupInstallVSTO;
using Xunit;

// The code under test keeps global state (GlobalDebugManager, NLog, HttpClientFactory, RegistrationManager).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetupInstall.Tests;

/// <summary>
/// A temporary folder with a debug config whose Shared.MockInstallFolder points into it, loaded as
/// App_Startup does: the options are built from the arguments and GlobalDebugManager is initialized
/// with their debug config. The licence server is the refusing stand-in.
/// </summary>
public sealed class DebugInstallFolder : IDisposable
{
    public string BaseDir { get; } = Directory.CreateTempSubdirectory("setupinstall-test-").FullName;
    public string InstallRoot => Path.Combine(BaseDir, "install");
    public string ConfigPath => Path.Combine(BaseDir, "debug-config.yaml");
    public InstallerOptions Options { get; }

    public DebugInstallFolder(params string[] args) : this("", args)
    {
    }

    public DebugInstallFolder(string extraSharedYaml, string[] args)
    {
        File.WriteAllText(ConfigPath, $"Shared:\n  MockInstallFolder: {InstallRoot}\n{extraSharedYaml}");
        Options = InstallerOptions.BuildFromArgs(["/debug-config-path", ConfigPath, .. args]);
        GlobalDebugManager.GetManager().Initialize(Options.DebugConfig);
        RegistrationManager.ClearStatus();
        RegistrationManager.Instance.AuthApiInstance = new RefusingLicenseServer();
    }

    public void Dispose()
    {
        GlobalDebugManager.DisposeManager();
        RegistrationManager.ClearStatus();
        HttpClientFactory.UseProxy = false;
        HttpClientFactory.ProxyAddress = HttpClientFactory.ProxyAccount = HttpClientFactory.ProxyPassword = null;
        Directory.Delete(BaseDir, true);
    }
}
