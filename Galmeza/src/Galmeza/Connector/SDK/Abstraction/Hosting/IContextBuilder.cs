using System.Threading.Tasks;
using PELNERIX.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Galmeza.Connector.SDK.Abstraction.Hosting;

/// <summary>
/// Represents an object that provides support for configuring the service runs
/// </summary>
/// <remarks>
/// As the connector is responsible for loading the connection and system contexts, the connector is expected
/// to register the contexts on the service collection in order to make it available for users
/// </remarks>
public interface IContextBuilder
{
    /// <summary>
    /// Registers both contexts on the service collection so that services can resolve them.
    /// </summary>
    void ConfigureServiceRunContext(IServiceCollection serviceCollection, IHostContext hostContext, IHostConnectionContext hostConnectionContext);

    /// <summary>
    /// Builds the host context from the service collection.
    /// </summary>
    Task<IHostContext> BuildHostContext(IServiceCollection serviceCollection);
    
    /// <summary>
    /// Used for a service run: the connection is resolved from the registration id and job id.
    /// </summary>
    Task<IHostConnectionContext> BuildHostConnectionContext(int connectorRegistrationId, System.Guid jobId);

    /// <summary>
    /// Used when only the connection id is known, for example in connection tests.
    /// </summary>
    Task<IHostConnectionContext> BuildHostConnectionContext(System.Guid connectionId);
}
