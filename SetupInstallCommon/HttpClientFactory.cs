/*
 * Builds the HttpClient that the installer uses for downloads, in one of two ways. When the static
 * UseProxy flag is set, it builds a single client from the static proxy address and account
 * settings. Otherwise it builds five candidate clients with different proxy strategies and tries
 * them in s_probeOrder. Each candidate must fetch VersionUrl and get back parseable JSON within a
 * probe time limit, and the first that does is returned. If no candidate passes, Create retries
 * once with a longer limit and then falls back to a plain direct client. The static proxy settings
 * are shared process-wide, and Create can write ProxyAddress back.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SetupInstallCommon
{
    public class HttpClientFactory
    {
        /// <summary>
        /// Candidates are probed in this order and the first to pass wins, so the WinHTTP
        /// HTTP-proxy client is preferred and the WinINet-proxy client is tried last. Every kind
        /// listed here needs an entry in the candidates dictionary in CreateAutomatically, or its
        /// indexer throws.
        /// </summary>
        private static readonly ProxyClientDescriptor[] s_probeOrder =
        [
            new(ProxyClientKind.WinHttpDefaultCredentialHttpProxy, "WinHttpClientDefaultCredentialHttpProxy", "WinHttpClient with Default Credential HTTP Proxy"),
            new(ProxyClientKind.Direct, "DirectClient", "Direct"),
            new(ProxyClientKind.DefaultProxy, "DefaultProxy", "Default Proxy"),
            new(ProxyClientKind.HttpProxy, "HttpProxy", "HTTP Proxy"),
            new(ProxyClientKind.WinHttpDefaultCredentialInetProxy, "WinHttpClientDefaultCredentialInetProxy", "WinHttpClient with Default Credential Inet Proxy")
        ];

        /// <summary>
        /// Exposes only the kinds, in probe order, without the log names.
        /// </summary>
        internal static IReadOnlyList<ProxyClientKind> ProbeOrder { get; } = Array.ConvertAll(s_probeOrder, static descriptor => descriptor.Kind);

        public const string VersionUrl = "https://dl-agent.example/IxriNia/Agent/version";

        public static bool UseProxy { get; set; } = false;

        public static string? ProxyAddress { get; set; } = null;

        public static string? ProxyAccount { get; set; } = null;

        public static string? ProxyPassword { get; set; } = null;

        /// <summary>
        /// Every path shown returns a non-null client. The explicit proxy branch never probes, and
        /// the auto-detect branch ends with a direct client if nothing passed.
        /// </summary>
        public static async Task<HttpClient?> Create(uint timeoutMilli, NLog.ILogger logger, CancellationToken cancellationToken = default)
        {
            var handler = new HttpClientHandler
            {
                UseDefaultCredentials = true,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            };

            if (UseProxy)
            {
                handler.UseProxy = true;

                if (string.IsNullOrEmpty(ProxyAddress))
                {
                    // An empty or null ProxyAddress means "use the system proxy" rather than "no
                    // proxy".
                    handler.Proxy = WebRequest.DefaultWebProxy;
                    logger.Info("Proxy Http Client with DefaultProxy");
                }
                else
                {
                    handler.Proxy = new WebProxy(ProxyAddress);

                    logger.Info("Proxy Http Client with custom address: " + ProxyAddress);
                }

                if (!string.IsNullOrEmpty(ProxyAccount))
                {
                    logger.Info("Proxy has Account and Password");

                    if (handler.Proxy != null)
                    {
                        // Credentials are set on the proxy object, so they apply only to proxy
                        // authentication, not to the target server.
                        handler.Proxy.Credentials = new NetworkCredential(ProxyAccount, ProxyPassword);
                    }
                    else
                    {
                        logger.Warn("Handler.Proxy is null, cannot set credentials.");
                    }

                    // With account details set but no address, the system proxy's real host:port
                    // is stored in the static ProxyAddress. Later calls then take the
                    // custom-address branch, and the header check at the end of this branch can
                    // pass on this same call.
                    if (string.IsNullOrEmpty(ProxyAddress))
                    {
                        logger.Info("Proxy Address is not provided, try to get the actual server address from the proxy.");

                        var uri = new Uri("https://dl-agent.example");

                        var proxyUri = handler.Proxy?.GetProxy(uri);

                        // GetProxy returns the destination itself when that host bypasses the
                        // proxy, so equality means no proxy is used.
                        if (proxyUri is null || proxyUri == uri)
                        {
                            logger.Trace($"No proxy is in use for {uri}.");
                        }
                        else
                        {
                            var url = $"{proxyUri.Host}:{proxyUri.Port}";

                            logger.Info("Proxy Address: " + url);

                            ProxyAddress = url;
                        }
                    }
                }

                var clientWithProxy = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromMilliseconds(timeoutMilli)
                };

                // The Basic Proxy-Authorization header is sent only when address, account and
                // password are all non-empty. For example, account "a" and password "b" encode the
                // UTF-8 bytes of "a:b" in Base64.
                if (UseProxy && !string.IsNullOrEmpty(ProxyAddress) && !string.IsNullOrEmpty(ProxyAccount) && !string.IsNullOrEmpty(ProxyPassword))
                {
                    logger.Info("Set proxy headers");

                    clientWithProxy.DefaultRequestHeaders.ProxyAuthorization = new AuthenticationHeaderValue(
                            "Basic",
                            Convert.ToBase64String(Encoding.UTF8.GetBytes(ProxyAccount + ":" + ProxyPassword)));
                }

                return clientWithProxy;
            }
            else
            {
                logger.Info("Create HttpClient with auto connection detection");

                // This limit applies to each probe separately and is independent of the client's
                // own Timeout. Whichever of the two is smaller ends a probe first.
                const uint probeTimeoutMilliseconds = 10000;

                var autoDetectedClient = await CreateAutomatically(timeoutMilli, probeTimeoutMilliseconds, logger, cancellationToken);

                // The retry happens only when the caller allows more than 10000 ms, and its limit
                // is capped at 30000 ms. For example, timeoutMilli 60000 retries with 30000, 20000
                // retries with 20000, and 5000 skips the retry and goes straight to the direct
                // client.
                if (autoDetectedClient is null && timeoutMilli > probeTimeoutMilliseconds)
                {
                    var extendedProbeTimeoutMilliseconds = Math.Min(timeoutMilli, 30000u);
                    logger.Info($"No client passed the {probeTimeoutMilliseconds} ms probe. Retrying with a probe timeout of {extendedProbeTimeoutMilliseconds} ms.");

                    autoDetectedClient = await CreateAutomatically(timeoutMilli, extendedProbeTimeoutMilliseconds, logger, cancellationToken);
                }

                if (autoDetectedClient != null)
                {
                    return autoDetectedClient;
                }

                logger.Warn("Could not create available client.");

                // The direct client is returned even though it failed every probe, so callers get
                // a client rather than null.
                return CreateByDirectConnection(timeoutMilli, logger);
            }
        }

        private async static Task<HttpClient?> CreateAutomatically(uint timeoutMilliseconds, uint probeTimeoutMilliseconds, NLog.ILogger logger, CancellationToken token)
        {
            // All five candidates are built before any probe runs. Only the HttpProxy builder can
            // yield null, which happens when no system proxy applies. A retry call builds a fresh
            // set.
            var candidates = new Dictionary<ProxyClientKind, HttpClient?>
            {
                [ProxyClientKind.Direct] = CreateByDirectConnection(timeoutMilliseconds, logger),
                [ProxyClientKind.DefaultProxy] = CreateUsingDefaultProxy(timeoutMilliseconds, logger),
                [ProxyClientKind.HttpProxy] = CreateUsingHttpProxy(timeoutMilliseconds, logger),
                [ProxyClientKind.WinHttpDefaultCredentialHttpProxy] = CreateUsingWinHttpHandlerDefaultCredentialHttpProxy(timeoutMilliseconds),
                [ProxyClientKind.WinHttpDefaultCredentialInetProxy] = CreateUsingWinHttpHandlerDefaultCredentialInetProxy(timeoutMilliseconds),
            };

            // This returns false instead of throwing, so one candidate's failure never stops the
            // loop from trying the next.
            async Task<bool> ProbeClientAsync(HttpClient? client, string name)
            {
                if (client == null)
                {
                    logger.Trace(name + " is not available.");

                    return false;
                }

                logger.Trace("Check " + name + " Version Access");

                try
                {
                    // The linked source ends the probe when either the caller cancels or the probe
                    // limit passes. Both tokens are handed on so CheckClientVersionAccess can tell
                    // the two apart.
                    using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    probeCts.CancelAfter(TimeSpan.FromMilliseconds(probeTimeoutMilliseconds));

                    var result = await CheckClientVersionAccess(client, logger, probeCts.Token, token);

                    if (result)
                    {
                        logger.Trace(name + " can access version url.");
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Failed to probe " + name + ".");

                    return false;
                }
            }

            foreach (var descriptor in s_probeOrder)
            {
                var candidate = candidates[descriptor.Kind];

                if (await ProbeClientAsync(candidate, descriptor.ProbeName))
                {
                    logger.Info("Selected client: " + descriptor.SelectedName);

                    return candidate;
                }
            }

            // Null here tells Create that no candidate passed, which triggers the retry or the
            // direct fallback.
            return null;
        }

        /// <summary>
        /// The handler's proxy settings are left at their defaults, so only the handler's default
        /// proxy handling applies here.
        /// </summary>
        private static HttpClient CreateByDirectConnection(uint timeoutMilliseconds, NLog.ILogger logger)
        {
            var handler = new HttpClientHandler
            {
                UseDefaultCredentials = true,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            };

            var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds) };

            return client;
        }

        /// <summary>
        /// The proxy lookup here is only logged. The client is created whether or not a proxy is
        /// found for VersionUrl.
        /// </summary>
        private static HttpClient CreateUsingDefaultProxy(uint timeoutMilliseconds, NLog.ILogger logger)
        {
            var handler = new HttpClientHandler
            {
                UseDefaultCredentials = true,
                DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                Proxy = HttpClient.DefaultProxy,
                UseProxy = true,
            };

            if (handler.Proxy != null)
            {
                var uri = new Uri(VersionUrl);

                var proxyUri = handler.Proxy.GetProxy(uri);

                if (proxyUri == null || proxyUri == uri)
                {
                    logger.Info("Failed to get proxy information from default proxy.");
                }
                else
                {
                    logger.Info($"Proxy in use: {proxyUri.Host} : {proxyUri.Port}");
                }
            }
            else
            {
                logger.Info("handler.Proxy is null");
            }

            var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds) };

            return client;
        }

        /// <summary>
        /// This resolves the system proxy for a plain-http URL and pins it as an explicit WebProxy.
        /// It returns null when no such proxy exists, which ProbeClientAsync reports as "not
        /// available".
        /// </summary>
        private static HttpClient? CreateUsingHttpProxy(uint timeoutMilliseconds, NLog.ILogger logger)
        {
            if (HttpClient.DefaultProxy != null)
            {
                // This only logs the HTTPS proxy, and it is called after the null check, which it
                // depends on.
                LogProxyInfoForHttps(logger);

                var uri = new Uri("http://example.com");

                var httpProxyUri = HttpClient.DefaultProxy.GetProxy(uri);

                if (httpProxyUri is null || httpProxyUri == uri)
                {
                    logger.Info($"No proxy is in use for {uri}.");
                }
                else
                {
                    logger.Info($"HTTP Proxy in use: \"{httpProxyUri.Host}:{httpProxyUri.Port}\"");

                    var handler = new HttpClientHandler
                    {
                        UseDefaultCredentials = true,
                        DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                        Proxy = new WebProxy(httpProxyUri.Host, httpProxyUri.Port),
                        UseProxy = true,
                    };

                    var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds) };

                    return client;
                }
            }
            else
            {
                logger.Info("HttpClient.DefaultProxy is null");
            }

            return null;
        }

        /// <summary>
        /// UseWinHttpProxy reads the machine-wide WinHTTP proxy setting. ServerCredentials supplies
        /// the current user's credentials for server authentication.
        /// </summary>
        private static HttpClient CreateUsingWinHttpHandlerDefaultCredentialHttpProxy(uint timeoutMilliseconds)
        {
            var winHttpClientDefaultCredentialHttpProxy = new WinHttpHandler
            {
                WindowsProxyUsePolicy = WindowsProxyUsePolicy.UseWinHttpProxy,
                ServerCredentials = CredentialCache.DefaultCredentials,
            };

            var client = new HttpClient(winHttpClientDefaultCredentialHttpProxy) { Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds) };

            return client;
        }

        /// <summary>
        /// UseWinInetProxy reads the per-user WinINet (Internet Options) proxy setting instead of
        /// the WinHTTP one.
        /// </summary>
        private static HttpClient CreateUsingWinHttpHandlerDefaultCredentialInetProxy(uint timeoutMilliseconds)
        {
            var winHttpClientDefaultCredentialInetProxy = new WinHttpHandler
            {
                WindowsProxyUsePolicy = WindowsProxyUsePolicy.UseWinInetProxy,
                ServerCredentials = CredentialCache.DefaultCredentials,
            };

            var client = new HttpClient(winHttpClientDefaultCredentialInetProxy) { Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds) };

            return client;
        }

        private static void LogProxyInfoForHttps(NLog.ILogger logger)
        {
            var uri = new Uri("https://example.com");

            var httpsProxyUri = HttpClient.DefaultProxy.GetProxy(uri);

            if (httpsProxyUri is null || httpsProxyUri == uri)
            {
                logger.Info($"No proxy is in use for {uri}.");
            }
            else
            {
                logger.Info($"HTTPS Proxy in use: \"{httpsProxyUri.Host}:{httpsProxyUri.Port}\"");
            }
        }

        private static async Task<bool> CheckClientVersionAccess(HttpClient client, NLog.ILogger logger, CancellationToken probeToken, CancellationToken callerToken)
        {
            try
            {
                var response = await client.GetAsync(VersionUrl, probeToken);

                // The status code is only logged. Success is decided by whether the body parses as
                // JSON, so any response with a JSON body counts as reachable.
                logger.Trace($"StatusCode: {response.StatusCode}");

                var content = await response.Content.ReadAsStringAsync(probeToken);

                logger.Trace(content);

                // JsonDocument.Parse throws on non-JSON content such as a proxy login page, which
                // the general catch turns into false. The using statement disposes the parsed
                // document.
                using var _ = JsonDocument.Parse(content);

                return true;
            }
            catch (Exception ex) when (Util.TryExtractTimeoutException(ex, out var timeoutEx))
            {
                logger.Warn(timeoutEx, "A timeout occurred.");
                return false;
            }
            catch (OperationCanceledException) when (callerToken.IsCancellationRequested)
            {
                logger.Info("Operation was canceled while checking client version access.");
                return false;
            }
            catch (OperationCanceledException)
            {
                logger.Warn("A timeout occurred.");
                return false;
            }
            catch (Exception ex)
            {
                logger.Warn(ex);

                return false;
            }
        }

        /// <summary>
        /// ProbeName appears in the trace logs for each attempt, and SelectedName is logged once a
        /// candidate is chosen.
        /// </summary>
        private sealed record ProxyClientDescriptor(ProxyClientKind Kind, string ProbeName, string SelectedName);
    }
}
