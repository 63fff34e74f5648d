namespace Galmeza.Connector.SDK.Client.AuthTypes;

/// <summary>
/// Defines the requirements for Basic Authentication
/// </summary>
public interface IBasicAuth
{
    /// <summary>
    /// Holds the username for the API Key
    /// </summary>
    string Username { get; init; }

    /// <summary>
    /// Holds the password for the API Key
    /// </summary>
    string Password { get; init; }

    /// <summary>
    /// Holds the base URL for the API end point access
    /// </summary>
    string BaseUrl { get; }
}
