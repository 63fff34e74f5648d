namespace Galmeza.Connector.SDK.Client.ConnectivityApi;

/// <summary>
/// Connectivity API configuration
/// </summary>
public class ConnectivityOptions
{
    /// <summary>
    /// Url of the connectivity api
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;
}
