/*
 * Holds HTTP client settings as plain public fields with no defaults or checks, so each starts at
 * zero, false or null until the caller sets it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace syntax.Net.Web
{
	public sealed class WebClientParameters
	{
		public Encoding Encoding;
		public string FetchMethod;
		public bool BalanceTraffic;
		public int RequestTimeout;
		public int RequestReadWriteTimeout;
		public int ServicePointConnectionLimit;
		public int ServicePointConnectionLeaseTimeout;
		public bool ServicePointExpect100Continue;
		public int ServicePointMaxIdleTime;
		public bool ServicePointUseNagleAlgorithm;
		public bool RequestKeepAlive;
		public bool PreAuthenticate;
		public bool UnsafeAuthenticatedConnectionSharing;
		public bool RequestAllowAutoRedirect;
		public bool RequestSendChunked;
		public int RequestMaximumAutomaticRedirections;
		public int FetchRetries;
		public int DebugLevel;
		public string AuthenticationMethod;
		public string RequestContentType;
		public string RequestUserAgent;
		/// <summary>
		/// Concurrent collections let headers and load-balancer addresses be added from several
		/// threads without extra locking.
		/// </summary>
		public ConcurrentDictionary<string, string> RequestHeaders;
		public ConcurrentBag<IPAddress> LoadBalancerIPs;
		public IPAddress IpAdress;
		public bool CollectStats;
		public ClientPreference HttpClientPreference;
	}
}
