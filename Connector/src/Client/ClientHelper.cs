using System.Text.Json;
using Connector.Connections;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

namespace Connector.Client;

/// <summary>
/// Helper class for controlling the DI container
/// </summary>
public static class ClientHelper
{
    /// <summary>
    /// Registers the authentication settings of the active connection in the DI container
    /// </summary>
    public static void ResolveServices(this IServiceCollection serviceCollection, ConnectionContainer activeConnection)
    {
        // Case-insensitive matching lets configuration keys like "apikey" bind to ApiKey.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var apiKeyAuth = JsonSerializer.Deserialize<ApiKeyAuth>(activeConnection.Configuration, options);
        // TryAdd keeps the first registration; a second call does not replace it. A null result is
        // still registered.
        serviceCollection.TryAddSingleton(apiKeyAuth!);
    }

    /// <summary>
    /// A dictionary of values corresponding to the keys in the ConnectorMetaData.AuthSettings dictionary, to pass to the ClientHelper.ResolveServices() method
    /// </summary>
    public static class AuthTypeKeyEnums
    {
        /// <summary>Corresponds to the AuthSettings key "apiKeyAuth"</summary>
        public const string ApiKeyAuth = "apiKeyAuth";
    }
}
