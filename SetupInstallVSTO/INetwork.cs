/*
 * Declares the asynchronous file-download contract that the factory's network sources implement.
 */
namespace SetupInstallVSTO
{
  public interface INetwork
  {
    Task DownloadFileAsync(Uri url, string destinationPath, uint timeoutMillisec, NLog.ILogger logger, CancellationToken externalCancelableToken);
  }
}
