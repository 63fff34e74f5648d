namespace Galmeza.Connector.SDK.Client.AuthTypes.Enums;

/// <summary>
/// This enum has the allowed credential value used to create a new connection in AN.
/// </summary>
public enum ConnectionDefinitionType
{
    /// <summary>
    /// Zero is Unknown, so an unset value cannot be read as a valid connection type.
    /// </summary>
    Unknown = 0,
    Standard = 1,
    OAuth2CodeFlow = 2,
    OAuth2ClientCredentials = 3,
    OAuth2Password = 4,
}
