using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Hosting;
using Galmeza.Connector.SDK.Test.Local;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace PELNERIX.Hosting;

/// <summary>
/// Starts a connector process: the generic service run for the connector's registration, with the
/// local development clients on top when the command line says --IsLocal true.
/// </summary>
public static class ConnectorBootstrap
{
    /// <summary>
    /// Builds and runs the host until its single hosted service stops it. The command line goes
    /// into the host configuration first, because UseGenericServiceRun reads IsLocal from there
    /// before appsettings.json is loaded; the local clients are registered last so that they win.
    /// </summary>
    public static void RunConnector<TRegistration, TMessageTypeRegistry>(string[] args)
        where TRegistration : IConnectorRegistration, new()
    {
        new HostBuilder()
            .ConfigureHostConfiguration(builder => builder.AddCommandLine(args))
            .UseGenericServiceRun<ServiceRunner>(new TRegistration(), args)
            .ConfigureLocalDevelopment(args)
            .Build()
            .Run();
    }
}
