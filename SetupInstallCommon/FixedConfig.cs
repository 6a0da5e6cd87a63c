namespace SetupInstallCommon;

/// <summary>
/// Static class to hold values which dynamically depend on what is included in the pipeline params
/// </summary>
public static class FixedConfig
{
    /// <summary>
    /// These values are fixed in this build, and every caller in both installer and agent sees the
    /// same answer at runtime.
    /// </summary>
    public static bool IsLocalInstaller()
    {
        return false;
    }

    public static bool IsNAChannel()
    {
        return false;
    }

    public static bool IsProductKeyIncluded()
    {
        return false;
    }

    // When true, a user pastes their product key in installer UI
    public static bool DoesInputProductKey() {
        if (GlobalDebugManager.GetManager().IsDebugMode){
            _ = GlobalDebugManager.GetManager().Config.Installer.InstallerInputProductKey;
            return true;
        }
        return true;
    }

    public static string GetInstallerLanguageCode(){
        return "ja-jp";
    }

    public static bool IsExperimentalFeaturesEnabled()
    {
        return false;
    }

    public static bool IsCopyProductKeyToUserEnabledForPerMachine()
    {
        return true;
    }

    public static bool IsSkipRegisterTaskSchedulerEnabled()
    {
        return false;
    }
}
