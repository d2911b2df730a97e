/*
 * Sends one HTTP GET or POST per attempt through HttpWebRequest and packs the outcome into a
 * WebClientResult, retrying after network errors by calling itself with one fewer attempt and the
 * same result object. Each GetUrl call first copies a WebClientParameters object into the
 * instance's settings. GenerateHttpWebRequest then builds the request from those settings and
 * writes any POST body at once. When a fixed local address or a load-balancer list is set,
 * BindIPEndPointCallback picks the local endpoint for each new connection and stores the chosen
 * address in LocalIpAddress for the result detail. Settings and LocalIpAddress are per-instance
 * state that every call overwrites, so concurrent calls on one instance share them.
 */
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace syntax.Net.Web
{
    /// <summary>
    /// Settings live in public properties that ApplyParameters overwrites on construction and on
    /// every GetUrl call with non-null parameters; the request builder and the bind callback read
    /// only these properties.
    /// </summary>
    public class WebHttpClient
    {
        public string RequestUserAgent { get; set; }
        /// <summary>
        /// Local addresses to spread outgoing connections over; the bind callback uses this list
        /// whenever it is non-null and IpAdress is unset.
        /// </summary>
        public ConcurrentBag<IPAddress> LoadBalancerIPs { get; set; }
        /// <summary>
        /// Extra headers copied onto each request with Headers.Set, which replaces any value of the
        /// same name.
        /// </summary>
        public ConcurrentDictionary<string, string> RequestHeaders { get; set; }
        /// <summary>
        /// When null, POST bodies are encoded as UTF-8 and responses are decoded with the charset
        /// the server declared, or as UTF-8 when it declared none.
        /// </summary>
        public Encoding Encoding { get; set; }
        public string FetchMethod { get; set; }
        /// <summary>
        /// Together with a non-empty LoadBalancerIPs, this installs the local-address bind
        /// callback.
        /// </summary>
        public bool BalanceTraffic { get; set; }
        public bool RequestKeepAlive { get; set; }
        public bool PreAuthenticate { get; set; }
        public bool UnsafeAuthenticatedConnectionSharing { get; set; }
        public bool RequestAllowAutoRedirect { get; set; }
        public bool RequestSendChunked { get; set; }
        public int RequestMaximumAutomaticRedirections { get; set; }
        public int ServicePointConnectionLeaseTimeout { get; set; }
        public bool ServicePointExpect100Continue { get; set; }
        public int ServicePointMaxIdleTime { get; set; }
        public int ServicePointConnectionLimit { get; set; }
        public bool ServicePointUseNagleAlgorithm { get; set; }
        /// <summary>
        /// Milliseconds, as HttpWebRequest.Timeout takes them; a WebException with Timeout status
        /// reports this value in its message.
        /// </summary>
        public int RequestTimeout { get; set; }
        public int RequestReadWriteTimeout { get; set; }
        /// <summary>
        /// Total number of attempts; ApplyParameters raises anything below 1 to 1, and GetUrl
        /// compares it with retriesLeft to number attempts in log messages.
        /// </summary>
        public int FetchRetries { get; set; }
        /// <summary>
        /// Verbosity threshold: above 0 logs errors and puts error text in Content, above 1 adds
        /// response dumps and bind details, above 3 adds connection-state traces.
        /// </summary>
        public int DebugLevel { get; set; }
        /// <summary>
        /// Enables the per-attempt error log and the cumulative totals in the result detail.
        /// </summary>
        public bool CollectStats { get; set; }
        public string RequestContentType { get; set; }
        /// <summary>
        /// Empty means the credential goes to the request as given; Basic or Digest puts it in a
        /// CredentialCache for that scheme, and any other value leaves the cache empty.
        /// </summary>
        public string AuthenticationMethod { get; set; }
        /// <summary>
        /// Fixed local address; when set it wins over LoadBalancerIPs and installs the bind
        /// callback even without BalanceTraffic.
        /// </summary>
        public IPAddress IpAdress { get; set; }

        /// <summary>
        /// Address picked by the most recent bind, copied into request and error records; it keeps
        /// its last value until another bind and stays empty if none has happened.
        /// </summary>
        private string LocalIpAddress = string.Empty;

        /// <summary>
        /// With null parameters nothing is applied, so the properties keep their type defaults,
        /// including a FetchRetries of 0.
        /// </summary>
        public WebHttpClient(WebClientParameters p)
        {
            ApplyParameters(p);
        }

        /// <summary>
        /// An attempt to fetch a page via HTTP using plain HttpWebRequest.
        /// </summary>
        public WebClientResult GetUrl(string url, NetworkCredential credential, string postData, int retriesLeft, WebClientParameters p, string operationIdentifier, WebClientResult result)
        {
            // A null result starts a new record; retries pass the same object back in, so the
            // error log and counters build up across attempts.
            if (result == null)
            {
                result = new WebClientResult();
            }
            // Set before the retriesLeft check, so even a call with no attempts left returns a
            // result tagged with the operation.
            result.Detail.OperationID = operationIdentifier;

            // Re-applied on every recursive retry as well; null parameters keep the settings
            // already on the instance.
            ApplyParameters(p);

            // Zero or negative retriesLeft skips the request and returns the result with only the
            // operation ID set. Callers pass FetchRetries here so that attempt numbers in the logs
            // line up.
            if (retriesLeft > 0)
            {
                // id and unixTimestamp only tag log lines.
                string id = url.GetHashCode().ToString();
                long unixTimestamp = (long)Math.Round(DateTime.Now.Subtract(DateTime.UnixEpoch).TotalSeconds);

                HttpWebRequest request = null;
                // Millisecond tick baseline for this attempt's duration.
                int tickCount = Environment.TickCount;
                try
                {
                    // For POST this already connects and writes the body, so connection and send
                    // failures land in the catch blocks below.
                    request = GenerateHttpWebRequest(url, credential, postData);
                    if (request == null)
                    {
                        Log.Debug("{0}:\nWebRequest is null", operationIdentifier);
                    }
                    else {
                        if (DebugLevel > 3 || Log.IsEnabled(LogEventLevel.Verbose))
                        {
                            Log.Information("{0}:\n{1}/{2}: INFO {3}: ConL/CurCon = {4}/{5}/{6})", operationIdentifier, unixTimestamp, id, "", request.ServicePoint.ConnectionLimit, request.ServicePoint.CurrentConnections, request.ServicePoint.ReceiveBufferSize);
                        }
                        // Request fields are recorded before the response is fetched, so they are
                        // present even when GetResponse throws.
                        result.Detail.Request.RequestUri = request.RequestUri;
                        result.Detail.Request.ContentLength = request.ContentLength;
                        result.Detail.Request.ContentType = request.ContentType;
                        result.Detail.Request.Method = request.Method;
                        result.Detail.Request.Content = postData;
                        result.Detail.Request.LocalIpAddress = this.LocalIpAddress;

                        // Disposing the response frees its connection for reuse by the
                        // ServicePoint.
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            // A GET connects, and so binds, only in GetResponse.
                            result.Detail.Request.LocalIpAddress = this.LocalIpAddress;
                            result.Detail.Response.ContentEncoding = response.ContentEncoding;
                            result.Detail.Response.ContentLength = response.ContentLength;
                            result.Detail.Response.ContentType = response.ContentType;
                            result.Detail.Response.IsFromCache = response.IsFromCache;
                            result.Detail.Response.StatusCode = (int)response.StatusCode;
                            result.Detail.Response.Status = response.StatusCode;
                            // HttpWebRequest reports error statuses by throwing WebException, so
                            // this logs only non-success statuses that come back without throwing.
                            if (result.GetyResponseStatusCategory() != ResponseCategory.Success)
                            {
                                Log.Information("{0}:\nGetUrl FAILURE: Status = {1}/{2})", operationIdentifier, result.Detail.Response.StatusCode, response.StatusCode.ToString());
                            }

                            // A configured Encoding overrides the charset the server declared; with
                            // neither, the body is read as UTF-8.
                            using (var reader = new StreamReader(
                                response.GetResponseStream(),
                                Encoding ?? (string.IsNullOrEmpty(response.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(response.CharacterSet))))
                            {
                                result.Content = reader.ReadToEnd();
                            }
                            // -1 means the server sent no length; the fallback counts decoded
                            // characters, so a chunked body "hello" gets 5.
                            if (result.Detail.Response.ContentLength < 0)
                            {
                                result.Detail.Response.ContentLength = result.Content.Length;
                            }
                            result.Detail.Response.Content = result.Content;

                            // Difference of Environment.TickCount in milliseconds, covering the
                            // request build, the send and the body read.
                            result.Detail.Request.Duration = TimeSpan.FromMilliseconds(Environment.TickCount - tickCount);

                            // Totals are added only to an existing error log, which a failed
                            // attempt with CollectStats creates; a success on the first try leaves
                            // ErrorLog as it was.
                            if (CollectStats && result.Detail.ErrorLog != null)
                            {
                                result.Detail.ErrorLog.RequestContentLengthCumulated += request.ContentLength;
                                result.Detail.ErrorLog.ResponseContentLengthCumulated += result.Detail.Response.ContentLength;
                                result.Detail.ErrorLog.RequestDurationCumulated += result.Detail.Request.Duration;
                            }

                            if (DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug) || Log.IsEnabled(LogEventLevel.Verbose))
                            {
                                // FetchRetries above retriesLeft means this is not the first
                                // attempt; with FetchRetries 3 and retriesLeft 1 the message
                                // reports success on the 3rd request of 3.
                                if (FetchRetries > retriesLeft)
                                {
                                    Log.Information("{0}:\nSUCCESS on {1}. request of {2}", operationIdentifier, FetchRetries - retriesLeft + 1, FetchRetries);
                                }
                            }

                        }
                    }
                }
                catch (WebException webException)
                {
                    result.Detail.Request.Duration = TimeSpan.FromMilliseconds(Environment.TickCount - tickCount);
                    // These defaults stay when no error response is read below, and they then go
                    // into the error record as they are.
                    string message = string.Empty;
                    string responseStatusMessage = string.Empty;
                    string responseContent = string.Empty;
                    long responseLength = 0;
                    HttpStatusCode statusCode = HttpStatusCode.NoContent;

                    if (webException.Status == WebExceptionStatus.Timeout)
                    {
                        message = $"Timeout after: {RequestTimeout}";
                    }

                    if (DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug))
                    {
                        if (request != null)
                        {
                            Log.Error("{0}:\nPort {1}: EXCEPTION WE: {2} ({3}/{4}/{5})", operationIdentifier, request.ServicePoint.Address.Port, message == "" ? webException.Message : message, request.ServicePoint.ConnectionLimit, request.ServicePoint.CurrentConnections, request.ServicePoint.IdleSince);
                        }
                        else {
                            Log.Error("{0}:\nEXCEPTION WE", operationIdentifier);
                        }
                        // Only here is the error response read, so the status, description and
                        // body stored in the error record come from the server only when this
                        // logging level is active.
                        if (DebugLevel > 1 || Log.IsEnabled(LogEventLevel.Debug))
                        {
                            if (webException.Response != null)
                            {
                                // Disposing the error response releases its connection too.
                                using (HttpWebResponse response = (HttpWebResponse)webException.Response)
                                {
                                    statusCode = response.StatusCode;
                                    responseStatusMessage = response.StatusDescription;
                                    responseLength = response.ContentLength;

                                    using (var reader = new StreamReader(
                                        response.GetResponseStream(),
                                        Encoding ?? (string.IsNullOrEmpty(response.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(response.CharacterSet))))
                                    {
                                        responseContent = reader.ReadToEnd();
                                    }
                                    if (responseLength < 0)
                                    {
                                        responseLength = responseContent.Length;
                                    }
                                }
                            }

                            string headers = "REQUEST headers:\n";
                            if (request != null)
                            {
                                for (int i = 0; i < request.Headers.Count; i++)
                                {
                                    string headerName = request.Headers.Keys[i];
                                    // Authorization values are masked so credentials never reach
                                    // the log.
                                    string headerValue = string.Equals(headerName, "Authorization", StringComparison.OrdinalIgnoreCase) ? "***" : request.Headers[i];
                                    headers += $"\t{headerName}:\t{headerValue}\n";
                                }
                            }
                            else
                            {
                                headers += "---\n";
                            }

                            // Snapshot of the effective settings; the FetchRetries entry shows
                            // retriesLeft, the attempts remaining including this one.
                            string debuginfo = $"RequestTimeout: {RequestTimeout}\nRequestReadWriteTimeout: {RequestReadWriteTimeout}\nServicePointConnectionLimit: {ServicePointConnectionLimit}\nServicePointConnectionLeaseTimeout: {ServicePointConnectionLeaseTimeout}\nServicePointExpect100Continue: {ServicePointExpect100Continue}\nServicePointMaxIdleTime: {ServicePointMaxIdleTime}\nServicePointUseNagleAlgorithm: {ServicePointUseNagleAlgorithm}\nConnectionKeepAlive: {RequestKeepAlive}\nFetchRetries: {retriesLeft}\nAuthenticationMethod: {AuthenticationMethod}\nLoadBalance: {BalanceTraffic}\nLoadBalancerIPs: {(LoadBalancerIPs == null ? "" : string.Join(", ", LoadBalancerIPs))}\nUnsafeAuthenticatedConnectionSharing : {UnsafeAuthenticatedConnectionSharing}\nPreAuthenticate: {PreAuthenticate}\nAllowAutoRedirect: {RequestAllowAutoRedirect}\nMaximumAutomaticRedirections: {RequestMaximumAutomaticRedirections}\n";

                            Log.Error("{0}:\n\nURL: {1}", operationIdentifier, url + "\n" + headers + " " + debuginfo + " " + $"ERROR: { statusCode}\n{responseStatusMessage}\n{responseContent}" + "\n");
                        }
                    }
                    // An error response that was not read above still holds its connection.
                    webException.Response?.Dispose();

                    // Content gets readable error text only under debug logging; otherwise it is
                    // "-1", which marks a WebException, as "-2" marks any other exception below.
                    // The DebugLevel above 1 suffix shows the status and content already on the
                    // result, not the error response read above.
                    result.Content = DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug) ? $"NET ERROR: {(message == "" ? webException.Message : message)}{(DebugLevel > 1 ? $"\n\n++++++++++++++++++++++++++++++++++++\n\nResponse status: {result.Detail.Response.StatusCode}\n\nContent: {result.Content}" : "")}" : "-1";

                    if (CollectStats)
                    {
                        // The error log is created on the first failure, so later attempts append
                        // to the same list.
                        if (result.Detail.ErrorLog == null)
                        {
                            result.Detail.ErrorLog = new WebClientResultErrorLog()
                            {
                                Errors = new List<IWebClientResultError>()
                            };
                        }
                        result.Detail.ErrorLog.RequestContentLengthCumulated += request == null ? 0 : request.ContentLength;
                        result.Detail.ErrorLog.RequestDurationCumulated += result.Detail.Request.Duration;
                        // Try is 1-based: the first recorded error gets 1, the next 2.
                        result.Detail.ErrorLog.Errors.Add(new WebClientResultError()
                        {
                            Try = result.Detail.ErrorLog.Errors.Count() + 1,
                            Request = new WebClientResultRequest()
                            {
                                Duration = result.Detail.Request.Duration,
                                LocalIpAddress = this.LocalIpAddress,
                                End = DateTime.Now,
                            },
                            Response = new WebClientResultResponse()
                            {
                                StatusCode = (int)statusCode,
                                Message = responseStatusMessage,
                                Content = responseContent,
                                ContentLength = responseLength
                            },
                            Exception = new WebClientResultException()
                            {
                                Type = webException.GetType(),
                                Message = webException.Message,
                                StatusCode = (int)webException.Status
                            }
                        });
                    }

                    // With FetchRetries 3 the calls run with 3, 2 and 1; only the first two retry,
                    // so at most three requests are sent.
                    if (retriesLeft > 1)
                    {
                        if (DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug))
                        {
                            Log.Information("{0}::\nRETRY request ({1} of {2})", operationIdentifier, FetchRetries - retriesLeft + 1, FetchRetries);
                        }
                        retriesLeft--;
                        // ErrorLog is non-null here because the CollectStats branch above created
                        // it.
                        if (CollectStats) result.Detail.ErrorLog.Retries++;
                        // The recursive call's finally block runs before this call's own finally,
                        // which then overwrites End with a later time.
                        return GetUrl(url, credential, postData, retriesLeft, p, operationIdentifier, result);
                    }
                    else
                    {
                        // Last attempt: the result is returned with the error text in Content.
                        return result;
                    }
                }
                catch (System.Exception exception)
                {
                    result.Detail.Request.Duration = TimeSpan.FromMilliseconds(Environment.TickCount - tickCount);
                    // Any other exception is recorded with -1 status codes and ends the attempts
                    // without a retry.
                    if (CollectStats)
                    {
                        if (result.Detail.ErrorLog == null)
                        {
                            result.Detail.ErrorLog = new WebClientResultErrorLog()
                            {
                                Errors = new List<IWebClientResultError>()
                            };
                        }
                        result.Detail.ErrorLog.RequestContentLengthCumulated += request == null ? 0 : request.ContentLength;
                        result.Detail.ErrorLog.RequestDurationCumulated += result.Detail.Request.Duration;
                        result.Detail.ErrorLog.Errors.Add(new WebClientResultError()
                        {
                            Try = result.Detail.ErrorLog.Errors.Count() + 1,
                            Request = new WebClientResultRequest()
                            {
                                Duration = result.Detail.Request.Duration,
                                LocalIpAddress = this.LocalIpAddress,
                                End = DateTime.Now,
                            },
                            Response = new WebClientResultResponse()
                            {
                                StatusCode = -1,
                                Message = string.Empty,
                                Content = string.Empty,
                                ContentLength = 0
                            },
                            Exception = new WebClientResultException()
                            {
                                Type = exception.GetType(),
                                Message = exception.Message,
                                StatusCode = -1
                            }
                        });
                    }

                    if (DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug))
                    {
                        Log.Error("{0}:\n{1}/{2}: EXCEPTION E: {3}\nException Stack Trace: {4}\nURL: {5}\nStatus: {6}\nContent: {7}", operationIdentifier, unixTimestamp, id, exception.Message, exception.StackTrace, url, result.Detail.Response.StatusCode, result.Content);
                    }
                    // Without debug logging, Content becomes "-2".
                    result.Content = DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug) ? $"ERROR: {exception.Message}\n\n{exception.StackTrace}{(DebugLevel > 1 || Log.IsEnabled(LogEventLevel.Debug) || Log.IsEnabled(LogEventLevel.Verbose) ? $"\n\n++++++++++++++++++++++++++++++++++++\n\nResponse status: {result.Detail.Response.StatusCode}\n\nContent: {result.Content}" : "")}" : "-2";
                    return result;
                }
                finally
                {
                    // Runs on every exit, including the returns inside the catch blocks.
                    result.Detail.Request.End = DateTime.Now;
                    result.Detail.DurationTotal = result.Detail.Request.End - result.Detail.Request.Start;
                }

                // Reached only after a response was read or the request was null; the catch blocks
                // return earlier.
                if (DebugLevel > 3 || Log.IsEnabled(LogEventLevel.Verbose))
                {
                    Log.Information("{0}:\n{1}/{2}: Returning on ({3})", operationIdentifier, unixTimestamp, id, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Copies every setting from p, replacing earlier values, including null collections; a
        /// null p changes nothing, and LocalIpAddress is left as it is.
        /// </summary>
        private void ApplyParameters(WebClientParameters p)
        {
            if (p != null)
            {
                this.CollectStats = p.CollectStats;
                this.Encoding = p.Encoding;
                this.FetchMethod = p.FetchMethod;
                this.BalanceTraffic = p.BalanceTraffic;
                this.RequestTimeout = p.RequestTimeout;
                this.RequestReadWriteTimeout = p.RequestReadWriteTimeout;
                this.ServicePointConnectionLimit = p.ServicePointConnectionLimit;
                this.ServicePointConnectionLeaseTimeout = p.ServicePointConnectionLeaseTimeout;
                this.ServicePointExpect100Continue = p.ServicePointExpect100Continue;
                this.ServicePointMaxIdleTime = p.ServicePointMaxIdleTime;
                this.ServicePointUseNagleAlgorithm = p.ServicePointUseNagleAlgorithm;
                this.RequestKeepAlive = p.RequestKeepAlive;
                // Clamps to at least one attempt, so 0 or -2 becomes 1.
                this.FetchRetries = (p.FetchRetries < 1 ? 1 : p.FetchRetries);
                this.DebugLevel = p.DebugLevel;
                this.AuthenticationMethod = p.AuthenticationMethod;
                this.RequestContentType = p.RequestContentType;
                this.RequestUserAgent = p.RequestUserAgent;
                this.RequestHeaders = p.RequestHeaders;
                this.LoadBalancerIPs = p.LoadBalancerIPs;
                this.IpAdress = p.IpAdress;
                this.UnsafeAuthenticatedConnectionSharing = p.UnsafeAuthenticatedConnectionSharing;
                this.PreAuthenticate = p.PreAuthenticate;
                this.RequestAllowAutoRedirect = p.RequestAllowAutoRedirect;
                this.RequestSendChunked = p.RequestSendChunked;
                this.RequestMaximumAutomaticRedirections = p.RequestMaximumAutomaticRedirections;
            }
        }

        /// <summary>
        /// Builds a configured HttpWebRequest; when postData is non-empty it also does network I/O,
        /// because it writes the body before returning.
        /// </summary>
        private HttpWebRequest GenerateHttpWebRequest(string url, NetworkCredential credential, string postData)
        {
            // new Uri throws for an invalid URL, and GetUrl's general catch then records that
            // exception.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            request.ProtocolVersion = HttpVersion.Version11;
            // A fresh cookie container per request, so cookies never carry over between attempts
            // or calls.
            request.CookieContainer = new CookieContainer();
            request.AllowAutoRedirect = this.RequestAllowAutoRedirect;
            request.SendChunked = this.RequestSendChunked;
            request.KeepAlive = this.RequestKeepAlive; // default: true
            request.MaximumAutomaticRedirections = this.RequestMaximumAutomaticRedirections;
            request.ReadWriteTimeout = this.RequestReadWriteTimeout;
            request.Timeout = this.RequestTimeout;
            request.UserAgent = this.RequestUserAgent;
            // Gzip and deflate bodies are decompressed before GetUrl reads them.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            // && binds tighter than ||: the callback is installed when balancing has a non-empty
            // address list, or whenever a fixed IpAdress is set.
            if (this.BalanceTraffic && this.LoadBalancerIPs != null && this.LoadBalancerIPs.Any() || this.IpAdress != null)
            {
                try
                {
                    // A ServicePoint is shared by requests to the same host, so this callback and
                    // the limits below also apply to other requests for that host.
                    request.ServicePoint.BindIPEndPointDelegate = new BindIPEndPoint(BindIPEndPointCallback);
                }
                catch (PlatformNotSupportedException)
                {
                    Log.Warning("ServicePoint not implemented in Net Core");
                }
            }

            // Wrapped because some runtimes throw on ServicePoint members; failures here are only
            // logged.
            try
            {
                request.ServicePoint.ConnectionLimit = this.ServicePointConnectionLimit;
                request.ServicePoint.ConnectionLeaseTimeout = this.ServicePointConnectionLeaseTimeout;
                request.ServicePoint.Expect100Continue = this.ServicePointExpect100Continue;
                request.ServicePoint.MaxIdleTime = this.ServicePointMaxIdleTime;
                request.ServicePoint.UseNagleAlgorithm = this.ServicePointUseNagleAlgorithm;
            }
            catch (System.Exception)
            {
                Log.Warning("ServicePoint not implemented in Net Core");
            }
            // text/plain unless configured; a POST body with no configured type switches this to
            // form-urlencoded below.
            request.ContentType = string.IsNullOrEmpty(this.RequestContentType) ? "text/plain" : this.RequestContentType;

            // https://docs.microsoft.com/en-us/dotnet/api/system.net.httpwebrequest.unsafeauthenticatedconnectionsharing
            request.UnsafeAuthenticatedConnectionSharing = this.UnsafeAuthenticatedConnectionSharing;

            if (string.IsNullOrEmpty(this.AuthenticationMethod)) // Default: content is form data
            {
                request.Credentials = credential;
            }
            else // options are only: Basic or Digest
            {
                // Simple credential instantiation or separate caching of credentials (leads to no differences in this context)
                NetworkCredential networkCredential = credential != null ? new NetworkCredential(credential.UserName, credential.Password) : credential;

                // The cache maps this URL and scheme to the credential copied above, which keeps
                // only user name and password; a scheme other than Basic or Digest, compared
                // case-sensitively, leaves the cache empty, so no credentials are offered.
                CredentialCache cache = new CredentialCache();
                if (this.AuthenticationMethod == "Digest" || this.AuthenticationMethod == "Basic")
                {
                    cache.Add(new Uri(url), this.AuthenticationMethod, networkCredential);
                }

                // PreAuthenticate is set only in this branch; with an empty AuthenticationMethod
                // the request keeps its own default.
                request.Credentials = cache;
                request.PreAuthenticate = PreAuthenticate; // requires CredentialCache if true
            }

            // Headers go on before any body is written.
            if (this.RequestHeaders != null)
            {
                foreach (var header in this.RequestHeaders.Keys)
                {
                    request.Headers.Set(header, this.RequestHeaders[header]);
                }
            }

            // Null or empty postData keeps the default GET method and sends no body.
            if (!string.IsNullOrEmpty(postData))
            {
                // Body bytes use the configured Encoding, or UTF-8 when there is none.
                byte[] bytes = this.Encoding == null ? System.Text.Encoding.UTF8.GetBytes(postData) : this.Encoding.GetBytes(postData);

                if (string.IsNullOrEmpty(this.RequestContentType))
                {
                    request.ContentType = @"application/x-www-form-urlencoded";
                }

                // Set before GetRequestStream to the encoded byte count, so "a=é" in UTF-8 gives
                // 4.
                request.ContentLength = bytes.Length;
                request.Method = "POST";
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }
            }

            return request;
        }

        /// <summary>
        /// Called by the ServicePoint as it opens a connection; the returned endpoint is the local
        /// address to bind, and null lets the ServicePoint choose.
        /// </summary>
        private IPEndPoint BindIPEndPointCallback(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
        {
            IPEndPoint ipEndPoint = null;

            // After more than 10 failed binds for one connection, it gives up and returns null so
            // the ServicePoint binds on its own.
            if (retryCount > 10)
            {
                if (this.DebugLevel > 1 || Log.IsEnabled(LogEventLevel.Verbose))
                {
                    Log.Error("BindRetry count > 10: Leaving IP binding to ServicePoint");
                }
                return null;
            }

            string source = "";
            // Priority: fixed IpAdress, then a random address from LoadBalancerIPs, then
            // IPAddress.Any; the list is used whenever it is non-null, whatever BalanceTraffic
            // says.
            if (this.IpAdress == null)
            {
                if (this.LoadBalancerIPs == null)
                {
                    ipEndPoint = GetIpEndpointAny();
                    source = "any";
                }
                else
                {
                    // ToArray takes a snapshot of the concurrent bag for the random pick.
                    ipEndPoint = GetIpEndpointRandom(this.LoadBalancerIPs.ToArray());
                    source = $"random from {LoadBalancerIPs.Count} LB IPs";
                }
            }
            else
            {
                ipEndPoint = GetIpEndpointSpecific(this.IpAdress);
                source = "dedicated";
            }

            if (this.DebugLevel > 1 || Log.IsEnabled(LogEventLevel.Verbose))
            {
                Log.Information("Assigned IP {0}:{1} ({2})", ipEndPoint.Address.ToString(), ipEndPoint.Port, source);
            }
            this.LocalIpAddress = ipEndPoint.Address.ToString();

            return ipEndPoint;
        }

        /// <summary>
        /// Seeds a new Random with a GUID hash on each call, so calls made close together don't
        /// share a clock-based seed. Next excludes its upper bound: with 3 addresses the index is
        /// 0, 1 or 2.
        /// </summary>
        private IPEndPoint GetIpEndpointRandom(IPAddress[] localIpAddresses)
        {
            int seed = Guid.NewGuid().GetHashCode();
            int pickIndex = new Random(seed).Next(0, localIpAddresses.Length);
            if (this.DebugLevel > 1 || Log.IsEnabled(LogEventLevel.Verbose))
            {
                Log.Information("Random IP out of {0} items: {1}/{2}", localIpAddresses.Length, pickIndex, seed);
            }
            // Port 0 lets the operating system pick a free local port; the two helpers below do
            // the same.
            IPEndPoint ipEndpoint = new IPEndPoint(localIpAddresses[pickIndex], 0);
            this.LocalIpAddress = ipEndpoint.Address.ToString();
            return ipEndpoint;
        }
        private IPEndPoint GetIpEndpointAny()
        {
            return new IPEndPoint(IPAddress.Any, 0);
        }
        private IPEndPoint GetIpEndpointSpecific(IPAddress ipa)
        {
            return new IPEndPoint(ipa, 0);
        }

    }
}
