/*
 * Request body that replaces a subscriber's stored OAuth tokens and UTC expiry for one provider.
 */
namespace PELNERIX.Hosting.Client.PortalApi.Models;

public class UpdateOAuthSystemCredentialRequest
{
    public int SubscriberId { get; set; }
    public string ProviderName { get; set; }
    public string AccessToken { get; set; }
    public DateTime ExpirationUtc { get; set; }
    public string RefreshToken { get; set; }
}
