/*
 * Data types that GetUrl fills to report one call. WebClientResult holds the body text and a
 * detail object with request and response records, an operation ID, a total duration and an
 * optional error log. The error log collects one entry per failed try, each with its own request,
 * response and exception records, plus cumulative sizes, durations and the retry count.
 * GetyResponseStatusCategory maps the recorded status code to a category by its hundreds range.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace syntax.Net.Web
{
    /// <summary>
    /// One failed try; Request and Response start as empty records so they can be read even if
    /// never filled.
    /// </summary>
    public sealed class WebClientResultError : IWebClientResultError
    {
        public int Try { get; set; }
        public IWebClientResultException Exception { get; set; }
        public IWebClientResultRequest Request { get; set; }
        public IWebClientResultResponse Response { get; set; }

        public WebClientResultError()
        {
            Request = new WebClientResultRequest();
            Response = new WebClientResultResponse();
            // The struct's default value has a null Type and Message and a StatusCode of 0.
            Exception = default(WebClientResultException);
        }
    }

    public struct WebClientResultException : IWebClientResultException
    {
        public Type Type { get; set; }
        public string Message { get; set; }
        public int StatusCode { get; set; }
    }

    public sealed class WebClientResultErrorLog : IWebClientResultErrorLog
    {
        public long RequestContentLengthCumulated { get; set; }
        public long ResponseContentLengthCumulated { get; set; }
        public int Retries { get; set; }
        public TimeSpan RequestDurationCumulated { get; set; } = TimeSpan.Zero;
        /// <summary>
        /// Errors is null until set; GetUrl creates the list together with the log.
        /// </summary>
        public IList<IWebClientResultError> Errors { get; set; }
    }

    public sealed class WebClientResultRequest : IWebClientResultRequest
    {
        public DateTime End { get; set; }
        /// <summary>
        /// Start is taken at construction, so durations measured from it include any time before
        /// the request is sent.
        /// </summary>
        public DateTime Start { get; set; } = DateTime.Now;
        public TimeSpan Duration { get; set; } = TimeSpan.Zero;
        public long ContentLength { get; set; }
        public string ContentType { get; set; } = String.Empty;
        public string Content { get; set; } = String.Empty;
        public bool IsContentXml { get; set; }
        public string Method { get; set; } = String.Empty;
        public Uri RequestUri { get; set; }
        public string LocalIpAddress { get; set; } = String.Empty;
    }

    public sealed class WebClientResultResponse : IWebClientResultResponse
    {
        public long ContentLength { get; set; }
        public string ContentEncoding { get; set; } = String.Empty;
        public string ContentType { get; set; } = String.Empty;
        public string Content { get; set; } = String.Empty;
        public string Message { get; set; } = String.Empty;
        public bool IsFromCache { get; set; }
        public bool IsContentXml { get; set; }
        public int StatusCode { get; set; }
        /// <summary>
        /// Status starts as OK and StatusCode as 0; GetUrl sets both from the same response.
        /// </summary>
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
    }

    public sealed class WebClientResultDetail : IWebClientResultDetail
    {
        public IWebClientResultRequest Request { get; set; }
        public IWebClientResultResponse Response { get; set; }
        public string OperationID { get; set; } = String.Empty;
        public TimeSpan DurationTotal { get; set; } = TimeSpan.Zero;
        public IWebClientResultErrorLog ErrorLog { get; set; }
    }

    public sealed class WebClientResult
    {
        public IWebClientResultDetail Detail;
        /// <summary>
        /// Holds the body on success; on failure GetUrl puts error text or the marker -1 or -2
        /// here.
        /// </summary>
        public string Content = String.Empty;

        public WebClientResult()
        {
            Detail = new WebClientResultDetail()
            {
                Request = new WebClientResultRequest(),
                Response = new WebClientResultResponse()
            };
        }

        /// <summary>
        /// Classifies by hundreds range: 302 gives Redirected, 503 gives ServerError, and 0, the
        /// value before any response is recorded, gives Unknown.
        /// </summary>
        public ResponseCategory GetyResponseStatusCategory()
        {
            if (Detail.Response.StatusCode >= 100 && Detail.Response.StatusCode <= 199)
            {
                return ResponseCategory.Informational;
            }
            if (Detail.Response.StatusCode >= 200 && Detail.Response.StatusCode <= 299)
            {
                return ResponseCategory.Success;
            }
            if (Detail.Response.StatusCode >= 300 && Detail.Response.StatusCode <= 399)
            {
                return ResponseCategory.Redirected;
            }
            if (Detail.Response.StatusCode >= 400 && Detail.Response.StatusCode <= 499)
            {
                return ResponseCategory.ClientError;
            }
            if (Detail.Response.StatusCode >= 500 && Detail.Response.StatusCode <= 599)
            {
                return ResponseCategory.ServerError;
            }
            return ResponseCategory.Unknown;
        }
    }
}
