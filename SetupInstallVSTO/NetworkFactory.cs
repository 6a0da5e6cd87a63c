/*
 * Picks the download source: a local agent file path first, then embedded resources for
 * local-installer builds, otherwise Network.
 */
using SetupInstallCommon;

namespace SetupInstallVSTO
{
  public static class NetworkFactory
  {
    public static INetwork Create(string localAgentFilePath)
    {
      if (!string.IsNullOrEmpty(localAgentFilePath))
      {
        return new LocalFileNetwork(localAgentFilePath);
      }

      if (FixedConfig.IsLocalInstaller())
      {
        return new LocalNetwork();
      }

      return new Network();
    }
  }
}
