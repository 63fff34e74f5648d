namespace PELNERIX.Hosting.Client;

/// <summary>
/// Identity service configuration (section "Identity"): where the connector gets the token that
/// IdentityJwtHandler sends to the platform services, and the client credentials it uses.
/// </summary>
public class IdentityOptions
{
    /// <summary>
    /// Url of the identity service's token endpoint
    /// </summary>
    public string TokenUrl { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    public string ClientSecret { get; set; } = string.Empty;

    public string Scope { get; set; } = string.Empty;
}
