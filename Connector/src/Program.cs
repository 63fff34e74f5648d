/*
 * Entry point that starts the connector host with this connector's registration and message type
 * registry.
 */
using PELNERIX.Hosting;

namespace Connector;

public static class Program
{
    public static void Main(string[] args)
    {
        // Start the connector service
        ConnectorBootstrap.RunConnector<ConnectorRegistration, ContextMessageTypeRegistry>(args);
    }
}
