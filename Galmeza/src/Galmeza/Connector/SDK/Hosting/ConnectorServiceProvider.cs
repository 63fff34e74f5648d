/*
 * Indexes service definitions by the name each one computes from the connector definition. It
 * refuses any definition whose module id is absent from the connector's modules or whose name
 * repeats. The first bad definition throws ServiceRunnerException from the constructor, so a
 * provider exists only when all definitions are valid, and later lookups read a fixed index.
 */
using System.Collections.Generic;
using System.Linq;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Hosting;

public class ConnectorServiceProvider : IConnectorServiceProvider
{
    private Dictionary<string, IConnectorServiceDefinition> definitions = new Dictionary<string, IConnectorServiceDefinition>();

    public ConnectorServiceProvider(
        IEnumerable<IConnectorServiceDefinition> serviceDefinitions,
        ConnectorDefinition connectorDefinition)
    {
        foreach (var def in serviceDefinitions)
        {
            // Module ids are matched by ordinal string equality; only the module's existence is
            // checked.
            var settingsModuleDef =
                connectorDefinition.Modules.Where(x => x.Id == def.ModuleId).FirstOrDefault();

            if (settingsModuleDef is null)
            {
                throw new ServiceRunnerException($"Module id {def.ModuleId} that is defined for service class {def.GetType().FullName} does not exist in the Connector's settings.json and can not be registered.");
            }

            var serviceName = def.GetServiceName(connectorDefinition);

            // Example: if two definitions both return "sync-orders", the second one throws.
            if (definitions.ContainsKey(serviceName))
            {
                throw new ServiceRunnerException("Duplicate service name " + serviceName + " found in service definitions.");
            }
            else
            {
                definitions[serviceName] = def;
            }
        }
    }

    public IConnectorServiceDefinition? GetDefinitionByName(string serviceName)
    {
        if (definitions.ContainsKey(serviceName))
        {
            return definitions[serviceName];
        }
        return null;
    }

    public IEnumerable<IConnectorServiceDefinition> GetDefinitionsByModule(string moduleId)
    {
        // Returns a new list, so callers can change it without touching the index.
        return definitions.Values.Where(x => x.ModuleId == moduleId).ToList();
    }

    public IEnumerable<IConnectorServiceDefinition> GetDefinitions()
    {
        return definitions.Values;
    }
}
