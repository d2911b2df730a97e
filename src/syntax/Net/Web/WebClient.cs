/*
 * Sends one HTTP request per try with HttpWebRequest and fills a WebClientResult with request and
 * response details, the body and optional error statistics. ApplyParameters first copies a
 * WebClientParameters object into instance properties. GetUrl then asks GenerateHttpWebRequest for
 * a configured request, which also writes any POST body, and reads the response. On a
 * WebException, GetUrl calls itself with one fewer try and passes the same result object along, so
 * statistics accumulate across tries; any other exception ends the attempt at once.
 * BindIPEndPointCallback and its helpers choose a local endpoint and record it in LocalIpAddress.
 * Settings and LocalIpAddress are instance state, so each call with non-null parameters overwrites
 * what earlier calls used.
 */
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace syntax.Net.Web
{
    /// <summary>
    /// Holds the settings of the last applied WebClientParameters; a null parameter object on a
    /// call leaves them as they were.
    /// </summary>
    public class WebClient
    {
        public string RequestUserAgent { get; set; }
        /// <summary>
        /// Local addresses for random binding, used only when IpAdress is null; the binding helper
        /// falls back to any address when both are null.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentBag<System.Net.IPAddress>
            LoadBalancerIPs { get; set; }

        /// <summary>
        /// Extra headers applied to every request by name; Set replaces an existing value of the
        /// same name rather than adding a second one.
        /// </summary>
        public ConcurrentDictionary<string, string> RequestHeaders
        { get; set; }
        /// <summary>
        /// When null, request bodies are encoded as UTF-8 and responses are decoded with the
        /// charset the response declares, or as UTF-8 when it declares none.
        /// </summary>
        public Encoding Encoding { get; set; }
        public string FetchMethod { get; set; }
        public Boolean BalanceTraffic { get; set; }
        public Boolean RequestKeepAlive { get; set; }
        public Boolean PreAuthenticate { get; set; }
        public Boolean UnsafeAuthenticatedConnectionSharing { get; set; }
        public Boolean RequestAllowAutoRedirect { get; set; }
        public Boolean RequestSendChunked { get; set; }
        public int RequestMaximumAutomaticRedirections { get; set; }
        public int ServicePointConnectionLeaseTimeout { get; set; }
        public bool ServicePointExpect100Continue { get; set; }
        public int ServicePointMaxIdleTime { get; set; }
        public int ServicePointConnectionLimit { get; set; }
        public bool ServicePointUseNagleAlgorithm { get; set; }
        /// <summary>
        /// Passed to HttpWebRequest.Timeout in milliseconds, and quoted in the message written for
        /// a timeout WebException.
        /// </summary>
        public int RequestTimeout { get; set; }
        public int RequestReadWriteTimeout { get; set; }
        /// <summary>
        /// Total number of tries a caller is expected to pass as retriesLeft; ApplyParameters
        /// raises values below 1 to 1, and log messages count tries against it.
        /// </summary>
        public int FetchRetries { get; set; }
        /// <summary>
        /// Log detail threshold: above 0 enables error logs and detailed error text in Content,
        /// above 1 adds response bodies and IP binding logs, and above 3 adds per-request trace
        /// lines; enabled Serilog levels switch these on too.
        /// </summary>
        public int DebugLevel { get; set; }
        public Boolean CollectStats { get; set; }
        public string RequestContentType { get; set; }
        public string AuthenticationMethod { get; set; }
        public System.Net.IPAddress IpAdress { get; set; }
        /// <summary>
        /// Last address chosen by the binding helpers; GetUrl copies it into the result and error
        /// entries, and it stays empty until a binding runs.
        /// </summary>
        private string LocalIpAddress = String.Empty;

        /// <summary>
        /// Applies the parameters once so the properties are set before the first GetUrl; a null p
        /// leaves every property at its default.
        /// </summary>
        public WebClient(WebClientParameters p)
        {
            ApplyParameters(p);
        }

        /// <summary>
        /// Runs one try and, on a WebException, recurses with retriesLeft reduced by one while it
        /// is above 1, passing the same result so Start, errors and counters carry over. Example:
        /// with FetchRetries 3 and retriesLeft 3, tries run with 3, 2 and 1, and the third failure
        /// returns without recursing. A retriesLeft of 0 or less returns the result with no request
        /// sent and Content empty.
        /// </summary>
        public WebClientResult GetUrl(string url, System.Net.NetworkCredential credential, string postData, int retriesLeft, WebClientParameters p, string operationIdentifier, WebClientResult result)
        {
            if (result == null)
            {
                result = new WebClientResult();
            }
            result.Detail.OperationID = operationIdentifier;
            // Reapplied on every call, including each retry; a null p keeps the previous settings.
            ApplyParameters(p);

            if (retriesLeft > 0)
            {
                // Used only as a log tag: the same URL gives the same tag within one process run.
                String requestID = url.GetHashCode().ToString();

                // Whole seconds since the Unix epoch by the local clock, used only to tag log
                // lines.
                int unixTimestamp = (int)Math.Round(DateTime.Now.Subtract(DateTime.UnixEpoch).TotalSeconds);
                System.Net.HttpWebRequest webRequest = null;
                // Start mark in TickCount milliseconds for Request.Duration; it is taken before
                // the request is built, so the duration includes writing any POST body.
                int tickCount = Environment.TickCount;
                try
                {
                    // Building the request already writes the POST body, so connection and send
                    // failures surface here and are caught below.
                    webRequest = GenerateHttpWebRequest(url, credential, postData);
                    if (webRequest != null)
                    {
                        if (DebugLevel > 3 || Log.IsEnabled(LogEventLevel.Verbose))
                        {
                            Log.Information("{0}:\n{1}/{2}: INFO {3}: ConL/CurCon = {4}/{5}/{6})"
                                , operationIdentifier, unixTimestamp, requestID, "", webRequest.ServicePoint.ConnectionLimit, webRequest.ServicePoint.CurrentConnections, webRequest.ServicePoint.ReceiveBufferSize);
                        }
                        // Request details are recorded before sending so they are present even if
                        // GetResponse throws.
                        result.Detail.Request.RequestUri = webRequest.RequestUri;
                        result.Detail.Request.ContentLength = webRequest.ContentLength;
                        result.Detail.Request.ContentType = webRequest.ContentType;
                        result.Detail.Request.Method = webRequest.Method;
                        result.Detail.Request.Content = postData;
                        result.Detail.Request.LocalIpAddress = LocalIpAddress;

                        // GetResponse throws WebException for 4xx and 5xx statuses and hands the
                        // response to the catch below; the using releases the response after
                        // reading.
                        using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                        {
                            // A GET connects, and so binds, only in GetResponse.
                            result.Detail.Request.LocalIpAddress = LocalIpAddress;
                            result.Detail.Response.ContentEncoding = webResponse.ContentEncoding;
                            result.Detail.Response.ContentLength = webResponse.ContentLength;
                            result.Detail.Response.ContentType = webResponse.ContentType;
                            result.Detail.Response.IsFromCache = webResponse.IsFromCache;
                            result.Detail.Response.StatusCode = (int)webResponse.StatusCode;
                            // Status mirrors StatusCode as the enum so callers can use either one.
                            result.Detail.Response.Status = webResponse.StatusCode;

                            // Reached only by non-2xx statuses that GetResponse returns without
                            // throwing; the body is still read and stored.
                            if (result.GetyResponseStatusCategory() != ResponseCategory.Success)
                            {
                                Log.Information("{0}:\nGetUrl FAILURE: Status = {1}/{2})"
                                    , operationIdentifier, result.Detail.Response.StatusCode, webResponse.StatusCode.ToString());
                            }

                            // The configured Encoding wins; otherwise the response's CharacterSet
                            // picks the decoder, and UTF-8 is used when it names none.
                            using (System.IO.StreamReader webStreamReader = new System.IO.StreamReader(webResponse.GetResponseStream(), Encoding ?? (String.IsNullOrEmpty(webResponse.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(webResponse.CharacterSet))))
                            {
                                result.Content = webStreamReader.ReadToEnd();
                            }
                            // ContentLength is -1 when the server sends no length, for example
                            // with chunked transfer. The decoded character count is used instead,
                            // so a 3-character body gives 3, which can differ from the byte count
                            // for multi-byte text.
                            if (result.Detail.Response.ContentLength < 0)
                            {
                                result.Detail.Response.ContentLength = result.Content.Length;
                            }
                            result.Detail.Response.Content = result.Content;
                            // Elapsed TickCount milliseconds: for example, a start of 1000 and a
                            // current value of 1250 give 250 ms.
                            result.Detail.Request.Duration = TimeSpan.FromMilliseconds(Environment.TickCount - tickCount);
                            // Totals are added only when an ErrorLog already exists, which happens
                            // after an earlier failed try created it or when the caller passed a
                            // result carrying one.
                            if (CollectStats && result.Detail.ErrorLog != null)
                            {
                                result.Detail.ErrorLog.RequestContentLengthCumulated += webRequest.ContentLength;
                                result.Detail.ErrorLog.ResponseContentLengthCumulated += result.Detail.Response.ContentLength;
                                result.Detail.ErrorLog.RequestDurationCumulated += result.Detail.Request.Duration;
                            }
                            if (DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug) || Log.IsEnabled(LogEventLevel.Verbose))
                            {
                                // Reports success only when earlier tries failed: FetchRetries 3
                                // and retriesLeft 1 log "SUCCESS on 3. request of 3".
                                if (FetchRetries > retriesLeft)
                                {
                                    Log.Information("{0}:\nSUCCESS on {1}. request of {2}"
                                        , operationIdentifier, FetchRetries - retriesLeft + 1, FetchRetries);
                                }
                            }
                        }
                    }
                    else
                    {
                        Log.Debug("{0}:\nWebRequest is null", operationIdentifier);
                    }
                }
                catch (System.Net.WebException we)
                {
                    result.Detail.Request.Duration = TimeSpan.FromMilliseconds(Environment.TickCount - tickCount);
                    // Defaults for the error entry; they stay empty, 0 and NoContent unless the
                    // exception carries a response that is read below.
                    String message = string.Empty;
                    String responseStatusMessage = string.Empty;
                    String responseContent = String.Empty;
                    Int64 responseContentLength = 0;
                    HttpStatusCode responseStatusCode = HttpStatusCode.NoContent;
                    // A timeout gets its own message naming the configured RequestTimeout; other
                    // failures use the exception message.
                    if (we.Status == WebExceptionStatus.Timeout)
                    {
                        message = "Timeout after: " + RequestTimeout;
                    }
                    if (DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug))
                    {
                        if (webRequest != null)
                        {
                            Log.Error("{0}:\nPort {1}: EXCEPTION WE: {2} ({3}/{4}/{5})"
                                , operationIdentifier, webRequest.ServicePoint.Address.Port, message == "" ? we.Message : message
                            , webRequest.ServicePoint.ConnectionLimit, webRequest.ServicePoint.CurrentConnections, webRequest.ServicePoint.IdleSince);
                        }
                        else
                        {
                            Log.Error("{0}:\nEXCEPTION WE", operationIdentifier);
                        }
                        // The error response body is read only at this detail level, so at lower
                        // levels the error entry keeps the defaults above.
                        if (DebugLevel > 1 || Log.IsEnabled(LogEventLevel.Debug))
                        {
                            if (we.Response != null)
                            {
                                // For protocol errors the exception carries the server's response;
                                // disposing it here releases it once the body is read.
                                using (System.Net.HttpWebResponse errorResponse = (HttpWebResponse)we.Response)
                                {
                                    responseStatusCode = errorResponse.StatusCode;
                                    responseStatusMessage = errorResponse.StatusDescription;
                                    responseContentLength = errorResponse.ContentLength;
                                    using (System.IO.StreamReader reader = new System.IO.StreamReader(errorResponse.GetResponseStream(), Encoding ?? (String.IsNullOrEmpty(errorResponse.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(errorResponse.CharacterSet))))
                                    {
                                        responseContent = reader.ReadToEnd();
                                    }
                                    // An unknown length (-1) falls back to the character count, as
                                    // on the success path.
                                    if (responseContentLength < 0)
                                    {
                                        responseContentLength = responseContent.Length;
                                    }
                                }
                            }
                            // Lists the headers sent, one tab-separated pair per line, or a dash
                            // line when no request was built.
                            String headers = "REQUEST headers:\n";
                            if (webRequest != null)
                            {
                                for (int i = 0; i < webRequest.Headers.Count; i++)
                                {
                                    headers += String.Format("\t{0}:\t{1}\n", webRequest.Headers.Keys[i], webRequest.Headers[i]);
                                }
                            }
                            else
                            {
                                headers += "---\n";
                            }

                            // Dumps the effective settings so a logged failure shows the
                            // configuration it ran with.
                            String additionalInfo = String.Format(
                                "RequestTimeout: {0}" +
                                "\nRequestReadWriteTimeout: {1}" +
                                "\nServicePointConnectionLimit: {2}" +
                                "\nServicePointConnectionLeaseTimeout: {3}" +
                                "\nServicePointExpect100Continue: {4}" +
                                "\nServicePointMaxIdleTime: {5}" +
                                "\nServicePointUseNagleAlgorithm: {6}" +
                                "\nConnectionKeepAlive: {7}" +
                                "\nFetchRetries: {8}" +
                                "\nAuthenticationMethod: {9}" +
                                "\nLoadBalance: {10}" +
                                "\nLoadBalancerIPs: {11}" +
                                "\nUnsafeAuthenticatedConnectionSharing : {12}" +
                            "\nPreAuthenticate: {13}" +
                                "\nAllowAutoRedirect: {14}" +
                                "\nMaximumAutomaticRedirections: {15}\n",
                                RequestTimeout, RequestReadWriteTimeout, ServicePointConnectionLimit, ServicePointConnectionLeaseTimeout, ServicePointExpect100Continue, ServicePointMaxIdleTime, ServicePointUseNagleAlgorithm, RequestKeepAlive, retriesLeft, AuthenticationMethod
                                , BalanceTraffic
                                , LoadBalancerIPs == null ? "" : String.Join(", ", LoadBalancerIPs)
                                , UnsafeAuthenticatedConnectionSharing
                                , PreAuthenticate
                                , RequestAllowAutoRedirect
                                , RequestMaximumAutomaticRedirections
                                );
                            Log.Error("{0}:\n\nURL: {1}", operationIdentifier
                                , url + "\n" + headers + " " + additionalInfo + " "
                                + String.Format("ERROR: {0}\n{1}\n{2}",
                                responseStatusCode,
                                responseStatusMessage,
                                responseContent) + "\n");
                        }
                    }
                    // An error response that was not read above still holds its connection.
                    we.Response?.Dispose();
                    // Content becomes either a readable NET ERROR text, with status and previous
                    // content added above DebugLevel 1, or the bare marker -1. Callers can tell a
                    // WebException from other failures, which give -2.
                    result.Content = DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug) ? String.Format("NET ERROR: {0}{1}",
                                                    (message == "" ? we.Message : message),
                                                    (DebugLevel > 1 ? String.Format("\n\n++++++++++++++++++++++++++++++++++++\n\nResponse status: {0}\n\nContent: {1}",
                                                    result.Detail.Response.StatusCode,
                                                    result.Content) : "")
                                                    ) : "-1";
                    if (CollectStats)
                    {
                        // The error log is created on the first recorded failure when absent, so a
                        // fresh result that never failed keeps a null ErrorLog.
                        if (result.Detail.ErrorLog == null)
                        {
                            result.Detail.ErrorLog = new WebClientResultErrorLog()
                            {
                                Errors = new List<IWebClientResultError>()
                            };
                        }
                        // With no request, nothing was sent, so 0 is added.
                        result.Detail.ErrorLog.RequestContentLengthCumulated += webRequest == null ? 0 : webRequest.ContentLength;
                        result.Detail.ErrorLog.RequestDurationCumulated += result.Detail.Request.Duration;
                        // Try numbers follow the list order: the first failure gets Count 0 + 1 =
                        // 1, the second gets 2.
                        result.Detail.ErrorLog.Errors.Add(new WebClientResultError()
                        {
                            Try = result.Detail.ErrorLog.Errors.Count + 1,
                            Request = new WebClientResultRequest()
                            {
                                Duration = result.Detail.Request.Duration,
                                LocalIpAddress = LocalIpAddress,
                                End = DateTime.Now
                            },
                            Response = new WebClientResultResponse()
                            {
                                StatusCode = (int)responseStatusCode,
                                Message = responseStatusMessage,
                                Content = responseContent,
                                ContentLength = responseContentLength
                            },
                            Exception = new WebClientResultException()
                            {
                                Type = we.GetType(),
                                Message = we.Message,
                                StatusCode = (int)we.Status
                            }
                        });
                    }
                    // A retriesLeft of 1 means this was the last try; above that, the same result
                    // goes into another call.
                    if (retriesLeft > 1)
                    {
                        if (DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug))
                        {
                            // Logs the number of tries used so far: FetchRetries 3 and retriesLeft
                            // 3 log "RETRY request (1 of 3)".
                            Log.Information("{0}::\nRETRY request ({1} of {2})", operationIdentifier,
                                FetchRetries - retriesLeft + 1, FetchRetries);
                        }
                        retriesLeft--;
                        if (CollectStats)
                        {
                            // ErrorLog is non-null here because the block above creates it
                            // whenever CollectStats is set.
                            result.Detail.ErrorLog.Retries++;
                        }
                        // Recursion depth grows by one per retry, bounded by the retriesLeft the
                        // caller passed in.
                        return GetUrl(url, credential, postData, retriesLeft, p, operationIdentifier, result);
                    }
                    // The last try failed; the result carries the error text and any collected
                    // errors.
                    return result;
                }
                catch (Exception e)
                {
                    result.Detail.Request.Duration = TimeSpan.FromMilliseconds(Environment.TickCount - tickCount);
                    // Non-WebException failures, such as a malformed URL or an unknown response
                    // charset, are recorded with status -1 and never retried.
                    if (CollectStats)
                    {
                        if (result.Detail.ErrorLog == null)
                        {
                            result.Detail.ErrorLog = new WebClientResultErrorLog()
                            {
                                Errors = new List<IWebClientResultError>()
                            };
                        }
                        result.Detail.ErrorLog.RequestContentLengthCumulated += webRequest == null ? 0 : webRequest.ContentLength;
                        result.Detail.ErrorLog.RequestDurationCumulated += result.Detail.Request.Duration;
                        result.Detail.ErrorLog.Errors.Add(new WebClientResultError()
                        {
                            Try = result.Detail.ErrorLog.Errors.Count + 1,
                            Request = new WebClientResultRequest()
                            {
                                Duration = result.Detail.Request.Duration,
                                LocalIpAddress = LocalIpAddress,
                                End = DateTime.Now
                            },
                            Response = new WebClientResultResponse()
                            {
                                StatusCode = -1,
                                Message = String.Empty,
                                Content = String.Empty,
                                ContentLength = 0
                            },
                            Exception = new WebClientResultException()
                            {
                                Type = e.GetType(),
                                Message = e.Message,
                                StatusCode = -1
                            }
                        });
                    }
                    if (DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug))
                    {
                        Log.Error("{0}:\n{1}/{2}: EXCEPTION E: {3}\nException Stack Trace: {4}\nURL: {5}\nStatus: {6}\nContent: {7}"
                            , operationIdentifier, unixTimestamp, requestID, e.Message, e.StackTrace, url,
                                                        result.Detail.Response.StatusCode,
                                                        result.Content);
                    }
                    // Detailed ERROR text with the stack trace when debugging, otherwise the
                    // marker -2.
                    result.Content = DebugLevel > 0 || Log.IsEnabled(LogEventLevel.Debug) ? String.Format("ERROR: {0}\n\n{1}{2}", e.Message, e.StackTrace,
                                                        (DebugLevel > 1 || Log.IsEnabled(LogEventLevel.Debug) || Log.IsEnabled(LogEventLevel.Verbose) ? String.Format("\n\n++++++++++++++++++++++++++++++++++++\n\nResponse status: {0}\n\nContent: {1}",
                                                        result.Detail.Response.StatusCode,
                                                        result.Content) : "")
                                                        ) : "-2";
                    return result;
                }
                finally
                {
                    // Runs after every try, including returns from the catch blocks. Start is set
                    // when the result's request object is created, so DurationTotal spans all
                    // tries so far, and the outermost call writes it last.
                    result.Detail.Request.End = DateTime.Now;
                    result.Detail.DurationTotal = result.Detail.Request.End - result.Detail.Request.Start;
                }
                // Reached only when the try block finished without returning, that is after a
                // success or a null request.
                if (DebugLevel > 3 || Log.IsEnabled(LogEventLevel.Verbose))
                {
                    Log.Information("{0}:\n{1}/{2}: Returning on ({3})"
                        , operationIdentifier, unixTimestamp, requestID, "");
                }
            }
            return result;
        }

        /// <summary>
        /// Copies every setting from p wholesale, so a null member in p, such as LoadBalancerIPs or
        /// RequestHeaders, clears the earlier value; a null p changes nothing.
        /// </summary>
        private void ApplyParameters(WebClientParameters p)
        {
            if (p != null)
            {
                CollectStats = p.CollectStats;
                Encoding = p.Encoding;
                FetchMethod = p.FetchMethod;
                BalanceTraffic = p.BalanceTraffic;
                RequestTimeout = p.RequestTimeout;
                RequestReadWriteTimeout = p.RequestReadWriteTimeout;
                ServicePointConnectionLimit = p.ServicePointConnectionLimit;
                ServicePointConnectionLeaseTimeout = p.ServicePointConnectionLeaseTimeout;
                ServicePointExpect100Continue = p.ServicePointExpect100Continue;
                ServicePointMaxIdleTime = p.ServicePointMaxIdleTime;
                ServicePointUseNagleAlgorithm = p.ServicePointUseNagleAlgorithm;
                RequestKeepAlive = p.RequestKeepAlive;
                // Guarantees at least one try: 0 or a negative value becomes 1.
                FetchRetries = p.FetchRetries < 1 ? 1 : p.FetchRetries;
                DebugLevel = p.DebugLevel;
                AuthenticationMethod = p.AuthenticationMethod;
                RequestContentType = p.RequestContentType;
                RequestUserAgent = p.RequestUserAgent;
                RequestHeaders = p.RequestHeaders;
                LoadBalancerIPs = p.LoadBalancerIPs;
                IpAdress = p.IpAdress;
                UnsafeAuthenticatedConnectionSharing = p.UnsafeAuthenticatedConnectionSharing;
                PreAuthenticate = p.PreAuthenticate;
                RequestAllowAutoRedirect = p.RequestAllowAutoRedirect;
                RequestSendChunked = p.RequestSendChunked;
                RequestMaximumAutomaticRedirections = p.RequestMaximumAutomaticRedirections;
            }
        }

        /// <summary>
        /// Builds an HTTP/1.1 request from the current properties. The method stays the
        /// HttpWebRequest default, GET, unless postData is non-empty; in that case the body is
        /// encoded and written here and the method becomes POST.
        /// </summary>
        private HttpWebRequest GenerateHttpWebRequest(string url, System.Net.NetworkCredential credential, string postData)
        {
            HttpWebRequest webRequest = (HttpWebRequest)System.Net.WebRequest.Create(new Uri(url));
            webRequest.ProtocolVersion = HttpVersion.Version11;
            // A fresh cookie container per request keeps cookies set during its own redirects, but
            // none carry over to later calls or retries.
            webRequest.CookieContainer = new CookieContainer();
            webRequest.AllowAutoRedirect = RequestAllowAutoRedirect;
            webRequest.SendChunked = RequestSendChunked;
            webRequest.KeepAlive = RequestKeepAlive;
            webRequest.MaximumAutomaticRedirections = RequestMaximumAutomaticRedirections;
            webRequest.ReadWriteTimeout = RequestReadWriteTimeout;
            webRequest.Timeout = RequestTimeout;
            webRequest.UserAgent = RequestUserAgent;
            // Gzip and deflate bodies are decompressed before GetUrl reads them.
            webRequest.AutomaticDecompression = (DecompressionMethods.Deflate | DecompressionMethods.GZip);
            // The bind callback and the limits go to the ServicePoint that all requests to this
            // host and port share; runtimes that throw on its members only get a warning logged.
            try
            {
                // The callback is installed for balancing over a non-empty list, or for a fixed
                // IpAdress.
                if (BalanceTraffic && LoadBalancerIPs != null && !LoadBalancerIPs.IsEmpty || IpAdress != null)
                {
                    webRequest.ServicePoint.BindIPEndPointDelegate = new BindIPEndPoint(BindIPEndPointCallback);
                }
                webRequest.ServicePoint.ConnectionLimit = ServicePointConnectionLimit;
                webRequest.ServicePoint.ConnectionLeaseTimeout = ServicePointConnectionLeaseTimeout;
                webRequest.ServicePoint.Expect100Continue = ServicePointExpect100Continue;
                webRequest.ServicePoint.MaxIdleTime = ServicePointMaxIdleTime;
                webRequest.ServicePoint.UseNagleAlgorithm = ServicePointUseNagleAlgorithm;
            }
            catch (Exception)
            {
                Log.Warning("ServicePoint not implemented in Net Core");
            }
            // Uses text/plain unless a content type is configured; a POST without one switches to
            // form encoding below.
            webRequest.ContentType = String.IsNullOrEmpty(RequestContentType) ? "text/plain" : RequestContentType;
            webRequest.UnsafeAuthenticatedConnectionSharing = UnsafeAuthenticatedConnectionSharing;
            // With no AuthenticationMethod, the credential is offered for whatever scheme the
            // server asks for.
            if (String.IsNullOrEmpty(AuthenticationMethod))
            {
                webRequest.Credentials = credential;
            }
            else
            {
                System.Net.NetworkCredential userCredentials = credential != null ? new NetworkCredential(credential.UserName, credential.Password) : credential;
                // Only Digest and Basic get an entry; any other method name leaves the cache
                // empty, so no credential is sent.
                var myCache = new CredentialCache();
                if (AuthenticationMethod == "Digest" || AuthenticationMethod == "Basic")
                {
                    myCache.Add(new Uri(url), AuthenticationMethod, userCredentials);
                }
                webRequest.Credentials = myCache;
                webRequest.PreAuthenticate = PreAuthenticate;
            }

            //Apply user-provided headers (e.g. to set custom User-Agent), before any body is written
            if (RequestHeaders != null)
            {
                foreach (var requestHeader in RequestHeaders.Keys)
                {
                    webRequest.Headers.Set(requestHeader, RequestHeaders[requestHeader]);
                }
            }

            if (postData != null && postData != "")
            {
                // ContentLength counts encoded bytes, not characters: "a=1" is 3 bytes in UTF-8,
                // while a character like é takes 2.
                byte[] data = Encoding == null ? Encoding.UTF8.GetBytes(postData) : Encoding.GetBytes(postData);
                if (String.IsNullOrEmpty(RequestContentType))
                {
                    webRequest.ContentType = "application/x-www-form-urlencoded";
                }
                webRequest.ContentLength = data.Length;
                webRequest.Method = "POST";
                // Getting the request stream opens the connection, so Timeout applies and network
                // failures can be raised from here.
                using (var stream = webRequest.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }

            return webRequest;
        }

        /// <summary>
        /// Matches the ServicePoint bind delegate signature and picks the local endpoint: a fixed
        /// IpAdress first, else a random LoadBalancerIPs entry, else any address. Port 0 lets the
        /// system choose the port.
        /// </summary>
        private IPEndPoint BindIPEndPointCallback(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
        {
            IPEndPoint ipEndPoint = null;
            // After more than 10 attempts it returns null, which for the ServicePoint bind
            // delegate means the default binding is used.
            if (retryCount > 10)
            {
                if (DebugLevel > 1 || Log.IsEnabled(LogEventLevel.Verbose))
                {
                    Log.Error("BindRetry count > 10: Leaving IP binding to ServicePoint");
                }
                return null;
            }
            String ipSource = "";
            if (IpAdress == null)
            {
                if (LoadBalancerIPs == null)
                {
                    ipEndPoint = GetIpEndpointAny();
                    ipSource = "any";
                }
                else
                {
                    ipEndPoint = GetIpEndpointRandom(LoadBalancerIPs.ToArray());
                    ipSource = String.Format("random from {0} LB IPs", LoadBalancerIPs.Count);
                }
            }
            else
            {
                ipEndPoint = GetIpEndpointSpecific(IpAdress);
                ipSource = "dedicated";
            }
            if (DebugLevel > 1 || Log.IsEnabled(LogEventLevel.Verbose))
            {
                Log.Information("Assigned IP {0}:{1} ({2})", ipEndPoint.Address.ToString(), ipEndPoint.Port, ipSource);
            }
            // Recorded so GetUrl can copy the chosen address into its result.
            LocalIpAddress = ipEndPoint.Address.ToString();
            return ipEndPoint;
        }

        private IPEndPoint GetIpEndpointRandom(IPAddress[] localIpAddresses)
        {
            // Seeding from a new Guid's hash keeps Random instances created in quick succession
            // from producing the same pick.
            int seed = Guid.NewGuid().GetHashCode();
            // Next's upper bound is exclusive: with 3 addresses the index is 0, 1 or 2.
            int pickIndex = new Random(seed).Next(0, localIpAddresses.Length);
            if (DebugLevel > 1 || Log.IsEnabled(LogEventLevel.Verbose))
            {
                Log.Information("Random IP out of {0} items: {1}/{2}", localIpAddresses.Length, pickIndex, seed);
            }
            IPEndPoint ipEndPoint = new IPEndPoint(localIpAddresses[pickIndex], 0);
            LocalIpAddress = ipEndPoint.Address.ToString();
            return ipEndPoint;
        }

        private IPEndPoint GetIpEndpointAny()
        {
            // Uses any address with port 0, so the system picks both.
            return new IPEndPoint(IPAddress.Any, 0);
        }

        private IPEndPoint GetIpEndpointSpecific(IPAddress ipa)
        {
            // Port 0 leaves the port choice to the system.
            return new IPEndPoint(ipa, 0);
        }

    }
}
