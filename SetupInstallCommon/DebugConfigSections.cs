/*
 * Plain settable records holding the shared, installer and agent sections of debug settings;
 * DebugManager.Initialize hands each one to its matching manager. Unset strings stay null and
 * flags stay false.
 */
namespace SetupInstallCommon;

// New strict configuration classes for better type safety and extensibility
public record SharedDebugConfig
{
    /// <summary>
    /// SharedConfigDebugManager treats the install folder as set only when this is neither null nor
    /// empty.
    /// </summary>
    public string? MockInstallFolder { get; set; }
    public string? InstallerLocation { get; set; }
}

public record InstallerDebugConfig
{
    public string? InstallerType { get; set; }
    public string? RootDomain { get; set; }
    public string? Channel { get; set; }
    public string? LocalAgentFilePath { get; set; }
    /// <summary>
    /// Read through InstallerDebugManager, which also yields false when its config is null.
    /// </summary>
    public bool UseVisualStudioProjectAgent { get; set; }
    public bool InstallerInputProductKey { get; set; }
}

public record AgentDebugConfig
{
    public string? LocalAgentFilePath { get; set; }
    public string? MockLatestAgentVersion { get; set; }
    public string? MockCurrentAgentVersion { get; set; }
    public string? MockLatestDrasaTorAlphaVersion { get; set; }
    public string? MockCurrentDrasaTorAlphaVersion { get; set; }
    public string? MockLatestHelperVersion { get; set; }
    public string? MockCurrentHelperVersion { get; set; }
    public string? LocalDrasaTorAlphaRootPath { get; set; }
    public string? LocalHelperFolder { get; set; }

    public bool InUnitTestMode { get; set; }
    public bool SkipBackgroundProcessCheck { get; set; }
}
