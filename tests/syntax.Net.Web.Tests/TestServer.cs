/*
 * Test helpers: an HttpListener on 127.0.0.1 that records each request and answers it with the status
 * chosen for its number (1-based), the given content type and the body "answer <number>", and Fetch,
 * which runs GetUrl on WebClient or WebHttpClient as a caller does.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace syntax.Net.Web.Tests
{
    /// <summary>
    /// Holds one request as the server's Serve loop read it; Body is the whole input stream decoded
    /// as UTF-8.
    /// </summary>
    internal sealed class SeenRequest
    {
        public string Method, Body, ContentType, UserAgent;
        public long ContentLength;
        public NameValueCollection Headers;
        public IPAddress RemoteAddress;
    }

    internal sealed class TestServer : IDisposable
    {
        public readonly List<SeenRequest> Requests = new List<SeenRequest>();
        public readonly string Url;
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<int, int> statusOf;
        private readonly string contentType;

        /// <summary>
        /// A null statusOf answers 200 to every request. schemes lets HttpListener demand
        /// authentication before a request reaches Serve, and contentType is sent unchanged, so it
        /// can leave out a charset.
        /// </summary>
        public TestServer(Func<int, int> statusOf = null, AuthenticationSchemes schemes = AuthenticationSchemes.Anonymous, string contentType = "text/plain; charset=utf-8")
        {
            this.statusOf = statusOf ?? (n => 200);
            this.contentType = contentType;
            Url = $"http://127.0.0.1:{FreePort()}/";
            listener.Prefixes.Add(Url);
            listener.AuthenticationSchemes = schemes;
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Takes the port the OS hands out for port 0 on loopback and releases it at once, so the
        /// caller can bind it next.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Runs until GetContextAsync throws, which happens once Dispose closes the listener;
        /// requests are handled one at a time in arrival order.
        /// </summary>
        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                HttpListenerRequest request = context.Request;
                int number;
                // Adding and counting under one lock gives each request its 1-based number, so the
                // second request gets 2, status statusOf(2) and the body "answer 2".
                lock (Requests)
                {
                    Requests.Add(new SeenRequest
                    {
                        Method = request.HttpMethod,
                        Body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd(),
                        ContentType = request.ContentType,
                        UserAgent = request.UserAgent,
                        ContentLength = request.ContentLength64,
                        Headers = request.Headers,
                        RemoteAddress = request.RemoteEndPoint.Address
                    });
                    number = Requests.Count;
                }
                byte[] body = Encoding.UTF8.GetBytes("answer " + number);
                context.Response.StatusCode = statusOf(number);
                context.Response.ContentType = contentType;
                // ContentLength64 is the UTF-8 byte count, 8 for "answer 1", set before the body
                // is written.
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// These shared defaults use 5 s timeouts and FetchRetries 1, so a failing request is tried
        /// once unless a test raises it.
        /// </summary>
        public static WebClientParameters Parameters()
        {
            return new WebClientParameters
            {
                RequestTimeout = 5000,
                RequestReadWriteTimeout = 5000,
                RequestMaximumAutomaticRedirections = 5,
                ServicePointConnectionLimit = 10,
                FetchRetries = 1
            };
        }

        /// <summary>
        /// Switches on the class name from GetUrlTests.Clients. retriesLeft overrides
        /// p.FetchRetries as the tries count, so passing 0 lets a test call GetUrl with no tries
        /// left, and the operation ID is always "test".
        /// </summary>
        public static WebClientResult Fetch(string client, string url, WebClientParameters p, string postData = null, NetworkCredential credential = null, int? retriesLeft = null)
        {
            int tries = retriesLeft ?? p.FetchRetries;
            return client == nameof(WebClient)
                ? new WebClient(p).GetUrl(url, credential, postData, tries, p, "test", null)
                : new WebHttpClient(p).GetUrl(url, credential, postData, tries, p, "test", null);
        }
    }
}
