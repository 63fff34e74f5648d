/*
 * Runs one connector service per host run, on top of GenericServiceRunner. InitializeContext lets
 * the base class set up the host context, then lets the connector registration add its services
 * and, when possible, its API client. RunAsync finds the service definition named by the host
 * context, adds that definition's dependencies and the change detector factory, then builds a
 * provider and runs the resolved service. InitializeContext must run first, because every
 * registration has to be in the collection before the provider is built.
 */
using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.ServiceRun;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.CacheWriter;
using Microsoft.Data.Sqlite;
using PELNERIX.Hosting.Action;
using Galmeza.Connector.SDK.Abstraction.Change;

namespace Galmeza.Connector.SDK.Hosting;

public class ServiceRunner : GenericServiceRunner
{
    private IConnectorServiceProvider _runnerServiceProvider;
    private IConnectorRegistration _connectorRegistration;

    public ServiceRunner(
        IServiceProvider hostServiceProvider,
        IConnectorServiceProvider connectorProvider,
        IConnectorRegistration connectorRegistration)
        : base(hostServiceProvider)
    {
        _connectorRegistration = connectorRegistration;
        _runnerServiceProvider = connectorProvider;
    }

    public override async Task InitializeContext(ServiceRunMessage serviceRunMessage)
    {
        // The base call must come first, because the lines below read HostContext and
        // HostConnectionContext.
        await base.InitializeContext(serviceRunMessage);

        _connectorRegistration.ConfigureServices(this.ServiceCollection, this.HostContext);

        // Unlike ConnectionTestRunner, this skips the API client silently when the interface or
        // the connection context is missing.
        if (_connectorRegistration is IConfigureConnectorApiClient configureApiClient && HostConnectionContext != null)
        {
            configureApiClient.ConfigureConnectorApiClient(this.ServiceCollection, HostConnectionContext);
        }
    }

    public override async Task RunAsync(CancellationToken cancellationToken)
    {
        var serviceName = HostContext.GetService().ServiceName;
        var serviceDefinition = _runnerServiceProvider.GetDefinitionByName(serviceName);

        if (serviceDefinition is null)
        {
            throw new ServiceRunnerException($"Unable to resolve a service definition for service name: {serviceName}");
        }

        serviceDefinition.ConfigureServiceDependencies(this.ServiceCollection, HostContext.GetServiceConfig().Configuration);
        // Added after the connector's own services, so a single resolution of
        // IChangeDetectorFactory returns the SQLite factory even if the connector registered
        // another.
        this.ServiceCollection.AddSingleton<IChangeDetectorFactory, SqliteChangeDetectorFactory>();
        await this.RunServiceAsync(serviceDefinition, cancellationToken);
    }

    private async Task RunServiceAsync(IConnectorServiceDefinition serviceDefinition, CancellationToken cancellationToken)
    {
        // Everything has to be registered before this point. Later additions to the collection are
        // not seen by this provider. It is disposed when the run ends, also when the service throws.
        await using var serviceProvider = this.ServiceCollection.BuildServiceProvider();

        // Timing starts before the service is resolved, so the printed milliseconds cover
        // resolution and the run. If either one throws, nothing is printed.
        Stopwatch.Restart();

        if (serviceProvider.GetService(serviceDefinition.ServiceType) is not IConnectorService connectorService)
        {
            throw new ServiceRunnerException($"Unable to resolve { serviceDefinition.ServiceType.Name } as an { typeof(IConnectorService).Name }");
        }

        await connectorService.RunAsync(cancellationToken);

        Console.WriteLine($"Time to Finish Service: {Stopwatch.ElapsedMilliseconds}");
        Stopwatch.Restart();
    }
}
