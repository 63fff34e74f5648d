namespace Galmeza.Connector.SDK.Client.AuthTypes;

/// <summary>
/// Defines the requirements for API Key Authentication
/// </summary>
public interface IApiKeyAuth
{
    /// <summary>
    /// Holds the API Key
    /// </summary>
    string ApiKey { get; init; }

    /// <summary>
    /// Holds the base URL of the API end point
    /// </summary>
    string BaseUrl { get; }
}
