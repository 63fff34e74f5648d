/*
 * Builds endpoint paths for a connector module by joining the connector's URL part, the module's
 * URL part and its version, then appending data object and action parts. Each builder calls the
 * one before it, so a module id missing from the definition always throws ServiceRunnerException.
 */
namespace Galmeza.Connector.SDK.Hosting.Configuration;

public static class Extensions
{
    private static string BuildBaseConnectorEndpoint(this ConnectorDefinition connectorDefinition, string moduleId)
    {
        var connectorUrlPart = connectorDefinition.UrlPart;
        // With duplicate ids, the first matching module wins.
        var module = connectorDefinition.Modules.FirstOrDefault(x => x.Id == moduleId);

        if (module == null)
        {
            throw new ServiceRunnerException(
                $"{moduleId} could not be found. This module cannot be configured.");
        }

        var moduleUrlPart = module.UrlPart;
        var moduleVersion = module.Version;

        // For example, connector "crm" with module "sales" at version 2 gives "crm/sales/2", with
        // no leading slash.
        return $"{connectorUrlPart}/{moduleUrlPart}/{moduleVersion}";
    }

    public static string BuildDataObjectEndpoint(this ConnectorDefinition connectorDefinition, string moduleId, string dataObjectUrlPart)
    {
        return
            BuildBaseConnectorEndpoint(connectorDefinition, moduleId) +
            $"/{dataObjectUrlPart}";
    }

    public static string BuildDataObjectActionEndpoint(this ConnectorDefinition connectorDefinition, string moduleId,
        string dataObjectUrlPart, string actionUrlPart)
    {
        return
            BuildDataObjectEndpoint(connectorDefinition, moduleId, dataObjectUrlPart) +
            $"/{actionUrlPart}";
    }

}
