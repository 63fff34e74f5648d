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
        // Register the cache writer and action processor services with their options (all their dependencies will be resolved also)
        serviceCollection.AddSingleton<IConnectorServiceDefinition, AppV1CacheWriterServiceDefinition>();
        serviceCollection.AddSingleton<IConnectorServiceDefinition, AppV1ActionProcessorServiceDefinition>();
    }
    
    public void ConfigureConnectorApiClient(IServiceCollection serviceCollection, IHostConnectionContext hostConnectionContext)
    {
        // Every typed ApiClient request passes through ApiKeyAuthHandler, so auth headers and the
        // query string are applied at send time rather than by each caller.
        // The active connection's ApiKeyAuth gives the base address and the credentials.
        serviceCollection.ResolveServices(hostConnectionContext.GetConnection());
        serviceCollection.AddHttpClient<ITargetSystemApiClient, ApiClient>((serviceProvider, client) =>
                client.BaseAddress = new Uri(serviceProvider.GetRequiredService<ApiKeyAuth>().BaseUrl))
            .AddHttpMessageHandler(serviceProvider => new ApiKeyAuthHandler(serviceProvider.GetRequiredService<ApiKeyAuth>()))
            ;
    }

    /// <inheritdoc />
    public void RegisterConnectionTestHandler(IServiceCollection serviceCollection)
    {
        // Lets the host run ConnectionTestHandler when a connection is checked.
        serviceCollection.AddTransient<IConnectionTestHandler, ConnectionTestHandler>();
    }
}
