using Galmeza.Connector.SDK.Client.AuthTypes;
using Galmeza.Connector.SDK.Client.ConnectionDefinitions.Attributes;

namespace Connector.Connections;

/// <summary>
/// Connection settings entered per connection; both are required, and ApiKey is sensitive, Username
/// not.
/// </summary>
[ConnectionDefinition("ApiKeyAuth", "")]
public class ApiKeyAuth : IApiKeyAuth
{
    /// <summary>The API key</summary>
    [ConnectionProperty("ApiKey", "Enter the API key for authentication", true, true)]
    public string ApiKey { get; init; }

    /// <summary>The Spoonacular username for meal planning access</summary>
    [ConnectionProperty("Username", "The Spoonacular username for meal planning access", true, false)]
    public string Username { get; init; }

    /// <summary>
    /// Relative request paths such as "mealplanner/generate" resolve against this base. The
    /// connection's configuration may set it ("baseUrl"); the public API is the default.
    /// </summary>
    public string BaseUrl { get; init; } = "https://api.spoonacular.com/food/";
}
