/*
 * Carries login credentials as JSON, either a username and password or a refresh token with a
 * redirect URL, plus device details. It is serialized with the
 * Util.JsonSerializerFormattedIgnoreNull settings.
 */
using Newtonsoft.Json;
using LorriRa.Shipping.Api.Horizon;

namespace FensaZo.Shared.BL
{
    public class LoginInfo
    {
        [JsonProperty("authorization_code")]
        public string OktaAuthCode { get; set; }

        [JsonProperty("refresh_token")]
        public string OktaRefreshToken { get; set; }

        [JsonProperty("redirect_url")]
        public string RedirectUrl { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("device")]
        public DeviceInfo Device { get; set; }

        public LoginInfo() { }

        public LoginInfo(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public LoginInfo(string oktaRefreshToken)
        {
            // The refresh-token form always sends the redirect URL constant from
            // OktaAuthenticator; the other constructors leave RedirectUrl unset.
            OktaRefreshToken = oktaRefreshToken;
            RedirectUrl = OktaAuthenticator.LOGIN_REDIRECT_URL;
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, Util.JsonSerializerFormattedIgnoreNull);
        }
    }
}
