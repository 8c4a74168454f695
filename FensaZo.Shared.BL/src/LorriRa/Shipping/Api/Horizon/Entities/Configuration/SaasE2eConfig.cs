/*
 * Carries the Basic-auth username and password plus the access-token and session-token URIs used
 * by the first two login steps.
 */
namespace LorriRa.Shipping.Api.Horizon.Entities.Configuration
{
    public class SaasE2eConfig
    {
        public string Username { set; get; }
        public string Password { set; get; }
        
        public string AccessTokenUri { set; get; }
        public string SessionTokenUri { set; get; }
    }
}
