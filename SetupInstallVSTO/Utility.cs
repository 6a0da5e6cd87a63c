/*
 * Supplies installer settings from built-in resources. In debug mode, the debug managers' configs
 * override root domain, channel, installer type and location when they are set.
 */
using SetupInstallCommon;

namespace SetupInstallVSTO
{
  public class Utility
  {
    #region Installer

    public static string GetRootDomain()
    {
      // An override applies only in debug mode with a non-null value, and the string is trimmed
      // either way.
      if (GlobalDebugManager.GetManager().IsDebugMode && GlobalDebugManager.GetInstallManager().Config.RootDomain is not null)
      {
        return GlobalDebugManager.GetInstallManager().Config.RootDomain.Trim();
      }

      return Properties.Resources.RootDomain.Trim();
    }


    public static string GetChannel()
    {
      if (GlobalDebugManager.GetManager().IsDebugMode && GlobalDebugManager.GetInstallManager().Config.Channel is not null)
      {
        return GlobalDebugManager.GetInstallManager().Config.Channel.Trim();
      }

      return Properties.Resources.Channel.Trim();
    }


    public static string GetSortKey()
    {
      // The sort key has no debug override.
      return Properties.Resources.SortKey.Trim();
    }


    public static Util.InstallerType GetInstallerType()
    {
      if (GlobalDebugManager.GetManager().IsDebugMode && GlobalDebugManager.GetInstallManager().InstallerType is not null)
      {
        // The debug string is converted to the enum; without it the type is Agent.
        return GlobalDebugManager.GetInstallManager().InstallerType.GetEnumFromString<Util.InstallerType>();
      }

      return Util.InstallerType.Agent;
    }


    public static Util.InstallerLocation GetInstallerLocation()
    {
      // Location comes from the shared config manager rather than the install manager, and
      // defaults to PerUser.
      if (GlobalDebugManager.GetManager().IsDebugMode && GlobalDebugManager.GetSharedConfigManager().Config.InstallerLocation is not null)
      {
        return GlobalDebugManager.GetSharedConfigManager().Config.InstallerLocation.GetEnumFromString<Util.InstallerLocation>();
      }

      return Util.InstallerLocation.PerUser;
    }

    #endregion
  }
}
