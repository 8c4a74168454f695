/*
 * Sends GET, POST/PUT and DELETE requests to a REST server and turns every outcome, including
 * timeouts and exceptions, into a ServiceResponse instead of throwing. Each call builds its own
 * HttpClient around a fresh CookieContainer, adds the Accept and locale headers, the saved support
 * code and the current user's token cookies, then races the request against a delay of the same
 * length as the timeout. State is shared through Data.Instance: settings and the current user are
 * read before each request, and the support code is read before and written back after each one.
 * GetWithRetry and PostWithRetry call Get and Post again only for timeouts and network errors, and
 * ParseCustomError turns status 420 bodies into typed errors.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Helper class for REST API calls using a proper JsonClient.
    /// </summary>
    public class ServiceHelper
    {
        /// <summary>
        /// Returns Data.Instance on every access; all settings, user tokens and the support code in
        /// this class are read and written through it.
        /// </summary>
        public static Data g { get { return Data.Instance; } }

        private static readonly bool LogResponse = true; // true if response should be logged, false otherwise
        private static readonly bool LogRequestBody = true; // true if request body should be logged, false otherwise
        
        /// <summary>
        /// Used in two ways: as the pause between retries, and as the milliseconds-per-second
        /// factor for the race delay in Get, Post and Delete (timeout 8 gives an 8000 ms delay).
        /// </summary>
        public const int SERVICE_RETRY_SLEEP_TIME = 1000; // sleep time 1 second, in milliseconds

        /// <summary>
        /// Number of tries for failed API calls.
        /// </summary>
        public static int ServiceRetryCount { get { return g.Settings.NetworkRetryCount; } }

        /// <summary>
        /// Response header name indicating the time taken by the Blue API call.
        /// </summary>
        public static string API_TIME_TAKEN_HEADER = "x-pb-api-time-taken-ms";

        public static string OKTA_REFRESH_TOKEN_HEADER = "okta_refresh_token";
        /// <summary>
        /// AUTH_TOKEN_HEADER and ACCESS_TOKEN_HEADER are used as cookie names scoped to
        /// Settings.HostURL, not as request headers.
        /// </summary>
        public static string AUTH_TOKEN_HEADER = "authToken";
        public static string ACCESS_TOKEN_HEADER = "access_token";
        public static string SESSION_AUTH_TOKEN_HEADER = "session";
        public static string USER_ID_HEADER = "user_id";
        public static string SUPPORT_CODE_HEADER = "x-pb-supportcode";
        public static string LOCALE_HEADER = "x-pb-locale";
        public static string FOUNDATION_APP_LOCALE_HEADER = "app-locale";


        /// <summary>
        /// Types of data content-types.
        /// </summary >
        public enum DataType
        {
            TEXT,
            XML,
            JSON,
            JPEG,
        }

        /// <summary>
        /// Maps the enum to a MIME string used both for Accept and, in Post, as the body's media
        /// type; TEXT becomes application/text, and text/plain is returned only for a value outside
        /// the four members.
        /// </summary>
        private static string GetDataTypeString(DataType dataType)
        {
            string s = "text/plain";

            if (dataType == DataType.JSON)
                s = "application/json";
            else if (dataType == DataType.XML)
                s = "application/xml";
            else if (dataType == DataType.TEXT)
                s = "application/text";
            else if (dataType == DataType.JPEG)
                s = "image/jpeg";

            return s;
        }
        #region GET

        /// <summary>
        /// Make an HTTP GET request to requested URL and wait for a response.
        /// </summary >
        /// <param name="url">The URL for the HTTP GET request.</param>
        /// <param name="timeout">Timeout in seconds for the async call (default 8 seconds).</param>
        /// <returns>The response with its raw content</returns>
        public static async Task<ServiceResponse> Get(string url, DataType dataType = DataType.JSON, int timeout = 8)
        {
            var startTime = DateTime.Now;

            var r = new ServiceResponse();

            Logger.Log(LogSeverity.Verbose, $"GET {url}");

            var content = string.Empty;

            var useBasicAuth = false;
            // The match is ordinal and on the end of the string, so a URL with a query string
            // after sys_setting does not switch to basic auth.
            if (url.EndsWith("/sys_setting", StringComparison.Ordinal))
                useBasicAuth = true;

            var cookieContainer = new CookieContainer();
            var handler = new HttpClientHandler {
                AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip,
                CookieContainer = cookieContainer,
            };

            var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds(timeout);

            var defaultHeaders = client.DefaultRequestHeaders;
            defaultHeaders.Add("Accept", GetDataTypeString(dataType));
            defaultHeaders.Add(LOCALE_HEADER, g.Settings.Locale);

            AddSupportCodeToRequest(defaultHeaders);

            // The basic-auth branch never adds the token cookies; when GetBasicAuthCredentials
            // returns nulls, the request goes out with neither credentials nor cookies.
            if (useBasicAuth) {
                var (username, password) = GetBasicAuthCredentials();
                if (username != null)
                    defaultHeaders.Authorization = AuthenticationHeaderBasic(username, password);

            } else {
                AddAuthToken(cookieContainer);
            }

            try {
                r.Uri = url;
                var cts = new CancellationTokenSource();

                // The request is raced against Task.Delay. If the delay wins, or the HttpClient
                // timeout has already cancelled the request, the code cancels it and throws
                // TaskCanceledException, which the catch below turns into a 408 response.
                var getTask = client.GetAsync(url, cts.Token);
                var t = await Task.WhenAny(getTask, Task.Delay(timeout*SERVICE_RETRY_SLEEP_TIME));
                // The IsCanceled check matters because reading Result on a cancelled task would
                // throw an AggregateException and land in the general catch instead of the timeout
                // path.
                if (getTask.IsCanceled || !getTask.IsCompleted) {
                    cts.Cancel();
                    throw new TaskCanceledException();
                }

                var response = getTask.Result;
                r.StatusCode = response.StatusCode;
                // The support code is saved before the status is checked, so error responses also
                // update g.SupportCode, and the next request sends it back.
                SaveSupportCodeFromResponse(response);

                r.ApiTimeTaken = GetApiTimeTaken(response);

                // Only 200 is treated as success here, so a 201 or 204 is still logged as ERR_GET
                // even though IsSuccess later accepts it.
                if (r.StatusCode != HttpStatusCode.OK) // note: not success
                {
                    r.ErrorMessage = r.StatusCodeString;
                    Logger.Log(LogSeverity.Error, $"ERR_GET {response.StatusCode}, SupportCode {g.SupportCode}, GET {url}");
                }

                // The body is read even on error statuses so ParseCustomError can read a 420 body
                // and callers get the server's error text in Data.
                content = await response.Content.ReadAsStringAsync();

                r.ContentLength = response.Content.Headers.ContentLength;

                r.Data = content; // serialized

                ParseCustomError(r);

                if (string.IsNullOrWhiteSpace(content)) {
                    Logger.Log(LogSeverity.Info, "Empty response");
                }

                if (r.IsSuccess) {
                    // Cookies are read back from the container for Settings.HostURL, so the list
                    // holds the auth cookies added before the call as well as any cookies the
                    // server set; cookies for another host are not included.
                    r.ResponseCookies = GetCookies(cookieContainer);

                    if (LogResponse) {
                    }
                }
            }

            catch (TaskCanceledException ex) {
                ProcessTaskCanceledExceptionIntoResponse(ex, Method.GET, url, r);
            } catch (Exception ex) {
                ex = ProcessException(ex, r);
                Logger.Log(LogSeverity.Error, $"GET {url}", ex);

            }

            // ApiTimeTaken is in milliseconds, so a header value of 1234 is logged as 1.234s.
            Logger.LogTimeTaken(startTime, $"API call: {(r.ApiTimeTaken / 1000):f3}s, Response size: {r.Data?.Length}, ContentLength(gzip): {r.ContentLength}");

            return r;
        }

        /// <summary>
        /// Returns 0 when the header is missing or not a number, because TryParse sets its out
        /// value to 0 on failure.
        /// </summary>
        private static double GetApiTimeTaken(HttpResponseMessage response)
        {
            string value = GetResponseHeader(response, API_TIME_TAKEN_HEADER);
            double timeTaken;
            double.TryParse(value, out timeTaken);

            return timeTaken;
        }

        /// <summary>
        /// Nothing is added until a support code has been received from an earlier response.
        /// </summary>
        internal static void AddSupportCodeToRequest(HttpRequestHeaders defaultHeaders)
        {
            if (g.SupportCode != null) {
                defaultHeaders.Add(SUPPORT_CODE_HEADER, g.SupportCode);
            }
        }

        private static void SaveSupportCodeFromResponse(HttpResponseMessage response)
        {
            var supportCode = GetResponseHeader(response, SUPPORT_CODE_HEADER);
            if (supportCode != null)
                g.SupportCode = supportCode;
        }

        /// <summary>
        /// Adds the authToken of user to request as cookie
        /// </summary>
        internal static void AddAuthToken(CookieContainer cookieContainer)
        {
            // The cookie is added only when a user is signed in and has a token. The access-token
            // cookie is added either way, so callers get both cookies from this one call.
            var authToken = g.CurrentUser?.AuthToken;
            if (authToken != null) {
                var uri = new Uri(g.Settings.HostURL);
                cookieContainer.Add(uri, new Cookie(AUTH_TOKEN_HEADER, authToken));
            }

            AddAccessToken(cookieContainer);
        }

        internal static void AddAccessToken(CookieContainer cookieContainer)
        {
            var accessToken = g.CurrentUser?.AccessToken;
            if (accessToken != null) {
                var uri = new Uri(g.Settings.HostURL);
                cookieContainer.Add(uri, new Cookie(ACCESS_TOKEN_HEADER, accessToken));
            }
        }

        /// <summary>
        /// Returns all cookies for the request
        /// </summary>
        static IEnumerable<Cookie> GetCookies(CookieContainer cookieContainer)
        {
            var uri = new Uri(g.Settings.HostURL);
            var cookies = cookieContainer.GetCookies(uri).Cast<Cookie>();

            return cookies;
        }

        /// <summary>
        /// Gets a Cookie Value by name.
        /// </summary>
        /// <param name="response"></param>
        /// <param name="cookieName"></param>
        /// <returns></returns>
        public static string GetCookie(ServiceResponse response, string cookieName)
        {
            // Returns an empty string when the response has no cookie list, but null when the list
            // exists and has no cookie with that name.
            var value = string.Empty;

            if (response.ResponseCookies != null) {
                // The name match ignores case, and when the name occurs more than once, the last
                // matching cookie wins.
                var cookie = response.ResponseCookies.LastOrDefault(o => o.Name.Equals(cookieName, StringComparison.OrdinalIgnoreCase));
                value = cookie?.Value;
            }

            return value;
        }

        /// <summary>
        /// Gets cookie object by cookie name
        /// </summary>
        public static Cookie GetCookieObject(ServiceResponse response, string cookieName)
        {
            // Unlike GetCookie, this reads ResponseCookies without a null check; that property is
            // set only for successful GET and POST responses.
            var value = response.ResponseCookies.LastOrDefault(o => o.Name.Equals(cookieName, StringComparison.OrdinalIgnoreCase));

            return value;
        }

        /// <summary>
        /// Returns only the first value of the header, or null if it is absent; content headers
        /// such as Content-Length are kept in a separate collection and are not found here.
        /// </summary>
        public static string GetResponseHeader(HttpResponseHeaders headers, string headerName)
        {
            string result = null;
            IEnumerable<string> values;

            var foundProp = headers.TryGetValues(headerName, out values);
            if (foundProp) {
                result = values.FirstOrDefault();
            }

            return result;
        }

        /// <summary>
        /// Returns the value of specified response header. 
        /// </summary>
        /// <param name="response">HTTP Response to look for the header</param>
        /// <param name="headerName">The name of the header</param>
        /// <returns>The value of the header if found, null otherwise.</returns>
        public static string GetResponseHeader(HttpResponseMessage response, string headerName)
        {
            var result = GetResponseHeader(response.Headers, headerName);

            return result;
        }

        /// <summary>
        /// Sets status 408 so IsTimeout is true and the retry wrappers try again; IsNetworkError is
        /// left unchanged.
        /// </summary>
        static void ProcessTaskCanceledExceptionIntoResponse(Exception ex, Method method, string url, ServiceResponse response)
        {
            response.ErrorMessage = ex.Message;
            response.ErrorDetails = ex.ToString();
            response.StatusCode = HttpStatusCode.RequestTimeout;
        }

        /// <summary>
        /// Returns null when the response is null or reading fails; the read error is logged and
        /// not rethrown.
        /// </summary>
        static string ReadResponseStream(WebResponse response)
        {
            string content = null;
            if (response != null) {
                try {
                    using (var sr = new StreamReader(response.GetResponseStream())) {
                        content = sr.ReadToEnd();
                        if (string.IsNullOrWhiteSpace(content)) {
                            Logger.Log(LogSeverity.Info, "Empty response");
                        }
                    }
                } catch (Exception ex) {
                    Logger.Log(LogSeverity.Error, $"ERR_READ_RESPONSE_STREAM {ex.Message}", ex);
                }
            }

            return content;
        }

        /// <summary>
        /// Make an HTTP GET request to requested URL with retry logic and wait for a response.
        /// </summary >
        /// <param name="url">The URL for the HTTP GET request.</param>
        /// <returns>The response with its raw content</returns>
        public static async Task<ServiceResponse> GetWithRetry(string url, DataType dataType = DataType.JSON, bool doRetry = true, Timeout timeout = Timeout.DEFAULT)
        {
            var response = new ServiceResponse();

            var tryNumber = 0;

            // Negative Timeout values mean the timeout grows by 3 seconds on each retry. For
            // example, a member with value -10 gives 10, 13 and 16 seconds over three tries; a
            // positive value keeps the same timeout for every try.
            var timeoutSecs = Math.Abs((int) timeout); // response time out in seconds (we could potentially get this from previous response time out value)
            bool shouldRetry;
            do {
                shouldRetry = false;

                if (tryNumber > 0)
                {
                    if (timeout < 0)
                        timeoutSecs += 3;

                    Logger.Log(LogSeverity.Info, $"Retry #{tryNumber}, Timeout: {timeoutSecs}");
                }

                // tryNumber counts calls made, so ServiceRetryCount is the total number of
                // attempts, retries included; a count of 1 or less means a single attempt.
                tryNumber++;

                response = await Get(url, dataType, timeoutSecs);

                // Only timeouts (408/504) and network errors are retried. HTTP errors such as 500,
                // 401 or 420 are returned after the first try.
                if (!response.IsSuccess & doRetry && tryNumber < ServiceRetryCount) {
                    if (response.IsTimeout || response.IsNetworkError) {
                        shouldRetry = true;
                        await Task.Delay(SERVICE_RETRY_SLEEP_TIME);
                    }
                }
            } while (shouldRetry && tryNumber < ServiceRetryCount);

            return response;
        }

        /// <summary>
        /// Make an HTTP POST/PUT request to requested URL with retry logic and wait for a response.
        /// </summary >
        /// <param name="url">The URL for the HTTP POST/PUT request.</param>
        /// <param name="body">The Body content of  the request</param>
        /// <returns>The response with its raw content</returns>
        public static async Task<ServiceResponse> PostWithRetry(string url, string body, Method method = Method.POST, DataType dataType = DataType.JSON, bool doRetry = true, Timeout timeout = Timeout.DEFAULT,Dictionary<string,string> headers = null, Cookie cookie=null)
        {
            var response = new ServiceResponse();

            var tryNumber = 0;

            // Same retry and timeout-growth rules as GetWithRetry, but each attempt resends the
            // same body, headers and extra cookie through Post.
            var timeoutSecs = Math.Abs((int) timeout);
            bool shouldRetry;
            do {
                shouldRetry = false;

                if (tryNumber > 0)
                {
                    if (timeout < 0)
                        timeoutSecs += 3;

                    Logger.Log(LogSeverity.Info, $"Retry #{tryNumber}, Timeout: {timeoutSecs}");
                }

                tryNumber++;

                response = await Post(url, body, method, dataType, timeoutSecs,headers,cookie);

                if (!response.IsSuccess & doRetry && tryNumber < ServiceRetryCount) {
                    if (response.IsTimeout || response.IsNetworkError) {
                        shouldRetry = true;
                        await Task.Delay(SERVICE_RETRY_SLEEP_TIME);
                    }
                }
            } while (shouldRetry && tryNumber < ServiceRetryCount);

            return response;
        }

        #endregion GET

        #region PUT/POST

        /// <summary>
        /// Do an HTTP POST to a given url with the supplied body.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="body"></param>
        /// <param name="method"></param>
        /// <param name="dataType"></param>
        /// <param name="timeout"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        public static async Task<ServiceResponse> Post(string url, object body, Method method = Method.POST, DataType dataType = DataType.JSON, int timeout = 8, Dictionary<string, string> headers = null, Cookie cookie=null)
        {
            var response = new ServiceResponse();

            var startTime = DateTime.Now;

            Logger.Log(LogSeverity.Verbose, $"{method.ToString()} URL: {url}");
            if (body is string) {
                if (LogRequestBody) {

                    var length = body != null ? ((string)body).Length : 0;
                }
            }

            var cookieContainer = new CookieContainer();
            var handler = new HttpClientHandler {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                CookieContainer = cookieContainer,
            };

            var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromSeconds( timeout);

            var dataTypeString = GetDataTypeString(dataType);

            var defaultHeaders = client.DefaultRequestHeaders;
            defaultHeaders.Add("Accept", dataTypeString);
            defaultHeaders.Add(LOCALE_HEADER, g.Settings.Locale);

            // A null body becomes an empty string so ToString below cannot fail; a non-string body
            // is sent as its ToString() text and is not serialized here.
            if (body == null) body = string.Empty;

            HttpContent httpContent = new StringContent(body.ToString(), UTF8Encoding.UTF8, dataTypeString);

            AddSupportCodeToRequest(defaultHeaders);

            AddAuthToken(cookieContainer);

            // CookieContainer.Add(Cookie) needs the cookie to have a Domain. This and the header
            // loop run before the try, so a rejected cookie or header throws to the caller instead
            // of becoming an error response.
            if(cookie != null)
                cookieContainer.Add(cookie);

            // The user ID goes in a header here, while GET and DELETE requests carry no user ID
            // header.
            if (g.CurrentUser != null)
            {
                var userID = g.CurrentUser.ID;
                defaultHeaders.Add(USER_ID_HEADER, userID.ToString());
            }

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Caller headers are added after the defaults, so Add throws if a caller
                    // passes a name that was already added as a single-value header, such as
                    // Accept.
                    defaultHeaders.Add(header.Key, header.Value);
                }
            }


            try {
                response.Uri = url;
                var cts = new CancellationTokenSource();
               
                // Any method other than PUT, including DELETE or GET, is sent as a POST.
                var postTask = method == Method.PUT ? client.PutAsync(url, httpContent, cts.Token) : client.PostAsync(url, httpContent, cts.Token);
                var t= await Task.WhenAny(postTask, Task.Delay(timeout*SERVICE_RETRY_SLEEP_TIME));
                if (postTask.IsCanceled||!postTask.IsCompleted)
                {
                    cts.Cancel();
                    throw new TaskCanceledException();
                }
                var restResponse=postTask.Result;
                response.StatusCode = restResponse.StatusCode;
                response.Data = await restResponse.Content.ReadAsStringAsync();
                // Only Post keeps the response headers on the ServiceResponse; Get and Delete
                // leave Headers null.
                response.Headers = restResponse.Headers;

                SaveSupportCodeFromResponse(restResponse);

                response.ApiTimeTaken = GetApiTimeTaken(restResponse);

                if (response.IsSuccess) {
                    response.ResponseCookies = GetCookies(cookieContainer);

                    if (LogResponse) {
                        Logger.LogTimeTaken(startTime, $"Response Status: {response.StatusCode}");
                    }
                }
                else {
                    // Unlike Get, custom errors are parsed only when the call failed, which covers
                    // 420 because IsSuccess never includes it.
                    ParseCustomError(response);

                    if (body is string) {
                        if (url.EndsWith("login?mobile", StringComparison.OrdinalIgnoreCase))
                            body = Util.ObfuscatePassword((string)body);

                        // A 409 Conflict response is not logged.
                        if (response.StatusCode != HttpStatusCode.Conflict) {
                            Logger.Log("ServiceHelper.Post", LogSeverity.Error, "{0} {1} | Size {2}\n{3}\nResponse: {4}\n{5}",
                                method.ToString(), url, body != null ? ((string)body).Length : 0, body, restResponse.StatusCode, response.Data);
                        }
                    }
                }
            }

            catch (TaskCanceledException ex) {
                ProcessTaskCanceledExceptionIntoResponse(ex, method, url, response);
            } catch (Exception ex) {
                ex=ProcessException(ex, response);
                // For the login URL the body is not logged at all in the exception path.
                var loggedBody = url != null && url.EndsWith("login?mobile", StringComparison.OrdinalIgnoreCase) ? null : body;
                Logger.Log(LogSeverity.Error, $"{method} {url}\n{loggedBody}", ex);

            }

            return response;
        }
        /// <summary>
        /// Process general exceptions to Response
        /// </summary>
        /// <param name="ex"></param>
        ///<param name="response"></param>
        public static Exception  ProcessException(Exception ex, ServiceResponse response)
        {
            Exception ssl_exception = null;
            // Looks two InnerException levels down for a WebException whose status is
            // TrustFailure.
            ssl_exception = ex.InnerException?.InnerException;
            if (ssl_exception is WebException &&
                ((WebException)ssl_exception).Status == WebExceptionStatus.TrustFailure) {
                ex = ssl_exception;
                // Status 505 is reused to carry the trust failure; IsSslTrustError reads it back.
                // The returned exception is the inner one, so callers log that message.
                response.StatusCode = HttpStatusCode.HttpVersionNotSupported;
            }
            else {
                // Every other exception is reported as a 408, so IsTimeout is also true for it.
                response.StatusCode = HttpStatusCode.RequestTimeout;
            }
            response.IsNetworkError = true;
            response.ErrorMessage = ex.Message;
            response.ErrorDetails = ex.ToString();

            return ex;
        }


        static void ParseCustomError(ServiceResponse response)
        {
            // IsCustomError compares StatusCodeString with "420"; HttpStatusCode has no named
            // member for 420, so ToString gives the digits.
            if (response.IsCustomError) {
                try {
                    // The body must be a JSON object with an integer "type". A missing type or a
                    // non-object body throws, and the outer catch logs it and leaves ErrorType
                    // unset.
                    var json = Util.ParseJsonExcludingNulls(response.Data) as JObject;
                    var type = (int)json["type"];
                    var message = string.Empty;

                    try {
                        // The cast also throws when "message" is an object, as in the device-limit
                        // shape below; message then stays empty.
                        message = (string)json["message"];
                    } catch (Exception) {
                        // ignored, for "message": null cases
                    }

                    response.ErrorType = (CustomErrorType)type;
                    response.ErrorMessage = message;

                    if (response.ErrorType == CustomErrorType.DeviceLimitReached) {
                        Logger.Log(LogSeverity.Error, "ERR_MAX_DEVICE_LIMIT_REACHED Max device limit reached");

                        int maxDevices = 0;
                        try {
                            // max_devices is read from data.max_devices first, then from
                            // message.max_devices. If neither exists, the second cast throws to
                            // the outer catch and ErrorData stays unset.
                            maxDevices = (int)json["data"]["max_devices"];
                        }
                        catch {
                            maxDevices = (int)json["message"]["max_devices"];
                        }
                        response.ErrorData = maxDevices.ToString();
                    }
                } catch (Exception ex) {
                    Logger.Log(LogSeverity.Error, "Error parsing response: " + response.Data, ex);
                }
            }
        }
        #endregion

        #region DELETE

        /// <summary>
        /// Do an HTTP DELETE. 
        /// </summary>
        /// <param name="url">The URL to request.</param>
        /// <param name="timeout">Timeout in seconds for the async call.</param>
        /// <returns></returns>
        public static async Task<ServiceResponse> Delete(string url, Timeout timeout = Timeout.SHORT, Cookie cookie=null )
        {
            var r = new ServiceResponse();

            Logger.Log(LogSeverity.Verbose, "DELETE " + url);

            var cookieContainer = new CookieContainer();
            var handler = new HttpClientHandler {
                CookieContainer = cookieContainer,
            };

            var client = new HttpClient(handler);
            // The Timeout value is used as seconds directly, with no Math.Abs as in the retry
            // wrappers. No Accept, locale or decompression settings are added for DELETE.
            client.Timeout = TimeSpan.FromSeconds((int) timeout);

            var defaultHeaders = client.DefaultRequestHeaders;

            AddSupportCodeToRequest(defaultHeaders);

            AddAuthToken(cookieContainer);
            if(cookie != null)
                cookieContainer.Add(cookie);

            try {
                var cts = new CancellationTokenSource();
                var getTask = client.DeleteAsync(url, cts.Token);
                var t = await Task.WhenAny(getTask, Task.Delay((int)timeout*SERVICE_RETRY_SLEEP_TIME));
                // Only completion is checked. A DeleteAsync task cancelled by the HttpClient
                // timeout passes this check, then reading Result throws and the general catch
                // below marks it as a network error.
                if (!getTask.IsCompleted)
                {
                    cts.Cancel();
                    throw new TaskCanceledException();
                }
                var response = getTask.Result;
                
                r.StatusCode = response.StatusCode;

                SaveSupportCodeFromResponse(response);

                if (r.StatusCode != HttpStatusCode.OK) // note: not success
                {
                    r.ErrorMessage = r.StatusCodeString;
                    Logger.Log(LogSeverity.Error, $"ERR_DELETE {r.StatusCode}: DELETE {url}");
                }

                var content = await response.Content.ReadAsStringAsync();
                r.Data = content;
                if (r.IsSuccess) {
                }

            } 
            catch (TaskCanceledException ex) {
                ProcessTaskCanceledExceptionIntoResponse(ex, Method.DELETE, url, r);
            } 

            catch (Exception ex)
            {
                // This path sets IsNetworkError without calling ProcessException, so StatusCode
                // stays 0 and no trust failure is detected.
                r.IsNetworkError = true;
                r.ErrorMessage = ex.Message;
                r.ErrorDetails = ex.ToString();
                Logger.Log(LogSeverity.Error, "DELETE " + url, ex);
            }

            return r;
        }


        #endregion

        /// <summary>
        /// Builds a new request with the same method, URI, version, properties and headers. The
        /// content is buffered into a MemoryStream so the copy has its own readable body, and the
        /// content headers are copied onto it.
        /// </summary>
        public static async Task<HttpRequestMessage> CloneHttpRequestMessageAsync(HttpRequestMessage req)
        {
            var clone = new HttpRequestMessage(req.Method, req.RequestUri);

            var ms = new MemoryStream();
            if (req.Content != null) {
                await req.Content.CopyToAsync(ms).ConfigureAwait(false);
                ms.Position = 0;
                clone.Content = new StreamContent(ms);

                // Copy the content headers
                if (req.Content.Headers != null)
                    foreach (var h in req.Content.Headers)
                        clone.Content.Headers.Add(h.Key, h.Value);
            }

            clone.Version = req.Version;

            foreach (KeyValuePair<string, object> prop in req.Properties) {
                clone.Properties.Add(prop);
            }

            foreach (KeyValuePair<string, IEnumerable<string>> header in req.Headers) {
                // TryAddWithoutValidation copies header values as they are, without the format
                // checks Add would apply.
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return clone;
        }

        /// <summary>
        /// Buffers the content and returns it as text, or null when the request has no content.
        /// </summary>
        public static async Task<string> GetHttpRequestMessageContentAsync(HttpRequestMessage req)
        {
            string content = null;

            var ms = new MemoryStream();
            if (req.Content != null) {
                await req.Content.CopyToAsync(ms).ConfigureAwait(false);
                ms.Position = 0;

                var stream = new StreamContent(ms);
                content = await stream.ReadAsStringAsync();
            }

            return content;
        }

        public static AuthenticationHeaderValue AuthenticationHeaderBasic(string username, string password)
        {
            // The credentials are joined as "username:password" and then Base64-encoded, as the
            // Basic scheme requires.
            var credentials = Util.ToBase64Encode(username + ":" + password);
            var ah = new AuthenticationHeaderValue("Basic", credentials);
            return ah;
        }

        public static (string, string) GetBasicAuthCredentials()
        {
            // DEV and SANDBOX share one credential pair, and QA1 to QA4 share another.
            switch (g.Settings.Environment) {
                case Environments.DEV:
                case Environments.SANDBOX:
                    return ("DEV_BASIC_AUTH_USERNAME", "DEV_BASIC_AUTH_PASSWORD");
                case Environments.QA1:
                case Environments.QA2:
                case Environments.QA3:
                case Environments.QA4:
                    return ("QA_BASIC_AUTH_USERNAME", "QA_BASIC_AUTH_PASSWORD");
            }

            // Environments not listed here (PROD, the default, among them) have no basic-auth
            // credentials: their sys_setting GET is sent without them.
            return (null, null);
        }
    }
}
