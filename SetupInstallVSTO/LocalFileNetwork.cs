using NLog;


namespace SetupInstallVSTO
{
  /// <summary>
  /// Serves the agent from a local file given at construction instead of downloading it.
  /// </summary>
  public class LocalFileNetwork : INetwork
  {
    public LocalFileNetwork(string agentPath)
    {
      _agentPath = agentPath;
    }


    private static Logger s_logger => s_logger_cache ?? (s_logger_cache = LogManager.GetLogger("InstallerDefaultLogger"));
    private static Logger s_logger_cache;
    private readonly string _agentPath;


    public Task DownloadFileAsync(Uri url, string destinationPath, uint timeoutMillisec, NLog.ILogger logger, CancellationToken externalCancelableToken)
    {
      // The agent rarely gets downloaded to a different version. So, experimental coding.
      if (url.AbsolutePath.EndsWith(SetupInstallCommon.Util.GetAgentFileName()))
      {
        // The Info line omits the paths; they appear only at Trace level.
        s_logger.Info("Copy the agent file from agentPath to destinationPath.");
        s_logger.Trace($"Copy the agent file from {_agentPath} to {destinationPath}.");
        // A file already at destinationPath, e.g. from an earlier run, is overwritten.
        File.Copy(_agentPath, destinationPath, true);
        return Task.CompletedTask;
      }

      // Any url not ending in the agent file name throws here, before a task is returned.
      throw new FileNotFoundException($"The file {url} is not found in the local file system.");
    }
  }
}
