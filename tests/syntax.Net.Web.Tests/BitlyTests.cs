/*
 * Bitly.shortenUrl against the link-shortening stand-in from stubs/, started on a free local port.
 */
using System;
using syntax.Net.Web.Stubs;
using Xunit;

namespace syntax.Net.Web.Tests
{
    public class BitlyTests
    {
        [Fact]
        public void ShortenUrl_GivesOneShortLinkPerLongLink()
        {
            using var standIn = new LinkShortenerStandIn(TestServer.FreePort());
            Bitly.ShortenEndpoint = standIn.Endpoint;
            string baseAddress = standIn.Endpoint.Replace("v3/shorten", "");

            string first = Bitly.shortenUrl("http://127.0.0.1/page?a=1&b=2", "token");
            string second = Bitly.shortenUrl("http://127.0.0.1/other", "token");

            Assert.StartsWith(baseAddress, first);
            Assert.StartsWith(baseAddress, second);
            Assert.NotEqual(first, second);
            // Shortening the first long link again must give the short link it got the first time.
            Assert.Equal(first, Bitly.shortenUrl("http://127.0.0.1/page?a=1&b=2", "token"));
        }

        [Fact]
        public void ShortenUrl_AnswersLongLinkOnRefusalOrWhenUnreachable()
        {
            using (var standIn = new LinkShortenerStandIn(TestServer.FreePort()))
            {
                Bitly.ShortenEndpoint = standIn.Endpoint;
                // An empty token gets status_code 400, and shortenUrl must then return the long
                // link unchanged.
                Assert.Equal("http://127.0.0.1/page", Bitly.shortenUrl("http://127.0.0.1/page", ""));
            }
            // The server is disposed and a freshly probed port has no listener, so the endpoint is
            // unreachable and the long link must come back as it went in.
            Bitly.ShortenEndpoint = $"http://127.0.0.1:{TestServer.FreePort()}/v3/shorten";
            Assert.Equal("http://127.0.0.1/page", Bitly.shortenUrl("http://127.0.0.1/page", "token"));
        }
    }
}
