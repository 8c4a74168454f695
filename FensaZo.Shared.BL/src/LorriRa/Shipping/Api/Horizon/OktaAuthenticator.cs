/*
 * Runs a four-step login chain and returns a refresh token. First a client-credentials access
 * token is fetched from a gateway. That token and the caller's username and password are exchanged
 * for a session token. The session token buys an authorization code from a non-redirected
 * authorize request, and the code is finally traded for the refresh token. The constructor fills
 * both config objects for one environment, and GetTokenAsync runs the steps in order, feeding each
 * step's ServiceResponse.Data into the next. All HTTP goes through SendAsync, which clones the
 * request for each attempt, grows the timeout and retries timeouts and network errors, logging
 * traffic with the Authorization header and bodies redacted.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorriRa.Shipping.Api.Horizon.Entities.Configuration;
using LorriRa.Shipping.Api.Horizon.Enums;
using FensaZo.Shared.BL;

namespace LorriRa.Shipping.Api.Horizon
{
    class OktaAuthenticator
    {
        /// <summary>
        /// Filled once in the constructor and only read afterwards: _oktaConfig serves the
        /// authorize and token steps, _saasConfig the access-token and session-token steps.
        /// </summary>
        readonly HorizonOktaConfig _oktaConfig;
        readonly SaasE2eConfig _saasConfig;    
        
        /// <summary>
        /// Two switches: the first sets credentials and gateway URIs by non-production or
        /// production group, and the second sets the authorize and token URIs. An enum value
        /// missing from either switch throws ArgumentOutOfRangeException, so a new environment
        /// needs a case in both.
        /// </summary>
        public OktaAuthenticator(HorizonEnvironmentType environment)
        {                       
            _oktaConfig = new HorizonOktaConfig();
            _saasConfig = new SaasE2eConfig();

            switch (environment)
            {
                case HorizonEnvironmentType.Dev:
                case HorizonEnvironmentType.Qa:
                case HorizonEnvironmentType.Demo:
                case HorizonEnvironmentType.Staging:
                    _saasConfig.Username = "<NONPROD_API_KEY>";
                    _saasConfig.Password = "<NONPROD_API_SECRET>";
                    _saasConfig.AccessTokenUri = "https://api-qa.gateway.example/oauth/token";
                    _saasConfig.SessionTokenUri = "https://api-qa.gateway.example/saase2e/v3/securityServices/login";
                    _oktaConfig.ClientID = "<NONPROD_OKTA_CLIENT_ID>";
                    _oktaConfig.ClientSecret = "<NONPROD_OKTA_CLIENT_SECRET>";
                    break;
                case HorizonEnvironmentType.PreProd:
                case HorizonEnvironmentType.Production:
                    _saasConfig.Username = "<PROD_API_KEY>";
                    _saasConfig.Password = "<PROD_API_SECRET>";
                    _saasConfig.AccessTokenUri = "https://api.gateway.example/oauth/token";
                    _saasConfig.SessionTokenUri = "https://api.gateway.example/saase2e/v3/securityServices/login";
                    _oktaConfig.ClientID = "<PROD_OKTA_CLIENT_ID>";
                    _oktaConfig.ClientSecret = "<PROD_OKTA_CLIENT_SECRET>";
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(environment), environment, null);
            }

            // Dev, Qa, Demo and Staging are listed separately but currently receive identical
            // URIs, and PreProd shares Production's values.
            switch (environment)
            {
                case HorizonEnvironmentType.Dev:
                    _oktaConfig.OktaAuthorizeUri = "https://identity-preview.example/oauth2/<NONPROD_AUTH_SERVER_ID>/v1/authorize";
                    _oktaConfig.OktaTokenUri = "https://identity-preview.example/oauth2/<NONPROD_AUTH_SERVER_ID>/v1/token";
                    break;
                case HorizonEnvironmentType.Qa:
                    _oktaConfig.OktaAuthorizeUri = "https://identity-preview.example/oauth2/<NONPROD_AUTH_SERVER_ID>/v1/authorize";
                    _oktaConfig.OktaTokenUri = "https://identity-preview.example/oauth2/<NONPROD_AUTH_SERVER_ID>/v1/token";
                    break;
                case HorizonEnvironmentType.Demo:
                    _oktaConfig.OktaAuthorizeUri = "https://identity-preview.example/oauth2/<NONPROD_AUTH_SERVER_ID>/v1/authorize";
                    _oktaConfig.OktaTokenUri = "https://identity-preview.example/oauth2/<NONPROD_AUTH_SERVER_ID>/v1/token";
                    break;
                case HorizonEnvironmentType.Staging:
                    _oktaConfig.OktaAuthorizeUri = "https://identity-preview.example/oauth2/<NONPROD_AUTH_SERVER_ID>/v1/authorize";
                    _oktaConfig.OktaTokenUri = "https://identity-preview.example/oauth2/<NONPROD_AUTH_SERVER_ID>/v1/token";
                    break;
                case HorizonEnvironmentType.PreProd:
                case HorizonEnvironmentType.Production:
                    _oktaConfig.OktaAuthorizeUri = "https://identity.example/oauth2/<PROD_AUTH_SERVER_ID>/v1/authorize";
                    _oktaConfig.OktaTokenUri = "https://identity.example/oauth2/<PROD_AUTH_SERVER_ID>/v1/token";
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(environment), environment, null);
            }
        }


        /// <summary>
        /// On success, Data holds the refresh token. On failure, the response is the one from the
        /// first failing step and later steps are skipped.
        /// </summary>
        public async Task<ServiceResponse> GetTokenAsync(string user, string password)
        {
            // Start time for one timing log entry that covers all four calls together.
            DateTime start = DateTime.Now;

            ServiceResponse response=new ServiceResponse();

            try
            {               
                response = await GetAccessTokenAsync();

                if (response.IsSuccess)
                {
                    string accessToken = response.Data;
                    response = await GetSessionTokenAsync(accessToken, user, password);
                }

                if (response.IsSuccess)
                {
                    string sessionToken = response.Data;
                    response = await GetAuthenticationCodeAsync(sessionToken);
                }

                if (response.IsSuccess)
                {
                    string oktaCode = response.Data;
                    response = await GetOktaTokenAsync(oktaCode);
                }                
            }
            catch (Exception ex)
            {                
                Logger.Log(LogSeverity.Error, "Exception getting Okta Token", ex);
                response.StatusCode =HttpStatusCode.NotFound;
            }
                       
            // Failures from any step are logged here once, using whatever ErrorMessage that step
            // left.
            if (!response.IsSuccess)
            {
                Logger.Log(LogSeverity.Error, response.ErrorMessage, null);
            }

            Logger.LogTimeTaken(start, "GetTokenAsync - Okta calls");
            
            return response;
        }

        /// <summary>
        /// allowAutoRedirect is false for the authorize step so its redirect Location header can be
        /// read, and doRetry is turned off for the authorize and code-exchange calls. A new handler
        /// and client are built on every call.
        /// </summary>
        private async Task<ServiceResponse> SendAsync(HttpRequestMessage requestOrig, HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead, bool allowAutoRedirect = true, bool doRetry = true)
        {
            ServiceResponse response = new ServiceResponse();

            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = allowAutoRedirect };

            HttpClient client = new HttpClient(handler);
            // The timeout grows by 3 seconds per retry: 5 s, then 8 s, then 11 s. The loop makes
            // at most ServiceHelper.ServiceRetryCount attempts and always makes at least one.
            int timeoutSecs = 5;

            // Logged once before the loop, not once per attempt.
            await LogRequest(requestOrig);

            int tryNumber = 0;
            bool shouldRetry;
            do
            {               
                // HttpClient will not send the same HttpRequestMessage twice, so each attempt
                // sends a fresh clone of the original.
                HttpRequestMessage request = await ServiceHelper.CloneHttpRequestMessageAsync(requestOrig);

                shouldRetry = false;

                if (tryNumber > 0)
                {
                    Logger.Log("ServiceHelper.GetWithRetry", LogSeverity.Info, "Retry #{0}", tryNumber);
                    timeoutSecs += 3;
                }

                tryNumber++;

                try
                {
                    client.Timeout = TimeSpan.FromSeconds(timeoutSecs);
                    // The same response object is reused across attempts, so fields such as
                    // ErrorData or ErrorMessage from an earlier attempt remain unless a later
                    // attempt overwrites them.
                    response.Uri = request.RequestUri.ToString();                   

                    var cts = new System.Threading.CancellationTokenSource();
                    var sendTask = client.SendAsync(request, completionOption, cts.Token);
                    // The send races a delay of the same length. If the delay wins, the send is
                    // cancelled and a TaskCanceledException is thrown, which the catch below turns
                    // into a RequestTimeout response.
                    var t = await Task.WhenAny(sendTask, Task.Delay(timeoutSecs * 1000));

                    if (!sendTask.IsCompleted)
                    {
                        cts.Cancel();
                        throw new TaskCanceledException();
                    }

                    HttpResponseMessage r = sendTask.Result;

                    response.StatusCode = r.StatusCode;
                    // Headers are kept even for non-2xx replies, which lets
                    // GetAuthenticationCodeAsync read the redirect Location.
                    response.Headers = r.Headers;                   

                    if (r.IsSuccessStatusCode)
                    {                       
                        // A 2xx body goes to Data, while any other status puts its body in
                        // ErrorData and leaves Data untouched.
                        response.Data = await r.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        if (r.Content != null)
                        {
                            response.ErrorData = await r.Content.ReadAsStringAsync();
                        }
                    }
                }
                catch (TaskCanceledException ex)
                {
                    ProcessTaskCanceledExceptionIntoResponse(ex, request, response);
                }
                catch (Exception ex)
                {
                    ex = ServiceHelper.ProcessException(ex, response);

                    Logger.Log(LogSeverity.Error, $"{request.Method} {request.RequestUri}\n{request.Content}", ex);
                }

                // Retries happen only when retrying is enabled, attempts remain and the failure is
                // a timeout or network error, with a one-second pause. Other failures, such as a
                // rejected credential, return after the first attempt.
                if (!response.IsSuccess && (doRetry && tryNumber < ServiceHelper.ServiceRetryCount))
                {
                    if (response.IsTimeout || response.IsNetworkError)
                    {
                        shouldRetry = true;
                        await Task.Delay(1000);
                    }
                }

            } while (shouldRetry && tryNumber < ServiceHelper.ServiceRetryCount);


            LogResponse(response);
            
            return response;
        }

        /// <summary>
        /// The log line reads StatusCodeString before the status is set, so it shows the status
        /// left by an earlier attempt. Afterwards the response records the exception's message and
        /// details and gets RequestTimeout.
        /// </summary>
        private static void ProcessTaskCanceledExceptionIntoResponse(Exception ex, HttpRequestMessage request, ServiceResponse response)
        {
           
             Logger.Log(LogSeverity.Debug, $"CANCELED {ex.GetType()} {response.StatusCodeString} {request.Method} {request.RequestUri} {ex.Message}", ex);

                response.ErrorMessage = ex.Message;

                response.ErrorDetails = ex.ToString();

                response.StatusCode = HttpStatusCode.RequestTimeout;
            
        }

        /// <summary>
        /// Prints the method and URI and each header's first value, except that the Authorization
        /// value is replaced by asterisks. A body, if present, appears only as a placeholder. The
        /// method finishes synchronously.
        /// </summary>
        private async Task LogRequest(HttpRequestMessage request)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine();
            builder.AppendLine();
            builder.AppendLine("************************");
            builder.AppendLine($"{request.Method} {request.RequestUri}");

            builder.AppendLine("** Request Headers:");
            foreach (var h in request.Headers)
            {
                var auth = h.Value;
                string authvalue = string.Equals(h.Key, "Authorization", StringComparison.OrdinalIgnoreCase)
                    ? $"{h.Key}: ***"
                    : $"{h.Key}: {auth.First()}";
                builder.AppendLine(authvalue);
            }

            if (request.Content != null)
            {
                builder.AppendLine("** Request Body:");
                builder.AppendLine("[redacted]"); 
            }           

            Logger.Log("LogRequest", LogSeverity.Verbose, builder.ToString());

            await Task.CompletedTask;
        }

        /// <summary>
        /// Prints the status and the first value of each response header, then hands the body to
        /// LogResponseBody, preferring Data over ErrorData. A null response logs nothing.
        /// </summary>
        private void LogResponse(ServiceResponse response)
        {
            if (response == null) return;

            StringBuilder builder = new StringBuilder();

            builder.AppendLine();
            builder.AppendLine();
            builder.AppendLine($"RESPONSE: {response.StatusCode}");

            builder.AppendLine("** Response Headers:");
            if (response.Headers != null)
            {
                foreach (var h in response.Headers)
                {
                    var auth = h.Value;
                    string authvalue = $"{h.Key}: {auth.First()}";
                    builder.AppendLine(authvalue);
                }
            }

            Logger.Log("LogResponse", LogSeverity.Verbose, builder.ToString());

            string body = response.Data ?? response.ErrorData;
            if (body.HasValue())
            {
                LogResponseBody(body);
            }
        }

        /// <summary>
        /// Writes only the body length, never its text, and a null body counts as 0 chars.
        /// </summary>
        private void LogResponseBody(string body)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine();

            builder.AppendLine("** Response Body:");
            builder.AppendLine($"[redacted, {body?.Length ?? 0} chars]");

            Logger.Log("LogResponseBody", LogSeverity.Verbose, builder.ToString());
        }

        /// <summary>
        /// POSTs a client_credentials grant with Basic auth from _saasConfig. On success, Data is
        /// replaced by the JSON access_token field. A missing field makes Data null, and a non-JSON
        /// body makes JObject.Parse throw into GetTokenAsync's catch.
        /// </summary>
        private async Task<ServiceResponse> GetAccessTokenAsync()
        {

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _saasConfig.AccessTokenUri);

            request.Headers.Authorization = ServiceHelper.AuthenticationHeaderBasic(_saasConfig.Username, _saasConfig.Password);

            request.Content = new StringContent("grant_type=client_credentials");
     
            ServiceResponse response = await SendAsync(request);

            if (response.IsSuccess)
            {
                string responseBody = response.Data;

                LogResponseBody(responseBody);

                JObject jsonObject = JObject.Parse(responseBody);

                string accessToken = (string)jsonObject["access_token"];

                response.Data = accessToken;
            }

            return response;
        }

        /// <summary>
        /// Sends the access token as a Bearer header and returns the sessionToken field of the JSON
        /// reply in Data.
        /// </summary>
        private async Task<ServiceResponse> GetSessionTokenAsync(string accessToken, string username, string password)
        {           
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _saasConfig.SessionTokenUri);

            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            // The anonymous type takes its property names from the parameters, so renaming
            // username or password changes the JSON keys sent.
            string jsonContent = JsonConvert.SerializeObject(
                new
                {
                    username, password
                }
            );

            request.Content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");

            ServiceResponse response = await SendAsync(request);

            if (response.IsSuccess)
            {
                string responseBody = response.Data;

                LogResponseBody(responseBody);

                JObject jsonObject = JObject.Parse(responseBody);

                string sessionToken = (string)jsonObject["sessionToken"];

                response.Data = sessionToken;
            }            

            return response;
        }

        /// <summary>
        /// Fills 16 bytes from the cryptographic RNG and hex-encodes them without dashes, giving a
        /// 32-character uppercase string.
        /// </summary>
        private static string CreateRandomValue()
        {
            byte[] bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        /// <summary>
        /// Requests an authorization code with prompt=none and the session token, without following
        /// the redirect and without retrying. A code is taken only when a Location header exists
        /// and its state matches the one sent.
        /// </summary>
        private async Task<ServiceResponse> GetAuthenticationCodeAsync(string sessionToken)
        {
            string nonce = CreateRandomValue();
            string state = CreateRandomValue();

            // Query values are appended as they are with no URL encoding, so everything inserted
            // must already be URL-safe. The scope's space is pre-encoded as %20.
            HttpRequestMessage request
                = new HttpRequestMessage(HttpMethod.Get, _oktaConfig.OktaAuthorizeUri + "?client_id=" + _oktaConfig.ClientID + "&scope=offline_access%20spa&response_type=code&response_mode=query&redirect_uri=" + LOGIN_REDIRECT_URL + "&nonce=" + nonce + "&state=" + state +
                                                            "&sessionToken=" + sessionToken + "&prompt=none");

            ServiceResponse response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, false, false);

            Uri location = response.Headers?.Location;

            if (response.IsSuccess && location!=null)
            {
                // Takes the state value up to the next & or #. An absent state yields an empty
                // string, which never equals the 32-character value sent.
                string returnedState = Regex.Match(location.ToString(), "[?&]state=([^&#]*)").Groups[1].Value;

                if (string.Equals(returnedState, state, StringComparison.Ordinal))
                {
                    // For a Location ending in ?code=abc&state=XYZ the captured group is abc. The
                    // pattern needs an & somewhere after the code to match at all.
                    string code = Regex.Match(location.ToString(), ".*?code=(.*)&.*").Groups[1].Value;

                    response.Data = code;
                }
                else
                {
                    // On a mismatch, Data is not set to a code, and the status from SendAsync
                    // stays as it was.
                    Logger.Log(LogSeverity.Error, "Authorization response state does not match request", null);
                }
            }

            return response;
        }

        /// <summary>
        /// Trades the authorization code for tokens using Basic auth with the client ID and secret.
        /// The redirect_uri must be the same value sent in the authorize request. On success, Data
        /// is replaced by the refresh_token field.
        /// </summary>
        private async Task<ServiceResponse> GetOktaTokenAsync(string authCode)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _oktaConfig.OktaTokenUri);

            request.Headers.Authorization = ServiceHelper.AuthenticationHeaderBasic(_oktaConfig.ClientID, _oktaConfig.ClientSecret);

            string content = "grant_type=authorization_code&code=" + authCode + "&redirect_uri=" + LOGIN_REDIRECT_URL;

            request.Content = new StringContent(content, Encoding.UTF8, "application/x-www-form-urlencoded");

            ServiceResponse response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, true, false);

            if (response.IsSuccess)
            {
                string responseBody = response.Data;

                LogResponseBody(responseBody);

                JObject jsonObject = JObject.Parse(responseBody);

                string refreshToken = (string)jsonObject["refresh_token"];

                response.Data = refreshToken;
            }

            return response;
        }
       
        /// <summary>
        /// Used in both the authorize query and the code exchange, unencoded, so a change here
        /// affects both requests at once.
        /// </summary>
        public static string LOGIN_REDIRECT_URL = "sendsuite.app://authenticate";
    }
}
