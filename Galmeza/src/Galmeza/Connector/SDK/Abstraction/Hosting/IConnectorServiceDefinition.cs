using System;
using Microsoft.Extensions.DependencyInjection;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Abstraction.Hosting;
/// <summary>
/// Describes a connector service: its module, name and type, plus how to register its dependencies.
/// </summary>
public interface IConnectorServiceDefinition
{
    /// <summary>
    /// The module the service belongs to.
    /// </summary>
    /// <remarks>
    /// This can be found on the
    /// connector definition on the Egalmeza Service Registry
    /// </remarks>
    string ModuleId { get; }

    /// <summary>
    /// Custom configuration name for this service.
    /// </summary>
    /// <remarks>
    /// In use cases where a module may contain multiple instances of the same service type (both using the different
    /// versions of the same object), a different name can be provided for the service.  Custom names should follow
    /// the pattern Project.Service.UniqueName.
    /// </remarks>
    /// <returns></returns>
    string GetServiceName(ConnectorDefinition connectorDefinition);

    /// <summary>
    /// The service type that runs for this definition.
    /// </summary>
    Type ServiceType { get; }

    /// <summary>
    /// Receives the raw service configuration JSON, which the implementation is expected to parse
    /// itself.
    /// </summary>
    public void ConfigureServiceDependencies(IServiceCollection serviceCollection, string serviceConfigJson);
}
