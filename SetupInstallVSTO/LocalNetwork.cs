namespace SetupInstallVSTO
{
  public class LocalNetwork : INetwork
  {
    public Task DownloadFileAsync(Uri url, string destinationPath, uint timeoutMillisec, NLog.ILogger logger, CancellationToken externalCancelableToken)
    {
      // The agent rarely gets downloaded to a different version. So, experimental coding.
      if (url.AbsolutePath.EndsWith(SetupInstallCommon.Util.GetAgentFileName()))
      {
        // Only the agent file is served, written from the embedded copy and overwriting any file
        // already at destinationPath.
        File.WriteAllBytes(destinationPath, Properties.Resources.DrasaTorAgent);
        return Task.CompletedTask;
      }

      // Any other url fails synchronously with this exception instead of returning a faulted task.
      throw new FileNotFoundException($"The file {url} is not found in the local resources.");
    }
  }
}
