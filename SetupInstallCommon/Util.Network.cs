using NLog;

namespace SetupInstallCommon;

public partial class Util
{
    private const int NetworkRetryDelayMillisec = 1000;

    /// <summary>
    /// Runs fun up to retryCount times, handing it the timeout of each attempt. A failed attempt is
    /// logged and tried again after a short pause; the last failure is thrown. A cancellation that
    /// is not a timeout ends the retries at once.
    /// </summary>
    public static async Task WithNetworkRetryAsync(string functionNameForLog, ILogger logger, Func<uint, Task> fun, uint timeoutMillisec, int retryCount)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await fun(timeoutMillisec);
                return;
            }
            catch (OperationCanceledException ex) when (!HasTimeoutException(ex))
            {
                logger.Info($"{functionNameForLog} was canceled.");
                throw;
            }
            catch (Exception ex) when (attempt < retryCount)
            {
                logger.Warn(ex, $"{functionNameForLog} failed (attempt {attempt}/{retryCount}). Try again...");
            }
            await Task.Delay(NetworkRetryDelayMillisec);
        }
    }

    public static string GetLocalInstallerLogDirectory(InstallerLocation instLoc)
    {
        return GetLocalInstallerLogDirectory(instLoc, true);
    }

    public static string GetInstallerPath(InstallerLocation instLoc)
    {
        return GetInstallerPath(instLoc, true);
    }

    public partial class WrappedTimeoutException
    {
        public WrappedTimeoutException(TimeoutException timeoutException)
            : base(timeoutException.Message, timeoutException)
        {
            _timeoutException = timeoutException;
        }

        /// <summary>
        /// The address that timed out, when the thrower knows it.
        /// </summary>
        public string? RequestUri { get; set; }
    }
}
