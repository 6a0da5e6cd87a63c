namespace SetupInstallCommon;

/// <summary>
/// Process-wide access point; by default all callers share one DebugManager, created on first use.
/// </summary>
public static class GlobalDebugManager
{
    static DebugManager? s_sharedInstance = new DebugManager();
    static readonly AsyncLocal<DebugManager?> s_asyncInstance = new();

    /// <summary>
    /// Controls whether to use AsyncLocal isolation (true) or shared instance (false).
    /// Set to true in tests to isolate DebugManager state between test cases.
    /// Should generally be false in production code to maintain global state across the application.
    /// </summary>
    public static bool UseAsyncIsolation { get; set; } = false;

    /// <summary>
    /// With isolation on, the instance lives in the current async flow: tasks started afterwards
    /// see it, but it does not flow back out to an awaiting async caller.
    /// </summary>
    public static DebugManager GetManager() {
        if (UseAsyncIsolation) {
            // For async scenarios like tests - use AsyncLocal isolation
            return s_asyncInstance.Value ?? (s_asyncInstance.Value = new DebugManager());
        }
        else {
            // For production and manual instantiation - use shared instance with consistent behavior
            return s_sharedInstance ??= new DebugManager();
        }
    }
    // Helpers for manager categories
    public static InstallerDebugManager GetInstallManager() => GetManager().InstallerDebugManager;
    public static AgentDebugManager GetAgentManager() => GetManager().AgentDebugManager;
    public static SharedConfigDebugManager GetSharedConfigManager() => GetManager().SharedConfigDebugManager;

    /// <summary>
    /// The shared instance is cleared in both modes, so the next GetManager call builds a fresh
    /// manager with no debug config loaded.
    /// </summary>
    public static void DisposeManager() {
        if (UseAsyncIsolation) {
            s_asyncInstance.Value = null;
        }
        s_sharedInstance = null;
    }
}

public class DebugManager()
{
    public InstallerDebugManager InstallerDebugManager { get; private set; } = new InstallerDebugManager();
    public AgentDebugManager AgentDebugManager { get; private set; } = new AgentDebugManager();
    public SharedConfigDebugManager SharedConfigDebugManager { get; private set; } = new SharedConfigDebugManager();
    public DebugConfig Config { get; private set; } = new DebugConfig();

    /// <summary>
    /// Debug mode depends only on a debug config file path being present.
    /// </summary>
    public bool IsDebugMode => Config?.DebugConfigFilePath != null;

    /// <summary>
    /// Installer and agent managers are replaced, so references taken earlier keep the old
    /// sections; the shared-config manager object is kept and re-pointed at the new section.
    /// </summary>
    public void Initialize(DebugConfig debugConfig)
    {
        Config = debugConfig;
        this.InstallerDebugManager = new InstallerDebugManager();
        this.AgentDebugManager = new AgentDebugManager();

        // Initialize the manager instances with the corresponding sections
        AgentDebugManager.Initialize(debugConfig.Agent);
        InstallerDebugManager.Initialize(debugConfig.Installer);
        SharedConfigDebugManager.Initialize(debugConfig.Shared);
    }
}

public class SharedConfigDebugManager
{
    // Public properties and methods directly interactable with manager
    public SharedDebugConfig Config { get; private set; } = new SharedDebugConfig();

    /// <summary>
    /// An empty MockInstallFolder counts as unset.
    /// </summary>
    public bool HasDebugInstallFolderSet => !string.IsNullOrEmpty(GetDebugInstallPath());

    public void Initialize(SharedDebugConfig debugConfig)
    {
        Config = debugConfig;
    }

    public string? GetDebugInstallPath() => Config?.MockInstallFolder;
}

public class InstallerDebugManager
{
    public InstallerDebugConfig Config { get; private set; } = new InstallerDebugConfig();
    /// <summary>
    /// A null Config reads as false.
    /// </summary>
    public bool InstallerUseVisualStudioProjectAgent => Config?.UseVisualStudioProjectAgent ?? false;
    public string? InstallerType => Config?.InstallerType;

    public void Initialize(InstallerDebugConfig debugConfig)
    {
        Config = debugConfig;
    }
}
