using NLog;

namespace SetupInstallCommon
{
    /// <summary>
    /// Manages <see cref="CancellationTokenSource"/> used to abort in-progress Agent/Helper installation phases.
    /// </summary>
    public sealed class InstallationCanceler : IDisposable
    {
        /// <summary>
        /// Cancellation token source signalled when the user aborts the managed phase.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new();

        private bool _disposed;

        /// <summary>
        /// Token observed by the managed phase; it is cancelled through <see cref="NotifyCanceled"/>.
        /// </summary>
        public CancellationToken CancellationToken => _cancellationTokenSource.Token;

        /// <summary>
        /// Cancels the managed token, aborting any downloads/installs observing <see cref="CancellationToken"/>.
        /// </summary>
        public void NotifyCanceled()
        {
            // Cancel runs registered callbacks synchronously, and their exceptions surface here.
            // They are logged so the cancel request itself never throws to the UI.
            try
            {
                _cancellationTokenSource.Cancel();
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Error while canceling CancellationTokenSource in InstallationCanceler");
            }
        }

        /// <summary>
        /// Disposes underlying resources.
        /// </summary>
        public void Dispose()
        {
            // Guard so that repeated Dispose calls have no effect.
            if (_disposed)
            {
                return;
            }

            try
            {
                _cancellationTokenSource?.Dispose();
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Error while disposing cancelable token by user.");
            }

            _disposed = true;
        }

        private static Logger? s_logger_cache;

        /// <summary>
        /// Lazily resolves the logger on first use, so no logger is fetched unless a failure is
        /// logged.
        /// </summary>
        private static Logger s_logger => s_logger_cache ?? (s_logger_cache = LogManager.GetLogger("InstallerDefaultLogger"));
    }
}
