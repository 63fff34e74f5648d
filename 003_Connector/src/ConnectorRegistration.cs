using Connector.App.v1;
using Connector.Client;
using Connector.Connections;
using Microsoft.Extensions.DependencyInjection;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using PELNERIX.Hosting;
using Galmeza.Connector.SDK.Client.ConnectionDefinitions;
using Galmeza.Connector.SDK.Client.Testing;

namespace Connector;

/// <summary>
/// Wires the connector into the host: the cache writer service, the typed HTTP client with its auth
/// handler, and the connection test handler.
/// </summary>
public class ConnectorRegistration : IConnectorRegistration<ConnectorRegistrationConfig>, IConfigureConnectorApiClient
{
    /// <inheritdoc />
    public void ConfigureServices(IServiceCollection serviceCollection, IHostContext hostContext)
    {
    }

    /// <inheritdoc />
    public void RegisterServiceDefinitions(IServiceCollection serviceCollection)
    {
        // Register the cache writer service with its options (all its dependencies will be resolved also)
        serviceCollection.AddService<AppV1CacheWriterService, AppV1CacheWriterServiceDefinition>();
    }
    
    public void ConfigureConnectorApiClient(IServiceCollection serviceCollection, IHostConnectionContext hostConnectionContext)
    {
        // Every typed ApiClient request passes through ApiKeyAuthHandler, so auth headers and the
        // query string are applied at send time rather than by each caller.
        serviceCollection.AddHttpClient<ITargetSystemApiClient, ApiClient>()
            .AddHttpMessageHandler(serviceProvider => new ApiKeyAuthHandler())
            ;
    }

    /// <inheritdoc />
    public void RegisterConnectionTestHandler(IServiceCollection serviceCollection)
    {
        // Lets the host run ConnectionTestHandler when a connection is checked.
        serviceCollection.AddConnectionTestHandler<ConnectionTestHandler>();
    }
}
