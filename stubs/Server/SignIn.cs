// Stand-in for the app's sign-in service (see Program.cs): the API gateway and the authorization
// server, in the four steps OktaAuthenticator.GetTokenAsync performs:
//   1. POST /oauth/token                          Basic gateway key:secret, "grant_type=client_credentials" → access_token
//   2. POST /saase2e/v3/securityServices/login    Bearer access_token, {"username","password"} → sessionToken
//   3. GET  /oauth2/{server}/v1/authorize?...     sessionToken, state, redirect_uri → 302 Location redirect_uri?code=..&state=..
//   4. POST /oauth2/{server}/v1/token             Basic client id:secret, form code + redirect_uri → refresh_token
// and the gateway's password recovery (ServiceClient.SendForgotPasswordEmail):
//   POST /horizon/users/password/email?passwordResetUrl=..&clientId=..   body: the e-mail as a JSON string → 200,
//        recorded in Store.PasswordResetRequests (the same answer whether or not a user has that address)
// Users and passwords are the seed's; a wrong password is refused in step 2 with 401. The
// refresh token of step 4 is what the back end's POST /login?mobile takes.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FensaZo.Stubs.Server
{
    public static class SignIn
    {
        static readonly TimeSpan GatewayTokenLifetime = TimeSpan.FromHours(1);
        static readonly TimeSpan SessionTokenLifetime = TimeSpan.FromMinutes(5);
        static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapPost("/oauth/token", async (HttpContext c) =>
            {
                var (id, secret) = Program.BasicCredentials(c);
                string body;
                using (var reader = new System.IO.StreamReader(c.Request.Body))
                    body = await reader.ReadToEndAsync();
                lock (store.Sync)
                {
                    if (!store.IsClient("gateway", id, secret))
                        return Program.Error(401, "invalid_client", "error");
                    if (!body.Split('&').Contains("grant_type=client_credentials"))
                        return Program.Error(400, "unsupported_grant_type", "error");
                    var token = Store.NewToken();
                    store.GatewayTokens[token] = DateTime.UtcNow + GatewayTokenLifetime;
                    return Program.Json(new JsonObject
                    {
                        ["access_token"] = token,
                        ["token_type"] = "Bearer",
                        ["expires_in"] = (int)GatewayTokenLifetime.TotalSeconds,
                    });
                }
            });

            app.MapPost("/saase2e/v3/securityServices/login", async (HttpContext c) =>
            {
                var header = c.Request.Headers["Authorization"].FirstOrDefault() ?? string.Empty;
                var bearer = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
                var body = await Program.ReadObject(c);
                lock (store.Sync)
                {
                    if (bearer == null || !store.GatewayTokens.TryGetValue(bearer, out var expires) || expires <= DateTime.UtcNow)
                        return Program.Json(new JsonObject { ["errorCode"] = "invalid_token", ["errorSummary"] = "The access token is missing or expired" }, 401);
                    if (body == null)
                        return Program.Json(new JsonObject { ["errorCode"] = "E0000003", ["errorSummary"] = "The request body was not well-formed" }, 400);
                    var user = store.CheckPassword((string)body["username"], (string)body["password"]);
                    if (user == null)
                        return Program.Json(new JsonObject { ["errorCode"] = "E0000004", ["errorSummary"] = "Authentication failed" }, 401);
                    var sessionToken = Store.NewToken();
                    var until = DateTime.UtcNow + SessionTokenLifetime;
                    store.SessionTokens[sessionToken] = (Store.Id(user), until);
                    return Program.Json(new JsonObject
                    {
                        ["status"] = "SUCCESS",
                        ["sessionToken"] = sessionToken,
                        ["expiresAt"] = Store.Iso(until),
                        ["user"] = new JsonObject { ["id"] = Store.Id(user), ["login"] = (string)user["user_name"] },
                    });
                }
            });

            app.MapPost("/horizon/users/password/email", async (HttpContext c) =>
            {
                var clientId = Program.Query(c, "clientId");
                var resetUrl = Program.Query(c, "passwordResetUrl");
                string body;
                using (var reader = new System.IO.StreamReader(c.Request.Body))
                    body = await reader.ReadToEndAsync();
                string email = null;
                try
                {
                    email = JsonNode.Parse(body) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
                }
                catch (System.Text.Json.JsonException)
                {
                }
                lock (store.Sync)
                {
                    if (!store.IsClientId("horizon", clientId))
                        return Program.Json(new JsonObject { ["errorCode"] = "invalid_client", ["errorSummary"] = "Unknown clientId" }, 400);
                    if (string.IsNullOrEmpty(resetUrl) || string.IsNullOrEmpty(email) || !email.Contains('@'))
                        return Program.Json(new JsonObject { ["errorCode"] = "E0000001", ["errorSummary"] = "An e-mail address and passwordResetUrl are required" }, 400);
                    store.PasswordResetRequests.Add(new JsonObject
                    {
                        ["email"] = email,
                        ["passwordResetUrl"] = resetUrl,
                        ["clientId"] = clientId,
                        ["locale"] = c.Request.Headers["app-locale"].FirstOrDefault(),
                        ["known_user"] = store.Users.Any(u => string.Equals((string)u["user_name"], email, StringComparison.OrdinalIgnoreCase)),
                    });
                    return Results.Ok();
                }
            });

            // The {server} segment is never checked, here or at the token endpoint, so any
            // authorization server id is accepted; Okta refuses an id it does not know.
            app.MapGet("/oauth2/{server}/v1/authorize", (HttpContext c, string server) =>
            {
                var clientId = Program.Query(c, "client_id");
                var redirectUri = Program.Query(c, "redirect_uri");
                var state = Program.Query(c, "state") ?? string.Empty;
                var sessionToken = Program.Query(c, "sessionToken");
                lock (store.Sync)
                {
                    if (!store.IsClientId("okta", clientId) || string.IsNullOrEmpty(redirectUri))
                        return Program.Json(new JsonObject { ["errorCode"] = "invalid_client", ["errorSummary"] = "Unknown client or missing redirect_uri" }, 400);
                    if (Program.Query(c, "response_type") != "code")
                        return Results.Redirect(redirectUri + "?error=unsupported_response_type&state=" + Uri.EscapeDataString(state));
                    if (sessionToken == null || !store.SessionTokens.TryGetValue(sessionToken, out var session) || session.ExpiresAt <= DateTime.UtcNow)
                        return Results.Redirect(redirectUri + "?error=login_required&state=" + Uri.EscapeDataString(state));
                    // a session token is good for one authorization
                    store.SessionTokens.Remove(sessionToken);
                    var code = Store.NewToken();
                    store.AuthCodes[code] = (session.UserId, clientId, redirectUri, DateTime.UtcNow + CodeLifetime);
                    return Results.Redirect(redirectUri + "?code=" + code + "&state=" + Uri.EscapeDataString(state));
                }
            });

            app.MapPost("/oauth2/{server}/v1/token", async (HttpContext c, string server) =>
            {
                var (id, secret) = Program.BasicCredentials(c);
                var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
                lock (store.Sync)
                {
                    if (!store.IsClient("okta", id, secret))
                        return Program.Error(401, "invalid_client", "error");
                    if (form == null || form["grant_type"] != "authorization_code")
                        return Program.Error(400, "unsupported_grant_type", "error");
                    var code = (string)form["code"];
                    if (code == null || !store.AuthCodes.TryGetValue(code, out var grant))
                        return Program.Error(400, "invalid_grant", "error");
                    // a code is good for one exchange
                    store.AuthCodes.Remove(code);
                    if (grant.ExpiresAt <= DateTime.UtcNow || grant.ClientId != id || grant.RedirectUri != (string)form["redirect_uri"])
                        return Program.Error(400, "invalid_grant", "error");
                    // A refresh token is issued on every exchange and the scope is fixed, whatever
                    // the authorization request asked for; Okta issues a refresh token only when
                    // offline_access was granted.
                    var refreshToken = store.NewRefreshToken(grant.UserId);
                    return Program.Json(new JsonObject
                    {
                        ["token_type"] = "Bearer",
                        ["expires_in"] = 3600,
                        ["access_token"] = Store.NewToken(),
                        ["scope"] = "offline_access spa",
                        ["refresh_token"] = refreshToken,
                    });
                }
            });
        }
    }
}
