/*
 * Hooks that register a connector's API client, and its connection-test handler, on a service
 * collection.
 */
using PELNERIX.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Galmeza.Connector.SDK.Abstraction.Hosting;
public interface IConfigureConnectorApiClient
{
    void ConfigureConnectorApiClient(IServiceCollection serviceCollection, IHostConnectionContext hostConnectionContext);

    void RegisterConnectionTestHandler(IServiceCollection serviceCollection);
}
