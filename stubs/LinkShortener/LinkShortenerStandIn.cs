/*
 * Stand-in for the link-shortening service's REST endpoint, so that Bitly.shortenUrl can run on this
 * machine: an HttpListener on 127.0.0.1 that answers GET /v3/shorten?access_token=...&longUrl=...
 * with HTTP 200 and JSON holding status_code and, on success, data.url. The short link lies on the
 * stand-in's own address; each distinct long link gets its own, and a link seen before gets the same
 * one again. An empty access_token or longUrl answers status_code 400. Tokens are not checked.
 * Start it with: dotnet run --project stubs/LinkShortener -- [port]
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace syntax.Net.Web.Stubs
{
    public sealed class LinkShortenerStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> shortLinks = new Dictionary<string, string>();
        private readonly string baseAddress;

        /// <summary>
        /// The address to give Bitly.ShortenEndpoint.
        /// </summary>
        public string Endpoint { get { return baseAddress + "v3/shorten"; } }

        public LinkShortenerStandIn(int port)
        {
            baseAddress = String.Format("http://127.0.0.1:{0}/", port);
            listener.Prefixes.Add(baseAddress);
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                object answer;
                if (context.Request.HttpMethod != "GET" || context.Request.Url.AbsolutePath != "/v3/shorten")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                string accessToken = context.Request.QueryString["access_token"];
                string longUrl = context.Request.QueryString["longUrl"];
                if (String.IsNullOrEmpty(accessToken) || String.IsNullOrEmpty(longUrl))
                {
                    answer = new { status_code = 400 };
                }
                else
                {
                    answer = new { status_code = 200, data = new { url = ShortLinkFor(longUrl) } };
                }
                byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private string ShortLinkFor(string longUrl)
        {
            lock (shortLinks)
            {
                string shortLink;
                if (!shortLinks.TryGetValue(longUrl, out shortLink))
                {
                    shortLink = baseAddress + (shortLinks.Count + 1).ToString("x");
                    shortLinks.Add(longUrl, shortLink);
                }
                return shortLink;
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            using (var standIn = new LinkShortenerStandIn(args.Length > 0 ? int.Parse(args[0]) : 5055))
            {
                Console.WriteLine("Link-shortening stand-in; shorten endpoint: {0}", standIn.Endpoint);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
