/*
 * Defines ClientPreference, which names client implementations, and ResponseCategory, the status
 * classes GetUrl compares against Success to log failures.
 */
namespace syntax.Net.Web
{
    public enum ClientPreference
    {
        None,
        DotNetHttpClient,
        SyntaxWebClient_HttpWebRequest
    }
    public enum ResponseCategory
    {
        Unknown,
        Informational,
        Success,
        Redirected,
        ClientError,
        ServerError
    }
}
