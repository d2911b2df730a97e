/*
 * Describes the shape of a fetch result. IWebClientResultDetail holds the operation ID, the total
 * duration, one request record, one response record and an optional error log. The error log keeps
 * one IWebClientResultError per failed attempt, each pairing the request, response and exception
 * of that try. It also holds cumulative request and response lengths, cumulative duration and a
 * retry count. GetUrl fills these records as its attempts run.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace syntax.Net.Web
{
    public interface IWebClientResultError
    {
        IWebClientResultException Exception { get; set; }
        IWebClientResultRequest Request { get; set; }
        IWebClientResultResponse Response { get; set; }
        /// <summary>
        /// 1-based attempt number; GetUrl sets it to the count of errors already recorded plus one.
        /// </summary>
        int Try { get; set; }
    }
    public interface IWebClientResultErrorLog
    {
        IList<IWebClientResultError> Errors { get; set; }
        long RequestContentLengthCumulated { get; set; }
        TimeSpan RequestDurationCumulated { get; set; }
        long ResponseContentLengthCumulated { get; set; }
        /// <summary>
        /// Counts only retries started after a WebException; other exceptions add an error but end
        /// the attempts, so this never exceeds the number of errors.
        /// </summary>
        int Retries { get; set; }
    }
    public interface IWebClientResultException
    {
        string Message { get; set; }
        int StatusCode { get; set; }
        Type Type { get; set; }
    }
    public interface IWebClientResultRequest
    {
        string Content { get; set; }
        bool IsContentXml { get; set; }
        long ContentLength { get; set; }
        string ContentType { get; set; }
        TimeSpan Duration { get; set; }
        DateTime End { get; set; }
        string LocalIpAddress { get; set; }
        string Method { get; set; }
        Uri RequestUri { get; set; }
        DateTime Start { get; set; }
    }
    public interface IWebClientResultResponse
    {
        string Content { get; set; }
        bool IsContentXml { get; set; }
        string ContentEncoding { get; set; }
        long ContentLength { get; set; }
        string ContentType { get; set; }
        bool IsFromCache { get; set; }
        string Message { get; set; }
        HttpStatusCode Status { get; set; }
        int StatusCode { get; set; }
    }
    public interface IWebClientResultDetail
    {
        TimeSpan DurationTotal { get; set; }
        IWebClientResultErrorLog ErrorLog { get; set; }
        string OperationID { get; set; }
        IWebClientResultRequest Request { get; set; }
        IWebClientResultResponse Response { get; set; }
    }
}
