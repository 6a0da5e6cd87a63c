/*
 * Downloads one file over HTTP to a local path with retries. DownloadFileAsync hands each attempt
 * to Util.WithNetworkRetryAsync with a retry count of 3 and gives each attempt its own timeout
 * token. DownloadFileAsyncInner links that token with the caller's token, streams the body to disk
 * in 128 KiB chunks and traces progress about every 50 MiB.
 */
using NLog;
using SetupInstallCommon;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SetupInstallVSTO
{
    public class Network : INetwork
    {
        private static readonly int s_retryCountOfNetworkConnection = 3;

        // 128KiB
        private static readonly int s_downloadBufferSizeBytes = 131072;

        // 50MiB
        private static readonly int s_downloadProgressStepSizeBytes = 50 * 1024 * 1024;

        private static NLog.Logger s_logger_cache;
        private static NLog.Logger s_logger => s_logger_cache ?? (s_logger_cache = NLog.LogManager.GetLogger("InstallerDefaultLogger"));

        public async Task DownloadFileAsync(Uri url, string destinationPath, uint timeoutMillisec, ILogger logger, CancellationToken externalCancelableToken)
        {
            await Util.WithNetworkRetryAsync(
                functionNameForLog: nameof(DownloadFileAsync),
                logger: logger,
                fun: async (usedTimeout) =>
                {
                    // need to initialize the timeout token for each method call just like cancel token is being initialized in Util.WithNetworkRetryAsync.
                    using var timeoutCancellationTokenSource = new CancellationTokenSource((int)usedTimeout);
                    var timeoutCancellationToken = timeoutCancellationTokenSource.Token;

                    // Runs the attempt on a thread-pool task and awaits it, so its exceptions
                    // still reach the retry wrapper.
                    await Task.Run(async () => 
                    {
                        await DownloadFileAsyncInner(url, destinationPath, usedTimeout, logger, timeoutCancellationToken, externalCancelableToken);
                    });
                },
                timeoutMillisec: timeoutMillisec,
                retryCount: s_retryCountOfNetworkConnection);

        }

        /// <summary>
        /// Cancellation from either the per-attempt timeout or the caller stops the request, the
        /// reads and the writes. ResponseHeadersRead lets the body be streamed rather than buffered
        /// whole in memory.
        /// </summary>
        private async static Task DownloadFileAsyncInner(Uri url, string destinationPath, uint timeoutMillisec, ILogger logger, CancellationToken timeoutCancellationToken, CancellationToken externalCancelableToken)
        {
            // Must be disposed to avoid token memory leak
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationToken, externalCancelableToken);

            using (var client = await HttpClientFactory.Create(timeoutMillisec, logger, linkedCts.Token))
            {
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken: linkedCts.Token))
                {
                    using (response.Content)
                    {
                        // The error body is read into the exception message; the exception then
                        // leaves through the using blocks, which dispose the response and the
                        // client.
                        if (response.IsSuccessStatusCode == false)
                        {
                            var responseText = await response.Content.ReadAsStringAsync(linkedCts.Token);
                            throw new System.SystemException($"Failed to download from {url}. Status code: {response.StatusCode}, response: {responseText}");
                        }
                        var totalDownloadSizeInBytes = response.Content.Headers.ContentLength;
                        // ContentLength is used only for display: 10485760 bytes shows as 10.0MB,
                        // and a missing header shows Unknown. The loop reads until the stream
                        // ends, whatever the header says.
                        var totalDownloadSizeStr = totalDownloadSizeInBytes is long size ? $"{size / 1024.0 / 1024.0:F1}MB" : "Unknown";

                        // File.Create truncates any existing file, so a retried attempt rewrites
                        // the file from the start.
                        using (var stream = await response.Content.ReadAsStreamAsync(linkedCts.Token))
                        using (var fileStream = File.Create(destinationPath))
                        {
                            var buffer = new byte[s_downloadBufferSizeBytes];
                            long totalRead = 0;
                            long lastLogged = 0;

                            logger.Trace("Downloading: 0MB / " + totalDownloadSizeStr);
                            while (await stream.ReadAsync(buffer, 0, buffer.Length, linkedCts.Token) is int read && read > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, read, linkedCts.Token);

                                totalRead += read;
                                // Logs once the total exceeds the last logged point by more than
                                // 50 MiB, first after 52428800 bytes. The next step is measured
                                // from that actual total, so the steps can drift by up to one
                                // buffer.
                                if (lastLogged + s_downloadProgressStepSizeBytes < totalRead)
                                {
                                    logger.Trace($"Downloading: {totalRead / 1024.0f / 1024.0f:F1}MB / {totalDownloadSizeStr}");
                                    lastLogged = totalRead;
                                }
                            }
                            logger.Trace($"Download complete: {totalRead / 1024.0f / 1024.0f:F1}MB");
                        }
                    }
                }
            }
        }
    }
}
