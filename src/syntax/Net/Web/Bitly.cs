/*
 * Shortens a link through the public link-shortening service's REST endpoint. It returns the
 * original link when the HTTP call throws or answers with a non-OK status, in HTTP or in its JSON.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace syntax.Net.Web
{
	public class Bitly
	{
		/// <summary>
		/// The shorten endpoint that shortenUrl sends its query to; a caller may point it elsewhere.
		/// </summary>
		public static string ShortenEndpoint = "https://api-ssl.bitly.com/v3/shorten";

		public Bitly()
		{
		}

		/// <summary>
		/// The long link is URL-encoded so that any &amp; or ? inside it stays part of the longUrl
		/// parameter and doesn't split the query.
		/// </summary>
		public static String shortenUrl(string longUrl, string accessToken)
		{
			string ret = longUrl;

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
				String.Format("{0}?access_token={1}&longUrl={2}", ShortenEndpoint, accessToken, HttpUtility.UrlEncode(longUrl)));
			// Timeout is in milliseconds, so a call waits at most ten seconds; on timeout a
			// WebException lands in the catch block.
			request.Timeout = 10000;

			try
			{
				using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

				if (response.StatusCode == System.Net.HttpStatusCode.OK)
				{
					Stream responseStream = response.GetResponseStream();
					StreamReader readStream = new StreamReader(responseStream, Encoding.UTF8);
					var responseString = readStream.ReadToEnd();
					readStream.Close();
					dynamic jsonResponse = JsonConvert.DeserializeObject(responseString);
					// The service reports its own status in the JSON body, so HTTP 200 alone isn't
					// taken as success; the short link is read from data.url, else the long link stays.
					if (Convert.ToInt32(jsonResponse["status_code"].Value) == 200)
					{
						ret = Convert.ToString(jsonResponse["data"]["url"].Value);
					}
					return ret;
				}
				else
				{
					return longUrl; // Return the original string.
				}
			}
			catch (WebException webEx)
			{
				if (webEx.Response != null)
				{
					using (var stream = webEx.Response.GetResponseStream())
					using (var reader = new StreamReader(stream, Encoding.GetEncoding("utf-8")))
					{
						reader.ReadToEnd();
					}
				}
				return longUrl;
			}
		}
	}
}
