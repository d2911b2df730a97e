/*
 * Example: fetches the URL given as the first argument with WebHttpClient.GetUrl, POSTing the second
 * argument when one is given, and prints the status, its category and the content. The form
 * "shorten <longUrl> <accessToken> <endpoint>" prints what Bitly.shortenUrl returns instead.
 */
using System;
using syntax.Net.Web;

namespace syntax.Net.Web.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "shorten")
            {
                Bitly.ShortenEndpoint = args[3];
                Console.WriteLine(Bitly.shortenUrl(args[1], args[2]));
                return;
            }
            var parameters = new WebClientParameters()
            {
                RequestTimeout = 10000,
                RequestReadWriteTimeout = 10000,
                RequestKeepAlive = true,
                RequestAllowAutoRedirect = true,
                RequestMaximumAutomaticRedirections = 5,
                ServicePointConnectionLimit = 10,
                FetchRetries = 3,
                CollectStats = true
            };
            var client = new WebHttpClient(parameters);
            WebClientResult result = client.GetUrl(args[0], null, args.Length > 1 ? args[1] : null, parameters.FetchRetries, parameters, "example", null);
            Console.WriteLine("Status: {0} ({1})", result.Detail.Response.StatusCode, result.GetyResponseStatusCategory());
            Console.WriteLine(result.Content);
        }
    }
}
