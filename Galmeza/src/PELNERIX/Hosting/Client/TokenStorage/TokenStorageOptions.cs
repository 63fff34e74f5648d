namespace PELNERIX.Hosting.Client.TokenStorage;

/// <summary>
/// Token storage API configuration (section "TokenStorage")
/// </summary>
public class TokenStorageOptions
{
    /// <summary>
    /// Url of the token storage api
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;
}
