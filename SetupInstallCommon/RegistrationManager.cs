/*
 * Validates a product key against a registration web API and caches the returned registration
 * record on a process-wide instance. The record can be written to an XML file, or loaded from one.
 * CheckProductKey rejects keys that are not GUIDs, then makes up to three attempts through
 * CheckProductKeyInner. The inner method answers from the cached record when one is present;
 * otherwise it posts a JSON body through the replaceable IAuthApi and parses the JSON reply. The
 * cached RegistrationData and its parsed expiry in _expiredAt are shared state that IsExpired,
 * SetRegistrationData, LoadLocalProductKey and the checks all touch. CheckEmailRequiredChannel
 * separately asks the API whether a distribution channel needs an email address.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using NLog;

#pragma warning disable CS1591

namespace SetupInstallCommon
{
    /// <summary>
    /// RegistrationManager
    /// </summary>
    public class RegistrationManager
    {
        /// <summary>
        /// Offline Exception
        /// </summary>
        public class RegistrationOfflineException : Exception
        {
            /// <summary>
            /// The base Exception is constructed without a message or inner exception, so the
            /// wrapped failure and the local time of wrapping are kept here and reported only
            /// through ToString.
            /// </summary>
            private readonly Exception _offlineException;
            private readonly DateTime _time;
            public RegistrationOfflineException(Exception offlineException)
            {
                _offlineException = offlineException;
                _time = DateTime.Now;
            }

            public override string ToString()
            {
                var sb = new StringBuilder();
                // First line: local time, full type name and message of the wrapped exception;
                // second line: its stack trace, which prints as an empty line if that exception
                // was never thrown.
                sb.AppendLine(_time + " " + _offlineException.GetType().FullName + " " + _offlineException.Message);
                sb.AppendLine(_offlineException.StackTrace);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Registration Data
        /// </summary>
        [DataContract]
        public class RegistrationData
        {
            private string _key;

            /// <summary>
            /// DrasaTor setup key
            /// </summary>
            [DataMember]
            public string key
            {
                get => _key;
                // Every assignment, including the one made when a reply containing key is
                // deserialized, passes the new value on to the logging context.
                set
                {
                    _key = value;
                    Logging.SetupContextForHashedProductKeyTowardsNonEmptyValue(_key);
                }
            }

            /// <summary>
            /// LicenseExpireDate
            /// </summary>
            [DataMember]
            public string expired_at;

            /// <summary>
            /// Organization Name
            /// </summary>
            [DataMember]
            public string organization;

            /// <summary>
            /// Registration Type
            /// </summary>
            [DataMember]
            public string type;

            /// <summary>
            /// personal key
            /// </summary>
            [DataMember]
            public string personal_key;

            /// <summary>
            /// email address
            /// </summary>
            [DataMember]
            public string email_address;

            /// <summary>
            /// terms of service id
            /// </summary>
            [DataMember]
            public string terms_of_service_id;

            /// <summary>
            /// Set to the local time of the last successful online check in CheckProductKeyInner,
            /// stored as text in DateTime.ToString's current-culture format like expired_at.
            /// </summary>
            [DataMember]
            public string last_network_authorized_at;
        }

        /// <summary>
        /// Registration Data to send
        /// </summary>
        public class SendData
        {
            /// <summary>
            /// DrasaTor setup key
            /// </summary>
            public string key { get; set; }

            /// <summary>
            /// User domain
            /// </summary>
            public string domain { get; set; }

            /// <summary>
            /// personal key
            /// </summary>
            public string personal_key { get; set; }

            /// <summary>
            /// email address
            /// </summary>
            public string email_address { get; set; }

            /// <summary>
            /// OS username
            /// </summary>
            public string user_name { get; set; }

            /// <summary>
            /// OS machine name
            /// </summary>
            public string machine_name { get; set; }

            /// <summary>
            /// user distribution channel
            /// </summary>
            public string channel { get; set; }
        }

        /// <summary>
        /// Response of the email requirement API
        /// </summary>
        [DataContract]
        public class IsMailRequiredApiResponse
        {
            /// <summary>
            /// The only member read from the reply; a reply without this field leaves it at its
            /// default, false.
            /// </summary>
            [DataMember]
            public bool result;
        }

        /// <summary>
        /// Total number of attempts CheckProductKey makes, counting the first one.
        /// </summary>
        private static readonly int s_retryCountOfNetworkConnection = 3;
        private static NLog.Logger s_logger_cache;
        /// <summary>
        /// Resolved on first use and cached in s_logger_cache afterwards.
        /// </summary>
        private static NLog.Logger s_logger => s_logger_cache ?? (s_logger_cache = NLog.LogManager.GetLogger("InstallerDefaultLogger"));

        // Registration data
        private RegistrationData _data;

        // Registration data will expire this datetime
        private DateTime _expiredAt;

        /// <summary>
        /// Public and assignable, so replacing it changes how FetchRegistrationData sends every
        /// product-key check.
        /// </summary>
        public IAuthApi AuthApiInstance = new AuthApi();

        /// <summary>
        /// Product-key checks POST to this base URL itself, while the email check appends a path
        /// and query.
        /// </summary>
        private static readonly string REGISTRATION_API_URL = "https://auth.registration.example/v1";
        private readonly string _isEmailRequiredUrl = REGISTRATION_API_URL + "/is_email_required";

        /// <summary>
        /// Implementations receive the finished JSON body and return the raw response; status
        /// handling stays in FetchRegistrationData.
        /// </summary>
        public interface IAuthApi
        {
            Task<HttpResponseMessage> Auth(StringContent context, CancellationToken cancellationToken);
        }

        public class AuthApi : IAuthApi
        {
            public async Task<HttpResponseMessage> Auth(StringContent context,
                CancellationToken externalCancelableToken)
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this assignment on each
                // call also affects other connections in the process that rely on it.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                       | SecurityProtocolType.Tls11
                                                       | SecurityProtocolType.Tls12;

                try
                {
                    var client = await BuildHttpClient(externalCancelableToken);
                    var response = await client.PostAsync(REGISTRATION_API_URL, context, externalCancelableToken);
                    return response;
                }
                catch (Exception ex) when (Util.TryExtractTimeoutException(ex, out var wrappedTimeoutException))
                {
                    // Rethrowing the exception extracted by Util.TryExtractTimeoutException
                    // instead of its wrapper lets callers match the timeout directly; all other
                    // exceptions pass through unchanged.
                    throw wrappedTimeoutException;
                }
            }
        }

        public static async Task<HttpClient> BuildHttpClient(CancellationToken cancellationToken = default)
        {
            // A new client is requested from HttpClientFactory.Create on every call, with the
            // installer logger and the caller's token.
            var client = await HttpClientFactory.Create(30000, s_logger, cancellationToken);
            return client;
        }

        // singleton principle
        private RegistrationManager()
        {
        }

        /// <summary>
        /// The setter is private, so only ClearStatus swaps the instance.
        /// </summary>
        public static RegistrationManager Instance { get; private set; } = new RegistrationManager();

        /// <summary>
        /// Installs a record obtained elsewhere as the cache and parses its expiry; a null, empty
        /// or unparsable expired_at falls back to the far-future date, which is written back into
        /// the record so a later file write carries it.
        /// </summary>
        public void SetRegistrationData(RegistrationData data)
        {
            _data = data;

            try
            {
                // DateTime.Parse uses the current culture; the fallback text below is produced by
                // ToString in that same culture, so it parses again later.
                _expiredAt = DateTime.Parse(data.expired_at);
            }
            catch (Exception)
            {
                // Set a far future date. This is to handle cases where ExpireDate is empty.
                _expiredAt = new DateTime(2050, 12, 31);
                data.expired_at = _expiredAt.ToString();
            }
        }

        public static void ClearStatus()
        {
            // Discards the cached record and expiry; code still holding an earlier Instance
            // reference keeps the old state.
            Instance = new RegistrationManager();
        }

        /// <summary>
        /// The procedure which check Registration Information
        /// </summary>
        /// <param name="channel">distribution channel</param>
        public async Task<bool> CheckEmailRequiredChannel(string channel)
        {
            // An installer for internal Distribution does not use same API because it has no license key.
            if (FixedConfig.IsLocalInstaller())
            {
                return false;
            }

            var logger = NLog.LogManager.GetLogger("InstallerDefaultLogger");
            logger.Info("Start Email check API");
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                       | SecurityProtocolType.Tls11
                                                       | SecurityProtocolType.Tls12;

                // The channel name is concatenated into the query string exactly as passed.
                var url = _isEmailRequiredUrl + "?name=" + channel;

                var client = await BuildHttpClient();

                var response = await client.GetAsync(url);

                // The body is read before the status check so both the success parse and the
                // failure message can use it.
                var resultJson = await response.Content.ReadAsStringAsync();

                // Check status code
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Return bool value
                    var isMailRequiredApiResponse = new IsMailRequiredApiResponse();
                    try
                    {
                        using var msDeserialize = new MemoryStream(Encoding.UTF8.GetBytes(resultJson));
                        // A body that is not JSON of the expected shape makes the serializer
                        // throw; the error is logged with the raw body and rethrown into the
                        // handlers below.
                        isMailRequiredApiResponse = new DataContractJsonSerializer(typeof(IsMailRequiredApiResponse)).ReadObject(msDeserialize) as IsMailRequiredApiResponse;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Email API check returned invalid response: " + resultJson);
                        throw;
                    }

                    // false here means the server answered and the channel needs no email address,
                    // which is distinct from the exceptions thrown when the call fails.
                    return isMailRequiredApiResponse.result;
                }
                else
                {
                    // A non-OK status becomes a plain Exception, which the HttpRequestException
                    // and WebException handlers do not catch, so it is not turned into a
                    // RegistrationOfflineException.
                    throw new Exception($"CheckEmailRequired WEB API Failed. HTTP status code: {(int)response.StatusCode}\n{resultJson}");
                }
            }
            catch (AggregateException ex)
                when (Util.TryExtractTimeoutException(ex, out var wrappedTimeoutException))
            {
                // If we flatten this into Exception.InnerException, we will lose the stack trace in TimeoutException.
                throw wrappedTimeoutException;
            }
            catch (AggregateException ex)
            {
                // Only the first inner exception is inspected, and it is logged only when it has
                // its own inner exception; the whole AggregateException is still what gets wrapped
                // as offline.
                Exception exInner = null;
                if (ex.InnerExceptions != null
                    && ex.InnerExceptions.Any())
                {
                    exInner = ex.InnerExceptions.First();
                    if (exInner.InnerException != null)
                    {
                        exInner = exInner.InnerException;
                        logger.Warn(exInner);
                    }
                }

                throw new RegistrationOfflineException(ex);
            }
            catch (HttpRequestException ex)
            {
                // Transport failures from HttpClient or the older web stack reach callers as
                // RegistrationOfflineException, carrying the original for ToString.
                logger.Warn(ex);
                throw new RegistrationOfflineException(ex);
            }
            catch (WebException ex)
            {
                logger.Warn(ex);
                throw new RegistrationOfflineException(ex);
            }
            catch (Exception ex)
             when (Util.TryExtractTimeoutException(ex, out var wrappedTimeoutException))
            {
                throw wrappedTimeoutException;
            }
            catch (Exception ex)
            {
                // Anything else, such as a non-OK status or a parse failure, is logged and
                // rethrown unchanged.
                logger.Warn(ex);
                throw;
            }
        }

        /// <summary>
        /// Compares local time: with _expiredAt at midnight on day D, a check at 23:59 on D still
        /// passes, and from midnight of D+1 onward it reports expired.
        /// </summary>
        private bool IsExpired()
        {
            // Calculate the expiration date with one day as grace period.
            return DateTime.Now >= _expiredAt.AddDays(1);
        }

        /// <summary>
        /// Maps the reply by status: 200 with a parsable body gives the record, 401 gives null,
        /// which callers treat as not registered, and any other status throws with the code and
        /// body; personal_key is sent as null.
        /// </summary>
        private async Task<RegistrationData> FetchRegistrationData(string productKey, string emailAddress, string channel, CancellationToken cancellationToken = default)
        {
            var sendData = CreateSendDataJson(productKey, emailAddress, null, channel);
            var context = new StringContent(sendData, Encoding.UTF8, "application/json");

            var response = await AuthApiInstance.Auth(context, cancellationToken);

            // Reading the body also observes the cancellation token.
            var resultJson = await response.Content.ReadAsStringAsync(cancellationToken);

            // Check status code
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Return RegistrationData
                try
                {
                    using var msDeserialize = new MemoryStream(Encoding.UTF8.GetBytes(resultJson));
                    // Fields missing from the reply stay null; expired_at and email_address are
                    // patched afterwards by CheckProductKeyInner.
                    return new DataContractJsonSerializer(typeof(RegistrationData)).ReadObject(msDeserialize) as RegistrationData;
                }
                catch (Exception ex)
                {
                    s_logger.Error(ex, "Product key API returned invalid response: " + resultJson);
                    throw;
                }
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Return null because this product key is not a valid one.
                return null;
            }
            else
            {
                throw new Exception($"CheckProductKey WEB API Failed. HTTP status code: {(int)response.StatusCode}\n{resultJson}");
            }
        }

        /// <summary>
        /// Expected outcomes come back as codes rather than exceptions. A non-GUID key is rejected
        /// before any network use, and only exceptions lead to another attempt, each preceded by a
        /// 5-second pause. If all three attempts fail, the pause also runs after the last one, so
        /// the caller waits about 15 seconds plus request time before NetworkError.
        /// </summary>
        public async Task<ProductKeyErrorCode> CheckProductKey(string productKey, string emailAddress, string channel, bool ignoreCache = false, CancellationToken externalCancelableToken = default)
        {
            if (!IsValidUUID(productKey))
            {
                s_logger.Warn("Invalid product key format: " + productKey);
                return ProductKeyErrorCode.InvalidFormat;
            }

            for (var i = 0; i < s_retryCountOfNetworkConnection; i++)
            {
                try
                {
                    return await CheckProductKeyInner(productKey, emailAddress, channel, ignoreCache, externalCancelableToken);
                }
                catch (OperationCanceledException ex) when (externalCancelableToken.IsCancellationRequested)
                {
                    s_logger.Info(ex, "Product key check was canceled by external cancellation token.");
                    return ProductKeyErrorCode.CancelByExternal;
                }
                catch (Exception ex)
                    when (Util.TryExtractTimeoutException(ex, out var timeoutException))
                {
                    s_logger.Warn(timeoutException, "A timeout occurred. Try again...");
                    // If cancellation arrives during this pause, Task.Delay throws
                    // OperationCanceledException from inside a catch block, so it escapes the
                    // method instead of being turned into CancelByExternal.
                    await Task.Delay(5000, externalCancelableToken);
                }
                catch (Exception ex)
                {
                    s_logger.Warn(ex, "Failed to check product key. Try again...");
                    await Task.Delay(5000, externalCancelableToken);
                }
            }
            string errMsg = $"Failed to check product key after {s_retryCountOfNetworkConnection} attempts.";
            s_logger.Error(errMsg);
            return ProductKeyErrorCode.NetworkError;
        }

        /// <summary>
        /// Any string Guid.TryParse accepts passes, including braced, parenthesised and
        /// unhyphenated forms.
        /// </summary>
        private bool IsValidUUID(string input)
        {
            if (string.IsNullOrEmpty(input)) return false;
            return Guid.TryParse(input, out _);
        }

        /// <summary>
        /// The procedure which check Registration Information
        /// </summary>
        /// <param name="ignoreCache"></param>
        /// <exception cref="TimeoutException"></exception>
        /// <exception cref="RegistrationOfflineException"></exception>
        public async Task<ProductKeyErrorCode> CheckProductKeyInner(string productKey, string emailAddress, string channel, bool ignoreCache, CancellationToken externalCancelableToken = default)
        {
            // An installer for internal Distribution does not use same API because it has no license key.
            if (FixedConfig.IsLocalInstaller())
            {
                return ProductKeyErrorCode.Success;
            }

            // A cached record is trusted without a network call unless ignoreCache is set; only
            // its expiry is rechecked, and productKey is not compared with the cached key.
            if (_data != null && !ignoreCache)
            {
                // If cached registration data exists, no need to check it again.

                if (IsExpired())
                {
                    s_logger.Warn($"Product key has expired on {_expiredAt}.");
                    return ProductKeyErrorCode.Expired;
                }
                else
                {
                    return ProductKeyErrorCode.Success;
                }
            }

            // Clearing first means a failed, unregistered or expired check leaves no record
            // behind, so a later call without ignoreCache goes to the network again.
            _data = null;

            s_logger.Info("Start Check Product key API");
            try
            {
                var registrationData = await FetchRegistrationData(productKey, emailAddress, channel, externalCancelableToken);

                if (registrationData != null)
                {
                    try
                    {
                        // _expiredAt is updated here even when the record is then rejected as
                        // expired.
                        _expiredAt = DateTime.Parse(registrationData.expired_at);
                    }
                    catch (Exception)
                    {
                        // Set a far future date. This is to handle cases where ExpireDate is empty.
                        _expiredAt = new DateTime(2050, 12, 31);
                        registrationData.expired_at = _expiredAt.ToString();
                    }

                    if(registrationData.email_address == null)
                    {
                        // Older registration data does not match product key to personal key 
                        registrationData.email_address = emailAddress;
                    }

                    if (IsExpired())
                    {
                        s_logger.Warn($"Product key has expired on {_expiredAt}.");
                        return ProductKeyErrorCode.Expired;
                    }
                    else
                    {
                        // Registration API got OK response and got Registration Data not null, set RegistrationData
                        registrationData.last_network_authorized_at = DateTime.Now.ToString();
                        // The timestamp is set before caching, so WriteRegistrationDataToFile
                        // records when the network check last passed.
                        _data = registrationData;
                        return ProductKeyErrorCode.Success;
                    }
                }
                else
                {
                    s_logger.Warn("The product key is not registered.");
                    return ProductKeyErrorCode.NotRegistered;
                }
            }
            catch (AggregateException ex)
                when (Util.TryExtractTimeoutException(ex, out var wrappedTimeoutException))
            {
                // If we flatten this into Exception.InnerException, we will lose the stack trace in TimeoutException.
                throw wrappedTimeoutException;
            }
            catch (AggregateException)
                when (externalCancelableToken.IsCancellationRequested)
            {
                // Reached only after the timeout filter above declined the exception, and only
                // when the caller's token is cancelled.
                s_logger.Info("Operation was canceled while checking product key.");
                return ProductKeyErrorCode.CancelByExternal;
            }
            catch (AggregateException ex)
            {
                Exception exInner = null;
                if (ex.InnerExceptions != null
                    && ex.InnerExceptions.Any())
                {
                    exInner = ex.InnerExceptions.First();
                    if (exInner.InnerException != null)
                    {
                        exInner = exInner.InnerException;
                        s_logger.Warn(exInner);
                    }
                }

                // Unlike CheckEmailRequiredChannel, a general AggregateException returns
                // NetworkError here instead of throwing, so CheckProductKey does not retry it.
                s_logger.Warn("Network error: Unable to connect to the license server.");
                return ProductKeyErrorCode.NetworkError;
            }
            catch (HttpRequestException ex)
            {
                // These are thrown as RegistrationOfflineException, which CheckProductKey's
                // general catch receives and retries.
                s_logger.Warn(ex);
                throw new RegistrationOfflineException(ex);
            }
            catch (WebException ex)
            {
                s_logger.Warn(ex);
                throw new RegistrationOfflineException(ex);
            }
            catch (Exception ex)
                when (Util.TryExtractTimeoutException(ex, out var wrappedTimeoutException))
            {
                throw wrappedTimeoutException;
            }
            catch (OperationCanceledException)
                when (externalCancelableToken.IsCancellationRequested)
            {
                // Placed after the timeout filter, so anything Util.TryExtractTimeoutException
                // recognises is rethrown first; only caller-requested cancellation maps to
                // CancelByExternal.
                s_logger.Info("Operation was canceled while checking product key.");
                return ProductKeyErrorCode.CancelByExternal;
            }
            catch (Exception ex)
            {
                // Non-OK statuses and unparsable replies from FetchRegistrationData end here and
                // are rethrown for CheckProductKey's retry loop.
                s_logger.Warn(ex);
                throw;
            }
        }

        /// <summary>
        /// XmlSerializer writes the public fields and the key property and ignores the DataContract
        /// attributes; the file is overwritten as UTF-8.
        /// </summary>
        public void WriteRegistrationDataToFile(string registrationFilePath)
        {
            using var writer = new StringWriter();
            var serializer = new XmlSerializer(typeof(RegistrationData));
            serializer.Serialize(writer, _data);
            var registrationFileContent = writer.ToString();
            File.WriteAllText(registrationFilePath, registrationFileContent, Encoding.UTF8);
        }

        /// <summary>
        /// Newtonsoft uses the property names as declared, so the snake_case names are the wire
        /// names, and null members such as personal_key are written as JSON null.
        /// </summary>
        private string CreateSendDataJson(string productKey, string emailAddress, string personalKey, string channel)
        {
            var sendBody = new SendData()
            {
                key = productKey,
                domain = Environment.UserDomainName,
                personal_key = personalKey,
                email_address = emailAddress,
                user_name = Environment.UserName,
                machine_name = Environment.MachineName,
                channel = channel,
            };

            var sendDataJson = Newtonsoft.Json.JsonConvert.SerializeObject(sendBody, Newtonsoft.Json.Formatting.None);

            return sendDataJson;
        }

        /// <summary>
        /// A null result from Util leaves any current cache in place, and _expiredAt is not changed
        /// by this method.
        /// </summary>
        public void LoadLocalProductKey(string registrationFilePath)
        {
            var storedRegistrationData = Util.LoadRegistrationFromProductKeyFile(registrationFilePath);
            if (storedRegistrationData != null)
            {
                _data = storedRegistrationData;
            }
        }

        /// <summary>
        /// Null when no record is cached, for example before a successful check or after
        /// ClearStatus.
        /// </summary>
        public string GetProductKey()
        {
            return _data?.key;
        }
    }
}
