using PELNERIX.Hosting;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.CacheWriter;
using Microsoft.Extensions.DependencyInjection;
using Galmeza.Connector.SDK.CacheWriter;

namespace Galmeza.Connector.SDK.Abstraction.Hosting;

/// <summary>
/// The registration interface for a connector
/// </summary>
public interface IConnectorRegistration
{
    /// <summary>
    /// Configure any services that would be required by a connector
    /// </summary>
    /// <remarks>
    /// An example of using this is configuring an API client.  <see cref="IConfigureConnectorApiClient"/>
    /// </remarks>
    /// <param name="serviceCollection">The service collection</param>
    /// <param name="hostContext">The host context</param>
    void ConfigureServices(IServiceCollection serviceCollection, IHostContext hostContext);
    
    /// <summary>
    /// Register any services that would be required by a connector
    /// </summary>
    /// <remarks>
    /// An example of using this is registering <see cref="ICacheWriterServiceDefinition{TConfig}"/> or <see cref="IActionHandlerServiceDefinition{TConfig}"/>.
    /// </remarks>
    /// <param name="serviceCollection">The service collection</param> 
    void RegisterServiceDefinitions(IServiceCollection serviceCollection);
}

/// <summary>
/// The registration interface for a connector whose registration (system) configuration is
/// <typeparamref name="TConfig"/>
/// </summary>
/// <typeparam name="TConfig">The connector registration configuration type</typeparam>
public interface IConnectorRegistration<TConfig> : IConnectorRegistration
{
}
