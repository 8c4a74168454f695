/*
 * Carries the client ID, client secret and the authorize and token endpoint URIs used by the last
 * two login steps.
 */
namespace LorriRa.Shipping.Api.Horizon.Entities.Configuration
{
    public class HorizonOktaConfig
    {
        public string ClientID { set; get; }
        public string ClientSecret { set; get; }

        public string OktaAuthorizeUri { set; get; }
        public string OktaTokenUri { set; get; }
    }
}
