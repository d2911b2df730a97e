/*
 * GetUrl on WebClient and WebHttpClient alike, against a local HttpListener: GET and POST, retries
 * with the error log and its totals, the error markers and texts, responses without a charset, the
 * release of unread error responses, Basic credentials and binding to a local address.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace syntax.Net.Web.Tests
{
    public class GetUrlTests
    {
        /// <summary>
        /// Each theory runs once per client class, and Fetch picks the class by this name.
        /// </summary>
        public static readonly TheoryData<string> Clients = new TheoryData<string> { nameof(WebClient), nameof(WebHttpClient) };

        [Theory, MemberData(nameof(Clients))]
        public void Get_ReturnsBodyAndSendsUserAgentAndHeaders(string client)
        {
            using var server = new TestServer();
            var p = TestServer.Parameters();
            p.RequestUserAgent = "agent/1.0";
            p.RequestHeaders = new ConcurrentDictionary<string, string>();
            p.RequestHeaders["X-Extra"] = "extra value";

            // The user agent and the extra header from RequestHeaders must both reach the server.
            WebClientResult result = TestServer.Fetch(client, server.Url, p);

            Assert.Equal("answer 1", result.Content);
            Assert.Equal(200, result.Detail.Response.StatusCode);
            Assert.Equal(ResponseCategory.Success, result.GetyResponseStatusCategory());
            // Assert.Single checks that exactly one request was sent, so GetUrl made no retry on
            // success.
            SeenRequest seen = Assert.Single(server.Requests);
            Assert.Equal("GET", seen.Method);
            Assert.Equal("agent/1.0", seen.UserAgent);
            Assert.Equal("extra value", seen.Headers["X-Extra"]);
        }

        [Theory, MemberData(nameof(Clients))]
        public void Post_SendsFormBodyWithEncodedLength(string client)
        {
            using var server = new TestServer();

            // "a=é" is 4 bytes in UTF-8 (a, = and two bytes for é), so the expected length 4 shows
            // the length is counted in encoded bytes, not in its 3 characters.
            WebClientResult result = TestServer.Fetch(client, server.Url, TestServer.Parameters(), "a=é");

            Assert.Equal("answer 1", result.Content);
            SeenRequest seen = Assert.Single(server.Requests);
            Assert.Equal("POST", seen.Method);
            Assert.Equal("a=é", seen.Body);
            Assert.Equal("application/x-www-form-urlencoded", seen.ContentType);
            Assert.Equal(4, seen.ContentLength);
            Assert.Equal(4, result.Detail.Request.ContentLength);
            Assert.Equal("POST", result.Detail.Request.Method);
        }

        [Theory, MemberData(nameof(Clients))]
        public void ServerError_IsRetriedAndLoggedPerTry(string client)
        {
            // Every request gets 503, so each try fails.
            using var server = new TestServer(n => 503);
            var p = TestServer.Parameters();
            p.FetchRetries = 3;
            p.CollectStats = true;

            WebClientResult result = TestServer.Fetch(client, server.Url, p);

            // With all three tries failing, the content is "-1". One error is logged per try,
            // numbered 1 to 3, and Retries counts only the repeats, 3 - 1 = 2.
            Assert.Equal("-1", result.Content);
            Assert.Equal(3, server.Requests.Count);
            Assert.Equal(new[] { 1, 2, 3 }, result.Detail.ErrorLog.Errors.Select(e => e.Try));
            Assert.Equal(2, result.Detail.ErrorLog.Retries);
        }

        [Theory, MemberData(nameof(Clients))]
        public void SuccessAfterRetry_AddsTotalsToErrorLog(string client)
        {
            // Only request 1 fails, so the second try succeeds and returns "answer 2".
            using var server = new TestServer(n => n == 1 ? 503 : 200);
            var p = TestServer.Parameters();
            p.FetchRetries = 3;
            p.CollectStats = true;

            WebClientResult result = TestServer.Fetch(client, server.Url, p);

            Assert.Equal("answer 2", result.Content);
            Assert.Equal(2, server.Requests.Count);
            Assert.Single(result.Detail.ErrorLog.Errors);
            Assert.Equal(1, result.Detail.ErrorLog.Retries);
            // The cumulated length is 8, the length of "answer 2", so the failed first response
            // adds nothing to it here.
            Assert.Equal("answer 2".Length, result.Detail.ErrorLog.ResponseContentLengthCumulated);
        }

        [Theory, MemberData(nameof(Clients))]
        public void MalformedUrlOrNoTriesLeft_SendsNothing(string client)
        {
            using var server = new TestServer();
            var p = TestServer.Parameters();
            p.FetchRetries = 3;
            p.CollectStats = true;

            // A URL that cannot be parsed yields "-2" with one logged error and no retry, even
            // though FetchRetries is 3.
            WebClientResult malformed = TestServer.Fetch(client, "not a url", p);
            // With 0 tries left, GetUrl returns empty content but still records the operation ID
            // passed in.
            WebClientResult none = TestServer.Fetch(client, server.Url, p, retriesLeft: 0);

            Assert.Equal("-2", malformed.Content);
            Assert.Single(malformed.Detail.ErrorLog.Errors);
            Assert.Equal(0, malformed.Detail.ErrorLog.Retries);
            Assert.Equal("", none.Content);
            Assert.Equal("test", none.Detail.OperationID);
            // Neither call may reach the server.
            Assert.Empty(server.Requests);
        }

        [Theory, MemberData(nameof(Clients))]
        public void DebugLevel_GivesReadableErrorsAndReadsErrorResponse(string client)
        {
            using var server = new TestServer(n => 503);
            var p = TestServer.Parameters();
            // DebugLevel 2 swaps the numeric markers for readable texts and makes GetUrl read the
            // body of an error response into the logged error.
            p.DebugLevel = 2;
            p.CollectStats = true;

            WebClientResult failed = TestServer.Fetch(client, server.Url, p);
            WebClientResult malformed = TestServer.Fetch(client, "not a url", p);

            Assert.StartsWith("NET ERROR: ", failed.Content);
            IWebClientResultError error = Assert.Single(failed.Detail.ErrorLog.Errors);
            Assert.Equal(503, error.Response.StatusCode);
            Assert.Equal("answer 1", error.Response.Content);
            // A malformed URL gets the "ERROR: " prefix, while a failed HTTP request gets "NET
            // ERROR: ".
            Assert.StartsWith("ERROR: ", malformed.Content);
        }

        [Theory, MemberData(nameof(Clients))]
        public void ResponseWithoutCharset_IsReadOnErrorAndOnSuccess(string client)
        {
            // The content type has no charset, so the 503 body of try 1 and the 200 body of try 2
            // must both be decoded without one.
            using var server = new TestServer(n => n == 1 ? 503 : 200, contentType: "application/json");
            var p = TestServer.Parameters();
            p.FetchRetries = 2;
            p.DebugLevel = 2;
            p.CollectStats = true;

            WebClientResult result = TestServer.Fetch(client, server.Url, p);

            Assert.Equal("answer 2", result.Content);
            Assert.Equal("answer 1", Assert.Single(result.Detail.ErrorLog.Errors).Response.Content);
        }

        [Theory, MemberData(nameof(Clients))]
        public void ErrorResponse_IsReleasedWhenNotRead(string client)
        {
            // A raw server that answers 500 and then waits for the client to close the connection.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<bool> closedByClient = Task.Run(() =>
            {
                using TcpClient connection = listener.AcceptTcpClient();
                connection.ReceiveTimeout = 5000;
                NetworkStream stream = connection.GetStream();
                var buffer = new byte[8192];
                string request = "";
                // Reads until the blank line that ends the request headers; a GET carries no body,
                // so nothing more is expected.
                while (!request.Contains("\r\n\r\n"))
                {
                    request += Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                }
                // Content-Length 4 matches the 4 bytes of "fail", so the response is complete and
                // only the open connection is left.
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 500 Internal Server Error\r\nContent-Type: text/plain\r\nContent-Length: 4\r\n\r\nfail");
                stream.Write(answer, 0, answer.Length);
                try
                {
                    // Read returns 0 only when the client closes its end. The 5 s ReceiveTimeout
                    // or a reset surfaces as IOException and counts as not closed.
                    return stream.Read(buffer, 0, buffer.Length) == 0;
                }
                catch (IOException)
                {
                    return false;
                }
            });

            // These are the default parameters: one try and DebugLevel 0, so the error body is
            // never read, yet the client must still release the response.
            WebClientResult result = TestServer.Fetch(client, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/", TestServer.Parameters());

            Assert.Equal("-1", result.Content);
            // Result blocks until the server task has decided whether the client closed the
            // connection.
            Assert.True(closedByClient.Result);
            listener.Stop();
        }

        [Theory, MemberData(nameof(Clients))]
        public void BasicAuthentication_SendsCredentialOnlyWhenGiven(string client)
        {
            // With Basic required, HttpListener itself answers requests that lack valid
            // credentials with 401, so they never reach Serve or Requests.
            using var server = new TestServer(schemes: AuthenticationSchemes.Basic);
            var p = TestServer.Parameters();
            p.AuthenticationMethod = "Basic";

            WebClientResult withCredential = TestServer.Fetch(client, server.Url, p, credential: new NetworkCredential("user", "secret"));
            WebClientResult withoutCredential = TestServer.Fetch(client, server.Url, p);

            Assert.Equal("answer 1", withCredential.Content);
            // Only the credentialed request is recorded, and it carries a Basic Authorization
            // header; the call without a credential ends in "-1".
            Assert.StartsWith("Basic ", Assert.Single(server.Requests).Headers["Authorization"]);
            Assert.Equal("-1", withoutCredential.Content);
        }

        [Theory]
        [InlineData(nameof(WebClient), false)]
        [InlineData(nameof(WebClient), true)]
        [InlineData(nameof(WebHttpClient), false)]
        [InlineData(nameof(WebHttpClient), true)]
        public void LocalAddress_IsBoundForFixedAddressOrBalancing(string client, bool balance)
        {
            using var server = new TestServer();
            var p = TestServer.Parameters();
            var local = IPAddress.Parse("127.0.0.2");
            // Both the fixed IpAdress and a one-address LoadBalancerIPs pool must lead to binding
            // that same address.
            if (balance)
            {
                p.BalanceTraffic = true;
                p.LoadBalancerIPs = new ConcurrentBag<IPAddress> { local };
            }
            else
            {
                p.IpAdress = local;
            }

            WebClientResult result = TestServer.Fetch(client, server.Url, p);

            Assert.Equal("answer 1", result.Content);
            Assert.Equal(local, Assert.Single(server.Requests).RemoteAddress);
        }

        [Theory]
        [InlineData(0, ResponseCategory.Unknown)]
        [InlineData(100, ResponseCategory.Informational)]
        [InlineData(199, ResponseCategory.Informational)]
        [InlineData(200, ResponseCategory.Success)]
        [InlineData(299, ResponseCategory.Success)]
        [InlineData(302, ResponseCategory.Redirected)]
        [InlineData(404, ResponseCategory.ClientError)]
        [InlineData(499, ResponseCategory.ClientError)]
        [InlineData(500, ResponseCategory.ServerError)]
        [InlineData(599, ResponseCategory.ServerError)]
        [InlineData(600, ResponseCategory.Unknown)]
        public void StatusCategory_FollowsHundredsRange(int statusCode, ResponseCategory expected)
        {
            // Only the status code is set on a fresh result. The category follows its hundreds
            // digit, so 302 gives Redirected, while 0 and 600 fall outside 100 to 599 and give
            // Unknown.
            var result = new WebClientResult();
            result.Detail.Response.StatusCode = statusCode;

            Assert.Equal(expected, result.GetyResponseStatusCategory());
        }
    }
}
