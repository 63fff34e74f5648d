namespace PELNERIX.Hosting.Client.TokenStorage.Models
{
    /// <summary>
    /// The OAuth client of an app registration that uses the authorization code flow.
    /// </summary>
    public class OAuthIdentity
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
