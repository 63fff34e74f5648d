/*
 * Produces the ConnectorDefinition from configuration in one parsing call.
 */
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Hosting.Configuration;
public interface IConfigurationParser
{
    public ConnectorDefinition ParseConfiguration();
}
