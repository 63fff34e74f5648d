using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace Galmeza.Connector.SDK.Abstraction.Hosting;
/// <summary>
/// Looks up registered service definitions.
/// </summary>
public interface IConnectorServiceProvider
{
    /// <summary>
    /// Gets a registered service by its name
    /// </summary>
    /// <remarks>
    /// Usually when registering a service, it will be given a name in the format
    /// Project.ServiceType.Name.
    /// </remarks>
    /// <param name="serviceName"></param>
    /// <returns></returns>
    IConnectorServiceDefinition GetDefinitionByName(string serviceName);

    /// <summary>
    /// Returns every definition in a module, since a module may register several services.
    /// </summary>
    IEnumerable<IConnectorServiceDefinition> GetDefinitionsByModule(string moduleId);

    IEnumerable<IConnectorServiceDefinition> GetDefinitions();
}
