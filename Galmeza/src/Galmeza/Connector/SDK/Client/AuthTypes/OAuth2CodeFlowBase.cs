namespace Galmeza.Connector.SDK.Client.AuthTypes;

/// <summary>
/// Class containing base properties of a OAuth2 Code Flow. The specific IConnectionDefinition that uses this property also needs to use <see cref="OAuth2TypeAttribute"/> with <see cref="OAuth2FlowType.CodeFlow"/> set to type
/// </summary>
public class OAuth2CodeFlowBase
{
    /// <summary>
    /// The Url where the authorization will happen
    /// </summary>
    public string AuthorizationUrl { get; init; } = string.Empty;
    
    /// <summary>
    /// Url to acquire the access token from
    /// </summary>
    public string TokenUrl { get; init; } = string.Empty;

    /// <summary>
    /// Url to acquire a new access token from when a refresh token is available
    /// </summary>
    public string RefreshUrl { get; init; } = string.Empty;
    
    /// <summary>
    /// Client ID of the client calling the token endpoint
    /// </summary>
    public string ClientId { get; init; } = string.Empty;

    /// <summary>
    /// Client Secret that will be used in the code flow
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
    
    /// <summary>
    /// Additional parameters (key-value pairs) to be appended to authorization and token request URLs.
    /// Use this when the OAuth provider requires custom parameters beyond the standard ones.
    /// <example>
    /// For Marketo, set: [new KeyValuePair&lt;string, string&gt;("allow_signup", "false")]
    /// </example>
    /// </summary>
    public KeyValuePair<string, string>[]? AdditionalParams { get; init; }

    /// <summary>
    /// If specified, the value is used as the OAuth 2.0 'prompt' parameter during authorization.
    /// The 'prompt' controls whether the authorization server should prompt the user, for example 'none', 'consent', or 'login'.
    /// </summary>
    public string Prompt { get; init; } = string.Empty;
}
