using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Serialization;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Wrapper around WebResponse and JSON response to and from REST APIs.
    /// </summary>
    public class ServiceResponse
    {
        public HttpStatusCode StatusCode { get; set; }

        public string StatusCodeString { get => StatusCode.ToString(); }

        public CustomErrorType ErrorType { get; set; }

        public long? ContentLength { get; set; }

        public string Uri { get; set; }

        public string Data { get;set;}

        // this is the time taken by the remote call only as maintained by the server
        public double ApiTimeTaken { get; set; }

        public HttpResponseHeaders Headers { get; set; }

        public IEnumerable<Cookie> ResponseCookies { get; set; }

        #region Errors

        /// <summary>
        /// The error message in case of network failure, serialization errors or error from remote host
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Long form of the error message for debugging (like Exception string instead of just exception message)
        /// </summary>
        public string ErrorDetails { get; set; }

        public string ErrorData { get; set; }

        /// <summary>
        /// Indicates whether the response is returning OTR as UTC instead of local date time.
        /// </summary>
        public bool IsTimeOutOfSync { get; set; }

        public bool IsNetworkError { get; set; }

        #endregion

        #region Helper Properties

        /// <summary>
        /// 408 is also what this client sets for local timeouts and network failures, so IsTimeout
        /// covers both server and client timeouts.
        /// </summary>
        public bool IsTimeout { get => StatusCode == HttpStatusCode.RequestTimeout || StatusCode == HttpStatusCode.GatewayTimeout; }

        // bad gateway is being thrown for 1 platform timeout, let's make it different
        public bool IsInternalServerError { get => StatusCode == HttpStatusCode.InternalServerError || StatusCode == HttpStatusCode.BadGateway; }

        /// <summary>
        /// 505 is reused as a marker for TLS trust failures, set in ProcessException, not as a real
        /// HTTP version error.
        /// </summary>
        public bool IsSslTrustError { get => StatusCode == HttpStatusCode.HttpVersionNotSupported; }
        public bool IsBadRequest { get => StatusCode == HttpStatusCode.BadRequest; }
        public bool IsNotFound { get => StatusCode == HttpStatusCode.NotFound; }
        public bool IsForbidden { get => StatusCode == HttpStatusCode.Forbidden; }
        public bool IsUnauthorized { get => StatusCode == HttpStatusCode.Unauthorized; }

        // 419 already defined as 419 MisdirectedRequest == The request was directed at a server that is not able to produce a response.
        public bool IsCustomError { get => StatusCodeString == "420"; }

        // 201 Created is a success too.
        public bool IsSuccess
        {
            get {
                // 302 Found counts as success as well as 200, 201 and 204; a network error or
                // IsTimeOutOfSync overrides any status.
                return !IsNetworkError && !IsTimeOutOfSync && ((StatusCode == HttpStatusCode.OK ||
                        StatusCode == HttpStatusCode.Found ||
                        StatusCode == HttpStatusCode.Created) ||
                        StatusCode == HttpStatusCode.NoContent);
            }
        }

        #endregion
    }
}
