namespace Galmeza.Connector.SDK.Client.AuthTypes;

/// <summary>
/// For custom authentication only the base URL is common; the credentials are left to the
/// implementation.
/// </summary>
public interface ICustomAuth
{
    /// <summary>
    /// Holds the base URL for the API end point access
    /// </summary>
    string BaseUrl { get; }
}
