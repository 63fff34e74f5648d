using Galmeza.Connector.SDK.Client.ConnectionDefinitions.Attributes;

namespace Galmeza.Connector.SDK.Client.AuthTypes;

/// <summary>
/// Class containing base properties of a OAuth2 Client Credentials Flow. The specific IConnectionDefinition that uses this property also needs to use <see cref="OAuth2TypeAttribute"/> with <see cref="OAuth2FlowType.ClientCredentials"/> set to type
/// </summary>
public class OAuth2ClientCredentialsBase
{
    /// <summary>
    /// Enable token storage usage to enhance OAuth token retrieval to reduce the frequency of token acquisitions
    /// </summary>
    [ConnectionProperty(isRequired: false, isSensitive: false, title: "UseTokenStorage", description: "Cache and reuse OAuth tokens for connection registrations. Reduces authentication calls; enable only if the target system enforces token quotas or limits active tokens.")]
    public bool UseTokenStorage { get; init; }

    /// <summary>
    /// Url to acquire the access token from
    /// </summary>
    public string TokenUrl { get; init; } = string.Empty;
    
    /// <summary>
    /// Client ID of the client calling the token endpoint
    /// </summary>
    public string ClientId { get; init; } = string.Empty;

    /// <summary>
    /// Client Secret that will be used in the client credentials flow
    /// </summary>
    public string ClientSecret { get; init; } = string.Empty;
    
    /// <summary>
    /// Scopes to request when accessing the authorization and token endpoint
    /// </summary>
    public string Scope { get; init; } = string.Empty;
    
    /// <summary>
    /// Client authentication to be used when calling the token endpoint
    /// </summary>
    public ClientAuthentication ClientAuthentication { get; init; } = ClientAuthentication.BasicAuthHeader;
}
